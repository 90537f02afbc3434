using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
    /// <summary>
    /// the response object of the <see cref="DuplicateDetection.Data.Operations.GetLocalizedAttributesNamesOperation"/>
    /// </summary>
    [DataContract]
    public class GetLocalizedAttributesNamesResponse
    {
        /// <summary>
        /// an array of attributes,names pairs
        /// </summary>
        [DataMember(Name = "names")]
        public LocalizedName[] Names { get; set; }

        #region Hidden Mini-Classes

        /// <summary>
        /// an entry maping an attributes key to a display name
        /// </summary>
        [DataContract]
        public class LocalizedName
        {
            /// <summary>
            /// the attribute (logical name)
            /// </summary>
            [DataMember(Name = "attribute")]
            public string Attribute { get; set; }

            /// <summary>
            /// the name
            /// </summary>
            [DataMember(Name = "name")]
            public string Name { get; set; }
        }

        #endregion
    }
}
