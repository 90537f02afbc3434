using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
    /// <summary>
    /// the response from <see cref="DuplicateDetection.Data.Operations.GetInactiveStatusesOperation"/>
    /// </summary>
    [DataContract]
    public class GetInactiveStatusesResponse
    {
        /// <summary>
        /// the statuses
        /// </summary>
        [DataMember]
        public InactiveStatus[] Statuses { get; set; }

        #region Hidden Types

        /// <summary>
        /// an inactive status entry
        /// </summary>
        [DataContract]
        public class InactiveStatus
        {
            /// <summary>
            /// the state code
            /// </summary>
            [DataMember]
            public int StateCode { get; set; }

            /// <summary>
            /// the status code value
            /// </summary>
            [DataMember]
            public int StatusCode { get; set; }

            /// <summary>
            /// the status code name
            /// </summary>
            [DataMember]
            public string StatusName { get; set; }
        }

        #endregion
    }
}
