using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Background jobs that one job creates for another (partitions, continuations, auto merges) are owned by the user the
    /// first job belongs to, so they run with that user's scope and show under that user's jobs.
    /// </summary>
    public static class JobOwnership
    {
        /// <summary>
        /// The user a background job belongs to: its owner when that is a user, else whoever created it; null when the row
        /// cannot be read.
        /// </summary>
        public static EntityReference UserOwner(IOrganizationService orgServiceAsSystem, Guid backgroundOperationId)
        {
            return UserOf(orgServiceAsSystem, "cow_backgroundoperation", backgroundOperationId);
        }

        /// <summary>
        /// The user a duplicate detection run belongs to, by the same rule.
        /// </summary>
        public static EntityReference DetectionRunOwner(IOrganizationService orgServiceAsSystem, Guid bulkOperationId)
        {
            return UserOf(orgServiceAsSystem, "cow_duplicatedetectionbulkoperation", bulkOperationId);
        }

        /// <summary>
        /// Creates the job as system, owned by <paramref name="owner"/> when one is given; where that owner cannot be set, the
        /// job is created with the default owner instead. Returns the new id.
        /// </summary>
        public static Guid CreateOwnedBy(IOrganizationService orgServiceAsSystem, Entity job, EntityReference owner)
        {
            if (owner == null)
            {
                return orgServiceAsSystem.Create(job);
            }

            job["ownerid"] = owner;
            try
            {
                return orgServiceAsSystem.Create(job);
            }
            catch (Exception)
            {
                // The retry drops the owner, so a failure to assign that user does not lose the job.
                job.Attributes.Remove("ownerid");
                return orgServiceAsSystem.Create(job);
            }
        }

        private static EntityReference UserOf(IOrganizationService orgServiceAsSystem, string entity, Guid id)
        {
            if (id == Guid.Empty)
            {
                return null;
            }

            try
            {
                var row = orgServiceAsSystem.Retrieve(entity, id, new ColumnSet("ownerid", "createdby"));
                var owner = row.GetAttributeValue<EntityReference>("ownerid");
                // A team owner is skipped, and the row falls back to whoever created it.
                if (owner != null && owner.LogicalName == "systemuser")
                {
                    return new EntityReference("systemuser", owner.Id);
                }

                var createdBy = row.GetAttributeValue<EntityReference>("createdby");
                return createdBy == null ? null : new EntityReference("systemuser", createdBy.Id);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
