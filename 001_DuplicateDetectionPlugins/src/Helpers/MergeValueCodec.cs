using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.Plugins.Helpers
{
    /// <summary>
    /// Flattens field values to one string with a short kind prefix, and back.
    ///
    /// The kind is what decides, when decoding, whether "Yes" was a two-option Yes/No, a
    /// multi-select set, a money amount or plain text: a plain string cannot tell those apart.
    /// </summary>
    public static class MergeValueCodec
    {
        /// <summary>Flattens a field value, or returns null if it has no stable form.</summary>
        public static string Encode(object value)
        {
            // Null encodes as null, which CanEncode still counts as encodable.
            if (value == null)
            {
                return null;
            }

            // A value read through a linked table encodes the same way as the field itself.
            if (value is AliasedValue)
            {
                // An aliased value is encoded as its inner value.
                return Encode(((AliasedValue)value).Value);
            }

            // Decode splits at the first colon only, so colons in the text survive: "s:a:b"
            // decodes to "a:b".
            if (value is string)
            {
                return "s:" + (string)value;
            }

            // int, long and decimal get separate kinds so Decode returns the same CLR type.
            if (value is int)
            {
                return "i:" + ((int)value).ToString(CultureInfo.InvariantCulture);
            }

            if (value is long)
            {
                return "l:" + ((long)value).ToString(CultureInfo.InvariantCulture);
            }

            if (value is decimal)
            {
                return "d:" + ((decimal)value).ToString(CultureInfo.InvariantCulture);
            }

            if (value is double)
            {
                // Round-trip format, or a re-saved value no longer equals what was saved.
                return "f:" + ((double)value).ToString("R", CultureInfo.InvariantCulture);
            }

            if (value is bool)
            {
                return "b:" + ((bool)value ? "1" : "0");
            }

            if (value is Money)
            {
                // Only the amount is kept; a decoded Money carries no currency.
                return "m:" + ((Money)value).Value.ToString(CultureInfo.InvariantCulture);
            }

            if (value is OptionSetValue)
            {
                return "o:" + ((OptionSetValue)value).Value.ToString(CultureInfo.InvariantCulture);
            }

            // The set {3,1,2} encodes as "os:1,2,3". An empty set encodes as "os:".
            if (value is IEnumerable<OptionSetValue>)
            {
                // Sorted, so the same set always encodes the same way.
                return "os:" + string.Join(",",
                    ((IEnumerable<OptionSetValue>)value).Select(o => o.Value).OrderBy(v => v)
                        .Select(v => v.ToString(CultureInfo.InvariantCulture)));
            }

            if (value is DateTime)
            {
                // Always stored as UTC in round-trip format, ending in "Z".
                return "dt:" + ToUtc((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            }

            if (value is Guid)
            {
                return "g:" + ((Guid)value).ToString("D");
            }

            var reference = value as EntityReference;
            if (reference != null)
            {
                // The logical name is lower-cased. Only the name and id are kept, not Name or key
                // attributes.
                return "r:" + (reference.LogicalName ?? string.Empty).ToLowerInvariant() + ":" + reference.Id.ToString("D");
            }

            // Any other type has no encoding, so CanEncode is false for it.
            return null;
        }

        public static bool CanEncode(object value)
        {
            return value == null || Encode(value) != null;
        }

        /// <summary>
        /// The encoded form back to a field value. Throws on an unknown or malformed value.
        /// </summary>
        public static object Decode(string encoded)
        {
            if (encoded == null)
            {
                return null;
            }

            var separator = encoded.IndexOf(':');
            // Rejects input with no colon (-1) and input with an empty kind (0).
            if (separator < 1)
            {
                throw new FormatException("Not an encoded value: " + encoded);
            }

            var kind = encoded.Substring(0, separator);
            var body = encoded.Substring(separator + 1);
            switch (kind)
            {
                case "s":
                    return body;
                case "i":
                    return int.Parse(body, CultureInfo.InvariantCulture);
                case "l":
                    return long.Parse(body, CultureInfo.InvariantCulture);
                case "d":
                    return decimal.Parse(body, CultureInfo.InvariantCulture);
                case "f":
                    return double.Parse(body, CultureInfo.InvariantCulture);
                case "b":
                    // Any body other than "1" decodes as false rather than throwing.
                    return body == "1";
                case "m":
                    return new Money(decimal.Parse(body, CultureInfo.InvariantCulture));
                case "o":
                    return new OptionSetValue(int.Parse(body, CultureInfo.InvariantCulture));
                case "os":
                    // The type is looked up by name; when it cannot be found, decoding this kind
                    // throws.
                    var type = typeof(OptionSetValue).Assembly.GetType("Microsoft.Xrm.Sdk.OptionSetValueCollection");
                    if (type == null)
                    {
                        throw new FormatException("Multi-select choices are not supported here.");
                    }

                    var collection = (ICollection<OptionSetValue>)Activator.CreateInstance(type);
                    // Empty entries are dropped, so "os:" decodes to an empty collection.
                    foreach (var part in body.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        collection.Add(new OptionSetValue(int.Parse(part, CultureInfo.InvariantCulture)));
                    }

                    return collection;
                case "dt":
                    // RoundtripKind keeps the "Z", so the result is UTC-kind.
                    return DateTime.Parse(body, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();
                case "g":
                    return Guid.Parse(body);
                case "r":
                    // Last colon, because a Guid in "D" format has no colons: "r:account:<guid>"
                    // splits after "account".
                    var split = body.LastIndexOf(':');
                    if (split < 1)
                    {
                        throw new FormatException("Not an encoded lookup: " + encoded);
                    }

                    return new EntityReference(body.Substring(0, split), Guid.Parse(body.Substring(split + 1)));
            }

            throw new FormatException("Unknown value kind '" + kind + "'.");
        }

        // Local values are converted to UTC; any other kind is taken as UTC as it stands.
        private static DateTime ToUtc(DateTime value)
        {
            // Unspecified values are relabelled as UTC without shifting, so 10:00 unspecified
            // becomes 10:00 UTC.
            if (value.Kind == DateTimeKind.Local)
            {
                return value.ToUniversalTime();
            }

            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }
    }
}
