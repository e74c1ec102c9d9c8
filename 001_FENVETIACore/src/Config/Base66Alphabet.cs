/*
 * Builds a 66-character alphabet of letters, digits and four symbols in one of four orders, chosen
 * by the shared Current setting, and maps characters to their positions in it. The alphabet is
 * rebuilt on every call, so changing Current changes the index of every character from then on.
 */
namespace FENVETIA.Core.Config
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class Base66Alphabet
    {
        public enum AlphabetOrder
        {
            Upper_Digits_Lower_Special = 0,
            Digits_Upper_Lower_Special = 1,
            Upper_Lower_Digits_Special = 2,
            Lower_Digits_Upper_Special = 3,
        }

        public static AlphabetOrder Current { get; set; } = AlphabetOrder.Upper_Digits_Lower_Special;
        
        public static readonly char[] Specials = new[] { '-', '.', '_', '~' };

        public static char[] GetAlphabet()
        {
            char[] chars;
            switch (Current)
            {
                case AlphabetOrder.Digits_Upper_Lower_Special: chars = Digits().Concat(Upper()).Concat(Lower()).Concat(Specials).ToArray(); break;
                case AlphabetOrder.Upper_Lower_Digits_Special: chars = Upper().Concat(Lower()).Concat(Digits()).Concat(Specials).ToArray(); break;
                case AlphabetOrder.Lower_Digits_Upper_Special: chars = Lower().Concat(Digits()).Concat(Upper()).Concat(Specials).ToArray(); break;
                default: chars = Upper().Concat(Digits()).Concat(Lower()).Concat(Specials).ToArray(); break;
            }

            // 26 upper + 10 digits + 26 lower + 4 symbols = 66; the check catches edits to any of
            // the parts.
            if (chars.Length != 66) throw new System.InvalidOperationException("Base66 alphabet must be exactly 66 chars.");
            return chars;
        }

        /// <summary>
        /// Linear search over a freshly built alphabet: in the default order 'A' is 0, '0' is 26,
        /// 'a' is 36 and '-' is 62, while under Digits_Upper_Lower_Special 'A' becomes 10.
        /// </summary>
        public static int IndexOf(char c)
        {
            var a = GetAlphabet();
            for (int i = 0; i < a.Length; i++) if (a[i] == c) return i;
            return -1;
        }

        public static bool IsValid(char c) => IndexOf(c) >= 0;

        private static IEnumerable<char> Upper() { for (char c = 'A'; c <= 'Z'; c++) yield return c; }
        private static IEnumerable<char> Lower() { for (char c = 'a'; c <= 'z'; c++) yield return c; }
        private static IEnumerable<char> Digits() { for (char c = '0'; c <= '9'; c++) yield return c; }
    }
}
