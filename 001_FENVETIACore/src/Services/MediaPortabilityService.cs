/*
 * Finds audio-sheet tiles whose media files lie outside the data root and, in repair mode, copies
 * those files into the store and points the tiles at the copies. EnsureInsideStore does the
 * per-file work: it resolves a path, leaves files that are inside the root or missing alone, and
 * copies the rest into a per-extension folder under ClipboardStore/_Portable. ScanSheets walks
 * each AudioSheet_*.json in the wavlist folder and sorts every tile as inside, outside-present or
 * outside-missing. In repair mode it also saves changed sheets after making a one-time backup.
 * Counts and messages are collected in a PortabilityReport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FENVETIA.Core.Config;
using FENVETIA.Core.Models;
using FENVETIA.Core.Security;
using FENVETIA.Core.Utils;

namespace FENVETIA.Core.Services
{
    /// <summary>
    /// The counters are filled during one ScanSheets pass and describe what was found before any
    /// copying. A repair pass that copied every outside file therefore still reports those tiles as
    /// outside, with IsClean false.
    /// </summary>
    public sealed class PortabilityReport
    {
        public int SheetsScanned      { get; set; }
        public int TilesScanned       { get; set; }
        public int TilesInside        { get; set; }
        public int TilesOutsidePresent { get; set; }
        public int TilesOutsideMissing { get; set; }
        public int FilesCopied        { get; set; }
        public int SheetsRewritten    { get; set; }
        public List<string> Details   { get; } = new();
        public List<string> Errors    { get; } = new();

        /// <summary>
        /// Tiles with a blank path are never counted, so TilesScanned always equals TilesInside
        /// plus TilesOutside.
        /// </summary>
        public int TilesOutside => TilesOutsidePresent + TilesOutsideMissing;
        public bool IsClean => TilesOutside == 0;
        public string Headline => IsClean
            ? $"CLEAN: all {TilesScanned} tile(s) across {SheetsScanned} sheet(s) reference media inside CIMAdb."
            : $"{TilesOutside} of {TilesScanned} tile(s) reference media OUTSIDE CIMAdb " +
              $"({TilesOutsidePresent} copyable, {TilesOutsideMissing} already missing).";
    }

    public static class MediaPortabilityService
    {
        private static string PortableDir(string ext)
        {
            // The extension picks the subfolder, so ".wav" gives _Portable/WAV. The folder is
            // created on every call, which does nothing when it already exists.
            string sub = (ext ?? "").TrimStart('.').ToUpperInvariant();
            string dir = Path.Combine(DataRoot.Path, "ClipboardStore", "_Portable", sub);
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string StoreRoot => Path.Combine(DataRoot.Path, "ClipboardStore");

        public static bool IsInsideDataRoot(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                // GetFullPath throws on some malformed paths, and those paths are treated as
                // outside.
                string full = Path.GetFullPath(path);
                // Ending the prefix with a separator stops a sibling folder from matching. For
                // example, root C:\Data does not contain C:\Data2\a.wav, and the root folder
                // itself is not counted as inside.
                string prefix = Path.GetFullPath(DataRoot.Path)
                    .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        public static string EnsureInsideStore(string path)
        {
            // Blank input is returned as it is, except that null becomes an empty string.
            if (string.IsNullOrWhiteSpace(path)) return path ?? "";
            try
            {
                string full = DataRoot.FixPath(path);
                if (IsInsideDataRoot(full)) return full;
                // A missing source can't be copied, so its path is returned still outside the
                // root. Callers detect this by calling IsInsideDataRoot on the result.
                if (!File.Exists(full))
                {
                    Logger.Log("[Portability] cannot copy in (source missing): " + full);
                    return full;
                }

                string ext = Path.GetExtension(full);
                string dir = PortableDir(ext);
                string target = Path.Combine(dir, Path.GetFileName(full));
                // An existing file with the same name is reused only when its PlainLength equals
                // the source's size. If the lengths differ, or the check throws, a new name with a
                // UTC timestamp suffix down to milliseconds is used, in the form
                // stem_yyyyMMdd_HHmmss_fff plus the extension.
                if (File.Exists(target))
                {
                    try
                    {
                        if (MediaVault.PlainLength(target) == new FileInfo(full).Length)
                        {
                            Logger.Log("[Portability] already in store, reusing: " + target);
                            return target;
                        }
                    }
                    catch { }
                    string stem = Path.GetFileNameWithoutExtension(full);
                    target = Path.Combine(dir,
                        $"{stem}_{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}{ext}");
                }

                MediaVault.CopyIn(full, target, false);
                Logger.Log("[Portability] COPIED IN: " + full + " -> " + target);
                return target;
            }
            catch (Exception ex)
            {
                // Any failure returns the caller's original text rather than the resolved path.
                // ScanSheets then finds that path outside the root and records an error.
                Logger.Log("[Portability] copy-in FAILED for '" + path + "': " + ex.Message);
                return path;
            }
        }

        private static string SheetDir => Path.Combine(StoreRoot, "wavlist");

        private static IEnumerable<string> AllSheets()
        {
            // With no wavlist folder there are no sheets to scan, so the report comes back clean
            // with every count at zero.
            if (!Directory.Exists(SheetDir)) return Array.Empty<string>();
            // Sheets are sorted case-insensitively so that audit and repair runs visit them, and
            // list details, in the same order.
            return Directory.EnumerateFiles(SheetDir, "AudioSheet_*.json")
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Audit only counts tiles and lists problems. Repair also copies files in and saves the
        /// sheets it changed.
        /// </summary>
        public static PortabilityReport AuditSheets() => ScanSheets(repair: false);
        public static PortabilityReport RepairSheets() => ScanSheets(repair: true);

        private static PortabilityReport ScanSheets(bool repair)
        {
            var report = new PortabilityReport();
            Logger.Log("[Portability] " + (repair ? "REPAIR" : "AUDIT")
                       + " pass starting over " + SheetDir);

            foreach (var sheetPath in AllSheets())
            {
                // The sheet is counted before it is loaded, so unreadable sheets and null results
                // still add to SheetsScanned.
                report.SheetsScanned++;
                AudioSheet sheet;
                try { sheet = AudioSheet.Load(sheetPath); }
                catch (Exception ex)
                {
                    report.Errors.Add(Path.GetFileName(sheetPath) + ": unreadable (" + ex.Message + ")");
                    Logger.Log("[Portability] sheet unreadable " + sheetPath + ": " + ex.Message);
                    continue;
                }
                if (sheet == null) continue;

                bool dirty = false;
                foreach (var tile in sheet.Tiles)
                {
                    if (string.IsNullOrWhiteSpace(tile.Path)) continue;
                    report.TilesScanned++;

                    string fixedPath = DataRoot.FixPath(tile.Path);
                    if (IsInsideDataRoot(fixedPath))
                    {
                        report.TilesInside++;
                        // An inside tile is rewritten only when FixPath changed the stored text
                        // under an exact comparison. An in-root tile that is already in resolved
                        // form never marks its sheet as changed.
                        if (repair && !string.Equals(fixedPath, tile.Path, StringComparison.Ordinal))
                        {
                            tile.Path = fixedPath;
                            dirty = true;
                        }
                        continue;
                    }

                    // Missing outside files are listed in both modes but are never repaired.
                    if (!File.Exists(fixedPath))
                    {
                        report.TilesOutsideMissing++;
                        string msg = $"{Path.GetFileName(sheetPath)} tile {tile.Index}: " +
                                     $"OUTSIDE and MISSING - {fixedPath}";
                        report.Details.Add(msg);
                        Logger.Log("[Portability] " + msg);
                        continue;
                    }

                    report.TilesOutsidePresent++;
                    if (!repair)
                    {
                        string msg = $"{Path.GetFileName(sheetPath)} tile {tile.Index}: " +
                                     $"OUTSIDE, copyable - {fixedPath}";
                        report.Details.Add(msg);
                        continue;
                    }

                    // EnsureInsideStore returns an outside path when it can't copy the file, so
                    // the result is checked before the tile is changed.
                    string newPath = EnsureInsideStore(fixedPath);
                    if (IsInsideDataRoot(newPath))
                    {
                        tile.Path = newPath;
                        dirty = true;
                        report.FilesCopied++;
                        report.Details.Add($"{Path.GetFileName(sheetPath)} tile {tile.Index}: " +
                                           $"copied in -> {Path.GetFileName(newPath)}");
                    }
                    else
                    {
                        report.Errors.Add($"{Path.GetFileName(sheetPath)} tile {tile.Index}: " +
                                          "copy-in did not produce an in-store path");
                    }
                }

                // A sheet is saved only in repair mode, and only when at least one tile path
                // changed.
                if (repair && dirty)
                {
                    try
                    {
                        string backup = sheetPath + ".prerepair.bak";
                        // The backup is written only once, so later repairs keep the first
                        // pre-repair copy instead of overwriting it. If the copy or the save
                        // fails, the error is recorded and the scan moves on to the next sheet.
                        if (!File.Exists(backup)) File.Copy(sheetPath, backup);
                        sheet.Save();
                        report.SheetsRewritten++;
                        Logger.Log("[Portability] sheet re-pointed: " + sheetPath);
                    }
                    catch (Exception ex)
                    {
                        report.Errors.Add(Path.GetFileName(sheetPath) + ": rewrite failed (" + ex.Message + ")");
                        Logger.Log("[Portability] rewrite FAILED " + sheetPath + ": " + ex.Message);
                    }
                }
            }

            Logger.Log($"[Portability] {(repair ? "REPAIR" : "AUDIT")} done - {report.Headline} " +
                       $"copied={report.FilesCopied} sheetsRewritten={report.SheetsRewritten} " +
                       $"errors={report.Errors.Count}");
            return report;
        }
    }
}
