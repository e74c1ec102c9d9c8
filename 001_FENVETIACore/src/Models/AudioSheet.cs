using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using FENVETIA.Core.Config;

namespace FENVETIA.Core.Models
{
    // Stable identity + state for one processed clip tile:
    //   * Index = original slot position.
    //   * Path  = the current processed WAV on disk.
    //   * Label = title line of the clip.
    // Serialized as part of an AudioSheet's "tiles" list.
    public sealed class AudioTileState
    {
        /// <summary>
        /// Each property has both System.Text.Json and Newtonsoft names, so either serializer reads
        /// and writes the same keys.
        /// </summary>
        [JsonPropertyName("idx")]      [Newtonsoft.Json.JsonProperty("idx")]      public int    Index    { get; set; }        // original slot
        [JsonPropertyName("path")]     [Newtonsoft.Json.JsonProperty("path")]     public string Path     { get; set; } = ""; // current processed WAV
        [JsonPropertyName("label")]    [Newtonsoft.Json.JsonProperty("label")]    public string Label    { get; set; }        // title line
        [JsonPropertyName("class")]    [Newtonsoft.Json.JsonProperty("class")]    public string Class    { get; set; } = "";  // drop category
        [JsonPropertyName("skin")]     [Newtonsoft.Json.JsonProperty("skin")]     public string Skin     { get; set; } = "";  // per-tile theme
        /// <summary>
        /// Used when "vol" is absent from the JSON.
        /// </summary>
        [JsonPropertyName("vol")]      [Newtonsoft.Json.JsonProperty("vol")]      public float  Volume   { get; set; } = 0.8f;
        [JsonPropertyName("pan")]      [Newtonsoft.Json.JsonProperty("pan")]      public float  Pan      { get; set; }
        [JsonPropertyName("mute")]     [Newtonsoft.Json.JsonProperty("mute")]     public bool   Mute     { get; set; }
        [JsonPropertyName("solo")]     [Newtonsoft.Json.JsonProperty("solo")]     public bool   Solo     { get; set; }
        [JsonPropertyName("offsetMs")] [Newtonsoft.Json.JsonProperty("offsetMs")] public int    OffsetMs { get; set; }
        [JsonPropertyName("settings")] [Newtonsoft.Json.JsonProperty("settings")] public string SettingsJson { get; set; } = ""; // bake parameters as JSON
    }

    public sealed class AudioSheet
    {
        // JSON properties
        [JsonPropertyName("title")] public string Title { get; set; }

        [JsonPropertyName("category")] public string Category { get; set; }

        [JsonPropertyName("summary")] public string Summary { get; set; }

        [JsonPropertyName("tagsJson")] public string TagsJson { get; set; }

        [JsonPropertyName("tiles")]
        public List<AudioTileState> Tiles { get; set; } = new();

        // In-memory only: absolute sheet path
        [JsonIgnore] public string FullPath { get; private set; } = string.Empty;
        
        public string FileName => Path.GetFileName(FullPath);

        // Factory: new empty sheet
        public static AudioSheet CreateNew(string root = null)
        {
            string wavlistDir = Path.Combine(root ?? GetDefaultStoreRoot(), "wavlist");
            Directory.CreateDirectory(wavlistDir);

            // The stamp has one-second resolution, so a numeric suffix is added when a sheet
            // with the same name already exists.
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
            var name = "AudioSheet_" + stamp + ".json";
            var full = Path.Combine(wavlistDir, name);
            for (int n = 1; File.Exists(full); n++)
                full = Path.Combine(wavlistDir, "AudioSheet_" + stamp + "_" + n + ".json");

            var sheet = new AudioSheet { FullPath = full };
            sheet.Save(); // write empty file to lock path
            return sheet;
        }

        // Load / Save / SetTiles / GetTiles
        public static AudioSheet Load(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath))
                throw new ArgumentException("Path is required.", nameof(fullPath));

            // A missing file is parsed as "{}", giving an empty sheet that is not written until
            // Save. A JSON null gives a new sheet.
            var sheet = JsonSerializer.Deserialize<AudioSheet>(
                File.Exists(fullPath) ? Security.MediaVault.ReadAllText(fullPath) : "{}", JsonOpts) // read via MediaVault; missing file -> fresh {}
                            ?? new AudioSheet();

            // FullPath is ignored by JSON and has a private setter, so it is set only after
            // deserialising.
            sheet.FullPath = fullPath;

            // normalise ordering
            sheet.Tiles = sheet.Tiles.OrderBy(t => t.Index).ToList();
            return sheet;
        }

        public void Save()
        {
            if (string.IsNullOrWhiteSpace(FullPath))
                throw new InvalidOperationException("FullPath is not set.");

            var dir = Path.GetDirectoryName(FullPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            var json = JsonSerializer.Serialize(this, JsonOpts);
            Security.MediaVault.WriteAllText(FullPath, json); // written via MediaVault
        }

        // Tile helpers
        public void SetTiles(IEnumerable<AudioTileState> tiles)
        {
            // OrderBy is stable, so tiles with equal Index keep their incoming order. A null
            // argument throws.
            Tiles = tiles.OrderBy(t => t.Index).ToList();
        }

        public IEnumerable<AudioTileState> GetTiles()
        {
            // Tiles is a public settable list that may have been reordered since it was set, so it
            // is sorted again here.
            return Tiles.OrderBy(t => t.Index);
        }

        // Default resolves <DataRoot>\ClipboardStore
        public static string GetDefaultStoreRoot()
        {
            _ = AppPaths.AppData;                                // lazy-init DataRoot before resolving its Path
            return Path.Combine(DataRoot.Path, "ClipboardStore");
        }

        // Media-sheet JSON options
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
    }

}
