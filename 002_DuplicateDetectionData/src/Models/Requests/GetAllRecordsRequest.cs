using System;
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Requests
{
    /// <summary>
    /// <see cref="DuplicateDetection.Data.Operations.GetAllRecordsOperation"/>
    /// </summary>
    [DataContract]
    public class GetAllRecordsRequest
    {
        /// <summary>
        /// the name of the entity to get the records for
        /// </summary>
        [DataMember]
        public string EntitySchemaName { get; set; }

        /// <summary>
        /// the id of the bulk operation of the records
        /// </summary>
        [DataMember]
        public Guid BulkOperationId { get; set; }

        /// <summary>
        /// optional pagenumber to continue from 
        /// </summary>
        [DataMember]
        public int? ContinueFromPageNumber { get; set; }

        /// <summary>
        /// optional paging cookie to continue from 
        /// </summary>
        [DataMember]
        public string ContinueFromPagingCookie { get; set; }
    }
}
