/*
 * Describes one grid slot assignment and converts it to and from a display string like "TXT 03/C →
 * Title". The slot number picks one character from a 36-character alphabet of digits then letters.
 * TryParse reverses this using only the first two space-separated tokens, so the title is ignored.
 */
using System;
using System.Text.Json.Serialization;

namespace FENVETIA.UI.Models
{
    public class GridMapping
    {
        public int Page { get; set; }
        public int Slot { get; set; }
        public string Format { get; set; } = "";
        public string File { get; set; } = "";
        public string Title { get; set; } = "";
        public string Summary { get; set; } = ""; // kept for compatibility

        [JsonIgnore]
        public char SlotFace => "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[Slot];

        public string ToDisplayString() => $"{Format} {Page:D2}/{SlotFace} → {Title}";

        public static bool TryParse(string display, out string fmt, out int page, out int slot)
        {
            fmt = ""; page = slot = 0;
            var parts = display.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) return false;
            fmt = parts[0].Trim().ToUpperInvariant();
            var slashSplit = parts[1];
            var idx = slashSplit.IndexOf('/');
            if (idx <= 0 || idx + 1 >= slashSplit.Length) return false;
            if (!int.TryParse(slashSplit[..idx], out page)) return false;
            var face = slashSplit[idx + 1];
            slot = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ".IndexOf(char.ToUpperInvariant(face));
            return slot >= 0;
        }
    }
}
