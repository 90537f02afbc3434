using System;
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Requests
{
    /// <summary>
    /// the request object for the CraeteBulkOperation
    /// </summary>
    [DataContract]
    public class CreateBulkOperationRequest
    {
        /// <summary>
        /// the rule the user has selected, is part fo matchcode, dedup, sync condeig etc
        /// </summary>
        [DataMember]
        public Guid RuleId { get; set; }

        /// <summary>
        /// the client's date and time
        /// </summary>
        [DataMember]
        public string ClientDateAndTime { get; set; }

        /// <summary>
        /// optional record ids to filter to
        /// </summary>
        [DataMember]
        public string RecordsIdFilter { get; set; }

        /// <summary>
        /// optional fetchxml filter/view id
        /// </summary>
        [DataMember]
        public string FilteringViewId { get; set; }

        /// <summary>
        /// optional user id to scope the operation to
        /// </summary>
        [DataMember]
        public string ScopeUserId { get; set; }
    }
}
