using System;
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Requests
{
    /// <summary>
    /// the request object for Finalize manual merge operation (what to do once the mers is done)
    /// </summary>
    [DataContract]
    public class ManualMergeFromBulkResultFinalizeRequest
    {
        /// <summary>
        /// the bulk result with the result
        /// </summary>
        [DataMember]
        public Guid BulkResultId { get; set; }

        /// <summary>
        /// the master id
        /// </summary>
        [DataMember]
        public Guid MasterId { get; set; }

        /// <summary>
        /// indicates if the merge has failed
        /// </summary>
        [DataMember]
        public bool HadError { get; set; }
    }
}
