using System;
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
    /// <summary>
    /// the data needed to build the merge table
    /// </summary>
    [DataContract]
    public class GetMergeTableDataResponse
    {
        /// <summary>
        /// all records that are part of the result, their order is not guaranteed
        /// </summary>
        [DataMember]
        public MergeRecord[] Records { get; set; }

        /// <summary>
        /// info about whic relationships can be merged
        /// </summary>
        [DataMember]
        public GetRelationshipsResponse Relations { get; set; }

        /// <summary>
        /// holds a collection of information about the status&state values to use
        /// when merging
        /// </summary>
        [DataMember]
        public GetInactiveStatusesResponse InactiveStatuses { get; set; }

        /// <summary>
        /// some global settings for the rule being used
        /// </summary>
        [DataMember]
        public MergeRuleConfig RuleConfig { get; set; }

        #region Hidden Nested Types

        /// <summary>
        /// a single field (something like a single value within a record)
        /// </summary>
        [DataContract]
        public class MergeField
        {
            /// <summary>
            /// the schema name 
            /// </summary>
            [DataMember]
            public string SchemaName { get; set; }

            /// <summary>
            /// the display name
            /// </summary>
            [DataMember]
            public string DisplayName { get; set; }

            /// <summary>
            /// the value (stored as a string)
            /// </summary>
            [DataMember]
            public string FormattedValue { get; set; }
        }

        /// <summary>
        /// a single record
        /// </summary>
        [DataContract]
        public class MergeRecord
        {
            /// <summary>
            /// the id of the record
            /// </summary>
            [DataMember]
            public Guid Id { get; set; }

            /// <summary>
            /// the array of fields that are filled in
            /// </summary>
            [DataMember]
            public MergeField[] Fields { get; set; }

            /// <summary>
            /// the quality score for this record
            /// </summary>
            [DataMember]
            public int? QualityScore { get; set; }
        }

        /// <summary>
        /// the merge settings of the rule
        /// </summary>
        [DataContract]
        public class MergeRuleConfig
        {
            /// <summary>
            /// should the merge skip sync plugins on the master
            /// </summary>
            [DataMember]
            public bool SkipSyncPlugins { get; set; }

            /// <summary>
            /// should the merge skip async plugins on the target (and related)
            /// </summary>
            [DataMember]
            public bool SkipAsyncPlugins { get; set; }

            /// <summary>
            /// should the merge skip power automate flows
            /// </summary>
            [DataMember]
            public bool SkipPowerAutomate { get; set; }

            /// <summary>
            /// should an extra logging / stop merge etc. be done
            /// </summary>
            [DataMember]
            public bool ExtraLogging { get; set; }

            /// <summary>
            /// the filters to use when merging
            /// </summary>
            [DataMember]
            public string[] Filters { get; set; }

        }

        #endregion
    }
}
