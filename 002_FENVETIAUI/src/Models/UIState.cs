using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FENVETIA.UI.Models
{
    /// <summary>
    /// Saved settings. The property initializers are the defaults: System.Text.Json leaves a
    /// property untouched when the saved file lacks it, so older files load with these values for
    /// newer settings.
    /// </summary>
    public sealed class UIState
    {
        public double WindowLeft { get; set; }
        public double WindowTop  { get; set; }
        /// <summary>
        /// Only the size has non-zero defaults; WindowLeft and WindowTop start at 0.
        /// </summary>
        public double WindowWidth { get; set; } = 900;
        public double WindowHeight { get; set; } = 760;

        public bool FreezeOn { get; set; }
        public bool AutoSaveOn { get; set; }

        public int GridPageIndex { get; set; } = 0;

        public Dictionary<string,int> GridClickCounts { get; set; } = new();

        // === UI bits to restore (V1.0.7) ===
        public int LeftPaneCycleState { get; set; } = 0;       // 0=Full,1=Half,2=Third
        /// <summary>
        /// The 0..3 range matches the four containers. This setter does not check it.
        /// </summary>
        public int LastFocusedIndex { get; set; } = 0;         // focused container index (0..3)
        public string LastFocusedFormat { get; set; } = "TXT"; // focused tile format
        public bool TitleWasAutofilled { get; set; } = false;  // last Save Title autofill status
        public bool LoggingEnabled { get; set; } = false;      // logging master
        public bool LoggingAutoStart { get; set; } = false;    // noisy hooks at startup (new in V1.0.8)
        public bool LoggingFromStartup { get; set; } = false;  // remembers if user started before Restart
        /// <summary>
        /// The 8..30 range is not checked by this setter; it accepts any int.
        /// </summary>
        public int  TitleStripIdleSeconds { get; set; } = 15;  // reminder gap; 8..30, default 15 (new in Kolate 2)
        // === Persisted top-box histories (V1.0.5) ===
        public List<string> SessionHistory  { get; set; } = new(48);
        /// <summary>
        /// The number is initial capacity only, not a limit; a loaded list can hold any count.
        /// </summary>
        public List<string> CategoryHistory { get; set; } = new(48);
        public List<string> TitleHistory    { get; set; } = new(48);
        public List<string> CommentHistory  { get; set; } = new(24);

        // Which side-panels are hidden to give the containers room; spacebar / the
        // << Containers >> arrow toggles this (restored on startup).
        public bool AuxAreasCollapsed { get; set; } = false;

        // The container order the user chose (e.g. by dragging) restores on the next launch;
        // empty falls back to the natural TXT, PNG, WAV, URL.
        public List<string> CCOrder { get; set; } = new();

        // === Last clicked pure session/context string (V1.0.5) ===
        public string LastSession { get; set; } = "";
        public string BaseTitle { get; set; } = "";

        // ======= EXISTING (kept) =======

        public int ViewState { get; set; } = 0;

        // === URL Collection bits ===
        public bool UrlUseEmbedded { get; set; } = false; // false=External (default)
        public bool UrlCycle { get; set; } = false;        // auto-advance OFF by default
        public bool UrlCloseOnSwitch { get; set; } = true; // close previous row when switching (V1.0.5)
        public int UrlAutoAdvanceSeconds { get; set; } = 8; // per-URL cycle speed (new in Kolate 2)

        // === V1.0.5 additions ===
        public bool IsRegistered { get; set; } = false;          // donate-12hr RegisterText save

        // First-run interactive Quick Tour completed or dismissed.
        public bool QuickTourSeen { get; set; } = false;
        /// <summary>
        /// Each entry's Slot must be 0..35 for GridMapping.SlotFace to resolve.
        /// </summary>
        public List<GridMapping> GridMappings { get; set; } = new();

        // === Maintenance / retention ===
        public int    MaxClipsPerFormat       { get; set; } = 800;   // per-format soft cap
        public int    MaxTotalClips           { get; set; } = 4000;  // global soft cap
        public int    MaxClipAgeDays          { get; set; } = 60;    // age window for the trash sweep
        public int    MaintenanceIntervalHours{ get; set; } = 6;     // periodic trash interval
        public bool   AutoMaintenanceEnabled  { get; set; } = true;  // master switch
        public bool   AssistanceEnabled       { get; set; } = true;  // tooltips / menu descriptions master switch
        public string Theme                   { get; set; } = "Light"; // Light | Dark (new in Kolate 2)

        // Simple registration plumbing (Donate-12hr-for-password).
        public string RegisteredUserId        { get; set; } = "";    // the account the donation covered; its Guest Code unlocks the app. Empty for legacy registrations.
        /// <summary>
        /// Still a property so older saved files keep loading into it.
        /// </summary>
        public string RegistrationPass        { get; set; } = "";    // legacy: saved 12-hour password (old registrations); no longer written
        public string RegistrationIdentifier  { get; set; } = "";    // legacy: info text (e.g. "Saved shortcuts")
    }
}
