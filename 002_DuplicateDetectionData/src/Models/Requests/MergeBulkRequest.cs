using DuplicateDetection.Data.Operations;
using System;
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Requests
{
    /// <summary>
    /// merge request for bulk operations <see cref="MergeBulkOperation"/>
    /// </summary>
    [DataContract]
    public class MergeBulkRequest
    {
        /// <summary>
        /// the id of the bulk operation
        /// </summary>
        [DataMember]
        public Guid BulkOperationId { get; set; }

        /// <summary>
        /// the sort order (e.g. time_desc, count_asc)
        /// </summary>
        [DataMember]
        public string Order { get; set; }

        /// <summary>
        /// parses the <see cref="Order"/> to something more typed
        /// </summary>
        public SortOrderHelper.SortOrder OrderParsed
        {
            // Reading this before Order is set throws, because a null Order falls through to the
            // default case in ParseOrder.
            get
            {
                // This is not a DataMember, so the serializer skips it. Every read parses Order
                // again, and an unknown value throws ArgumentOutOfRangeException instead of
                // falling back to a default order.
                return SortOrderHelper.ParseOrder(this.Order);
            }
        }

        /// <summary>
        /// the sort order type (e.g. createdon, activities)
        /// </summary>
        [DataMember]
        public string OrderType { get; set; }

        /// <summary>
        /// parses the <see cref="OrderType"/> into somethign more typed
        /// </summary>
        public SortOrderHelper.SortOrderType OrderTypeParsed
        {
            // It depends on both Order and OrderType, so both must be set and valid before this is
            // read.
            get
            {
                // Order is parsed first and must be valid even when only the type is wanted.
                // createdon and modifiedon pair only with time_asc or time_desc, while activities,
                // filledfields and dataqualityscore pair only with count_asc or count_desc, e.g.
                // modifiedon with count_desc throws.
                return SortOrderHelper.ParseOrderType(this.Order, this.OrderType);
            }
        }

        /// <summary>
        /// indicates if the operation should try to merge related records
        /// </summary>
        [DataMember]
        public bool IncludeRelated { get; set; }

        /// <summary>
        /// indicates if the operation should skip any errors and continue
        /// </summary>
        [DataMember]
        public bool SkipErrors { get; set; }

        /// <summary>
        /// indicates if the operation should stop after the first error
        /// </summary>
        [DataMember]
        public bool AbortOnMergeError { get; set; }

        /// <summary>
        /// the inactive state of the master
        /// </summary>
        [DataMember]
        public int InactiveState { get; set; }

        /// <summary>
        /// the inactive status of the master
        /// </summary>
        [DataMember]
        public int InactiveStatus { get; set; }

        /// <summary>
        /// array of fields that should be used
        /// </summary>
        [DataMember]
        public string[] Fields { get; set; }

        /// <summary>
        /// the Filter Fetch XML to sort the related entities with
        /// </summary>
        [DataMember]
        public string MergeOrderFetchXmlFilter { get; set; }

        /// <summary>
        /// the one to many relationships
        /// </summary>
        [DataMember]
        public OneToManyRelationship[] IncludeOneToMany { get; set; }

        /// <summary>
        /// the many to many relationships
        /// </summary>
        [DataMember]
        public string[] IncludeManyToMany { get; set; }

        /// <summary>
        /// holds more information whether sync plugins, flows etc should be bypassed
        /// </summary>
        [DataMember]
        public BypassExecutionSettings BypassExecutionSettings { get; set; }

        /// <summary>
        /// <see cref="MergeRequest.ExtraLogging"/>
        /// </summary>
        [DataMember]
        public bool ExtraLogging { get; set; }

        /// <summary>
        /// a shared objet for all calls within a concrete bulk operation object (prefetched settings, etc)
        /// </summary>
        [DataMember]
        public MergeDataCache Cache { get; set; } = new MergeDataCache();

        /// <summary>
        /// provides an explicit name of the candidate to address its primary id attribute
        /// if not set it will reuse the same name as target
        /// </summary>
        [DataMember]
        public string TargetPrimaryIdAttribute { get; set; }

        /// <summary>
        /// when provided it defined the explicit score groups that can be merged
        /// </summary>
        [DataMember]
        public int[] MatchedGroups { get; set; }

        /// <summary>
        /// if there is a minimal match score that is different than 100
        /// </summary>
        [DataMember]
        public int? MinScore { get; set; }

        /// <summary>
        /// if not set uses the organization level
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool? KeepHistory { get; set; }

        /// <summary>
        /// the job id to log to
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public Guid? MergeJobId { get; set; }

        /// <summary>
        /// the automerge rule id (when in play)
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public Guid? AutoMergeRuleId { get; set; }
    }
}
