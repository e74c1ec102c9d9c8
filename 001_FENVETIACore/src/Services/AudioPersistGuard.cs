using System;
using System.Collections.Generic;
using System.Linq;
using FENVETIA.Core.Models;
using FENVETIA.Core.Security;

namespace FENVETIA.Core.Services;

/// <summary>
/// Checks whether a save would overwrite existing recordings.
///
/// Overlap = the tiles on disk vs the tiles a save would write: same file names, stems or
/// labels, or the same media by print (size + first-64-KiB SHA-1) under a different path.
/// </summary>
public static class AudioPersistGuard
{
    public static bool Overlap(
        IEnumerable<AudioTileState> disk,
        IEnumerable<AudioTileState> grid)
    {
        // A null sequence is treated as empty.
        var diskTiles = (disk ?? Enumerable.Empty<AudioTileState>()).ToList();
        var gridTiles = (grid ?? Enumerable.Empty<AudioTileState>()).ToList();
        // File names, stems and labels share one case-insensitive set, so a disk stem can match a
        // grid label.
        var diskKeys = new HashSet<string>(diskTiles.SelectMany(Names), System.StringComparer.OrdinalIgnoreCase);
        if (gridTiles.SelectMany(Names).Any(diskKeys.Contains))
            return true;

        // Renamed or relocated but same media — size plus a header digest, because files of
        // equal size can still hold different media.
        var diskPrints = new HashSet<string>(
            diskTiles.Select(t => MediaPrint(t.Path)).OfType<string>(),
            System.StringComparer.Ordinal);
        // With no readable disk prints nothing can match, so the grid files are not hashed.
        if (diskPrints.Count == 0) return false;
        return gridTiles.Any(t => { var p = MediaPrint(t.Path); return p != null && diskPrints.Contains(p); });
    }

    private static IEnumerable<string> Names(AudioTileState t)
    {
        if (!string.IsNullOrWhiteSpace(t.Path))
        {
            var fn = (System.IO.Path.GetFileName(t.Path) ?? "").Trim();
            if (fn.Length > 0) yield return fn;
            var stem = (System.IO.Path.GetFileNameWithoutExtension(t.Path) ?? "").Trim();
            if (stem.Length > 0) yield return stem;
        }
        if (!string.IsNullOrWhiteSpace(t.Label)) yield return t.Label.Trim();
    }

    /// <summary>Fast media print: total bytes + SHA-1 over the first 64 KiB. Null on any IO
    /// failure (treated as no signal, never as a match).</summary>
    public static string MediaPrint(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
                return null;
            using var s = MediaVault.OpenRead(path);
            // At most 64 KiB is read; a smaller file is hashed whole, and an empty one hashes zero
            // bytes.
            var buf = new byte[(int)Math.Min(64 * 1024, s.Length)];
            int got = 0;
            // Read may return fewer bytes than asked, so keep reading until the buffer is full or
            // the stream ends.
            while (got < buf.Length)
            {
                int n = s.Read(buf, got, buf.Length - got);
                if (n <= 0) break;
                got += n;
            }
            using var sha = System.Security.Cryptography.SHA1.Create();
            // The full length is part of the print, so files sharing their first 64 KiB but
            // differing in size do not match. Invariant culture keeps the digits the same on every
            // locale.
            return s.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
                   Convert.ToHexString(sha.ComputeHash(buf, 0, got));
        }
        catch
        {
            return null;
        }
    }
}
