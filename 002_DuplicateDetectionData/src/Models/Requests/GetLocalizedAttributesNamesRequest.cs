using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Requests
{
    /// <summary>
    /// the request object of the <see cref="DuplicateDetection.Data.Operations.GetLocalizedAttributesNamesOperation"/>
    /// </summary>
    [DataContract]
    public class GetLocalizedAttributesNamesRequest
    {
        /// <summary>
        /// the logical name of the entity in question
        /// </summary>
        [DataMember(Name = "entity")]
        public string Entity { get; set; }

        /// <summary>
        /// the logical names of the attributes, whose localized display names are requested
        /// </summary>
        [DataMember(Name ="attributes")]
        public string[] Attributes { get; set; }
    }
}
