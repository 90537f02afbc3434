using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Requests
{
    /// <summary>
    /// the request for the get labels for area operation
    /// </summary>
    [DataContract]
    public class GetLabelsForAreaRequest
    {
        /// <summary>
        /// the area to get the translations for
        /// </summary>
        [DataMember(Name = "area")]
        public string Area { get; set; }

        /// <summary>
        /// the LCID of language to use
        /// </summary>
        [DataMember(Name = "lcid")]
        public int Lcid { get; set; }
    }
}
