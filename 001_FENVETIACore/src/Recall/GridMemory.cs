namespace FENVETIA.Core.Recall;

/// <summary>Fixed-size recall list: newest at 0, push-front, MRU path moves an existing entry up.</summary>
public sealed class GridMemory
{
    /// <summary>Recall pages hold 36 slots each.</summary>
    private const int PAGE_SIZE = 36;

    /// <summary>Total recall slots, used by <c>GridMemory</c> to bound its recall buffer.</summary>
    public static int TotalGridCount => FENVETIA.Core.Config.FenvetiaLimits.TotalGrid;

    /// <summary>
    /// The constructor argument is a capacity hint only. The cap itself is enforced in PushFront.
    /// </summary>
    private readonly List<string> _files = new(TotalGridCount);
    private readonly Dictionary<string, List<string>> _formatMap = new();
    private readonly Dictionary<string, DateTime> _latest = new();

    public int Count => _files.Count;
    /// <summary>
    /// An out-of-range index yields null instead of throwing.
    /// </summary>
    public string? this[int idx] => idx >= 0 && idx < _files.Count ? _files[idx] : null;

    public void PushFront(string fileName)
    {
        _files.Insert(0, fileName);
        // One insert can exceed the cap by at most one, so removing the last slot drops the oldest
        // entry and keeps Count at or below TotalGridCount.
        if (_files.Count > TotalGridCount) { _files.RemoveAt(TotalGridCount); }
    }

    /// <summary>Keep a per-format LRU view: move-to-front existing entries so repeated record/replay
    /// doesn't thrash the shared recall grid. Returns the page and slot index for the new entry.</summary>
    public (int page, int slot) Push(string format, string identifier)
    {
        if (!_formatMap.TryGetValue(format, out var list))
        {
            list = new List<string>();
            _formatMap[format] = list;
        }
        // Removing before inserting moves a repeated identifier to the front, so a format list
        // never holds duplicates.
        list.Remove(identifier);
        list.Insert(0, identifier);
        _latest[format] = DateTime.UtcNow;
        // cap per-format list at the global recall buffer size
        while (list.Count > TotalGridCount) { list.RemoveAt(list.Count - 1); }

        var idx = list.IndexOf(identifier);
        // The linear index splits into 36-slot pages. Index 40 gives page 1, slot 4.
        var page = idx / PAGE_SIZE;
        var slot = idx % PAGE_SIZE;
        return (page, slot);
    }

    /// <summary>Resolve a page/slot back to the underlying (format, identifier) pair, or null if empty.</summary>
    public (string format, int slot)? Resolve(int page, int slot)
    {
        // For example, page 2, slot 5 is linear 77. Anything outside 0 to TotalGridCount-1
        // resolves to null.
        var linear = page * PAGE_SIZE + slot;
        if (linear < 0 || linear >= TotalGridCount) { return null; }

        // Walk formats by most recent first so that a globally newer item still sits on page 0.
        int gi = 0;
        // Each non-empty format takes a contiguous run as long as its list, ordered by its last
        // Push time. Formats with empty lists sort last and are skipped.
        foreach (var kvp in _formatMap.OrderByDescending(kvp => kvp.Value.Count > 0 ? GetMostRecentTimestamp(kvp.Key) : DateTime.MinValue))
        {
            var format = kvp.Key;
            var list = kvp.Value;
            if (list.Count == 0) { continue; }
            var start = gi;
            var end = start + list.Count;
            if (linear >= start && linear < end)
            {
                // rel is the position inside that format's list.
                var rel = linear - start;
                return (format, rel);
            }
            gi = end;
            // Later runs start at or after gi, so none of them can contain linear.
            if (gi > linear) { break; }
            if (gi >= TotalGridCount) { break; }
        }
        return null;
    }

    private DateTime GetMostRecentTimestamp(string format)
    {
        if (!_latest.TryGetValue(format, out var t)) { return DateTime.MinValue; }
        return t;
    }

    public List<string> GetFormatItems(string format)
    {
        if (!_formatMap.TryGetValue(format, out var list)) { return new List<string>(); }
        return new List<string>(list);
    }

    public int GetFormatCount(string format) => _formatMap.TryGetValue(format, out var list) ? list.Count : 0;

    public void Clear()
    {
        _files.Clear();
        _formatMap.Clear();
    }

    public void ClearFormat(string format)
    {
        // The key and its timestamp stay. Resolve skips the emptied list.
        if (_formatMap.ContainsKey(format)) { _formatMap[format].Clear(); }
    }
}
