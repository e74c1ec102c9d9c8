using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FENVETIA.Core.Config;
using FENVETIA.Core.Security;

namespace FENVETIA.Core.Models
{
    /// <summary>
    /// A URL page file (ClipboardStore\txt\urlsheet_*.txt): alternating label and URL lines, one
    /// pair per slot, with "::EMPTY::" and a blank URL line marking a gap. A freshly prepared page
    /// holds "label&lt;TAB&gt;::EMPTY::" lines instead, which read as gaps too.
    /// </summary>
    public sealed class UrlSheet
    {
        /// <summary>As many pairs as a URL page shows.</summary>
        public static int MaxPairs => FenvetiaLimits.MaxUrlPairs;
        public const string EmptyMarker = "::EMPTY::";

        public string FullPath { get; private set; } = string.Empty;

        public string FileName => Path.GetFileName(FullPath);

        public static UrlSheet FromFile(string path) => new UrlSheet { FullPath = path };

        /// <summary>A new, not yet written sheet in the given folder.</summary>
        public static UrlSheet CreateNew(string storeRoot)
        {
            Directory.CreateDirectory(storeRoot);
            return FromFile(Path.Combine(storeRoot, "urlsheet_" + Guid.NewGuid().ToString("N") + ".txt"));
        }

        /// <summary>Slot pairs in file order, gaps included. A missing file has none.</summary>
        public IEnumerable<(string Label, string Url)> ReadPairs()
        {
            if (!File.Exists(FullPath)) return new List<(string, string)>();
            var lines = MediaVault.ReadAllLines(FullPath, Encoding.UTF8);
            var pairs = new List<(string Label, string Url)>();
            if (lines.Any(l => l.Contains('\t')))
            {
                foreach (var line in lines.Where(l => l.Length > 0))
                {
                    var parts = line.Split('\t');
                    string url = parts.Length > 1 ? parts[^1] : "";
                    pairs.Add(url == EmptyMarker ? (EmptyMarker, "") : (parts[0], url));
                }
                return pairs;
            }
            // An odd trailing label line with no URL line is left out.
            for (int i = 0; i + 1 < lines.Length; i += 2)
                pairs.Add((lines[i], lines[i + 1]));
            return pairs;
        }

        /// <summary>Rewrites the whole file; a pair with a blank URL is written as a gap.</summary>
        public void WritePairs(IEnumerable<(string Label, string Url)> pairs)
        {
            var lines = new List<string>();
            foreach (var (label, url) in pairs)
            {
                bool gap = string.IsNullOrWhiteSpace(url);
                lines.Add(gap ? EmptyMarker : label ?? "");
                lines.Add(gap ? "" : url);
            }
            MediaVault.WriteAllLines(FullPath, lines, Encoding.UTF8);
        }
    }
}
