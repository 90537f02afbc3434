using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
    /// <summary>
    /// the response object from the merge operation
    /// </summary>
    [DataContract]
    public class MergeResponse
    {
        /// <summary>
        /// if there was a problem with the operation
        /// </summary>
        [DataMember]
        public bool HasError { get; set; }

        /// <summary>
        /// the details of the error
        /// </summary>
        [DataMember]
        public string ErrorDetails { get; set; }

        /// <summary>
        /// the caches for shared bits
        /// </summary>
        [DataMember]
        public MergeDataCache Cache { get; set; }
        
        /// <summary>
        /// when cleanup fails, this will hold the note for the user
        /// </summary>
        [DataMember]
        public string RestNote { get; set; }
    }
}
