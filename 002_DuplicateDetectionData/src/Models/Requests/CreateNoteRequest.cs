using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Requests
{
    /// <summary>
    /// the request for the CreateNote operation
    /// </summary>
    [DataContract]
    public class CreateNoteRequest
    {
        /// <summary>
        /// the body of the (html) note
        /// </summary>
        [DataMember]
        public string DocumentBody { get; set; }
    }
}
