using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace DuplicateDetection.Plugins.Helpers
{
    // The work an async merge has left, so the same job can be run again and go further. An empty
    // object means the merge finished. What is left is named by table rather than counted by record.
    [DataContract]
    public class RemainingWork
    {
        // Incoming 1-N references, keyed by the table that holds them and the attribute to clear. An
        // entity can appear several times with different attributes.
        [DataMember(Name = "o", EmitDefaultValue = false)]
        public List<RemainingOneToMany> OneToMany { get; set; } = new List<RemainingOneToMany>();

        // N-N intersect tables still to clear.
        [DataMember(Name = "m", EmitDefaultValue = false)]
        public List<string> ManyToMany { get; set; } = new List<string>();

        /// <summary>
        /// Only these two lists decide emptiness, and ToColumn relies on it.
        /// </summary>
        public bool IsEmpty => OneToMany.Count == 0 && ManyToMany.Count == 0;

        /// <summary>
        /// The same entity and attribute pair is stored once, compared ordinally and
        /// case-sensitively.
        /// </summary>
        public void AddOneToMany(string entity, string attribute)
        {
            if (!OneToMany.Any(r => r.Entity == entity && r.Attribute == attribute))
            {
                OneToMany.Add(new RemainingOneToMany { Entity = entity, Attribute = attribute });
            }
        }

        public void AddManyToMany(string intersectEntity)
        {
            // Repeats are ignored, with the same ordinal comparison.
            if (!ManyToMany.Contains(intersectEntity))
            {
                ManyToMany.Add(intersectEntity);
            }
        }

        // Null when there is nothing left, so an empty value and a missing one read the same.
        public string ToColumn()
        {
            // A finished merge stores null, never "{}" or empty lists.
            return IsEmpty ? null : JsonConvert.SerializeObject(this);
        }

        public static RemainingWork FromColumn(string value)
        {
            RemainingWork work = null;
            if (!string.IsNullOrWhiteSpace(value))
            {
                // A value that cannot be read counts as nothing left.
                try { work = JsonConvert.DeserializeObject<RemainingWork>(value); } catch (Exception) { }
            }

            // The JSON text "null" deserializes to null and ends up here as an empty object.
            work = work ?? new RemainingWork();
            // Lists written as null become empty, so IsEmpty and Describe never meet a null.
            work.OneToMany = work.OneToMany ?? new List<RemainingOneToMany>();
            work.ManyToMany = work.ManyToMany ?? new List<string>();
            return work;
        }

        // Names this still has to look at.
        public string Describe()
        {
            // Example: OneToMany (a, b) and ManyToMany c give "a (b), c". Nothing left gives an
            // empty string.
            return string.Join(", ", OneToMany.Select(r => r.Entity + " (" + r.Attribute + ")").Concat(ManyToMany));
        }
    }

    [DataContract]
    public class RemainingOneToMany
    {
        [DataMember(Name = "e")]
        public string Entity { get; set; }
        [DataMember(Name = "a")]
        public string Attribute { get; set; }
    }
}
