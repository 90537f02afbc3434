using System;
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
    /// <summary>
    /// the response for single merge in a bulk operation
    /// </summary>
    [DataContract]
    public class MergeBulkResponse
    {
        /// <summary>
        /// if there more results in the resultset to process (left to do)
        /// </summary>
        [DataMember]
        public bool HasMoreResults { get; set; }

        /// <summary>
        /// the target id guid
        /// </summary>
        [DataMember]
        public Guid TargetId { get; set; }

        /// <summary>
        /// the source id guid
        /// </summary>
        [DataMember]
        public Guid SourceId { get; set; }

        /// <summary>
        /// the name of the target record
        /// </summary>
        [DataMember]
        public string TargetName { get; set; }

        /// <summary>
        /// the name of the source record
        /// </summary>
        [DataMember]
        public string SourceName { get; set; }

        /// <summary>
        /// indicates whether an error has occurred
        /// </summary>
        [DataMember]
        public bool HasError { get; set; }

        /// <summary>
        /// the error details
        /// </summary>
        [DataMember]
        public string ErrorDetails { get; set; }

        /// <summary>
        /// the cache with the matrix state of the recordsets
        /// </summary>
        [DataMember]
        public MergeDataCache Cache { get; set; }

        /// <summary>
        /// set if an error with SkipErrors = false has occurred
        /// </summary>
        [DataMember]
        public string StopNote { get; set; }

        /// <summary>
        /// set if not the entire recordset was merged and there was no error - a note will be created
        /// </summary>
        [DataMember]
        public string RestNote { get; set; }
    }
}
