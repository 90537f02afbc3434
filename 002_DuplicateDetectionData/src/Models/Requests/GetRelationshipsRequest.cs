using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Requests
{
    /// <summary>
    /// the request object for retrieving a single entity's relationships
    /// </summary>
    [DataContract]
    public class GetRelationshipsRequest
    {
        /// <summary>
        /// the schema name of the entity
        /// </summary>
        [DataMember]
        public string EntitySchemaName { get; set; }
    }
}
