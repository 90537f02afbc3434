using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DuplicateDetection.Data.Models.Responses;

namespace DuplicateDetection.Plugins.Helpers.MatchKeys
{
    /// <summary>
    /// Text, phone, email, domain, registration-number and company-name transforms that turn raw field values into matching keys.
    /// </summary>
    public static class MatchKeyTransforms
    {
        /// <summary>
        /// The folded name in two readings: the primary with special letters reduced to a base letter (Ø to O, Ü to U), the alternate with them spelt out
        /// (Ø to OE, Å to AA, Ü to UE). Both are uppercase, without diacritics, with every run of non-alphanumeric characters squeezed to one space.
        /// </summary>
        /// <param name="value">The value to fold. Null or blank folds to the empty pair.</param>
        /// <returns>The folded pair; both readings may be empty for input that is nothing but punctuation.</returns>
        public static MatchKeyPair Fold(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return MatchKeyPair.Empty;
            }

            // Uppercase first, because both letter tables are keyed by uppercase characters and a
            // lowercase ø is mapped only once it has become Ø. ToUpperInvariant leaves ß as it is,
            // which is why ß has its own entries.
            var upper = value.ToUpperInvariant();
            // Both readings start from the same uppercase text. The tables run before StripMarks
            // because canonical decomposition would split Ä into A plus a mark, and the spelt-out
            // AE could then no longer be produced. "Müller" gives MULLER and MUELLER; "Ærø" gives
            // AERO and AEROE.
            return MatchKeyPair.Of(Squeeze(StripMarks(Expand(upper, ReducedLetters))),
                Squeeze(StripMarks(Expand(upper, ExpandedLetters))), false);
        }

        /// <summary>
        /// Letters with no canonical decomposition (Ø, Æ, Ł, Đ) must be listed here, or they pass
        /// StripMarks unchanged. Letters that do decompose (Ä, Ö, Ü, Å) are left out, so the
        /// reduced reading drops only their mark.
        /// </summary>
        private static readonly Dictionary<char, string> ReducedLetters = new Dictionary<char, string>
        {
            { 'Ø', "O" }, { 'Æ', "AE" }, { 'Œ', "OE" }, { 'ß', "SS" }, { 'ẞ', "SS" }, { 'Đ', "D" }, { 'Ð', "D" }, { 'Þ', "TH" },
            { 'Ł', "L" }, { 'Ħ', "H" }, { 'Ŋ', "N" }, { 'I', "I" }, { 'İ', "I" }, { 'Ĳ', "IJ" }, { 'Ə', "E" },
        };

        /// <summary>
        /// The same letters as ReducedLetters plus the umlauts and Å, whose spelt-out forms would
        /// be lost if StripMarks saw them first.
        /// </summary>
        private static readonly Dictionary<char, string> ExpandedLetters = new Dictionary<char, string>
        {
            { 'Ø', "OE" }, { 'Æ', "AE" }, { 'Å', "AA" }, { 'Ä', "AE" }, { 'Ö', "OE" }, { 'Ü', "UE" }, { 'Œ', "OE" }, { 'ß', "SS" },
            { 'ẞ', "SS" }, { 'Đ', "DJ" }, { 'Ð', "DH" }, { 'Þ', "TH" }, { 'Ł', "L" }, { 'Ħ', "H" }, { 'Ŋ', "NG" }, { 'I', "I" },
            { 'İ', "I" }, { 'Ĳ', "IJ" }, { 'Ə', "E" },
        };

        /// <summary>
        /// One character may grow into two, so the result can be longer than the input.
        /// </summary>
        private static string Expand(string upper, Dictionary<char, string> table)
        {
            var result = new StringBuilder(upper.Length);
            foreach (var letter in upper)
            {
                string mapped;
                if (table.TryGetValue(letter, out mapped))
                {
                    result.Append(mapped);
                    continue;
                }

                result.Append(letter);
            }

            return result.ToString();
        }

        private static string StripMarks(string value)
        {
            // FormD splits precomposed letters into a base letter and combining marks, so the
            // marks can be dropped one by one.
            var decomposed = value.Normalize(NormalizationForm.FormD);
            var result = new StringBuilder(decomposed.Length);
            foreach (var character in decomposed)
            {
                // Only non-spacing marks are removed here. Other mark categories are not letters
                // or digits and become word breaks in Squeeze.
                if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
                {
                    result.Append(character);
                }
            }

            // Recompose what is left, such as Hangul syllables that FormD split into jamo letters,
            // so the output is in composed form again.
            return result.ToString().Normalize(NormalizationForm.FormC);
        }

        private static string Squeeze(string value)
        {
            var result = new StringBuilder(value.Length);
            var needsBreak = false;
            foreach (var character in value)
            {
                if (char.IsLetterOrDigit(character))
                {
                    // A space is written only between two letter-or-digit runs, never at the start
                    // or the end. So "  A--B  " squeezes to "A B" and "---" to the empty string.
                    if (needsBreak && result.Length > 0)
                    {
                        result.Append(' ');
                    }

                    needsBreak = false;
                    result.Append(character);
                    continue;
                }

                needsBreak = true;
            }

            return result.ToString();
        }

        /// <summary>
        /// A word-sorted companion to a folded name – "ACME DENMARK" and "DENMARK ACME" both read "ACME DENMARK" – so a comparison of the two ignores word order.
        /// </summary>
        /// <param name="folded">The folded value. Null or empty returns unchanged, as does a single token.</param>
        /// <returns>The ordinally sorted tokens, space-joined.</returns>
        public static string SortedTokens(string folded)
        {
            if (string.IsNullOrEmpty(folded))
            {
                return folded;
            }

            // Folded values hold single spaces between tokens, so the split yields no empty
            // tokens.
            var tokens = folded.Split(' ');
            if (tokens.Length < 2)
            {
                return folded;
            }

            // Ordinal sorting keeps the order independent of the current culture, so both sides of
            // a comparison sort the same way.
            Array.Sort(tokens, StringComparer.Ordinal);
            return string.Join(" ", tokens);
        }

        /// <summary>
        /// The spellings a value is read in for similarity, against the built-ins alone. Equal to <see cref="SimilarityReadings(string, SynonymOverlay)"/> with
        /// no overlay.
        /// </summary>
        /// <param name="value">The value to read. Null or blank yields the single empty reading.</param>
        /// <returns>The readings, the primary fold first.</returns>
        public static string[] SimilarityReadings(string value)
        {
            return SimilarityReadings(value, null);
        }

        /// <summary>
        /// The spellings a value is read in for similarity: both folded readings and their word-sorted forms, each also with its abbreviations expanded, with the
        /// given-name root on its first word and, where the overlay has ignore words, with those removed from the expanded form. So "ACME CO" and "ACME COMPANY"
        /// share a reading, and so do "BILL MOLLER" and "WILLIAM MOLLER".
        /// </summary>
        /// <param name="value">The value to read. Null or blank yields the single empty reading.</param>
        /// <param name="overlay">The operator's synonym overlay, or null against the built-ins alone.</param>
        /// <returns>The readings without duplicates, the primary fold first; the trimmed uppercase value when no reading could be folded.</returns>
        public static string[] SimilarityReadings(string value, SynonymOverlay overlay)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return new[] { string.Empty };
            }

            var keys = Fold(value);
            var readings = new List<string>();
            // For a single-token value the sorted forms equal the plain ones. The Contains checks
            // below keep each spelling only once.
            foreach (var reading in new[]
            {
                keys.Primary,
                keys.Alternate,
                SortedTokens(keys.Primary),
                SortedTokens(keys.Alternate),
            })
            {
                // A reading that folded to nothing is skipped together with everything derived
                // from it.
                if (string.IsNullOrEmpty(reading))
                {
                    continue;
                }

                if (!readings.Contains(reading))
                {
                    readings.Add(reading);
                }

                // Each variant is derived from the reading itself, except that ignore words are
                // removed from the abbreviation-expanded form.
                var withoutAbbreviations = ExpandAbbreviations(reading, overlay);
                if (!readings.Contains(withoutAbbreviations))
                {
                    readings.Add(withoutAbbreviations);
                }

                var withRoot = WithGivenNameRoot(reading, overlay);
                if (!readings.Contains(withRoot))
                {
                    readings.Add(withRoot);
                }

                if (overlay != null && overlay.HasIgnoreWords)
                {
                    var withoutIgnored = RemoveIgnoreWords(withoutAbbreviations, overlay);
                    if (!readings.Contains(withoutIgnored))
                    {
                        readings.Add(withoutIgnored);
                    }
                }
            }

            // Reached only when the value holds no letter or digit. The trimmed uppercase text is
            // used instead, so the value still has one non-empty reading: "---" reads "---".
            if (readings.Count == 0)
            {
                readings.Add(value.Trim().ToUpperInvariant());
            }

            return readings.ToArray();
        }

        /// <summary>
        /// The built-in normalisation words as data – abbreviations, given names, legal forms by region and the dropped words – so the operator can see what the
        /// transforms do. The same maps the transforms use.
        /// </summary>
        /// <returns>The built-in words, each list sorted ordinally.</returns>
        public static MatchSynonymBuiltInsResponse BuiltIns()
        {
            // Given names are grouped by their root and then by nickname, so every variant of one
            // name is listed together. "THE (at the start)" is a display label appended to the
            // dropped words; the transforms never look it up as a token.
            return new MatchSynonymBuiltInsResponse
            {
                Abbreviations = Abbreviations.OrderBy(a => a.Key, StringComparer.Ordinal)
                    .Select(a => new BuiltInWord { From = a.Key, To = a.Value }).ToList(),
                GivenNames = GivenNameRoots.OrderBy(g => g.Value, StringComparer.Ordinal).ThenBy(g => g.Key, StringComparer.Ordinal)
                    .Select(g => new BuiltInWord { From = g.Key, To = g.Value }).ToList(),
                LegalForms = LegalSuffixes.OrderBy(l => l.Key, StringComparer.Ordinal)
                    .Select(l => new BuiltInLegalForms { Region = l.Key, Forms = l.Value.ToList() }).ToList(),
                DroppedWords = Conjunctions.OrderBy(c => c, StringComparer.Ordinal).Concat(new[] { "THE (at the start)" }).ToList(),
            };
        }

        private static Dictionary<string, string> BuildCountryCodes()
        {
            var codes = new Dictionary<string, string>(StringComparer.Ordinal);
            // Entries are assigned, not added. A name listed twice in one call, or under two
            // regions, overwrites instead of throwing, and the region added last wins.
            Action<string, string> add = (iso2, names) =>
            {
                // Each ISO-2 code maps to itself, so RegionOf's two-letter path finds it.
                codes[iso2] = iso2;
                foreach (var name in names.Split('|'))
                {
                    // Names are stored under their primary fold, the same key RegionOf looks up,
                    // so "Dänemark" is stored as DANEMARK and "Österreich" as OSTERREICH. A name
                    // that folds to nothing is not stored.
                    var folded = Fold(name).Primary;
                    if (folded.Length > 0)
                    {
                        codes[folded] = iso2;
                    }
                }
            };
            add("DK", "DNK|Denmark|Danmark|Dänemark|Danemark|Dinamarca");
            add("NO", "NOR|Norway|Norge|Noreg|Norwegen|Norvège|Noruega");
            add("SE", "SWE|Sweden|Sverige|Schweden|Suède|Suecia");
            add("FI", "FIN|Finland|Suomi|Finnland|Finlande|Finlandia");
            add("IS", "ISL|Iceland|Ísland|Island|Islande|Islandia");
            add("DE", "DEU|Germany|Deutschland|Tyskland|Allemagne|Alemania|Duitsland");
            add("AT", "AUT|Austria|Österreich|Østrig|Österrike|Autriche");
            add("CH", "CHE|Switzerland|Schweiz|Suisse|Svizzera|Schweiz|Suiza");
            add("NL", "NLD|Netherlands|The Netherlands|Nederland|Holland|Niederlande|Holland|Pays-Bas|Países Bajos|Nederländerna");
            add("BE", "BEL|Belgium|België|Belgique|Belgien|Bélgica");
            add("LU", "LUX|Luxembourg|Luxemburg|Lëtzebuerg");
            add("GB", "GBR|UK|United Kingdom|Great Britain|Britain|England|Scotland|Wales|Storbritannien|Großbritannien|Vereinigtes Königreich|Royaume-Uni|Reino Unido");
            add("IE", "IRL|Ireland|Éire|Irland|Irlande|Irlanda");
            add("EE", "EST|Estonia|Eesti|Estland");
            add("LV", "LVA|Latvia|Latvija|Letland|Lettland");
            add("LT", "LTU|Lithuania|Lietuva|Litauen");
            add("SK", "SVK|Slovakia|Slovensko|Slowakei|Slovakiet");
            add("HU", "HUN|Hungary|Magyarország|Ungarn|Hongrie|Hungría");
            add("SI", "SVN|Slovenia|Slovenija|Slowenien|Slovenien");
            add("HR", "HRV|Croatia|Hrvatska|Kroatien|Croatie|Croacia");
            add("RO", "ROU|Romania|România|Rumänien|Rumænien|Roumanie");
            add("BG", "BGR|Bulgaria|България|Bulgarien|Bulgarie");
            add("GR", "GRC|Greece|Ελλάδα|Hellas|Griechenland|Grækenland|Grèce|Grecia");
            add("BR", "BRA|Brazil|Brasil|Brasilien|Brésil");
            add("MX", "MEX|Mexico|México|Mexiko|Mexique");
            add("AE", "ARE|United Arab Emirates|UAE|Emirates|Vereinigte Arabische Emirate|Forenede Arabiske Emirater");
            add("RU", "RUS|Russia|Russian Federation|Россия|Russland|Rusland|Russie|Rusia");
            add("TR", "TUR|Turkey|Türkiye|Turkiye|Türkei|Tyrkiet|Turquie|Turquía");
            add("IN", "IND|India|Indien|Inde");
            add("ZA", "ZAF|South Africa|Südafrika|Sydafrika|Afrique du Sud|Sudáfrica");
            add("SG", "SGP|Singapore|Singapur|Singapour");
            add("HK", "HKG|Hong Kong|Hongkong");
            add("FR", "FRA|France|Frankrig|Frankreich|Francia|Frankrike");
            add("ES", "ESP|Spain|España|Spanien|Espagne|Spanje");
            add("PT", "PRT|Portugal");
            add("IT", "ITA|Italy|Italia|Italien|Italie");
            add("PL", "POL|Poland|Polska|Polen|Pologne|Polonia");
            add("CZ", "CZE|Czech Republic|Czechia|Česko|Česká republika|Tschechien|Tjekkiet|Tchéquie|Chequia");
            add("US", "USA|United States|United States of America|America|Vereinigte Staaten|Etats-Unis|États-Unis|Estados Unidos");
            add("CA", "CAN|Canada|Kanada");
            add("AU", "AUS|Australia|Australien|Australie");
            add("NZ", "NZL|New Zealand|Neuseeland|Nouvelle-Zélande|Nueva Zelanda");
            return codes;
        }

        /// <summary>
        /// Static initialisers run in textual order, and BuildCountryCodes calls Fold, which reads
        /// ReducedLetters and ExpandedLetters. Those tables must stay declared above this field, or
        /// type initialisation fails on a null dictionary.
        /// </summary>
        private static readonly Dictionary<string, string> CountryCodes = BuildCountryCodes();

        /// <summary>
        /// The ISO-2 country a customer's country field names, or the fallback when the field is blank or unrecognisable. Known two-letter codes pass through;
        /// anything else is matched against the country name tables, folded like every other text so case, diacritics and native spellings all line up:
        /// Danmark, Österreich, Deutschland and Pays-Bas are recognised alongside the English names and the three-letter codes.
        /// </summary>
        /// <param name="text">What the customer's country field holds.</param>
        /// <param name="fallback">The region to use when the field gives nothing to work with.</param>
        /// <returns>The ISO-2 code, uppercase, or the fallback.</returns>
        public static string RegionOf(string text, string fallback)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return fallback;
            }

            string code;
            var trimmed = text.Trim();
            // This is the fast path for a two-letter entry that is a known code, or a two-letter
            // name such as UK, which was stored as GB. Unknown two-letter text falls through to
            // the folded lookup.
            if (trimmed.Length == 2 && CountryCodes.TryGetValue(trimmed.ToUpperInvariant(), out code))
            {
                return code;
            }

            // Fold squeezes punctuation and spaces, so "united-kingdom" and "United  Kingdom" both
            // become UNITED KINGDOM.
            var folded = Fold(trimmed).Primary;
            if (folded.Length > 0 && CountryCodes.TryGetValue(folded, out code))
            {
                return code;
            }

            // The fallback is returned as given, without trimming or uppercasing.
            return fallback;
        }

        /// <summary>
        /// Dialling rules by region: the country code, and the trunk prefix a national number is written with (empty where there is none).
        /// </summary>
        private static readonly Dictionary<string, Tuple<string, string>> Dialling = new Dictionary<string, Tuple<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            { "DK", Tuple.Create("45", "") },
            { "NO", Tuple.Create("47", "") },
            { "SE", Tuple.Create("46", "0") },
            { "FI", Tuple.Create("358", "0") },
            { "IS", Tuple.Create("354", "") },
            { "DE", Tuple.Create("49", "0") },
            { "AT", Tuple.Create("43", "0") },
            { "CH", Tuple.Create("41", "0") },
            { "NL", Tuple.Create("31", "0") },
            { "BE", Tuple.Create("32", "0") },
            { "LU", Tuple.Create("352", "") },
            { "GB", Tuple.Create("44", "0") },
            { "IE", Tuple.Create("353", "0") },
            { "EE", Tuple.Create("372", "") },
            { "LV", Tuple.Create("371", "") },
            { "LT", Tuple.Create("370", "8") },
            { "SK", Tuple.Create("421", "0") },
            { "HU", Tuple.Create("36", "06") },
            { "SI", Tuple.Create("386", "0") },
            { "HR", Tuple.Create("385", "0") },
            { "RO", Tuple.Create("40", "0") },
            { "BG", Tuple.Create("359", "0") },
            { "GR", Tuple.Create("30", "") },
            { "BR", Tuple.Create("55", "0") },
            { "MX", Tuple.Create("52", "01") },
            { "AE", Tuple.Create("971", "0") },
            { "RU", Tuple.Create("7", "8") },
            { "TR", Tuple.Create("90", "0") },
            { "IN", Tuple.Create("91", "0") },
            { "ZA", Tuple.Create("27", "0") },
            { "SG", Tuple.Create("65", "") },
            { "HK", Tuple.Create("852", "") },
            { "FR", Tuple.Create("33", "0") },
            { "ES", Tuple.Create("34", "") },
            { "PT", Tuple.Create("351", "") },
            { "IT", Tuple.Create("39", "") },
            { "PL", Tuple.Create("48", "0") },
            { "CZ", Tuple.Create("420", "") },
            { "US", Tuple.Create("1", "1") },
            { "CA", Tuple.Create("1", "1") },
            { "AU", Tuple.Create("61", "0") },
            { "NZ", Tuple.Create("64", "0") },
        };

        /// <summary>
        /// National number lengths for regions without a trunk prefix: there a number starting with the country code is read as international only when it is
        /// longer than the national length.
        /// </summary>
        private static readonly Dictionary<string, int> NationalLengths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "DK", 8 },
            { "NO", 8 },
            { "IS", 7 },
            { "LU", 9 },
            { "EE", 8 },
            { "LV", 8 },
            { "GR", 10 },
            { "ES", 9 },
            { "PT", 9 },
            { "IT", 11 },
            { "CZ", 9 },
            { "SG", 8 },
            { "HK", 8 },
        };

        /// <summary>
        /// The pattern is case-insensitive. What it matches starts the part that is cut off: the
        /// word ext or extension, lok or int, an x between digits, or one of # / , ;.
        /// </summary>
        private static readonly Regex ExtensionStart = new Regex(
            @"(?i)(\bext(ension)?\b|\blok\b|\bint\b|(?<=\d)\s*x(?=\s*\d)|[#/,;])",
            RegexOptions.Compiled);

        /// <summary>
        /// The matching key for a telephone number: extensions and further numbers cut off, delimiters stripped, and the number written with its country code where
        /// it can be read that way. A plus before the first digit or a leading 00 makes the number international as typed; otherwise the region's dialling rules
        /// decide whether leading country-code digits already make it international or the trunk prefix is dropped and the country code added.
        /// </summary>
        /// <param name="value">The phone number as held on either side.</param>
        /// <param name="region">ISO-2 code of the number's country; blank or unknown leaves a national number as bare digits.</param>
        /// <returns>The digit key with a +CC prefix where it could be read as international; otherwise bare national digits.</returns>
        public static MatchKeyPair Phone(string value, string region)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return MatchKeyPair.Empty;
            }

            var firstDigit = value.IndexOfAny("0123456789".ToCharArray());
            // A plus counts only when it stands before the first digit, as in "Tel. +45 …". The
            // test firstDigit > 0 is also false for a value with no digit at all (−1).
            var hasPlus = firstDigit > 0 && value.Substring(0, firstDigit).Contains("+");

            // The extension search starts at the first digit, so a # or "ext" written before the
            // number does not cut it away.
            if (firstDigit >= 0)
            {
                for (var match = ExtensionStart.Match(value, firstDigit); match.Success; match = match.NextMatch())
                {
                    // A lone separator before six digits have been read sits inside the number (040/1749391); after that it ends the number.
                    var isSeparator = match.Length == 1 && "#/,;".IndexOf(match.Value[0]) >= 0;
                    // Digits are counted from the start of the value up to the match. So "+45
                    // 12345678 / 87654321" keeps only the first number, while "040/1749391" keeps
                    // all of it. A word (ext, lok, int) or an x between digits always ends the
                    // number, whatever the count.
                    var digitsBefore = value.Substring(0, match.Index).Count(char.IsDigit);
                    if (isSeparator && digitsBefore < 6)
                    {
                        continue;
                    }

                    value = value.Substring(0, match.Index);
                    break;
                }
            }

            // Everything but digits is dropped, so spaces, brackets, dots and dashes never reach
            // the key.
            var digits = new string(value.Where(char.IsDigit).ToArray());
            if (digits.Length == 0)
            {
                return MatchKeyPair.Empty;
            }

            // A leading 00 is the international call prefix, so "0045 12345678" becomes
            // +4512345678. At least five digits are required, so a short number like 0012 keeps
            // its zeros.
            if (!hasPlus && digits.StartsWith("00") && digits.Length > 4)
            {
                hasPlus = true;
                digits = digits.Substring(2);
            }

            // A number written as international is taken as it stands; the region is not
            // consulted.
            if (hasPlus)
            {
                return MatchKeyPair.Of("+" + digits, null, false);
            }

            Tuple<string, string> dialling;
            // Without a known region a national number stays bare digits with no plus, so it
            // matches only the same digits written the same way. The region lookup is trimmed and
            // case-insensitive.
            if (string.IsNullOrWhiteSpace(region) || !Dialling.TryGetValue(region.Trim(), out dialling))
            {
                return MatchKeyPair.Of(digits, null, false);
            }

            // Digits starting with the country code are read as international when the rest still makes a plausible number.
            if (digits.StartsWith(dialling.Item1) && digits.Length > dialling.Item1.Length)
            {
                bool plausible;
                // With a trunk prefix, the digits must not also start with that prefix, and at
                // least six must follow the country code: DE "4930123456" becomes +4930123456. For
                // US and CA the country code and the trunk prefix are both 1, so this branch never
                // applies there. A leading 1 is dropped below as trunk instead: "12125551234"
                // gives +12125551234.
                if (dialling.Item2.Length > 0)
                {
                    plausible = !digits.StartsWith(dialling.Item2) &&
                                digits.Length - dialling.Item1.Length >= 6;
                }
                else
                {
                    // Without a trunk prefix only length decides. DK "4512345678" (ten digits,
                    // above the national eight) reads as +4512345678, while "45123456" (eight) is
                    // national and becomes +4545123456. A region missing from NationalLengths is
                    // never read as international here.
                    int nationalLength;
                    plausible = NationalLengths.TryGetValue(region.Trim(), out nationalLength) &&
                                digits.Length > nationalLength;
                }

                if (plausible)
                {
                    return MatchKeyPair.Of("+" + digits, null, false);
                }
            }

            var national = digits;
            // The trunk prefix is dropped only when more digits follow it. RU "89161234567" and
            // "79161234567" both give +79161234567, and HU "0612345678" gives +3612345678.
            if (dialling.Item2.Length > 0 && national.StartsWith(dialling.Item2) && national.Length > dialling.Item2.Length)
            {
                national = national.Substring(dialling.Item2.Length);
            }

            return MatchKeyPair.Of("+" + dialling.Item1 + national, null, false);
        }

        private static readonly HashSet<string> DotlessHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "gmail.com",
            "googlemail.com",
        };

        /// <summary>
        /// The matching key for an email: lower-cased, the first address of a field holding several, mailto: and trailing punctuation removed, plus-tagging
        /// removed from the local part and googlemail.com read as gmail.com. For Gmail the alternate key also drops the dots of the local part.
        /// </summary>
        /// <param name="value">The email text of either side.</param>
        /// <returns>local@domain, lower-cased; the squeezed uppercase text when nothing email-shaped is found.</returns>
        public static MatchKeyPair Email(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return MatchKeyPair.Empty;
            }

            // The text is lowercased before the mailto: check and the alias lookup, so both
            // compare in one case.
            var text = value.Trim().ToLowerInvariant();
            var all = text.Split(AddressSeparators, StringSplitOptions.RemoveEmptyEntries);
            var address = all.FirstOrDefault(t => t.Contains("@")) ?? text;
            if (address.StartsWith("mailto:"))
            {
                address = address.Substring("mailto:".Length);
            }

            address = address.TrimEnd('.', ',', ';', ':'); // sentence punctuation, not part of an address

            // The last @ separates the domain, so any earlier @ remains in the local part.
            var at = address.LastIndexOf('@');
            // With no text before the @ or none after it, nothing is email-shaped. The key is then
            // the squeezed uppercase text of the whole field, not of the picked address.
            if (at <= 0 || at == address.Length - 1)
            {
                return MatchKeyPair.Of(Squeeze(text.ToUpperInvariant()), null, false);
            }

            var local = address.Substring(0, at);
            var domain = address.Substring(at + 1);
            string aliasDomain;
            // The alias is applied before the dotless-host check, so a googlemail.com address also
            // gets the dotless alternate under gmail.com.
            if (HostAliases.TryGetValue(domain, out aliasDomain))
            {
                domain = aliasDomain;
            }

            var plus = local.IndexOf('+');
            // Only a plus after at least one character starts a tag, so "+tag@x" keeps its plus.
            if (plus > 0)
            {
                local = local.Substring(0, plus);
            }

            var joinAddress = local + "@" + domain;
            var joined = DotlessHosts.Contains(domain) ? local.Replace(".", string.Empty) + "@" + domain : null;
            return MatchKeyPair.Of(joinAddress, joined, false);
        }

        private static readonly char[] AddressSeparators = { ';', ',', ' ', '\t', '\r', '\n', '<', '>', '(', ')', '"', '\'' };

        /// <summary>
        /// Nicknames and spelling variants of given names, folded, each mapped to one canonical root.
        /// </summary>
        private static readonly Dictionary<string, string> GivenNameRoots = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "BOB", "ROBERT" }, { "ROB", "ROBERT" }, { "BOBBY", "ROBERT" }, { "ROBBIE", "ROBERT" },
            { "BILL", "WILLIAM" }, { "BILLY", "WILLIAM" }, { "WILL", "WILLIAM" }, { "WILLY", "WILLIAM" }, { "WILLIE", "WILLIAM" },
            { "LIZ", "ELIZABETH" }, { "LIZZIE", "ELIZABETH" }, { "BETH", "ELIZABETH" }, { "BETTY", "ELIZABETH" }, { "ELISABETH", "ELIZABETH" },
            { "JIM", "JAMES" }, { "JIMMY", "JAMES" }, { "JAMIE", "JAMES" },
            { "MIKE", "MICHAEL" }, { "MICK", "MICHAEL" }, { "MICKEY", "MICHAEL" }, { "MIKAEL", "MICHAEL" },
            { "DICK", "RICHARD" }, { "RICK", "RICHARD" }, { "RICKY", "RICHARD" }, { "RICH", "RICHARD" },
            { "TOM", "THOMAS" }, { "TOMMY", "THOMAS" },
            { "DAVE", "DAVID" }, { "DAVEY", "DAVID" },
            { "KATE", "KATHERINE" }, { "KATIE", "KATHERINE" }, { "KATHY", "KATHERINE" }, { "CATHY", "KATHERINE" }, { "CATHERINE", "KATHERINE" }, { "KATHRYN", "KATHERINE" },
            { "TED", "EDWARD" }, { "TEDDY", "EDWARD" }, { "ED", "EDWARD" }, { "EDDIE", "EDWARD" },
            { "TONY", "ANTHONY" },
            { "ANDY", "ANDREW" }, { "DREW", "ANDREW" },
            { "DAN", "DANIEL" }, { "DANNY", "DANIEL" },
            { "MATT", "MATTHEW" },
            { "NICK", "NICHOLAS" },
            { "JOE", "JOSEPH" }, { "JOEY", "JOSEPH" },
            { "STEVE", "STEPHEN" }, { "STEVEN", "STEPHEN" },
            { "PETE", "PETER" },
            { "GREG", "GREGORY" },
            { "BEN", "BENJAMIN" }, { "BENNY", "BENJAMIN" },
            { "CHARLIE", "CHARLES" }, { "CHUCK", "CHARLES" },
            { "JEN", "JENNIFER" }, { "JENNY", "JENNIFER" },
            { "SUE", "SUSAN" }, { "SUSIE", "SUSAN" },
            { "PEGGY", "MARGARET" }, { "MEG", "MARGARET" }, { "MAGGIE", "MARGARET" },
            { "ANN", "ANNE" }, { "ANNIE", "ANNE" },
            { "DEBBIE", "DEBORAH" }, { "DEB", "DEBORAH" },
            { "BECKY", "REBECCA" },
            { "JOHNNY", "JOHN" },
            { "RON", "RONALD" }, { "RONNIE", "RONALD" },
            { "DON", "DONALD" }, { "DONNIE", "DONALD" },
            { "KEN", "KENNETH" }, { "KENNY", "KENNETH" },
            { "LARRY", "LAWRENCE" },
            { "VICKY", "VICTORIA" }, { "VICKI", "VICTORIA" },
            { "ABBY", "ABIGAIL" },
            { "JOSH", "JOSHUA" },
            { "ZACH", "ZACHARY" }, { "ZACK", "ZACHARY" },
            { "KRISTIAN", "CHRISTIAN" }, { "KRISTOFFER", "CHRISTOFFER" }, { "KRISTINA", "CHRISTINA" }, { "KRISTINE", "CHRISTINE" },
            { "CATHRINE", "KATRINE" }, { "KATHRINE", "KATRINE" }, { "CATRINE", "KATRINE" },
            { "NILS", "NIELS" },
            { "KARL", "CARL" },
        };

        /// <summary>
        /// The canonical root a folded first token collapses to against the built-ins alone, or the token unchanged for unknown names.
        /// </summary>
        /// <param name="foldedFirstToken">An already-folded first token.</param>
        /// <returns>The canonical root, or the token unchanged for unknown names.</returns>
        public static string GivenNameRoot(string foldedFirstToken)
        {
            return GivenNameRoot(foldedFirstToken, null);
        }

        /// <summary>
        /// The canonical root a folded first token collapses to – the overlay's given-name synonyms first, then the built-ins.
        /// </summary>
        /// <param name="foldedFirstToken">An already-folded first token.</param>
        /// <param name="overlay">The operator's synonym overlay or null for built-ins only.</param>
        /// <returns>The canonical root, or the token unchanged for unknown names.</returns>
        public static string GivenNameRoot(string foldedFirstToken, SynonymOverlay overlay)
        {
            if (string.IsNullOrEmpty(foldedFirstToken))
            {
                return foldedFirstToken;
            }

            string overlayRoot;
            // The overlay is asked first, so an operator entry overrides a built-in root for the
            // same token.
            if (overlay != null && overlay.TryGivenName(foldedFirstToken, out overlayRoot))
            {
                return overlayRoot;
            }

            string root;
            // There is one lookup only: a root is not looked up again, so roots never chain.
            return GivenNameRoots.TryGetValue(foldedFirstToken, out root) ? root : foldedFirstToken;
        }

        /// <summary>
        /// The given-name key of a name against the built-ins alone; see <see cref="GivenName(string, SynonymOverlay)"/>.
        /// </summary>
        /// <param name="value">The name as held.</param>
        /// <returns>Primary and alternate keys.</returns>
        public static MatchKeyPair GivenName(string value)
        {
            return GivenName(value, null);
        }

        /// <summary>
        /// The spelling with the canonical given-name root on its first token, untouched where the token is not a recognised given name – the word-level form of
        /// <see cref="GivenNameRoot(string,SynonymOverlay)"/>.
        /// </summary>
        /// <param name="folded">A folded value or null.</param>
        /// <param name="overlay">The synonym overlay, or null for the built-ins alone.</param>
        /// <returns>The spelling as read for similarity.</returns>
        private static string WithGivenNameRoot(string folded, SynonymOverlay overlay)
        {
            if (string.IsNullOrEmpty(folded))
            {
                return folded;
            }

            // Only the first token is replaced. "BILL MOLLER" reads "WILLIAM MOLLER", while
            // "MOLLER BILL" is unchanged.
            var space = folded.IndexOf(' ');
            var first = space < 0 ? folded : folded.Substring(0, space);
            var root = GivenNameRoot(first, overlay);
            if (root == first)
            {
                return folded;
            }

            return space < 0 ? root : root + folded.Substring(space);
        }

        /// <summary>
        /// A folded string with the overlay's ignore words removed. Never removes every token – a value made only of ignore words returns unchanged.
        /// </summary>
        /// <param name="folded">A folded value or null.</param>
        /// <param name="overlay">The synonym overlay, or null for no ignore words.</param>
        /// <returns>The folded string with ignore words removed.</returns>
        public static string RemoveIgnoreWords(string folded, SynonymOverlay overlay)
        {
            if (string.IsNullOrEmpty(folded) || overlay == null || !overlay.HasIgnoreWords)
            {
                return folded;
            }

            var tokens = folded.Split(' ');
            var kept = tokens.Where(t => !overlay.IgnoresWord(t)).ToList();
            // When nothing or everything would be removed, the input is returned, so a name made
            // only of ignore words is never emptied.
            if (kept.Count == 0 || kept.Count == tokens.Length)
            {
                return folded;
            }

            return string.Join(" ", kept);
        }

        /// <summary>
        /// A key pair with the overlay's ignore words removed from both readings.
        /// </summary>
        /// <param name="keys">The keys or null.</param>
        /// <param name="overlay">The synonym overlay, or null for no ignore words.</param>
        /// <returns>The same pair with ignore words removed; the pair itself when nothing changed.</returns>
        public static MatchKeyPair RemoveIgnoreWords(MatchKeyPair keys, SynonymOverlay overlay)
        {
            // The cast to object compares with Empty by reference, whatever equality MatchKeyPair
            // may define.
            if (keys == null || (object)keys == MatchKeyPair.Empty || overlay == null || !overlay.HasIgnoreWords)
            {
                return keys;
            }

            var primary = RemoveIgnoreWords(keys.Primary, overlay);
            var alternate = RemoveIgnoreWords(keys.Alternate, overlay);
            // The Validated flag is carried over to the new pair.
            return primary == keys.Primary && alternate == keys.Alternate ? keys : MatchKeyPair.Of(primary, alternate, keys.Validated);
        }

        /// <summary>
        /// The given-name key of a name: the primary is the first token of the folded name collapsed to its canonical root, the alternate the root of the
        /// alternate fold's first token where that differs, else the uncollapsed token where that differs, else none.
        /// </summary>
        /// <param name="value">The name as held.</param>
        /// <param name="overlay">The synonym overlay, or null for the built-ins alone.</param>
        /// <returns>Primary and alternate keys.</returns>
        public static MatchKeyPair GivenName(string value, SynonymOverlay overlay)
        {
            var keys = Fold(value);
            if (string.IsNullOrEmpty(keys.Primary))
            {
                return MatchKeyPair.Empty;
            }

            // Only the first token of the primary fold is used; the rest of the name is ignored.
            var tokens = keys.Primary.Split(' ');
            var firstFolded = tokens[0];
            var firstCanonical = GivenNameRoot(firstFolded, overlay);

            // "Bill Møller" gives WILLIAM with the alternate BILL, because both folds collapse to
            // WILLIAM and the uncollapsed token is used instead. "Jørgen" gives JORGEN with the
            // alternate JOERGEN, and "Anna" gives ANNA with no alternate.
            var alternateFolded = string.IsNullOrEmpty(keys.Alternate) ? firstFolded : GivenNameRoot(keys.Alternate.Split(' ')[0], overlay);
            var alternate = alternateFolded != firstCanonical ? alternateFolded : (firstFolded != firstCanonical ? firstFolded : null);
            return MatchKeyPair.Of(firstCanonical, alternate, false);
        }

        private static readonly Dictionary<string, string> HostAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "googlemail.com", "gmail.com" },
        };

        /// <summary>
        /// The matching key for a website value. Scheme, userinfo, port, path and a leading www label are stripped; an email address reads as its domain. The
        /// primary key is the remaining host; where the host has more labels than its registrable domain, the alternate is that registrable domain – the last three
        /// labels when the host ends in a two-label suffix from <see cref="CompoundTlds"/>, otherwise the last two.
        /// </summary>
        /// <param name="value">The website text of either side.</param>
        /// <returns>The host and its registrable domain, lower-cased.</returns>
        public static MatchKeyPair Domain(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return MatchKeyPair.Empty;
            }

            var text = value.Trim().ToLowerInvariant();
            var at = text.LastIndexOf('@');
            if (at >= 0 && at < text.Length - 1 && text.IndexOf('/') < 0)
            {
                text = text.Substring(at + 1); // an email address folds to its domain
            }

            // Any scheme is removed with its ://, not only http and https.
            var scheme = text.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0)
            {
                text = text.Substring(scheme + 3);
            }

            // The path, query, fragment or whitespace is cut first, a backslash included, so a
            // colon in a path cannot be read as a port.
            var pathStart = text.IndexOfAny(new[] { '/', '?', '#', ' ', '\t', '\\' });
            if (pathStart >= 0)
            {
                text = text.Substring(0, pathStart);
            }

            var userInfo = text.IndexOf('@');
            if (userInfo >= 0)
            {
                text = text.Substring(userInfo + 1);
            }

            var port = text.IndexOf(':');
            if (port >= 0)
            {
                text = text.Substring(0, port);
            }

            text = LeadingWww.Replace(text.Trim('.'), string.Empty).Trim('.');
            if (text.Length == 0)
            {
                return MatchKeyPair.Empty;
            }

            var labels = text.Split('.');
            string alternate = null;
            if (labels.Length >= 3)
            {
                var twoLabelSuffix = labels[labels.Length - 2] + "." + labels[labels.Length - 1];
                var take = CompoundTlds.Contains(twoLabelSuffix) ? 3 : 2;
                if (labels.Length > take)
                {
                    alternate = string.Join(".", labels.Skip(labels.Length - take));
                }
            }

            return MatchKeyPair.Of(text, alternate, false);
        }

        /// <summary>
        /// A small hand-curated set of two-label public suffixes; a full public-suffix list is out of scope.
        /// </summary>
        private static readonly HashSet<string> CompoundTlds = new HashSet<string>(StringComparer.Ordinal)
        {
            "co.uk", "org.uk", "ac.uk", "gov.uk", "me.uk", "ltd.uk", "plc.uk", "com.au", "net.au", "org.au", "co.nz", "org.nz", "com.br",
            "com.mx", "com.ar", "co.za", "co.in", "co.jp", "co.kr", "com.sg", "com.hk", "com.tr", "com.pl", "com.ua", "co.il", "com.cn",
        };

        private static readonly Regex LeadingWww = new Regex(@"^www\d*\.", RegexOptions.Compiled);

        /// <summary>
        /// Legal forms by region, as folded tokens without dots: the words stripped from a company name before comparing the remainder.
        /// </summary>
        private static readonly Dictionary<string, string[]> LegalSuffixes = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "DK", new[] { "APS", "AS", "IS", "KS", "PS", "AMBA", "FMBA", "SMBA", "IVS" } },
            { "NO", new[] { "AS", "ASA", "ANS", "DA", "BA", "SA" } },
            { "SE", new[] { "AB", "HB", "KB" } },
            { "FI", new[] { "OY", "OYJ", "KY" } },
            { "DE", new[] { "GMBH", "AG", "KG", "OHG", "GBR", "UG", "MBH", "EK", "CO" } },
            { "AT", new[] { "GMBH", "AG", "KG", "OG" } },
            { "CH", new[] { "AG", "GMBH", "SA", "SARL" } },
            { "NL", new[] { "BV", "NV", "VOF", "CV" } },
            { "BE", new[] { "BV", "NV", "BVBA", "SPRL", "SA" } },
            { "GB", new[] { "LTD", "LIMITED", "PLC", "LLP", "PARTNERSHIP" } },
            { "IE", new[] { "LTD", "LIMITED", "PLC", "DAC", "CLG" } },
            { "FR", new[] { "SARL", "SAS", "SASU", "SA", "EURL", "SNC", "SCI" } },
            { "ES", new[] { "SL", "SA", "SLU", "SCP" } },
            { "PT", new[] { "LDA", "SA", "UNIPESSOAL" } },
            { "IT", new[] { "SRL", "SPA", "SNC", "SAS", "SS" } },
            { "PL", new[] { "SPZOO", "SA", "SP" } },
            { "US", new[] { "INC", "LLC", "CORP", "CORPORATION", "INCORPORATED", "CO", "LP", "LLP" } },
            { "CA", new[] { "INC", "LTD", "LIMITED", "CORP", "ULC" } },
            { "AU", new[] { "PTY", "LTD", "LIMITED" } },
            { "NZ", new[] { "LTD", "LIMITED" } },
            { "IS", new[] { "EHF", "HF" } },
            { "LU", new[] { "SARL", "SA", "SECS" } },
            { "CZ", new[] { "SRO", "AS", "KS", "VOS" } },
            { "SK", new[] { "SRO", "AS", "KS", "VOS" } },
            { "HU", new[] { "KFT", "ZRT", "NYRT", "BT", "KKT" } },
            { "SI", new[] { "DOO", "DD" } },
            { "HR", new[] { "DOO", "DD", "JDOO" } },
            { "RO", new[] { "SRL", "SA" } },
            { "BG", new[] { "OOD", "EOOD", "AD", "EAD" } },
            { "GR", new[] { "AE", "EPE", "IKE" } },
            { "EE", new[] { "OU", "OUE", "AS" } },
            { "LV", new[] { "SIA", "AS" } },
            { "LT", new[] { "UAB", "AB" } },
            { "BR", new[] { "LTDA", "SA", "EIRELI", "ME", "EPP" } },
            { "MX", new[] { "SADECV", "SA", "SAB", "CV", "SRL", "SC" } },
            { "AE", new[] { "LLC", "FZE", "FZC", "FZCO", "FZLLC", "FZ", "PSC", "PJSC" } },
            { "RU", new[] { "OOO", "ZAO", "OAO", "PAO", "AO" } },
            { "TR", new[] { "AS", "LTD", "STI" } },
            { "IN", new[] { "LTD", "LIMITED", "PVT", "LLP" } },
            { "ZA", new[] { "PTY", "LTD", "LIMITED" } },
            { "SG", new[] { "PTE", "LTD", "LIMITED" } },
            { "HK", new[] { "LIMITED", "LTD" } },
        };

        /// <summary>
        /// Every known legal form, whatever the region – the set that legal forms written in several tokens are joined against.
        /// </summary>
        private static readonly HashSet<string> EveryLegalForm = new HashSet<string>(LegalSuffixes.Values.SelectMany(s => s), StringComparer.Ordinal);

        /// <summary>
        /// Abbreviations mapped to their spelt-out word, folded. The two-token INT L is matched as a pair.
        /// </summary>
        private static readonly Dictionary<string, string> Abbreviations = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "INTL", "INTERNATIONAL" },
            { "INT L", "INTERNATIONAL" },
            { "CORP", "CORPORATION" },
            { "INC", "INCORPORATED" },
            { "LTD", "LIMITED" },
            { "CO", "COMPANY" },
            { "BROS", "BROTHERS" },
            { "ASSOC", "ASSOCIATION" },
            { "ASSN", "ASSOCIATION" },
            { "UNIV", "UNIVERSITY" },
            { "MFG", "MANUFACTURING" },
            { "SVC", "SERVICE" },
            { "SVCS", "SERVICES" },
            { "DEPT", "DEPARTMENT" },
            { "INST", "INSTITUTE" },
            { "GRP", "GROUP" },
            { "HLDG", "HOLDING" },
            { "HLDGS", "HOLDINGS" },
            { "DIST", "DISTRIBUTION" },
        };

        /// <summary>
        /// Conjunctions dropped when abbreviations are expanded.
        /// </summary>
        private static readonly HashSet<string> Conjunctions = new HashSet<string>(StringComparer.Ordinal)
        {
            "AND", "OG", "UND", "OCH",
        };

        /// <summary>
        /// VAT prefixes that differ from the country's ISO-2 code – Greece's EL, Northern Ireland's XI, and Switzerland's three-letter CHE.
        /// </summary>
        private static readonly Dictionary<string, string> VatOnlyPrefixes = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "EL", "GR" },
            { "XI", "GB" },
            { "CHE", "CH" },
        };

        /// <summary>
        /// VAT words written after the number – German MWST, French TVA, Italian IVA, Norwegian MVA – which are stripped before validation.
        /// </summary>
        private static readonly string[] VatSuffixWords = { "MWST", "TVA", "IVA", "MVA" };

        /// <summary>
        /// The matching key for a VAT or organisation number: letters and digits only, uppercase, with a leading country or VAT prefix and a trailing VAT word
        /// removed. A prefix decides the country when none is given. The key is marked validated when the country's checksum holds (DK, SE, NO, FI, DE, GB, NL, CH).
        /// </summary>
        /// <param name="value">The value either side holds, in any form.</param>
        /// <param name="region">ISO-2 code of the partner's country; blank lets a prefix decide.</param>
        /// <returns>The matching key, or Empty when no letters or digits can be read off the value.</returns>
        public static MatchKeyPair RegistrationNumber(string value, string region)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return MatchKeyPair.Empty;
            }

            // Letters and digits of any script are kept and everything else is dropped, so "DK-13
            // 58 56 28" and "dk13585628" give the same bare value.
            var bare = new string(value.Where(c => char.IsLetterOrDigit(c)).ToArray()).ToUpperInvariant();
            if (bare.Length == 0)
            {
                return MatchKeyPair.Empty;
            }

            var country = (region ?? "").Trim().ToUpperInvariant();

            // CHE is tested before the two-letter branch. CH is a known region, so otherwise
            // "CHE123456788" would lose only CH and keep the E.
            if (bare.Length > 3 && bare.StartsWith("CHE"))
            {
                if (country.Length == 0)
                {
                    country = "CH";
                }
                bare = bare.Substring(3);
            }
            else if (bare.Length > 2 && char.IsLetter(bare[0]) && char.IsLetter(bare[1]))
            {
                var prefix = bare.Substring(0, 2);
                // A two-letter prefix is removed only when it names a known region (any Dialling
                // key) or equals the given region. A given region always decides the checksum; the
                // prefix decides only when no region is given.
                if (Dialling.ContainsKey(prefix) || prefix == country)
                {
                    if (country.Length == 0)
                    {
                        country = prefix;
                    }
                    bare = bare.Substring(2);
                }
                else
                {
                    string forCountry;
                    // EL and XI are not Dialling keys, so they are looked up here.
                    if (VatOnlyPrefixes.TryGetValue(prefix, out forCountry))
                    {
                        if (country.Length == 0)
                        {
                            country = forCountry;
                        }
                        bare = bare.Substring(2);
                    }
                }
            }

            // Only the first suffix word found is removed, and only when something is left before
            // it: "NO923609016MVA" becomes 923609016.
            foreach (var word in VatSuffixWords)
            {
                if (bare.Length > word.Length && bare.EndsWith(word))
                {
                    bare = bare.Substring(0, bare.Length - word.Length);
                    break;
                }
            }

            // A region without a checksum here, or a blank region with no recognised prefix, gives
            // an unvalidated key. The bare value is returned either way.
            var valid = false;
            switch (country)
            {
                case "DK": valid = DanishCvrIsValid(bare); break;
                case "SE": valid = SwedishOrganisationNumberIsValid(bare); break;
                case "NO": valid = NorwegianOrganisationNumberIsValid(bare); break;
                case "FI": valid = FinnishBusinessIdIsValid(bare); break;
                case "DE": valid = GermanVatIsValid(bare); break;
                case "GB": valid = BritishVatIsValid(bare); break;
                case "NL": valid = DutchVatIsValid(bare); break;
                case "CH": valid = SwissUidIsValid(bare); break;
            }
            return MatchKeyPair.Of(bare, null, valid);
        }

        /// <summary>
        /// The Danish CVR checksum: weights 2 7 6 5 4 3 2 1 over eight digits, the sum divisible by eleven.
        /// </summary>
        private static bool DanishCvrIsValid(string digits)
        {
            if (digits.Length != 8 || !digits.All(char.IsDigit))
            {
                return false;
            }

            // 13585628 weighs 2 + 21 + 30 + 40 + 20 + 18 + 4 + 8 = 143 = 13 × 11, so it is valid.
            var weights = new[] { 2, 7, 6, 5, 4, 3, 2, 1 };
            var sum = 0;
            for (var i = 0; i < 8; i++)
            {
                sum += (digits[i] - '0') * weights[i];
            }
            return sum % 11 == 0;
        }

        /// <summary>
        /// Sweden's mod-10 organisation-number formula, with every second digit from the right doubled and a product above nine folded back by subtracting nine.
        /// </summary>
        private static bool SwedishOrganisationNumberIsValid(string digits)
        {
            // "SE556036079301" arrives here as 556036079301 and is checked as 5560360793.
            if (digits.Length == 12 && digits.EndsWith("01")) // ten digits followed by a 01 suffix
            {
                digits = digits.Substring(0, 10);
            }
            if (digits.Length != 10 || !digits.All(char.IsDigit))
            {
                return false;
            }

            var sum = 0;
            // Position i counts from the right, so odd i is every second digit from the right. For
            // 5560360793 the terms are 3 + 9 + 7 + 0 + 6 + 6 + 0 + 3 + 5 + 1 = 40, which is
            // divisible by ten.
            for (var i = 0; i < 10; i++)
            {
                var value = digits[9 - i] - '0';
                if (i % 2 == 1)
                {
                    value *= 2;
                    if (value > 9)
                    {
                        value -= 9;
                    }
                }
                sum += value;
            }
            return sum % 10 == 0;
        }

        /// <summary>
        /// The Norwegian organisation-number formula: weights 3 2 7 6 5 4 3 2 over the first eight of nine digits, eleven less the remainder as check digit, with 11
        /// read as zero and 10 giving no valid number at all.
        /// </summary>
        private static bool NorwegianOrganisationNumberIsValid(string digits)
        {
            if (digits.Length != 9 || !digits.All(char.IsDigit))
            {
                return false;
            }

            // For 923609016 the sum is 27 + 4 + 21 + 36 + 0 + 36 + 0 + 2 = 126. Since 126 mod 11 =
            // 5, the check digit is 6, matching the ninth digit.
            var weights = new[] { 3, 2, 7, 6, 5, 4, 3, 2 };
            var sum = 0;
            for (var i = 0; i < 8; i++)
            {
                sum += (digits[i] - '0') * weights[i];
            }
            var check = 11 - sum % 11;
            if (check == 11)
            {
                check = 0;
            }
            return check != 10 && check == digits[8] - '0';
        }

        /// <summary>
        /// The Finnish business-ID formula (y-tunnus): weights 7 9 10 5 8 4 2 over seven digits, remainder zero giving check digit zero, remainder one no valid
        /// number, otherwise eleven less the remainder.
        /// </summary>
        private static bool FinnishBusinessIdIsValid(string digits)
        {
            // The hyphen of "0737546-2" was dropped with the other non-alphanumerics, leaving
            // eight digits.
            if (digits.Length != 8 || !digits.All(char.IsDigit))
            {
                return false;
            }

            var weights = new[] { 7, 9, 10, 5, 8, 4, 2 };
            var sum = 0;
            for (var i = 0; i < 7; i++)
            {
                sum += (digits[i] - '0') * weights[i];
            }

            // For 07375462 the sum is 0 + 63 + 30 + 35 + 40 + 16 + 12 = 196. Since 196 mod 11 = 9,
            // the check digit is 11 − 9 = 2.
            var check = sum % 11;
            if (check == 1)
            {
                return false; // no valid check digit exists for this remainder
            }
            return (check == 0 ? 0 : 11 - check) == digits[7] - '0';
        }

        /// <summary>
        /// The German VAT (USt-IdNr.) checksum over the nine-digit body, the ISO 7064 MOD 11,10 procedure: the check digit is eleven less the final product, with
        /// ten read as zero.
        /// </summary>
        private static bool GermanVatIsValid(string digits)
        {
            if (digits.Length != 9 || !digits.All(char.IsDigit))
            {
                return false;
            }

            // For 136695976 the product runs 2, 10, 1, 3, 4, 7, 1, 5, so the check digit is 11 − 5
            // = 6, matching the ninth digit.
            var product = 10;
            for (var i = 0; i < 8; i++)
            {
                var sum = (digits[i] - '0' + product) % 10;
                if (sum == 0)
                {
                    sum = 10;
                }
                // Multiplication and remainder share precedence and bind left to right, so this is
                // (2 × sum) mod 11.
                product = 2 * sum % 11;
            }

            var check = 11 - product;
            if (check == 10)
            {
                check = 0;
            }
            return check == digits[8] - '0';
        }

        /// <summary>
        /// The United Kingdom's mod-97 VAT checksum: weights eight down to two over the first seven digits; the sum plus the two check digits, or plus fifty-five
        /// more, is divisible by ninety-seven.
        /// </summary>
        private static bool BritishVatIsValid(string digits)
        {
            if (digits.Length == 12) // 9-digit body plus a 3-digit branch suffix: the checksum is over the body alone
            {
                digits = digits.Substring(0, 9);
            }
            if (digits.Length != 9 || !digits.All(char.IsDigit))
            {
                return false;
            }

            var weights = new[] { 8, 7, 6, 5, 4, 3, 2 };
            var sum = 0;
            for (var i = 0; i < 7; i++)
            {
                sum += (digits[i] - '0') * weights[i];
            }

            // The eighth and ninth digits are read together as one two-digit number.
            var check = int.Parse(digits.Substring(7, 2), CultureInfo.InvariantCulture);
            // For 123456782 the sum is 8 + 14 + 18 + 20 + 20 + 18 + 14 = 112, and 112 + 82 = 194 =
            // 2 × 97.
            return (sum + check) % 97 == 0 || (sum + 55 + check) % 97 == 0;
        }

        /// <summary>
        /// The Dutch check: the first eight digits weighted nine down to two, the sum modulo eleven equal to the ninth digit.
        /// </summary>
        private static bool DutchVatIsValid(string bare)
        {
            // A branch suffix – 000099998B57 – trails the checked body.
            var body = bare;
            // Only a B at index 9 marks a branch suffix, and the body must then be nine digits.
            // "NL123456782B01" reaches here as 123456782B01.
            if (bare.IndexOf('B') == 9)
            {
                body = bare.Substring(0, 9);
            }
            if (body.Length != 9 || !body.All(char.IsDigit))
            {
                return false;
            }

            var sum = 0;
            for (var i = 0; i < 8; i++)
            {
                sum += (body[i] - '0') * (9 - i);
            }
            // For 123456782 the sum is 9 + 16 + 21 + 24 + 25 + 24 + 21 + 16 = 156, and 156 mod 11
            // = 2, the ninth digit. A remainder of ten matches no digit, so such a body never
            // validates.
            return sum % 11 == body[8] - '0';
        }

        /// <summary>
        /// The Swiss UID checksum: weights 5 4 3 2 7 6 5 4 over the first eight of the nine digits after the CHE prefix, eleven less the remainder as check digit,
        /// with 11 read as zero and 10 giving no valid number.
        /// </summary>
        private static bool SwissUidIsValid(string digits)
        {
            if (digits.Length != 9 || !digits.All(char.IsDigit))
            {
                return false;
            }

            // "CHE-123.456.788 MWST" reaches here as 123456788. The sum is 5 + 8 + 9 + 8 + 35 + 36
            // + 35 + 32 = 168, 168 mod 11 = 3, and the check digit is 11 − 3 = 8.
            var weights = new[] { 5, 4, 3, 2, 7, 6, 5, 4 };
            var sum = 0;
            for (var i = 0; i < 8; i++)
            {
                sum += (digits[i] - '0') * weights[i];
            }

            var check = 11 - sum % 11;
            if (check == 11)
            {
                check = 0;
            }
            return check != 10 && check == digits[8] - '0';
        }

        /// <summary>
        /// The matching key for a company name with the legal forms of one region.
        /// </summary>
        /// <param name="value">The name as typed, possibly carrying a legal form.</param>
        /// <param name="region">ISO-2 code; blank applies no legal forms.</param>
        /// <param name="stripLegalForm">Whether to strip the region's legal forms from the end of the name.</param>
        /// <returns>The folded name, stripped as requested.</returns>
        public static MatchKeyPair CompanyName(string value, string region, bool stripLegalForm = false)
        {
            // A blank region becomes null, which applies no legal forms.
            return CompanyName(value, string.IsNullOrWhiteSpace(region) ? null : new[] { region }, stripLegalForm);
        }

        /// <summary>
        /// The matching key for a company name with the legal forms of any number of regions.
        /// </summary>
        /// <param name="value">The name as typed, possibly carrying a legal form.</param>
        /// <param name="regions">ISO-2 codes, or null for none.</param>
        /// <param name="stripLegalForm">False returns the folded name with its legal forms.</param>
        /// <returns>The folded name, stripped as requested.</returns>
        public static MatchKeyPair CompanyName(string value, IEnumerable<string> regions, bool stripLegalForm)
        {
            return CompanyName(value, regions, stripLegalForm, false, false);
        }

        /// <summary>
        /// As above, with the further options against the built-ins alone: legal forms recognised at the start of a name as well as at its end, forms written
        /// in several tokens joined, and abbreviations expanded.
        /// </summary>
        public static MatchKeyPair CompanyName(string value, IEnumerable<string> regions, bool stripLegalForm, bool recogniseFormsAnywhere, bool expandAbbreviations)
        {
            return CompanyName(value, regions, stripLegalForm, recogniseFormsAnywhere, expandAbbreviations, null);
        }

        /// <summary>
        /// As above, with the overlay's extra legal forms, abbreviations and ignore words. When stripping would leave nothing, the plain fold is returned.
        /// </summary>
        public static MatchKeyPair CompanyName(string value, System.Collections.Generic.IEnumerable<string> regions, bool stripLegalForm, bool recogniseFormsAnywhere, bool expandAbbreviations, SynonymOverlay overlay)
        {
            var folded = Fold(value);
            if (string.IsNullOrEmpty(folded.Primary))
            {
                return MatchKeyPair.Empty;
            }

            // Forms from all given regions and from the overlay are pooled, so a form of one
            // region strips names under every region in the list.
            var forms = new HashSet<string>(StringComparer.Ordinal);
            if (stripLegalForm && regions != null)
            {
                foreach (var region in regions)
                {
                    string[] catalogued;
                    if (!string.IsNullOrWhiteSpace(region) && LegalSuffixes.TryGetValue(region.Trim(), out catalogued))
                    {
                        foreach (var form in catalogued)
                        {
                            forms.Add(form);
                        }
                    }

                    // Overlay forms are added even when the region has no built-in list.
                    if (overlay != null)
                    {
                        foreach (var extra in overlay.LegalFormsFor(region))
                        {
                            if (extra.Length > 0)
                            {
                                forms.Add(extra);
                            }
                        }
                    }
                }
            }

            var name = folded.Primary;
            var alternate = folded.Alternate;
            // Stripping happens only when stripLegalForm is set and some region yields forms.
            if (forms.Count > 0)
            {
                // Suffixes go first, and prefixes only on request; both always leave at least one
                // token. For PL with stripping, "Acme Sp. z o.o." folds to ACME SP Z O O and
                // strips to ACME.
                name = StripSuffixes(name, forms);
                alternate = StripSuffixes(alternate, forms);
                if (recogniseFormsAnywhere)
                {
                    name = StripPrefixes(name, forms);
                    alternate = StripPrefixes(alternate, forms);
                }
            }
            // JoinForms uses the built-in forms of every region, not the pooled set, and runs
            // whether or not stripping was asked for: "Acme B V" becomes ACME BV.
            if (recogniseFormsAnywhere)
            {
                name = JoinForms(name);
                alternate = JoinForms(alternate);
            }
            // Abbreviations are expanded after stripping, so a stripped LTD is removed rather than
            // turned into LIMITED.
            if (expandAbbreviations)
            {
                name = ExpandAbbreviations(name, overlay);
                alternate = ExpandAbbreviations(alternate, overlay);
            }
            name = RemoveIgnoreWords(name, overlay);
            alternate = RemoveIgnoreWords(alternate, overlay);
            if (string.IsNullOrEmpty(name))
            {
                return folded;
            }
            return MatchKeyPair.Of(name, alternate, false);
        }

        /// <summary>
        /// A folded value with its abbreviations replaced by their spelt-out words against the built-ins alone; see
        /// <see cref="ExpandAbbreviations(string, SynonymOverlay)"/>.
        /// </summary>
        /// <param name="folded">A folded value or null.</param>
        /// <returns>The value with its abbreviations expanded.</returns>
        public static string ExpandAbbreviations(string folded)
        {
            return ExpandAbbreviations(folded, null);
        }

        /// <summary>
        /// A folded value with its abbreviations replaced by their spelt-out words – two-token abbreviations first, the overlay's before the built-ins – with
        /// conjunctions and a leading THE dropped. A value that would lose every token returns unchanged.
        /// </summary>
        public static string ExpandAbbreviations(string folded, SynonymOverlay overlay)
        {
            if (string.IsNullOrEmpty(folded))
            {
                return folded;
            }

            var tokens = folded.Split(' ').ToList();
            var result = new List<string>(tokens.Count);
            for (var i = 0; i < tokens.Count; i++)
            {
                string expanded;
                if (i + 1 < tokens.Count)
                {
                    // A two-token pair is tried before either token alone, so INT L becomes
                    // INTERNATIONAL instead of staying as INT and L.
                    var pair = tokens[i] + " " + tokens[i + 1];
                    if ((overlay != null && overlay.TryAbbreviation(pair, out expanded)) || Abbreviations.TryGetValue(pair, out expanded))
                    {
                        result.Add(expanded);
                        i++;
                        continue;
                    }
                }
                // An abbreviation wins over the conjunction and THE rules, and expanded words are
                // not looked up again.
                if (overlay != null && overlay.TryAbbreviation(tokens[i], out expanded))
                {
                    result.Add(expanded);
                }
                else if (Abbreviations.TryGetValue(tokens[i], out expanded))
                {
                    result.Add(expanded);
                }
                else if (Conjunctions.Contains(tokens[i]))
                {
                    // conjunctions are dropped
                }
                else if (!(i == 0 && tokens[i] == "THE" && tokens.Count > 1)) // a leading THE is dropped unless it is the whole value
                {
                    result.Add(tokens[i]);
                }
            }
            // "THE ACME BROS AND CO" gives ACME BROTHERS COMPANY. "AND" alone would lose its only
            // token, so it is returned as it is.
            return result.Count == 0 ? folded : string.Join(" ", result);
        }

        /// <summary>
        /// Legal forms written in several tokens joined into one: a run of two to six trailing tokens that spells a known form (SP Z O O to SPZOO), then the
        /// same at the start of the name. At least one other token always remains.
        /// </summary>
        private static string JoinForms(string folded)
        {
            if (string.IsNullOrEmpty(folded))
            {
                return folded;
            }
            var tokens = folded.Split(' ').ToList();
            // At least three tokens are needed, because a join takes two and must leave another
            // beside them.
            while (tokens.Count > 2)
            {
                // Longest glued form first, so SP Z O O wins over the Z O O it contains.
                var joined = false;
                // take never exceeds Count − 1, so the whole name is never joined into a form.
                for (var take = Math.Min(6, tokens.Count - 1); take >= 2; take--)
                {
                    // Tokens are concatenated without spaces to match the dotless spellings of the
                    // forms.
                    var tail = string.Concat(tokens.Skip(tokens.Count - take));
                    if (EveryLegalForm.Contains(tail))
                    {
                        tokens.RemoveRange(tokens.Count - take, take);
                        // The loop repeats, so after one join the new tail is examined again.
                        tokens.Add(tail);
                        joined = true;
                        break;
                    }
                }
                if (!joined)
                {
                    break;
                }
            }

            while (tokens.Count > 2)
            {
                // The same for a legal form at the start of the name.
                var joined = false;
                for (var take = Math.Min(6, tokens.Count - 1); take >= 2; take--)
                {
                    var head = string.Concat(tokens.Take(take));
                    if (EveryLegalForm.Contains(head))
                    {
                        tokens.RemoveRange(0, take);
                        tokens.Insert(0, head);
                        joined = true;
                        break;
                    }
                }
                if (!joined)
                {
                    break;
                }
            }
            return string.Join(" ", tokens);
        }

        /// <summary>
        /// Legal forms stripped from the start of a name: blocks of one to six tokens that spell a form are removed while at least one token remains.
        /// </summary>
        private static string StripPrefixes(string folded, ICollection<string> suffixes)
        {
            if (string.IsNullOrEmpty(folded))
            {
                return folded;
            }

            var tokens = folded.Split(' ');
            var start = 0;
            // The loop stops when one token remains or when no block at the current start spells a
            // form.
            while (tokens.Length - start > 1)
            {
                var take = 0;
                // Longest block first, up to six tokens, never taking the last remaining token.
                // Under DE, "GmbH Acme" becomes ACME, but "GmbH" alone stays.
                for (var len = Math.Min(6, tokens.Length - start - 1); len >= 1; len--)
                {
                    var block = string.Concat(tokens.Skip(start).Take(len));
                    if (suffixes.Contains(block))
                    {
                        take = len;
                        break;
                    }
                }
                if (take == 0)
                {
                    break;
                }
                start += take;
            }
            return string.Join(" ", tokens.Skip(start));
        }

        /// <summary>
        /// Legal forms stripped from the end of a name; see <see cref="StripSuffixes(string, ICollection{string})"/>.
        /// </summary>
        /// <param name="folded">A folded name.</param>
        /// <param name="suffixes">The legal forms in folded-token spelling.</param>
        /// <returns>The name without its trailing legal forms.</returns>
        private static string StripSuffixes(string folded, string[] suffixes)
        {
            // The cast selects the ICollection overload. Without it this call would resolve to
            // itself and recurse until the stack overflows.
            return StripSuffixes(folded, ((System.Collections.Generic.ICollection<string>)suffixes));
        }

        private static string StripSuffixes(string folded, System.Collections.Generic.ICollection<string> suffixes)
        {
            if (string.IsNullOrEmpty(folded))
            {
                return folded;
            }

            var tokens = folded.Split(' ');
            var end = tokens.Length;
            // Under DE, "Foo GmbH & Co. KG" folds to FOO GMBH CO KG, and KG, CO and GMBH are
            // removed one by one, leaving FOO. Under DK, "ApS AS" keeps APS.
            while (end > 1)
            {
                var take = 0;
                // Longest block first, up to six tokens, so a form written in parts is recognised; at least one token remains.
                for (var len = Math.Min(6, end - 1); len >= 1; len--)
                {
                    var block = string.Concat(tokens.Skip(end - len).Take(len));
                    if (suffixes.Contains(block))
                    {
                        take = len;
                        break;
                    }
                }
                if (take == 0)
                {
                    break;
                }
                end -= take;
            }

            return string.Join(" ", tokens.Take(end));
        }
    }
}
