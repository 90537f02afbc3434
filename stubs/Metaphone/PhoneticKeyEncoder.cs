// STAND-IN: this file stands in for the third-party Metaphone 3 encoder that the plug-ins were built
// against (behind Helpers/Metaphone/IMetaphone3.cs). That code cannot be had here, so this is a small
// phonetic encoder of our own with the same interface. It is NOT Metaphone 3 and gives different keys:
// keys written by the real encoder must be refilled after switching.
//
// How it codes a value: the text is upper-cased and folded to plain letters, split into words on
// anything that is not a letter, and each word becomes a string of consonant codes read left to right
// (so a key's first letters depend only on the word's first letters). Vowels are dropped except a
// leading one, which is written as "A"; doubled letters count once; letter groups that are spoken as
// one sound are coded as that sound. Where a spelling is read two ways, the primary key takes the
// common reading and the alternate key the other. The words' codes are joined with single spaces.
using System.Globalization;
using System.Text;

namespace DuplicateDetection.Plugins.Helpers.Metaphone
{
    /// <summary>The spelling rules the encoder reads a word by.</summary>
    public enum PhoneticLanguage
    {
        English,
        German,
        Spanish
    }

    /// <summary>
    /// Phonetic keys for a name or a short text: call SetWord, then Encode, then read GetMetaph (primary key) and
    /// GetAlternateMetaph (alternate key). Both keys are "" when the text holds no letters.
    /// </summary>
    public class PhoneticKeyEncoder : IMetaphone3
    {
        private readonly PhoneticLanguage language;
        private string word = "";
        private string primary = "";
        private string alternate = "";

        // The key of the word being coded, and the last code letter written to each, so a sound
        // spelt twice in a row ("CK", "DT") is written once.
        private StringBuilder primaryKey;
        private StringBuilder alternateKey;
        private char lastPrimary;
        private char lastAlternate;

        public PhoneticKeyEncoder(PhoneticLanguage language)
        {
            this.language = language;
        }

        public void SetWord(string word)
        {
            this.word = word ?? "";
            primary = "";
            alternate = "";
        }

        public string GetMetaph()
        {
            return primary;
        }

        public string GetAlternateMetaph()
        {
            return alternate;
        }

        public void Encode()
        {
            var primaryWords = new StringBuilder();
            var alternateWords = new StringBuilder();
            foreach (var part in Fold(word).Split(' '))
            {
                if (part.Length == 0)
                {
                    continue;
                }
                primaryKey = new StringBuilder();
                alternateKey = new StringBuilder();
                lastPrimary = '\0';
                lastAlternate = '\0';
                EncodeWord(part);
                if (primaryKey.Length == 0 && alternateKey.Length == 0)
                {
                    continue;
                }
                if (primaryWords.Length > 0)
                {
                    primaryWords.Append(' ');
                    alternateWords.Append(' ');
                }
                primaryWords.Append(primaryKey.Length > 0 ? primaryKey.ToString() : alternateKey.ToString());
                alternateWords.Append(alternateKey.Length > 0 ? alternateKey.ToString() : primaryKey.ToString());
            }
            primary = primaryWords.ToString();
            alternate = alternateWords.ToString();
        }

        /// <summary>Upper case, plain letters A-Z, and one space wherever anything else stood.</summary>
        private string Fold(string text)
        {
            var upper = text.ToUpperInvariant();
            var spelt = new StringBuilder(upper.Length);
            foreach (var letter in upper)
            {
                switch (letter)
                {
                    case 'ß': spelt.Append("SS"); break;
                    case 'Æ': spelt.Append("AE"); break;
                    case 'Œ': spelt.Append("OE"); break;
                    case 'Ø': spelt.Append('O'); break;
                    case 'Ł': spelt.Append('L'); break;
                    case 'Đ': case 'Ð': spelt.Append('D'); break;
                    case 'Þ': spelt.Append("TH"); break;
                    case 'Ç': spelt.Append('S'); break;
                    default: spelt.Append(letter); break;
                }
            }
            var decomposed = spelt.ToString().Normalize(NormalizationForm.FormD);
            var plain = new StringBuilder(decomposed.Length);
            foreach (var letter in decomposed)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(letter) == UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }
                plain.Append(letter >= 'A' && letter <= 'Z' ? letter : ' ');
            }
            return plain.ToString();
        }

        private static bool IsVowel(char letter)
        {
            return letter == 'A' || letter == 'E' || letter == 'I' || letter == 'O' || letter == 'U';
        }

        private static bool IsFront(char letter)
        {
            return letter == 'E' || letter == 'I' || letter == 'Y';
        }

        private static char At(string w, int i)
        {
            return i >= 0 && i < w.Length ? w[i] : '\0';
        }

        private static bool Has(string w, int i, string group)
        {
            return i >= 0 && i + group.Length <= w.Length && string.CompareOrdinal(w, i, group, 0, group.Length) == 0;
        }

        /// <summary>Writes a sound to both keys.</summary>
        private void Add(string code)
        {
            Add(code, code);
        }

        /// <summary>Writes a sound read two ways: the primary reading and the alternate one.</summary>
        private void Add(string primaryCode, string alternateCode)
        {
            foreach (var letter in primaryCode)
            {
                if (letter != lastPrimary)
                {
                    primaryKey.Append(letter);
                }
                lastPrimary = letter;
            }
            foreach (var letter in alternateCode)
            {
                if (letter != lastAlternate)
                {
                    alternateKey.Append(letter);
                }
                lastAlternate = letter;
            }
        }

        /// <summary>A vowel or a silent letter: the next sound is written even when it repeats the last one.</summary>
        private void Gap()
        {
            lastPrimary = '\0';
            lastAlternate = '\0';
        }

        private void EncodeWord(string w)
        {
            int i = Start(w);
            if (IsVowel(At(w, i)) || (At(w, i) == 'Y' && !IsVowel(At(w, i + 1))))
            {
                Add("A");
                Gap();
                i++;
            }
            while (i < w.Length)
            {
                var letter = w[i];
                // A doubled letter is one sound; "CC" before E or I is two ("ACCENT").
                if (i > 0 && letter == w[i - 1] && letter != 'C')
                {
                    i++;
                    continue;
                }
                if (IsVowel(letter))
                {
                    Gap();
                    i++;
                    continue;
                }
                switch (language)
                {
                    case PhoneticLanguage.German:
                        i = German(w, i);
                        break;
                    case PhoneticLanguage.Spanish:
                        i = Spanish(w, i);
                        break;
                    default:
                        i = English(w, i);
                        break;
                }
            }
        }

        /// <summary>Skips the silent first letter of a word; returns where coding starts.</summary>
        private int Start(string w)
        {
            switch (language)
            {
                case PhoneticLanguage.English:
                    if (Has(w, 0, "KN") || Has(w, 0, "GN") || Has(w, 0, "PN") || Has(w, 0, "WR") || Has(w, 0, "PS"))
                    {
                        return 1;
                    }
                    return 0;
                case PhoneticLanguage.German:
                    return Has(w, 0, "PS") ? 1 : 0;
                default:
                    // Spanish H is silent everywhere, so a word starting "HO" starts with its vowel.
                    return At(w, 0) == 'H' ? 1 : 0;
            }
        }

        /// <summary>Codes the sound at position i of an English word; returns the position after it.</summary>
        private int English(string w, int i)
        {
            var next = At(w, i + 1);
            switch (w[i])
            {
                case 'B':
                    // "-MB" at the end is an M ("LAMB").
                    if (At(w, i - 1) == 'M' && i == w.Length - 1)
                    {
                        Gap();
                        return i + 1;
                    }
                    Add("B");
                    return i + 1;
                case 'C':
                    if (next == 'H')
                    {
                        Add("X", "K");
                        return i + 2;
                    }
                    if (next == 'I' && (At(w, i + 2) == 'A' || At(w, i + 2) == 'O'))
                    {
                        Add("X", "S");
                        return i + 1;
                    }
                    if (IsFront(next))
                    {
                        Add("S");
                        return i + 1;
                    }
                    if (next == 'C' && IsFront(At(w, i + 2)))
                    {
                        Add("KS");
                        return i + 2;
                    }
                    Add("K");
                    return next == 'K' || next == 'Q' ? i + 2 : i + 1;
                case 'D':
                    if (next == 'G' && IsFront(At(w, i + 2)))
                    {
                        Add("J");
                        return i + 2;
                    }
                    Add("T");
                    return i + 1;
                case 'G':
                    if (next == 'H')
                    {
                        // Spoken at the start of a word or before a vowel ("GHENT", "AFGHAN"),
                        // silent or an F at the end ("HUGH", "LAUGH"), silent elsewhere ("NIGHT").
                        if (i == 0 || IsVowel(At(w, i + 2)))
                        {
                            Add("K");
                        }
                        else if (i + 2 == w.Length)
                        {
                            Add("", "F");
                        }
                        Gap();
                        return i + 2;
                    }
                    if (next == 'N' && (i + 2 == w.Length || Has(w, i + 2, "ED")))
                    {
                        Gap();
                        return i + 1;
                    }
                    if (IsFront(next))
                    {
                        Add("J", "K");
                        return i + 1;
                    }
                    Add("K");
                    return i + 1;
                case 'H':
                    if (IsVowel(next))
                    {
                        Add("H");
                    }
                    Gap();
                    return i + 1;
                case 'P':
                    if (next == 'H')
                    {
                        Add("F");
                        return i + 2;
                    }
                    Add("P");
                    return i + 1;
                case 'Q':
                    Add("K");
                    return i + 1;
                case 'S':
                    if (Has(w, i + 1, "CH"))
                    {
                        Add("SK", "X");
                        return i + 3;
                    }
                    if (next == 'H')
                    {
                        Add("X");
                        return i + 2;
                    }
                    if (next == 'I' && (At(w, i + 2) == 'A' || At(w, i + 2) == 'O'))
                    {
                        Add("X", "S");
                        return i + 1;
                    }
                    Add("S");
                    return i + 1;
                case 'T':
                    if (Has(w, i + 1, "CH"))
                    {
                        Add("X");
                        return i + 3;
                    }
                    if (next == 'H')
                    {
                        Add("T");
                        return i + 2;
                    }
                    if (next == 'I' && (At(w, i + 2) == 'A' || At(w, i + 2) == 'O'))
                    {
                        Add("X", "T");
                        return i + 1;
                    }
                    Add("T");
                    return i + 1;
                case 'V':
                    Add("F");
                    return i + 1;
                case 'W':
                case 'Y':
                    if (IsVowel(next))
                    {
                        Add(w[i].ToString());
                    }
                    Gap();
                    return i + 1;
                case 'X':
                    Add("KS");
                    return i + 1;
                case 'Z':
                    Add("S");
                    return i + 1;
                default:
                    // F, J, K, L, M, N, R are written as they are.
                    Add(w[i].ToString());
                    return i + 1;
            }
        }

        /// <summary>Codes the sound at position i of a German word; returns the position after it.</summary>
        private int German(string w, int i)
        {
            var next = At(w, i + 1);
            switch (w[i])
            {
                case 'B':
                    // A final B is spoken as P ("JAKOB").
                    Add(i == w.Length - 1 ? "P" : "B");
                    return i + 1;
                case 'C':
                    if (Has(w, i + 1, "HS"))
                    {
                        Add("KS");
                        return i + 3;
                    }
                    if (next == 'H')
                    {
                        // "CH" at the start of a word is mostly a K ("CHRISTIAN").
                        if (i == 0)
                        {
                            Add("K", "X");
                        }
                        else
                        {
                            Add("X", "K");
                        }
                        return i + 2;
                    }
                    if (next == 'K')
                    {
                        Add("K");
                        return i + 2;
                    }
                    if (IsFront(next) || next == 'A' && At(w, i + 2) == 'E')
                    {
                        Add("S");
                        return i + 1;
                    }
                    Add("K");
                    return i + 1;
                case 'D':
                    Add("T");
                    return next == 'T' ? i + 2 : i + 1;
                case 'G':
                    // "-IG" at the end is often spoken as "-ICH" ("KOENIG").
                    if (i == w.Length - 1 && At(w, i - 1) == 'I')
                    {
                        Add("K", "X");
                        return i + 1;
                    }
                    Add("K");
                    return i + 1;
                case 'H':
                    // After a vowel H only lengthens it.
                    if (IsVowel(next) && !IsVowel(At(w, i - 1)))
                    {
                        Add("H");
                    }
                    Gap();
                    return i + 1;
                case 'J':
                    Add("Y", "J");
                    return i + 1;
                case 'P':
                    if (next == 'F' || next == 'H')
                    {
                        Add("F");
                        return i + 2;
                    }
                    Add("P");
                    return i + 1;
                case 'Q':
                    if (next == 'U')
                    {
                        Add("KF");
                        return i + 2;
                    }
                    Add("K");
                    return i + 1;
                case 'S':
                    if (Has(w, i + 1, "CH"))
                    {
                        Add("X");
                        return i + 3;
                    }
                    // "ST" and "SP" at the start of a word are spoken "SCHT", "SCHP" ("STEIN").
                    if (i == 0 && (next == 'T' || next == 'P'))
                    {
                        Add("X", "S");
                        return i + 1;
                    }
                    Add("S");
                    return i + 1;
                case 'T':
                    if (Has(w, i + 1, "SCH"))
                    {
                        Add("X");
                        return i + 4;
                    }
                    if (next == 'Z')
                    {
                        Add("S");
                        return i + 2;
                    }
                    Add("T");
                    return next == 'H' ? i + 2 : i + 1;
                case 'V':
                    Add("F");
                    return i + 1;
                case 'W':
                    Add("F", "W");
                    return i + 1;
                case 'X':
                    Add("KS");
                    return i + 1;
                case 'Y':
                    Gap();
                    return i + 1;
                case 'Z':
                    Add("S");
                    return i + 1;
                default:
                    // F, K, L, M, N, R are written as they are.
                    Add(w[i].ToString());
                    return i + 1;
            }
        }

        /// <summary>Codes the sound at position i of a Spanish word; returns the position after it.</summary>
        private int Spanish(string w, int i)
        {
            var next = At(w, i + 1);
            switch (w[i])
            {
                case 'B':
                case 'V':
                    // B and V are one sound.
                    Add("B");
                    return i + 1;
                case 'C':
                    if (next == 'H')
                    {
                        Add("X");
                        return i + 2;
                    }
                    if (next == 'C' && IsFront(At(w, i + 2)))
                    {
                        Add("KS");
                        return i + 2;
                    }
                    if (next == 'E' || next == 'I')
                    {
                        Add("S");
                        return i + 1;
                    }
                    Add("K");
                    return i + 1;
                case 'D':
                    Add("T");
                    return i + 1;
                case 'G':
                    if (next == 'U' && (At(w, i + 2) == 'E' || At(w, i + 2) == 'I'))
                    {
                        Add("K");
                        return i + 2;
                    }
                    if (next == 'E' || next == 'I')
                    {
                        Add("H");
                        return i + 1;
                    }
                    Add("K");
                    return i + 1;
                case 'H':
                    Gap();
                    return i + 1;
                case 'J':
                    Add("H");
                    return i + 1;
                case 'L':
                    if (next == 'L')
                    {
                        Add("Y", "L");
                        return i + 2;
                    }
                    Add("L");
                    return i + 1;
                case 'P':
                    if (next == 'H')
                    {
                        Add("F");
                        return i + 2;
                    }
                    Add("P");
                    return i + 1;
                case 'Q':
                    Add("K");
                    return next == 'U' ? i + 2 : i + 1;
                case 'W':
                case 'Y':
                    if (IsVowel(next))
                    {
                        Add(w[i] == 'W' ? "B" : "Y", w[i].ToString());
                    }
                    Gap();
                    return i + 1;
                case 'X':
                    // "MEXICO", "XAVIER": an old spelling of the J sound.
                    Add("KS", "H");
                    return i + 1;
                case 'Z':
                    Add("S");
                    return i + 1;
                default:
                    // F, K, M, N, R, S, T are written as they are.
                    Add(w[i].ToString());
                    return i + 1;
            }
        }
    }
}
