namespace DuplicateDetection.Plugins.Helpers.Metaphone
{
    /// <summary>
    /// The primary and alternate phonetic keys of one value.
    /// </summary>
    public class PhoneticKeys
    {
        public string Primary { get; set; }

        public string Alternate { get; set; }
    }

    /// <summary>
    /// Phonetic ("sounds like") keys through the IMetaphone3 encoder, in the language of the match key's cow_language.
    /// </summary>
    public static class PhoneticEncoder
    {
        /// <summary>
        /// Option set values of cow_language.
        /// </summary>
        public const int English = 181470000;
        public const int German = 181470001;
        public const int Spanish = 181470002;

        public static bool IsSupportedLanguage(int language)
        {
            return language == English || language == German || language == Spanish;
        }

        /// <summary>
        /// The keys of a value, or null when the language has no encoder or the value holds nothing to encode (empty, or no
        /// letters), so callers leave stored keys as they are.
        /// </summary>
        public static PhoneticKeys Encode(int language, string value)
        {
            if (!IsSupportedLanguage(language) || string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            IMetaphone3 encoder = new PhoneticKeyEncoder(language == German ? PhoneticLanguage.German
                : language == Spanish ? PhoneticLanguage.Spanish : PhoneticLanguage.English);
            encoder.SetWord(value);
            encoder.Encode();
            var primary = encoder.GetMetaph();
            if (string.IsNullOrEmpty(primary))
            {
                return null;
            }

            return new PhoneticKeys { Primary = primary, Alternate = encoder.GetAlternateMetaph() };
        }
    }
}
