namespace DuplicateDetection.Plugins.Helpers.MatchKeys
{
    /// <summary>
    /// The two keys a value is stored under: the primary key and an alternate reading of the same value.
    /// </summary>
    public class MatchKeyPair
    {
        /// <summary>
        /// The shared pair for a value with nothing to key: Primary "", no alternate. Callers compare with it by reference and
        /// never change it.
        /// </summary>
        public static readonly MatchKeyPair Empty = new MatchKeyPair("", null, false);

        private MatchKeyPair(string primary, string alternate, bool validated)
        {
            Primary = primary;
            Alternate = alternate;
            Validated = validated;
        }

        /// <summary>The key stored in the key column. Settable, so a pair can be cut or reordered in place.</summary>
        public string Primary { get; set; }

        /// <summary>The other reading, stored in the alternate column; may be null or equal to Primary.</summary>
        public string Alternate { get; set; }

        /// <summary>True only when a registration number passed its national checksum.</summary>
        public bool Validated { get; private set; }

        /// <summary>A new pair on every call.</summary>
        public static MatchKeyPair Of(string primary, string alternate, bool validated)
        {
            return new MatchKeyPair(primary, alternate, validated);
        }
    }
}
