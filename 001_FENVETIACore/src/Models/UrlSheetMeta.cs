/*
 * Reads and writes the sidecar with System.Text.Json, going through MediaVault, so the file is
 * sealed or plain according to the store's protection. The Set and TryGet methods change and read
 * three maps keyed by slot in memory, and all the Set methods go through Put. Nothing reaches the
 * disk until SaveFor is called, and each save rewrites the whole sidecar.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using FENVETIA.Core.Security;

namespace FENVETIA.Core.Models
{
    /// <summary>
    /// JSON sidecar of a URL page (urlsheet_x.txt → urlsheet_x.meta.json): the page's metadata and,
    /// per slot index, the score code, classification and skin. A blank value removes the slot's
    /// entry.
    /// </summary>
    public sealed class UrlSheetMeta
    {
        [JsonPropertyName("session")] public string Session { get; set; }
        [JsonPropertyName("title")] public string Title { get; set; }
        [JsonPropertyName("category")] public string Category { get; set; }
        /// <summary>"comments" is the key the page-preparing code writes.</summary>
        [JsonPropertyName("comments")] public string Summary { get; set; }
        /// <summary>
        /// Int keys are written as JSON property names and read back as ints: slot 3 becomes "3".
        /// </summary>
        [JsonPropertyName("scores")] public Dictionary<int, string> Scores { get; set; } = new();
        [JsonPropertyName("classes")] public Dictionary<int, string> Classes { get; set; } = new();
        [JsonPropertyName("skins")] public Dictionary<int, string> Skins { get; set; } = new();

        public static string SidecarPathFor(string sheetPath) => Path.ChangeExtension(sheetPath, ".meta.json");

        /// <summary>A sheet without a sidecar gets an empty one, written only by SaveFor.</summary>
        public static UrlSheetMeta LoadFor(string sheetPath)
        {
            var path = SidecarPathFor(sheetPath);
            if (!File.Exists(path)) return new UrlSheetMeta();
            // The JSON text "null" gives null, which is replaced by an empty object. Malformed
            // JSON is not caught here, so the JsonException reaches the caller.
            var meta = JsonSerializer.Deserialize<UrlSheetMeta>(MediaVault.ReadAllText(path), JsonOpts) ?? new UrlSheetMeta();
            // A map written as null in the file would overwrite its initializer, so each one is
            // made empty again.
            meta.Scores ??= new();
            meta.Classes ??= new();
            meta.Skins ??= new();
            return meta;
        }

        public void SaveFor(string sheetPath)
            => MediaVault.WriteAllText(SidecarPathFor(sheetPath), JsonSerializer.Serialize(this, JsonOpts));

        public void SetScore(int slot, string code) => Put(Scores, slot, code);
        public void SetClass(int slot, string name) => Put(Classes, slot, name);
        public void SetSkin(int slot, string colour) => Put(Skins, slot, colour);

        public bool TryGetScore(int slot, out string code) => Scores.TryGetValue(slot, out code);
        public bool TryGetClass(int slot, out string name) => Classes.TryGetValue(slot, out name);
        public bool TryGetSkin(int slot, out string colour) => Skins.TryGetValue(slot, out colour);

        private static void Put(Dictionary<int, string> map, int slot, string value)
        {
            // SetScore(2, " ") removes slot 2's entry, while SetScore(2, "A0z") stores it or
            // replaces it.
            if (string.IsNullOrWhiteSpace(value)) map.Remove(slot);
            else map[slot] = value;
        }

        /// <summary>
        /// Null header fields such as Title are left out when written. Case-insensitive matching
        /// also lets keys like "Title" load.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
    }
}
