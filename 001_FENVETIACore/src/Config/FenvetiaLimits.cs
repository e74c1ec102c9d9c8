/*
 * Holds the program's size limits: pages of 36 slots, items per page for URL, audio and MIDI
 * lists, and the size of file collections, plus a fixed 66-character alphabet with lookups. Each
 * limit pairs a raw value with a getter. The getter returns a fixed default unless
 * RegisteredEdition is set, and otherwise clamps the raw value to a range. LoadUserLimits fills
 * the raw values from limits.json and SaveUserLimits writes them back. Both methods, like the
 * RegisteredEdition setter, recompute WarmCacheLimit from the page total.
 */
using System;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FENVETIA.Core.Config
{
    public static class FenvetiaLimits
    {
        public const int SlotsPerPage = 36;
        private static bool _registeredEdition;

        public const int DefaultPsaPages = 1;
        
        public const int MaxPsaPagesRegistered = 20;         
        
        public const int DefaultUrlsPerPageSpec = 12;
        
        public const int MaxUrlsPerPageRegistered = 40;
        
        public const int DefaultAudioPerPageSpec = 12;
        
        public const int MaxAudioPerPageRegistered = 40;
        public const int DefaultMidiPerPageSpec = 12;
        public const int MaxMidiPerPageRegistered = 40;
        public const int DefaultFileCollectionSpec = 25;
        public const int MaxFileCollectionRegistered = 50;

        public static readonly int UrlsPerPage = 40;
        public static readonly int AudioPerPage = 30;
        public static readonly int MidiPerPage = 30;
        private static int _maxFileCollectionItems = DefaultFileCollectionSpec;

        public static bool RegisteredEdition
        {
            get => _registeredEdition;
            set 
            { 
                _registeredEdition = value;
                // Keeps the cache limit in step with the grid size this edition allows.
                WarmCacheLimit = TotalGrid;
            }
        }

        public static int MaxPages
        {
            get
            {
                if (!RegisteredEdition)
                    return 1;
                // Clamped to 1..20, so a stored 50 reads as 20 and a stored 0 reads as 1.
                return Math.Min(Math.Max(_maxPages, 1), MaxPsaPagesRegistered);
            }
            set => _maxPages = value;
        }

        /// <summary>
        /// For example, 20 registered pages give 720 slots; unregistered editions get 36.
        /// </summary>
        public static int TotalGrid => MaxPages * SlotsPerPage;

        /// <summary>
        /// Fixed once at type initialization, so the sandbox must be chosen before FenvetiaLimits is
        /// first touched.
        /// </summary>
        public static bool ProductionMode { get; }
        public static string ProductionFlagPath => Path.Combine(Config.AppPaths.AppData, "CIMAdb", "production.flag");

        public static int MaxUrlPairs => EffectiveUrlsPerPage;

        public static int GetMaxItemsForFormat(string format)
        {
            // A blank format returns the fixed UrlsPerPage of 40, while unknown format names fall
            // back to EffectiveUrlsPerPage.
            if (string.IsNullOrWhiteSpace(format))
                return UrlsPerPage;
            switch (format.ToUpperInvariant())
            {
                case "URL": return EffectiveUrlsPerPage;
                case "WAV":
                case "MP3":
                case "AUDIO": return EffectiveAudioPerPage;
                case "MIDI": return EffectiveMidiPerPage;
                default: return EffectiveUrlsPerPage;
            }
        }

        public static int MaxFileCollectionItems
        {
            get
            {
                if (!RegisteredEdition)
                    return DefaultFileCollectionSpec;
                // Clamped to 1..50; unregistered editions always get 25.
                return Math.Min(Math.Max(_maxFileCollectionItems, 1), MaxFileCollectionRegistered);
            }
            set => _maxFileCollectionItems = value;
        }

        public static string LimitsFilePath => Path.Combine(Config.AppPaths.AppData, "CIMAdb", "limits.json");

        public static int UserUrlsPerPage { get; set; }
        public static int UserAudioPerPage { get; set; }
        public static int UserMidiPerPage { get; set; }

        public static int EffectiveUrlsPerPage
        {
            get
            {
                if (!RegisteredEdition)
                    return DefaultUrlsPerPageSpec;
                // A value of zero or less means no user choice and falls back to 12. Anything else
                // is clamped to 1..40, so 55 reads as 40.
                return Math.Min(Math.Max(UserUrlsPerPage > 0 ? UserUrlsPerPage : DefaultUrlsPerPageSpec, 1), MaxUrlsPerPageRegistered);
            }
        }

        public static int EffectiveAudioPerPage
        {
            get
            {
                if (!RegisteredEdition)
                    return DefaultAudioPerPageSpec;
                return Math.Min(Math.Max(UserAudioPerPage > 0 ? UserAudioPerPage : DefaultAudioPerPageSpec, 1), MaxAudioPerPageRegistered);
            }
        }

        public static int EffectiveMidiPerPage
        {
            get
            {
                if (!RegisteredEdition)
                    return DefaultMidiPerPageSpec;
                return Math.Min(Math.Max(UserMidiPerPage > 0 ? UserMidiPerPage : DefaultMidiPerPageSpec, 1), MaxMidiPerPageRegistered);
            }
        }

        public static bool SetupCompleted { get; set; }

        public static void LoadUserLimits()
        {
            try
            {
                if (!File.Exists(LimitsFilePath)) return;
                // Missing keys leave current values alone. MaxPages and MaxFileCollectionItems are
                // taken only when positive, while per-page values are taken as they are and left
                // to the Effective getters to clamp.
                using var doc = JsonDocument.Parse(File.ReadAllText(LimitsFilePath));
                var root = doc.RootElement;
                if (root.TryGetProperty("MaxPages", out var mp) && mp.TryGetInt32(out int mpVal) && mpVal > 0)
                    MaxPages = mpVal;
                if (root.TryGetProperty("UrlsPerPage", out var up) && up.TryGetInt32(out int upVal))
                    UserUrlsPerPage = upVal;
                if (root.TryGetProperty("AudioPerPage", out var ap) && ap.TryGetInt32(out int apVal))
                    UserAudioPerPage = apVal;
                if (root.TryGetProperty("MidiPerPage", out var mi) && mi.TryGetInt32(out int miVal))
                    UserMidiPerPage = miVal;
                if (root.TryGetProperty("MaxFileCollectionItems", out var fc) && fc.TryGetInt32(out int fcVal) && fcVal > 0)
                    MaxFileCollectionItems = fcVal;
                // GetBoolean throws on a non-boolean value. The catch then keeps the settings
                // already applied and skips the cache recompute.
                if (root.TryGetProperty("SetupCompleted", out var sc))
                    SetupCompleted = sc.GetBoolean();
                WarmCacheLimit = TotalGrid;
            }
            catch {}
        }

        public static void SaveUserLimits()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LimitsFilePath)!);
                // Saves the raw backing values, not the clamped ones, so a choice beyond the
                // current edition's range survives a save and load.
                var obj = new
                {
                    MaxPages = _maxPages,
                    UrlsPerPage = UserUrlsPerPage,
                    AudioPerPage = UserAudioPerPage,
                    MidiPerPage = UserMidiPerPage,
                    MaxFileCollectionItems = _maxFileCollectionItems,
                    SetupCompleted
                };
                File.WriteAllText(LimitsFilePath, JsonSerializer.Serialize(obj, new JsonSerializerOptions { WriteIndented = true }));
                WarmCacheLimit = TotalGrid;
            }
            catch {}
        }

        /// <summary>
        /// With MaxPages of 3, index 5 becomes 2 and -1 becomes 0.
        /// </summary>
        public static int ClampPageIndex(int zeroBased) => Math.Min(Math.Max(zeroBased, 0), Math.Max(MaxPages - 1, 0));

        /// <summary>
        /// Static initializers run in textual order, so this runs before _maxPages gets its initial
        /// value; with RegisteredEdition still false it comes to 36.
        /// </summary>
        public static int WarmCacheLimit { get; set; } = TotalGrid;

        /// <summary>
        /// Same sequence as the default Upper_Digits_Lower_Special order of the Base66Alphabet
        /// class.
        /// </summary>
        public static readonly string Base66Alphabet =
            "ABCDEFGHIJKLMNOPQRSTUVWXYZ" +
            "0123456789" +
            "abcdefghijklmnopqrstuvwxyz" +
            "-._~";

        static FenvetiaLimits()
        {
            // The flag file sits under AppPaths.AppData, so its location follows whatever sandbox
            // is set at this moment.
            ProductionMode = File.Exists(ProductionFlagPath);
            
            // If either check fails, the type initializer throws, and every member of this class
            // stays unusable for the rest of the run.
            if (Base66Alphabet.Length != 66)
                throw new InvalidOperationException("Base66 alphabet must be exactly 66 characters.");

            if (Base66Alphabet.Distinct().Count() != 66)
                throw new InvalidOperationException("Base66 alphabet must contain 66 unique characters.");
        }

        private static int _maxPages = 1;

        /// <summary>
        /// Unlike Base66Alphabet.IndexOf, an unknown character throws instead of returning -1.
        /// </summary>
        public static int Base66IndexOf(char ch)
        {
            int idx = Base66Alphabet.IndexOf(ch);
            if (idx < 0)
                throw new ArgumentOutOfRangeException(nameof(ch), $"'{ch}' is not in Base66 alphabet.");
            return idx;
        }

        public static char Base66Char(int index)
        {
            // The inverse of Base66IndexOf: 0 is 'A', 26 is '0' and 65 is '~'.
            if (index < 0 || index >= 66)
                throw new ArgumentOutOfRangeException(nameof(index), "Index must be in range 0..65.");
            return Base66Alphabet[index];
        }
    }
}
