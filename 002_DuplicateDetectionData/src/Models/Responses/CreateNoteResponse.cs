using System;
using System.Linq;
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
    /// <summary>
    /// response from the CreateNote operation
    /// </summary>
    [DataContract]
    public class CreateNoteResponse
    {
        /// <summary>
        /// the guid (id) of the note
        /// </summary>
        [DataMember]
        public Guid NoteId { get; set; }
    }
}
