/*
 * Manages one sheet folder, a "wavlist" subdirectory under a store root, and hands out AudioSheet
 * objects created in or loaded from it. Recency is judged by file last-write time among files
 * matching AudioSheet_*.json. That ordering drives both CreateOrReuseMostRecent and the
 * recent-list helpers, and listing errors give empty results instead of exceptions.
 */
using System;
using System.Linq;
using FENVETIA.Core.Models;


namespace FENVETIA.Core.Services;

public sealed class AudioSheetManager
{
    private readonly string _storeRoot;
    private readonly string _sheetDir;

    public AudioSheetManager(string storeRoot = null)
    {
        // A null or blank root falls back to AudioSheet's default root, and the folder is created
        // up front so later enumeration finds it.
        _storeRoot = string.IsNullOrWhiteSpace(storeRoot)
            ? AudioSheet.GetDefaultStoreRoot()
            : storeRoot;
        _sheetDir = System.IO.Path.Combine(_storeRoot, "wavlist");
        System.IO.Directory.CreateDirectory(_sheetDir);
    }

    public AudioSheet CreateNew()
    {
        return AudioSheet.CreateNew(_storeRoot);
    }

    public AudioSheet CreateOrReuseMostRecent()
    {
        string path = GetMostRecentSheetPath();
        // An empty path means no sheet file was found or listing failed, so a new sheet is made
        // instead.
        if (!string.IsNullOrEmpty(path))
            return AudioSheet.Load(path);
        return CreateNew();
    }

    public void Save(AudioSheet sheet, string title, string category, string summary, System.Collections.Generic.IEnumerable<AudioTileState> tiles)
    {
        if (sheet == null) throw new ArgumentNullException("sheet");
        if (tiles == null) throw new ArgumentNullException("tiles");
        // A blank title, category or summary keeps the sheet's current value, while the tiles are
        // always replaced before saving.
        if (!string.IsNullOrWhiteSpace(title)) sheet.Title = title;
        if (!string.IsNullOrWhiteSpace(category)) sheet.Category = category;
        if (!string.IsNullOrWhiteSpace(summary)) sheet.Summary = summary;
        sheet.SetTiles(tiles);
        sheet.Save();
    }

    /// <summary>Newest-first AudioSheet file paths (last <paramref name="max"/>).</summary>
    public System.Collections.Generic.IReadOnlyList<string> ListRecentPaths(int max = 20)
    {
        try
        {
            // max is raised to at least 1, so 0 or a negative value still returns the newest file.
            return System.IO.Directory.EnumerateFiles(_sheetDir, "AudioSheet_*.json", System.IO.SearchOption.TopDirectoryOnly)
                .Select(p => new System.IO.FileInfo(p))
                .OrderByDescending(fi => fi.LastWriteTimeUtc)
                .Take(Math.Max(1, max))
                .Select(fi => fi.FullName)
                .ToList();
        }
        catch
        {
            return System.Array.Empty<string>();
        }
    }

    public System.Collections.Generic.IEnumerable<AudioSheet> EnumerateRecent(int max = 20)
    {
        foreach (string p in ListRecentPaths(max))
        {
            AudioSheet loaded = null;
            // Loading is lazy and per file: a file whose Load throws or returns null is skipped
            // and the next path is tried.
            try { loaded = AudioSheet.Load(p); }
            catch { /* unreadable file — skip */ }
            if (loaded != null) yield return loaded;
        }
    }

    private string GetMostRecentSheetPath()
    {
        try
        {
            var files = System.IO.Directory.EnumerateFiles(_sheetDir, "AudioSheet_*.json", System.IO.SearchOption.TopDirectoryOnly)
                .Select(p => new System.IO.FileInfo(p))
                .OrderByDescending(f => f.LastWriteTimeUtc);
            return files.FirstOrDefault()?.FullName ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    public string StoreRoot
    {
        get { return _storeRoot; }
    }

    public string SheetDirectory
    {
        get { return _sheetDir; }
    }
}
