/*
 * Keeps a capped list of past searches and their option flags. The list is loaded from
 * SearchHistory.json under a given base path at construction and written back through
 * Security.MediaVault after every change. Entries are matched by keyword, ignoring case:
 * re-running a search bumps its use count and time and overwrites its options. A new keyword is
 * appended, and the list is cut back to the 50 most recently used. Recent, frequent and
 * partial-match queries all read the same in-memory list, and load or save failures are swallowed
 * rather than thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FENVETIA.Core.Services;

public sealed class SearchEntry
{
    public string Keyword { get; set; } = "";
    public bool SearchSession { get; set; } = true;
    public bool SearchTitle { get; set; } = true;
    public bool SearchCategory { get; set; } = true;
    public bool SearchSummary { get; set; } = true;
    public bool SearchContent { get; set; } = false;
    public bool UseWholeWord { get; set; } = false;
    public bool UseRegex { get; set; } = false;
    public bool RequireAll { get; set; } = false;
    public string Scope { get; set; } = "All"; // "All" or "CurrentSession"
    public DateTime LastUsed { get; set; } = DateTime.UtcNow;
    public int UseCount { get; set; } = 1;

    /// <summary>
    /// Flags appear in the fixed order W, R, C, Sess, so a regex search over content shows as "foo
    /// [R,C]", and an entry with no flags is just its keyword. RequireAll and the session, title,
    /// category and summary switches never appear.
    /// </summary>
    public override string ToString()
    {
        var flags = new List<string>();
        if (UseWholeWord) flags.Add("W");
        if (UseRegex) flags.Add("R");
        if (SearchContent) flags.Add("C");
        if (Scope == "CurrentSession") flags.Add("Sess");
        var flagsStr = flags.Count > 0 ? " [" + string.Join(",", flags) + "]" : "";
        return Keyword + flagsStr;
    }
}

public sealed class SearchHistoryManager
{
    private readonly string _historyPath;
    private List<SearchEntry>? _entries;
    private const int MaxEntries = 50;

    public SearchHistoryManager(string basePath)
    {
        _historyPath = Path.Combine(basePath, "SearchHistory.json");
        // The list starts empty so that a missing or unreadable file still leaves a usable
        // history; Load replaces it only when the file exists and reads.
        _entries = new List<SearchEntry>();
        Load();
    }

    public IReadOnlyList<SearchEntry> GetRecentSearches(int count = 20)
    {
        return _entries!.OrderByDescending(e => e.LastUsed).Take(count).ToList();
    }

    public IReadOnlyList<SearchEntry> GetFrequentSearches(int count = 10)
    {
        return _entries!.OrderByDescending(e => e.UseCount).ThenByDescending(e => e.LastUsed).Take(count).ToList();
    }

    public void AddOrUpdate(SearchEntry entry)
    {
        if (string.IsNullOrWhiteSpace(entry.Keyword)) return;

        // A match keeps its original Keyword casing; only its counters and options change, and the
        // list length stays the same.
        var existing = _entries!.FirstOrDefault(e => string.Equals(e.Keyword, entry.Keyword, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            existing.LastUsed = DateTime.UtcNow;
            existing.UseCount++;
            existing.SearchSession = entry.SearchSession;
            existing.SearchTitle = entry.SearchTitle;
            existing.SearchCategory = entry.SearchCategory;
            existing.SearchSummary = entry.SearchSummary;
            existing.SearchContent = entry.SearchContent;
            existing.UseWholeWord = entry.UseWholeWord;
            existing.UseRegex = entry.UseRegex;
            existing.RequireAll = entry.RequireAll;
            existing.Scope = entry.Scope;
        }
        else
        {
            entry.LastUsed = DateTime.UtcNow;
            entry.UseCount = 1;
            _entries!.Add(entry);
            
            // The new entry carries the latest LastUsed, so trimming by recency keeps it and drops
            // the least recently used entries beyond 50.
            if (_entries!.Count > MaxEntries)
            {
                _entries = _entries.OrderByDescending(e => e.LastUsed).Take(MaxEntries).ToList();
            }
        }

        Save();
    }

    public void Remove(string keyword)
    {
        _entries!.RemoveAll(e => string.Equals(e.Keyword, keyword, StringComparison.OrdinalIgnoreCase));
        Save();
    }

    public void Clear()
    {
        _entries!.Clear();
        Save();
    }

    public IReadOnlyList<SearchEntry> FindMatching(string partial, int count = 10)
    {
        // Blank input falls back to recency order. Otherwise any case-insensitive substring of a
        // keyword matches, ranked by use count and then by recency.
        if (string.IsNullOrWhiteSpace(partial)) return GetRecentSearches(count);
        
        return _entries!
            .Where(e => e.Keyword.IndexOf(partial, StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderByDescending(e => e.UseCount)
            .ThenByDescending(e => e.LastUsed)
            .Take(count)
            .ToList();
    }

    private void Load()
    {
        try
        {
            if (File.Exists(_historyPath))
            {
                var json = Security.MediaVault.ReadAllText(_historyPath);
                _entries = JsonConvert.DeserializeObject<List<SearchEntry>>(json) ?? new List<SearchEntry>();
            }
        }
        catch
        {
            _entries = new List<SearchEntry>();
        }
    }

    private void Save()
    {
        try
        {
            // Missing directories are created first. Any failure is ignored, so the in-memory list
            // can differ from the file until a later save succeeds.
            var dir = Path.GetDirectoryName(_historyPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = JsonConvert.SerializeObject(_entries, Formatting.Indented);
            Security.MediaVault.WriteAllText(_historyPath, json);
        }
        catch
        {
            // Ignore save errors
        }
    }
}
