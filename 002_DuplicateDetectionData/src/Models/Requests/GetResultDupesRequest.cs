using System;
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Requests
{
    /// <summary>
    /// the request for getting a list of duplicates
    /// </summary>
    [DataContract]
    public class GetResultDupesRequest
    {
        /// <summary>
        /// the bulk result
        /// </summary>
        [DataMember]
        public Guid ResultId { get; set; }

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
            // Reading this before Order is set throws, because a null Order matches no case in
            // ParseOrder.
            get
            {
                // It re-parses on every read and is not a DataMember, so it never goes over the
                // wire.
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
            get
            {
                // Order must be valid as well, e.g. createdon with count_asc throws.
                return SortOrderHelper.ParseOrderType(this.Order, this.OrderType);
            }
        }
    }
}
