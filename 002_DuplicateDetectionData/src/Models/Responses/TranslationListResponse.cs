using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
    /// <summary>
    /// a single translation item returned in the list response
    /// </summary>
    [DataContract]
    public class TranslationItem
    {
        /// <summary>
        /// the id of the translation
        /// </summary>
        [DataMember(Name = "id")]
        public string Id { get; set; }

        /// <summary>
        /// indicating if the translation should be active
        /// </summary>
        [DataMember(Name = "active")]
        public bool Active { get; set; }

        /// <summary>
        /// the translation area they belong to
        /// </summary>
        [DataMember(Name = "area")]
        public string Area { get; set; }

        /// <summary>
        /// the translation identifier
        /// </summary>
        [DataMember(Name = "identifier")]
        public string Identifier { get; set; }

        /// <summary>
        /// the tanslation text
        /// </summary>
        [DataMember(Name = "text")]
        public string Text { get; set; }

        /// <summary>
        /// the language LCID
        /// </summary>
        [DataMember(Name = "locale")]
        public int Locale { get; set; }

        /// <summary>
        /// the language ISO code
        /// </summary>
        [DataMember(Name = "language")]
        public string Language { get; set; }

        /// <summary>
        /// a list of phonetic field issues
        /// </summary>
        [DataMember(Name = "issues")]
        public PhoneticFieldIssue[] Issues { get; set; }

    }

    /// <summary>
    /// a translation list response
    /// </summary>
    [DataContract]
    public class TranslationListResponse
    {
        /// <summary>
        /// the error, if any
        /// </summary>
        [DataMember(Name = "error")]
        public string Error { get; set; }

        /// <summary>
        /// a list of translations
        /// </summary>
        [DataMember(Name = "translations")]
        public TranslationItem[] Translations { get; set; }

        /// <summary>
        /// a list of available languages
        /// </summary>
        [DataMember(Name = "languages")]
        public TranslationLanguage[] Languages { get; set; }

        /// <summary>
        /// additional notes
        /// </summary>
        [DataMember(Name = "notes")]
        public string[] Notes { get; set; }

    }

    /// <summary>
    /// an entry for each available language
    /// </summary>
    [DataContract]
    public class TranslationLanguage
    {
        /// <summary>
        /// the lcid of the language
        /// </summary>
        [DataMember(Name = "locale")]
        public int Locale { get; set; }

        /// <summary>
        /// the name of the language
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// the number of translations for that language
        /// </summary>
        [DataMember(Name = "count")]
        public int Count { get; set; }
    }
}
