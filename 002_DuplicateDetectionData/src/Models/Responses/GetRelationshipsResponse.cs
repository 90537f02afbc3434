using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
    /// <summary>
    /// the response from the GetRelationshipsOperation
    /// </summary>
    [DataContract]
    public class GetRelationshipsResponse
    {
        /// <summary>
        /// list of one-to-many relationships that can be merged
        /// </summary>
        [DataMember]
        public OneToManyRelationship[] OneToMany { get; set; }

        /// <summary>
        /// list of many-to-many relationship that can be merged
        /// </summary>
        [DataMember]
        public string[] ManyToMany { get; set; }
    }
}
