/*
 * Keeps one Guid with four precomputed spellings: lowercase with hyphens, lowercase in braces, and
 * the uppercase form of each.
 */
using System;

namespace DuplicateDetection.Plugins.Helpers
{
    public class GuidStringifier
    {
        public Guid Guid { get; set; }
        public string Guid1 { get; private set; }
        public string Guid2 { get; private set; }
        public string Guid3 { get; private set; }
        public string Guid4 { get; private set; }

        public GuidStringifier(string guid) : this(new Guid(guid))
        { }
        public GuidStringifier(Guid guid)
        {
            this.Guid = guid;
            this.Guid1 = guid.ToString("D").ToLowerInvariant();
            this.Guid2 = guid.ToString("B").ToLowerInvariant();
            this.Guid3 = this.Guid1.ToUpperInvariant();
            this.Guid4 = this.Guid2.ToUpperInvariant();
        }

        public bool IsEqual(Guid guid)
        {
            return guid == this.Guid;
        }

        public bool IsEqual(string guid)
        {
            try
            {
                // Parsing makes the match ignore case and braces, so braced and plain hyphenated
                // text both match; null or unparseable text gives false.
                return Guid.Parse(guid) == Guid;
            }
            catch
            {
                return false;
            }
        }
    }
}
