using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FENVETIA.Core.Security
{
    /// <summary>
    /// The machine field of a licence: a mask of five digits and five pattern letters, derived
    /// from this computer's UUID (Win32_ComputerSystemProduct) and the online-library gating
    /// pattern, plus the short base-31 form of the two that the registration dialog shows
    /// after the User Id. It only identifies the computer; accepting a licence is
    /// KolateLicence's check.
    /// </summary>
    public static class OnlineGatingCodec
    {
        /// <summary>The gating pattern file, beside the program.</summary>
        private const string PatternFileName = "gating.pattern";

        /// <summary>26^5: five pattern letters A-Z.</summary>
        private const ulong PatternSpace = 11881376;

        /// <summary>31 symbols without 0/O, 1/I/L; in a scrambled order so the form does not read as plain digits.</summary>
        private const string Base31 = "XBNZY79R2GAHSTQFUW8JVMD5K43PE6C";

        // Empty until a pattern file is loaded.
        private static string _pattern = "";

        /// <summary>
        /// Loads the gating pattern from the file (by default the one beside the program).
        /// Without the file the pattern loaded before stays. True when the file was read.
        /// </summary>
        public static bool LoadPatternFile(string path = null)
        {
            path ??= Path.Combine(AppContext.BaseDirectory, PatternFileName);
            if (!File.Exists(path)) return false;
            _pattern = File.ReadAllText(path).Trim();
            return true;
        }

        /// <summary>
        /// The mask (five digits) and patterns (five letters A-Z) for a UUID, by default this
        /// computer's; c selects the derivation. Throws when this computer's UUID cannot be read.
        /// </summary>
        public static (string mask, string patterns) DeriveMaskAndPatternsFromUuid(string uuid = null, char c = 'J')
        {
            string id = DeviceIdentity.Sanitize(uuid ?? DeviceIdentity.ia("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID"));
            if (id.Length == 0) throw new InvalidOperationException("This computer's UUID could not be read.");
            byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes(id + "|" + char.ToUpperInvariant(c) + "|" + _pattern));
            string mask = (BitConverter.ToUInt64(h, 0) % 100000).ToString("D5", CultureInfo.InvariantCulture);
            ulong p = BitConverter.ToUInt64(h, 8) % PatternSpace;
            var letters = new char[5];
            for (int i = 4; i >= 0; i--) { letters[i] = (char)('A' + (int)(p % 26)); p /= 26; }
            return (mask, new string(letters));
        }

        /// <summary>
        /// Mask and patterns as one number (mask * 26^5 + patterns in base 26), written as nine
        /// base-31 symbols.
        /// </summary>
        public static string ObfuscateMaskAndPatternsBase31(string mask, string patterns)
        {
            ulong v = ulong.Parse(mask.Trim(), NumberStyles.None, CultureInfo.InvariantCulture);
            foreach (char ch in patterns.Trim().ToUpperInvariant())
            {
                if (ch < 'A' || ch > 'Z') throw new FormatException("Patterns are letters A-Z.");
                v = v * 26 + (ulong)(ch - 'A');
            }
            var s = new char[9];
            for (int i = 8; i >= 0; i--) { s[i] = Base31[(int)(v % 31)]; v /= 31; }
            return new string(s);
        }
    }
}
