using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DuplicateDetection.Plugins.Helpers
{
    // What one undo returns, read by the Approvals view. The member names are
    // serialised as given, so the strings that already shipped still read
    // correctly.
    [DataContract]
    public class MergeUndoResult
    {
        /// <summary>
        /// The serialised names come from DataMember, not from the properties. Renaming a property
        /// is harmless, but changing Name breaks readers.
        /// </summary>
        [DataMember(Name = "outcome")]
        public string Outcome { get; set; }

        [DataMember(Name = "name")] // nullable
        public string Name { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "fieldsRestored")]
        public int FieldsRestored { get; set; }

        [DataMember(Name = "fieldsLeft")]
        public int FieldsLeft { get; set; }

        [DataMember(Name = "recordsBack")]
        public int RecordsBack { get; set; }

        [DataMember(Name = "recordsLeft")]
        public int RecordsLeft { get; set; }

        [DataMember(Name = "linksBack")]
        public int LinksBack { get; set; }

        [DataMember(Name = "linksLeft")]
        public int LinksLeft { get; set; }

        // The record's own state.
        [DataMember(Name = "stateLeft", EmitDefaultValue = false)]
        public bool StateLeft { get; set; }

        /// <summary>
        /// Without DataMember, the data contract serializer neither writes nor reads this property.
        /// </summary>
        public MergeUndoProgress Progress { get; set; }

        [DataMember(Name = "notes")]
        public List<string> Notes { get; set; } = new List<string>();
    }

    // A point inside the move list an undo stopped at. token identifies
    // the merge that stopped it, so a progress that outlived its merge is dismissed
    // rather than honoured.
    [DataContract]
    public class MergeUndoProgress
    {
        // Stable member names: the Approvals view reads these with a JSON reader
        // and writes them back, so the source-level names carry no meaning here.
        [DataMember(Name = "id")]
        public string HistoryId { get; set; }

        // token: the merge this progress belongs to.
        [DataMember(Name = "token")]
        public string Token { get; set; }

        [DataMember(Name = "step")]
        public int Step { get; set; }

        [DataMember(Name = "entry")]
        public int Entry { get; set; }

        [DataMember(Name = "offset")]
        public int Offset { get; set; }

        // And the result that stopped it.
        [DataMember(Name = "result")]
        public MergeUndoResult Result { get; set; }
    }
}
