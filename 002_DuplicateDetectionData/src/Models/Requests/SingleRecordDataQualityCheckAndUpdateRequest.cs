using System;
using System.Linq;
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Requests
{
    /// <summary>
    /// the request for data quality check of a single record (that fires from the record dialogs)
    /// </summary>
    [DataContract]
    public class SingleRecordDataQualityCheckAndUpdateRequest
    {
        /// <summary>
        /// the name of the entity
        /// </summary>
        [DataMember]
        public string Entity { get; set; }

        /// <summary>
        /// the id of the record
        /// </summary>
        [DataMember]
        public Guid RecordId { get; set; }
    }
}
