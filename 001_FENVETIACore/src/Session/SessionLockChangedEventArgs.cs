using System;

namespace FENVETIA.Core.Session;

/// <summary>
/// Event arguments for session lock state changes
/// </summary>
public class SessionLockChangedEventArgs : EventArgs
{
    /// <summary>
    /// True if the session is now locked, false if unlocked
    /// </summary>
    public bool IsLocked { get; }
    
    /// <summary>
    /// The current session identifier (null if no session)
    /// </summary>
    public string? Session { get; }
    
    /// <summary>
    /// The locked format tag (e.g. URL, WAV; null if none)
    /// </summary>
    public string? Format { get; }
    
    /// <summary>
    /// The previous session before this change (for tracking transitions)
    /// </summary>
    public string? PreviousSession { get; }

    /// <summary>
    /// All four values are fixed here and are read-only afterwards, so every handler of one event
    /// sees the same transition.
    /// </summary>
    public SessionLockChangedEventArgs(bool isLocked, string? session, string? format, string? previousSession)
    {
        IsLocked = isLocked;
        Session = session;
        Format = format;
        PreviousSession = previousSession;
    }
}
