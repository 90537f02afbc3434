/*
 * Records what one merge moved off the duplicate: re-parented ids, association and list
 * memberships, activity parties and NotMoved ids. It counts that work, splits it into bounded
 * pieces, and turns it to and from a compact string. Split sizes its pieces in the same units that
 * Units counts. ToPayload and FromPayload round-trip through JSON, and FromPayload replaces any
 * list that comes back null with an empty one, so callers can iterate without checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.Plugins.Helpers
{
    // The ledger of everything one merge touched, so a failed merge knows what to put back.
    // It is stored as gzip-compressed, base64-encoded JSON.
    [DataContract]
    public class MergeLog
    {
        /// <summary>
        /// The one-letter member names are what the stored JSON uses; renaming one stops payloads
        /// already stored from filling that list.
        /// </summary>
        [DataMember(Name = "r", EmitDefaultValue = false)]
        public List<ReparentEntry> Reparented { get; set; } = new List<ReparentEntry>();

        [DataMember(Name = "a", EmitDefaultValue = false)]
        public List<AssociationEntry> Associations { get; set; } = new List<AssociationEntry>();

        [DataMember(Name = "l", EmitDefaultValue = false)]
        public List<ListEntry> Lists { get; set; } = new List<ListEntry>();

        [DataMember(Name = "p", EmitDefaultValue = false)]
        public List<PartyEntry> Parties { get; set; } = new List<PartyEntry>();

        [DataMember(Name = "x", EmitDefaultValue = false)]
        public List<string> NotMoved { get; set; } = new List<string>();

        // How much work this log holds: every re-parented id and every other entry counts as one.
        public int Units =>
            Reparented.Sum(r => r.Ids.Count) + Associations.Count + Lists.Count + Parties.Count + NotMoved.Count;

        // Everything that moved from the duplicate.
        public int RelatedCount => Reparented.Sum(r => r.Ids.Count) + Parties.Count;

        /// <summary>
        /// Only DataMember properties are serialized, so this and the other computed counts are
        /// never stored.
        /// </summary>
        public int AssociationCount => Associations.Count + Lists.Count;

        public void AddReparented(string entity, string attribute, IEnumerable<Guid> ids)
        {
            // Ids are stored in the "N" form: 32 hex digits without hyphens or braces.
            var added = ids.Select(i => i.ToString("N")).ToList();
            // An empty id set adds nothing, so no entity and attribute pair is ever recorded with
            // an empty list.
            if (added.Count == 0)
            {
                return;
            }

            // Entries are matched by exact, case-sensitive entity and attribute. Repeated ids are
            // kept, and each one counts in Units.
            var entry = Reparented.FirstOrDefault(r => r.Entity == entity && r.Attribute == attribute);
            if (entry == null)
            {
                Reparented.Add(entry = new ReparentEntry { Entity = entity, Attribute = attribute });
            }

            entry.Ids.AddRange(added);
        }

        // Breaks this log into pieces that each hold at most maxUnits of work. A re-parented id list
        // larger than that is spread over several pieces.
        public List<MergeLog> Split(int maxUnits)
        {
            // Pieces are filled in order: re-parented ids first, then associations, lists, parties
            // and NotMoved. With maxUnits 3, a log with one entry of 5 ids and 2 associations
            // gives three pieces: 3 ids; the other 2 ids plus one association; then the last
            // association.
            var pieces = new List<MergeLog>();
            var current = new MergeLog();
            int used = 0;

            // Starts a new piece every time it is called; each caller checks used against maxUnits
            // first.
            Action FlushIfFull = () =>
            {
                pieces.Add(current);
                current = new MergeLog();
                used = 0;
            };

            foreach (var entry in Reparented)
            {
                for (var offset = 0; offset < entry.Ids.Count;)
                {
                    if (used >= maxUnits)
                    {
                        FlushIfFull();
                    }

                    // take is whichever is smaller: the room left in the current piece or the ids
                    // left in this entry. One entry can therefore be cut across pieces, with each
                    // slice keeping the same entity and attribute.
                    var take = Math.Min(maxUnits - used, entry.Ids.Count - offset);
                    current.Reparented.Add(new ReparentEntry
                    {
                        Entity = entry.Entity,
                        Attribute = entry.Attribute,
                        Ids = entry.Ids.GetRange(offset, take),
                    });

                    offset += take;
                    used += take;
                }
            }

            // Every other kind of entry costs one unit and is never split.
            foreach (var a in Associations) { if (used >= maxUnits) FlushIfFull(); current.Associations.Add(a); used++; }
            foreach (var l in Lists) { if (used >= maxUnits) FlushIfFull(); current.Lists.Add(l); used++; }
            foreach (var p in Parties) { if (used >= maxUnits) FlushIfFull(); current.Parties.Add(p); used++; }
            foreach (var id in NotMoved) { if (used >= maxUnits) FlushIfFull(); current.NotMoved.Add(id); used++; }

            // The last piece is added only if it holds something, but an empty log still yields
            // one empty piece, so the result is never an empty list.
            if (used > 0 || pieces.Count == 0)
            {
                pieces.Add(current);
            }

            return pieces;
        }

        public string ToPayload()
        {
            var json = JsonConvert.SerializeObject(this);
            var bytes = Encoding.UTF8.GetBytes(json);

            using (var output = new MemoryStream())
            {
                // The gzip stream has to be disposed before ToArray, because the final compressed
                // block and trailer are written only when it closes.
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    gzip.Write(bytes, 0, bytes.Length);
                }

                // The "gz:" prefix lets FromPayload tell compressed text from plain JSON.
                return "gz:" + Convert.ToBase64String(output.ToArray());
            }
        }

        public static MergeLog FromPayload(string payload)
        {
            // Null or empty text reads as an empty log rather than an error.
            if (string.IsNullOrEmpty(payload))
            {
                return new MergeLog();
            }

            var json = payload;
            // Text without the prefix is taken as plain JSON as it stands.
            if (payload.StartsWith("gz:", StringComparison.Ordinal))
            {
                using (var input = new MemoryStream(Convert.FromBase64String(payload.Substring(3))))
                using (var gzip = new GZipStream(input, CompressionMode.Decompress))
                using (var reader = new StreamReader(gzip, Encoding.UTF8))
                {
                    json = reader.ReadToEnd();
                }
            }

            var log = JsonConvert.DeserializeObject<MergeLog>(json);
            // Any list that deserializes as null is replaced with an empty one.
            log.Reparented = log.Reparented ?? new List<ReparentEntry>();
            log.Associations = log.Associations ?? new List<AssociationEntry>();
            log.Lists = log.Lists ?? new List<ListEntry>();
            log.Parties = log.Parties ?? new List<PartyEntry>();
            log.NotMoved = log.NotMoved ?? new List<string>();
            return log;
        }
    }

    [DataContract]
    public class ReparentEntry
    {
        [DataMember(Name = "e")]
        public string Entity { get; set; }
        [DataMember(Name = "a")]
        public string Attribute { get; set; }
        [DataMember(Name = "ids")]
        public List<string> Ids { get; set; } = new List<string>();
    }

    [DataContract]
    public class AssociationEntry
    {
        public const string SideEntity1 = "1";
        public const string SideEntity2 = "2";

        [DataMember(Name = "r")]
        public string Relationship { get; set; }
        [DataMember(Name = "e")]
        public string OtherEntity { get; set; }
        [DataMember(Name = "id")]
        public string OtherId { get; set; }
        [DataMember(Name = "d")]
        public bool RemovedFromSource { get; set; }
        [DataMember(Name = "t")]
        public bool AddedToTarget { get; set; }
        /// <summary>
        /// Side is left out of the JSON when it is null.
        /// </summary>
        [DataMember(Name = "s", EmitDefaultValue = false)]
        public string Side { get; set; }
    }

    [DataContract]
    public class ListEntry
    {
        [DataMember(Name = "id")]
        public string ListId { get; set; }
        [DataMember(Name = "d")]
        public bool RemovedFromSource { get; set; }
        [DataMember(Name = "t")]
        public bool AddedToTarget { get; set; }
    }

    [DataContract]
    public class PartyEntry
    {
        [DataMember(Name = "e")]
        public string ActivityEntity { get; set; }
        [DataMember(Name = "id")]
        public string ActivityId { get; set; }
        [DataMember(Name = "f")]
        public string Field { get; set; }
        /// <summary>
        /// TargetWasThere is written only when true; a missing value reads back as false.
        /// </summary>
        [DataMember(Name = "t", EmitDefaultValue = false)]
        public bool TargetWasThere { get; set; }
    }

    // One field's value before and after a change.
    [DataContract]
    public class FieldChange
    {
        [DataMember(Name = "a")] public string Attribute { get; set; }
        [DataMember(Name = "b")] public string Before { get; set; }
        [DataMember(Name = "n")] public string After { get; set; }
        /// <summary>
        /// Unrecorded, too, is written only when true.
        /// </summary>
        [DataMember(Name = "u", EmitDefaultValue = false)] public bool Unrecorded { get; set; }
    }

    [DataContract]
    public class FieldChangeList
    {
        [DataMember(Name = "f")] public List<FieldChange> Fields { get; set; } = new List<FieldChange>();
    }
}
