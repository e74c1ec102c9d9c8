using System;

namespace FENVETIA.UI.Helpers
{
    /// <summary>
    /// Accepts slot input in either form:
    ///   "0"-"35"                                       → 0-35 (larger numbers become 35)
    ///   "A"-"Z" (either case)                          → 10-35
    /// </summary>
    public static class SlotInput
    {
        /// <summary>
        /// Parses text as 0-35 (slot value) or A-Z (slot letter). Returns true on success.
        /// Also accepts "0|Name" and "A|Name" forms (pipe-separated, name ignored).
        /// </summary>
        public static bool TryParse(string text, out int index)
        {
            index = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string s = text.Trim();
            int pipe = s.IndexOf('|');
            // A pipe at position 0 keeps the whole string, so "|Name" fails both parses below.
            if (pipe > 0) s = s.Substring(0, pipe).Trim();

            // Try integer first
            if (int.TryParse(s, out int n))
            {
                // Negative numbers are rejected, not clamped.
                if (n < 0) return false;
                if (n > 35) n = 35;   // clamp to the highest slot
                index = n;
                return true;
            }

            // Fall back to A-Z alphabetical input
            if (s.Length == 1)
            {
                char c = char.ToUpperInvariant(s[0]);
                if (c >= 'A' && c <= 'Z')
                {
                    // 'A' maps to 10 and 'Z' to 35, so "B" and "11" both give 11.
                    index = 10 + (c - 'A');
                    return true;
                }
            }

            return false;
        }

        /// <summary>Display label for a 0-35 index - "0"-"9" below 10, "A"-"Z" from 10. No pipe form; callers supply their own name separately.</summary>
        public static string Label(int index)
        {
            // 10 gives "A" and 35 gives "Z", matching what TryParse accepts for 0-35.
            if (index >= 10) return ((char)('A' + (index - 10))).ToString();
            return index.ToString();
        }
    }
}
