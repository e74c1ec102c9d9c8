/*
 * Keeps one lock at a time, made of a session name, a format and a file path. LockSession sets all
 * three together and UnlockSession clears them together, while IsLocked looks only at the session
 * name. Each change raises LockStateChanged with the session that was there before. A second
 * LockSession call replaces the first without an unlock in between, so listeners get one locked
 * event whose previousSession is the replaced name. IsSessionLocked and CanChangeSession compare
 * names and formats ignoring case.
 */
using System;
using System.IO;
using FENVETIA.Core.Utils;

namespace FENVETIA.Core.Session;

/// <summary>
/// Tracks which session is locked for which format, and whether a different
/// session may be picked while the lock holds.
/// </summary>
public class SessionLockManager
{
    /// <summary>Resets the manager to unlocked state - use this to force unlock all sessions.</summary>
    public void Reset()
    {
        // Reset only hands off to UnlockSession, so on an unlocked manager just this log line
        // happens and no event fires.
        Logger.Log("SessionLockManager: Reset called - force unlocking all sessions");
        UnlockSession();
    }

    /// <summary>
    /// These three are set and cleared as a group; LockedFilePath is never validated and may hold
    /// null or an empty string.
    /// </summary>
    public string? LockedSession { get; private set; }
    public string? LockedFormat { get; private set; }
    public string? LockedFilePath { get; private set; }

    /// <summary>
    /// A whitespace-only name counts as unlocked, which LockSession never stores because it rejects
    /// such names.
    /// </summary>
    public bool IsLocked => !string.IsNullOrWhiteSpace(LockedSession);

    public event EventHandler<SessionLockChangedEventArgs>? LockStateChanged;

    public void LockSession(string session, string format, string filePath)
    {
        if (string.IsNullOrWhiteSpace(session))
            throw new ArgumentException("Session name cannot be empty", nameof(session));
        if (string.IsNullOrWhiteSpace(format))
            throw new ArgumentException("Format cannot be empty", nameof(format));

        // Captured before the overwrite so the event can name the replaced session; it is null
        // when nothing was locked.
        var oldSession = LockedSession;

        LockedSession = session;
        LockedFormat = format;
        LockedFilePath = filePath;

        // Only the file name is logged; Path.GetFileName returns null for a null path rather than
        // throwing.
        Logger.Log($"SessionLockManager: Locked session='{session}' format={format} file={Path.GetFileName(filePath)}");

        // Raised after the properties change, so handlers that read them see the new lock.
        LockStateChanged?.Invoke(this, new SessionLockChangedEventArgs(
            isLocked: true,
            session: session,
            format: format,
            previousSession: oldSession
        ));
    }

    public void UnlockSession()
    {
        // An unlock when nothing is locked raises no event.
        if (!IsLocked) return;

        var oldSession = LockedSession;
        // The format is kept for the event, so listeners learn which format was freed even though
        // the session is now null.
        var format = LockedFormat;

        Logger.Log($"SessionLockManager: Unlocked session='{oldSession}' format={format}");

        LockedSession = null;
        LockedFormat = null;
        LockedFilePath = null;

        LockStateChanged?.Invoke(this, new SessionLockChangedEventArgs(
            isLocked: false,
            session: null,
            format: format,
            previousSession: oldSession
        ));
    }

    public bool IsSessionLocked(string session, string format)
        => IsLocked &&
           string.Equals(LockedSession, session, StringComparison.OrdinalIgnoreCase) &&
           string.Equals(LockedFormat, format, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// With "A" locked for "X": ("a","x") gives true, ("B","X") gives false, and ("B","Y") gives
    /// true because the lock covers one format only.
    /// </summary>
    public bool CanChangeSession(string newSession, string format)
    {
        if (!IsLocked) return true;
        if (!string.Equals(LockedFormat, format, StringComparison.OrdinalIgnoreCase))
            return true; // different format, no lock
        if (string.Equals(LockedSession, newSession, StringComparison.OrdinalIgnoreCase))
            return true; // same session
        return false; // locked, different session
    }

    public string GetLockMessage()
    {
        if (!IsLocked)
            return "No session is currently locked.";

        return $"Session '{LockedSession}' is locked for {LockedFormat} format.\n\n" +
               $"To change the session, use the [Change Session...] button.";
    }
}
