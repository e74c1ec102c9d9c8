namespace FENVETIA.Core.Models
{
    /// <summary>
    /// A URL's score: one character each for Technical, Engagement and Conversions. Each character
    /// encodes which of its group's six KPIs were met, so "000" means none.
    /// </summary>
    public readonly struct UrlScore
    {
        /// <summary>Digits first, so no KPI met is '0'; 64 characters for six bits.</summary>
        private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz-_";

        public char T { get; }
        public char E { get; }
        public char C { get; }

        public UrlScore(char t, char e, char c)
        {
            T = t;
            E = e;
            C = c;
        }

        public static UrlScore Default() => new UrlScore('0', '0', '0');

        /// <summary>The first KPI is the highest bit: (true, false, false, false, false, false) is 32.</summary>
        public static char CharFromBits(bool b1, bool b2, bool b3, bool b4, bool b5, bool b6)
        {
            int v = (b1 ? 32 : 0) | (b2 ? 16 : 0) | (b3 ? 8 : 0) | (b4 ? 4 : 0) | (b5 ? 2 : 0) | (b6 ? 1 : 0);
            return Alphabet[v];
        }
    }
}
