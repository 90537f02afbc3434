using System;
using System.Linq;

namespace DuplicateDetection.Data.Models.Requests
{
    /// <summary>
    /// contains the logic for mapping a URL's order & ordertype parameters
    /// to typed sort values
    /// </summary>
    /// <remarks>Also used in <see cref="MergeBulkRequest"/> & <see cref="GetResultDupesRequest"/></remarks>
    public class SortOrderHelper
    {
        /// <summary>
        /// parses the supported order values
        /// </summary>
        /// <param name="order">from the API</param>
        /// <returns></returns>
        public static SortOrder ParseOrder(string order)
        {
            // Matching is exact and case sensitive, so "Time_Desc" is rejected. A null order
            // matches no case and ends in the default branch.
            switch (order)
            {
                case "time_desc":
                    return SortOrder.TimeDescending;

                case "time_asc":
                    return SortOrder.TimeAscending;

                case "count_desc":
                    return SortOrder.CountDescentding;

                case "count_asc":
                    return SortOrder.CountAscending;

                default:
                    // There is no fallback order. Anything outside the four strings, including
                    // null, throws with paramName order.
                    throw new ArgumentOutOfRangeException(nameof(order), $"{order} is not a valid value");
            }
        }

        /// <summary>
        /// parses the order type value
        /// </summary>
        /// <param name="order">from the API</param>
        /// <param name="orderType">from the API</param>
        /// <returns></returns>
        public static SortOrderType ParseOrderType(string order, string orderType)
        {
            // Order is validated first, so an invalid order throws with paramName order before
            // orderType is even looked at.
            var parsedOrder = ParseOrder(order);

            switch (orderType)
            {
                // Time-based types accept only time_asc or time_desc.
                case "createdon":
                    // check if the order does not match
                    if (parsedOrder != SortOrder.TimeAscending && parsedOrder != SortOrder.TimeDescending)
                    {
                        throw new ArgumentOutOfRangeException(nameof(orderType), $"{orderType} is not a valid for order " + order);
                    }
                    return SortOrderType.CreatedOn;

                case "modifiedon":
                    // check if the order does not match
                    if (parsedOrder != SortOrder.TimeAscending && parsedOrder != SortOrder.TimeDescending)
                    {
                        throw new ArgumentOutOfRangeException(nameof(orderType), $"{orderType} is not a valid for order " + order);
                    }
                    return SortOrderType.ModifiedOn;

                // Count-based types accept only count_asc or count_desc, e.g. activities with
                // count_asc returns Activities, while activities with time_desc throws.
                case "activities":
                    // check if the order does not match
                    if (parsedOrder != SortOrder.CountAscending && parsedOrder != SortOrder.CountDescentding)
                    {
                        throw new ArgumentOutOfRangeException(nameof(orderType), $"{orderType} is not a valid for order " + order);
                    }
                    return SortOrderType.Activities;

                case "filledfields":
                    // check if the order does not match
                    if (parsedOrder != SortOrder.CountAscending && parsedOrder != SortOrder.CountDescentding)
                    {
                        throw new ArgumentOutOfRangeException(nameof(orderType), $"{orderType} is not a valid for order " + order);
                    }
                    return SortOrderType.FilledFields;

                case "dataqualityscore":
                    // check if the order does not match
                    if (parsedOrder != SortOrder.CountAscending && parsedOrder != SortOrder.CountDescentding)
                    {
                        throw new ArgumentOutOfRangeException(nameof(orderType), $"{orderType} is not a valid for order " + order);
                    }
                    return SortOrderType.DataQualityScore;


                // An unknown or null orderType throws here, but only after order itself has
                // parsed.
                default:
                    throw new ArgumentOutOfRangeException(nameof(orderType), $"{orderType} is not a valid value");
            }
        }

        /// <summary>
        /// the sorting order value
        /// </summary>
        public enum SortOrder
        {
            /// <summary>
            /// descending time order
            /// </summary>
            TimeDescending = 0,

            /// <summary>
            /// asceinding time order
            /// </summary>
            TimeAscending = 1,

            /// <summary>
            /// descending count order
            /// </summary>
            CountDescentding = 2,

            /// <summary>
            /// ascending count order
            /// </summary>
            CountAscending = 3,
        }

        /// <summary>
        /// the sorting order sort type value
        /// </summary>
        public enum SortOrderType
        {
            /// <summary>
            /// when the record was created
            /// </summary>
            CreatedOn = 0,

            /// <summary>
            /// when the record was modified
            /// </summary>
            ModifiedOn = 1,

            /// <summary>
            /// number of activities
            /// </summary>
            Activities = 2,

            /// <summary>
            /// number of filled fields
            /// </summary>
            FilledFields = 3,

            /// <summary>
            /// sort by data quality score
            /// </summary>
            DataQualityScore = 4,
        }
    }
}
