using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;

namespace FENVETIA.UI.Helpers;

/// <summary>
/// The clipboard is a SHARED machine resource: other processes hold it open at
/// times, and Clipboard.SetDataObject throws immediately (CF_E_CLIPBOARD_BUSY)
/// rather than waiting. All our clipboard writes go through these helpers: a
/// short, BOUNDED retry, and on final failure we log and return false instead of
/// letting the exception crash the app.
/// </summary>
public static class ClipboardSafe
{
    private const int Attempts = 15;
    private const int DelayMs = 120; // ~1.8 s total

    // The clipboard SEQUENCE NUMBER of our own last self-copy. Win32 increments
    // the clipboard sequence number on every change, so comparing it tells us
    // whether the content changed since we copied. That lets us prove 'this
    // clipboard content is a copy WE made' (the sequence didn't move since we
    // copied) versus a FRESH paste from outside that should be importable.
    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
    /// <summary>
    /// Zero means no self-copy is known, and IsUnchangedSinceSelfCopy then always answers false.
    /// </summary>
    private static uint _lastSelfCopySeq;
    private static bool _seqLoaded;

    // The clipboard sequence number at the START of this login / DB session.
    // Every legitimate paste (Ctrl+V) comes AFTER the app is up, so its sequence
    // number differs from this snapshot. A clipboard whose sequence number EQUALS
    // the startup snapshot is stale pre-existing content - the app was launched
    // with stuff already sitting on the clipboard - and must never be treated as
    // a fresh paste.
    // Uses GetClipboardSequenceNumber only - no clipboard content is read.
    private static uint _sessionStartSeq;
    private static bool _startupRecorded;

    /// <summary>Snapshot the clipboard sequence number at login / DB open.</summary>
    public static void MarkSessionStart()
    {
        try
        {
            _sessionStartSeq = GetClipboardSequenceNumber();
            // A zero reading counts as not recorded, so IsStaleFromBeforeStartup then never
            // reports staleness.
            _startupRecorded = _sessionStartSeq != 0;
            FENVETIA.Core.Utils.Logger.Log($"[ClipboardSafe] session-start clipboard seq = {_sessionStartSeq}");
        }
        catch (Exception ex)
        {
            _startupRecorded = false;
            FENVETIA.Core.Utils.Logger.Log("[ClipboardSafe] MarkSessionStart failed: " + ex.Message);
        }
    }

    /// <summary>
    /// True when the clipboard is still the exact item that was there when the DB
    /// session opened - i.e. pre-existing content that a Ctrl+V must NEVER paste,
    /// and must NOT trigger a "large clipboard file" warning for.
    /// </summary>
    public static bool IsStaleFromBeforeStartup()
    {
        try
        {
            // Without a non-zero startup snapshot the answer is false, so content is never blocked
            // as stale on a guess.
            if (!_startupRecorded || _sessionStartSeq == 0) return false;
            return GetClipboardSequenceNumber() == _sessionStartSeq;
        }
        catch { return false; }
    }

    /// <summary>
    /// True when <paramref name="path"/> lies inside a folder THIS app writes to -
    /// the persistent ClipboardStore, a clipboard-only staging dir, or the
    /// MediaVault work root. Used to tell a GENUINE fresh copy of real content
    /// from our OWN clipboard content left on the clipboard from the current or a
    /// previous session, which MUST NOT be imported as new.
    /// </summary>
    public static bool IsPathInOwnStore(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            // GetFullPath resolves relative and ".." segments before the prefix test. Each root
            // ends in a separator, so "...\ClipboardStore2\x" does not match the
            // "...\ClipboardStore\" root. The comparison ignores case, as Windows paths do, and
            // empty roots are skipped.
            var full = System.IO.Path.GetFullPath(path);
            foreach (var root in OwnStagingRoots())
                if (!string.IsNullOrEmpty(root) &&
                    full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// Every folder THIS app owns end-to-end, each as a full path ending in a
    /// separator. Clipboard content spilled inside any of them is OUR content and
    /// must never round-trip as a fresh paste.
    /// </summary>
    private static IEnumerable<string> OwnStagingRoots()
    {
        var sep = System.IO.Path.DirectorySeparatorChar.ToString();
        // Trims any trailing slashes and appends exactly one separator, e.g.
        // "C:\D\ClipboardStore/" becomes "C:\D\ClipboardStore\". A path that cannot be resolved
        // yields "", which IsPathInOwnStore skips.
        static string Slash(string p, ref string sep)
        {
            try { return System.IO.Path.GetFullPath(p).TrimEnd('\\', '/') + sep; }
            catch { return ""; }
        }

        // 1) the persistent ClipboardStore in the data folder.
        yield return Slash(System.IO.Path.Combine(
            FENVETIA.Core.Config.DataRoot.Path, "ClipboardStore"), ref sep);

        // 2) the temp staging roots and the MediaVault work root.
        string tmp = System.IO.Path.GetTempPath();
        yield return Slash(System.IO.Path.Combine(tmp, "FENVETIA_Clipboard"),   ref sep);
        yield return Slash(System.IO.Path.Combine(tmp, "FENVETIA_ClipCopy"),    ref sep);
        yield return Slash(FENVETIA.Core.Security.MediaVault.WorkRoot,           ref sep);
    }

    /// <summary>The current clipboard sequence number (diagnostics / round-trip detection).</summary>
    public static uint CurrentSequence()
    {
        try { return GetClipboardSequenceNumber(); }
        catch { return 0; }
    }

    /// <summary>
    /// One-line diagnostic: current clipboard sequence number, the startup snapshot,
    /// whether it was recorded, and our own last self-copy number. Logged at paste time
    /// so the log explains WHY a Ctrl+V did or did not proceed.
    /// </summary>
    public static string SeqDiag()
    {
        // Loads the persisted self-copy number first, so "self" is meaningful even before any copy
        // in this run.
        try { EnsureSeqLoaded(); return $"cur={GetClipboardSequenceNumber()} start={_sessionStartSeq}(rec={_startupRecorded}) self={_lastSelfCopySeq}"; }
        catch (Exception ex) { return "seqdiag-failed:" + ex.Message; }
    }

    /// <summary>
    /// DURABLE record of our own last self-copy. Kept in the user's data folder so
    /// content copied in a previous run is still recognised as our own after a
    /// restart.
    /// </summary>
    private static string SeqFile => System.IO.Path.Combine(
        FENVETIA.Core.Config.DataRoot.Path, "clipseq.txt");

    private static void EnsureSeqLoaded()
    {
        if (_seqLoaded) return;
        // The flag is set before reading, so a missing or unreadable file is tried only once per
        // run. In that case the value stays at 0.
        _seqLoaded = true;
        try
        {
            if (System.IO.File.Exists(SeqFile) &&
                uint.TryParse(System.IO.File.ReadAllText(SeqFile).Trim(), out var v))
                _lastSelfCopySeq = v;
        }
        catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[ClipboardSafe] seq load failed: " + ex.Message); }
    }

    /// <summary>Record the clipboard sequence number right after we place our own content on it.</summary>
    private static void RecordSelfCopy()
    {
        try
        {
            EnsureSeqLoaded();
            // Read after the write has succeeded, so this is the number our own write produced.
            // Persisting it lets a later run recognise the same content.
            _lastSelfCopySeq = GetClipboardSequenceNumber();
            System.IO.File.WriteAllText(SeqFile, _lastSelfCopySeq.ToString());
        }
        catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[ClipboardSafe] seq record failed: " + ex.Message); }
    }

    /// <summary>
    /// True if the clipboard is still exactly the content WE last copied. Reads no
    /// clipboard data - only its sequence number - so it reveals nothing about what
    /// else the user clipboard holds.
    /// </summary>
    public static bool IsUnchangedSinceSelfCopy()
    {
        try
        {
            EnsureSeqLoaded();
            // With no recorded self-copy (0), the check never matches, even if the live number
            // were also 0.
            if (_lastSelfCopySeq == 0) return false;
            return GetClipboardSequenceNumber() == _lastSelfCopySeq;
        }
        catch { return false; }
    }

    /// <summary>Runs the clipboard write; retries while another process holds it.</summary>
    private static bool Retry(Action action, string what)
    {
        // Only COMException (clipboard held elsewhere) is retried; any other exception fails at
        // once. Each retry sleeps on the calling thread, which for WPF clipboard calls must be an
        // STA thread, so that thread blocks while waiting.
        for (int i = 1; i <= Attempts; i++)
        {
            try
            {
                action();
                return true;
            }
            catch (COMException ex)
            {
                FENVETIA.Core.Utils.Logger.Log($"[ClipboardSafe] {what} attempt {i}/{Attempts} blocked: 0x{ex.HResult:X8}");
                System.Threading.Thread.Sleep(DelayMs);
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("[ClipboardSafe] " + what + " failed: " + ex.Message);
                return false;
            }
        }
        FENVETIA.Core.Utils.Logger.Log($"[ClipboardSafe] {what} gave up after {Attempts} attempts - clipboard held by another process");
        return false;
    }

    /// <summary>Clipboard.SetText with bounded retry + log instead of a crash.</summary>
    public static bool TrySetText(string text)
        => Retry(() => Clipboard.SetDataObject(new DataObject(DataFormats.UnicodeText, text ?? ""), true), "SetText");

    /// <summary>Clipboard.SetFileDropList with bounded retry + log. Records the sequence
    /// number it left behind so we can recognise our own content as it round-trips back.</summary>
    public static bool TrySetFileDropList(System.Collections.Specialized.StringCollection files)
    {
        // Unlike TrySetText, file drops record the resulting sequence number, so these copies can
        // be recognised when pasted back.
        bool ok = Retry(() => Clipboard.SetFileDropList(files), "SetFileDropList");
        if (ok)
        {
            // Recorded only after success; a failed write leaves the previous self-copy number in
            // place.
            RecordSelfCopy();
            try { FENVETIA.Core.Utils.Logger.Log($"[ClipboardSafe] SELF-WRITE FileDropList -> seq={GetClipboardSequenceNumber()} first='{(files != null && files.Count > 0 ? files[0] : "")}'"); }
            catch { }
        }
        return ok;
    }

    /// <summary>Clipboard.SetDataObject with bounded retry + log. Records our own copy sequence number.</summary>
    public static bool TrySetDataObject(object data, bool copy = true)
    {
        // copy=true asks for the data to stay on the clipboard after this app exits.
        bool ok = Retry(() => Clipboard.SetDataObject(data, copy), "SetDataObject");
        if (ok)
        {
            RecordSelfCopy();
            try { FENVETIA.Core.Utils.Logger.Log($"[ClipboardSafe] SELF-WRITE DataObject -> seq={GetClipboardSequenceNumber()}"); }
            catch { }
        }
        return ok;
    }
}
