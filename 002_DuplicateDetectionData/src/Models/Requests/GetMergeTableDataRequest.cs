using System;
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Requests
{
    /// <summary>
    /// the request object for a get merge table operation
    /// </summary>
    [DataContract]
    public class GetMergeTableDataRequest
    {
        /// <summary>
        /// the name of the entity to get the data from
        /// </summary>
        [DataMember]
        public string EntitySchemaName { get; set; }

        /// <summary>
        /// the id of the rule to get the data based on
        /// </summary>
        [DataMember]
        public Guid RuleId { get; set; }

        /// <summary>
        /// the ids of the records to get data for (as the result object might not fit everything)
        /// </summary>
        [DataMember]
        public Guid[] Ids { get; set; }

        /// <summary>
        /// the first record id
        /// </summary>
        [DataMember]
        public Guid? FirstRecordId { get; set; }

        /// <summary>
        /// the LCID used for the client's languages
        /// </summary>
        [DataMember]
        public int Lcid { get; set; }
    }
}
