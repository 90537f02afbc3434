/*
 * Trims an update target down to the attributes whose values differ from the pre-image, so
 * unchanged values are not sent again.
 */
namespace DuplicateDetection.Plugins.Operations
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Xrm.Sdk;

    public static class EntityCleanup
    {
        public static void RemoveNotChangedAttributesFromTarget(Entity target, Entity preImage)
        {
            target = target ?? throw new ArgumentNullException(nameof(target));
            preImage = preImage ?? throw new ArgumentNullException(nameof(preImage));

            // Keys are gathered first because removing from Attributes while enumerating it would
            // break the loop.
            var toRemove = new List<string>();
            foreach (var attribute in target.Attributes)
            {
                // An attribute is dropped only when both values are non-null and Equal, so new
                // attributes, values being cleared to null, and values that were null before are
                // all kept.
                if (attribute.Value != null
                    && preImage.Attributes.ContainsKey(attribute.Key)
                    && preImage[attribute.Key] != null
                    && attribute.Value.Equals(preImage[attribute.Key]))
                {
                    toRemove.Add(attribute.Key);
                }
            }

            foreach (var remove in toRemove)
            {
                target.Attributes.Remove(remove);
            }
        }
    }
}
