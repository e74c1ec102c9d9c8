/*
 * Steps through a fixed array of heading/body pairs, shown one at a time in StepTitle, StepBody
 * and StepCounter, with _i as the only position state. Next, Back and Restart change _i and call
 * UpdateStep, which also decides which of the Back, Next and Done buttons are usable. Finishing
 * and skipping both set QuickTourSeen on the shared UIState, save it through PersistenceService
 * and close the window. The window can be dragged by its border and is pulled back inside the
 * virtual screen after loading and after each drag.
 */
using System;
using System.Windows;
using System.Windows.Input;
using FENVETIA.UI.Models;
using FENVETIA.UI.Services;

namespace FENVETIA.UI.Onboarding
{
    public partial class QuickTourWindow : Window
    {
        /// <summary>
        /// Shared with the caller; QuickTourSeen is the only member written here.
        /// </summary>
        private readonly UIState _ui;
        /// <summary>
        /// Zero-based index of the current step. Next, Back and Restart keep it within
        /// 0.._steps.Length-1.
        /// </summary>
        private int _i = 0;

        // 20 tour steps. Enter skips the tour; PageDown moves forward (and finishes on the
        // last step). Otherwise use the Back/Next buttons.
        private readonly (string Heading, string Body)[] _steps = new[]
        {
            // ===== INTRODUCTION (Steps 1-3) =====
            ("Welcome to Kolate!",
             "Kolate — Visual Clipboard & Information Workspace. Your powerful multi-format clipboard manager with intelligent organization, grid-based quick access, audio tiles, URL collections, and more. Let's explore all features!"),

            ("Copy → Saved Automatically", 
             "Enable 'Auto-Save' checkbox and Kolate captures everything you copy. OR manually: Copy content, fill Title/Category (required fields show pink when empty), click 'Save CB'. Duplicate detection blocks exact copies unless 'Allow duplicates' is checked."),
            ("Metadata: Session, Category, Title", 
             "SESSION (orange): Group clips by project/time. CATEGORY (pink if empty): Classify by topic. TITLE (pink if empty): Main identifier. IMPORTANCE: High/Normal/Low priority. COMMENTS: Add notes. Fields with pink background auto-clear after 2 seconds in auto-save mode."),
            
            // ===== 4 CONTAINERS (Steps 4-5) =====
            ("Format Containers & CCC Rules", 
             "Each format (TXT, PNG, URL, WAV) has its own scrollable container. RULE 1: Last saved moves to first position (disable with FREEZE button). Click expand (⬜) to maximize—only one visible at a time, others auto-hide. Use Prev/Next to navigate items. Green lamp = focused."),
            ("36-Slot Grid (Page + Slot)", 
             "Quick access grid: 6×6 = 36 slots per page. Select item → Choose Page (1+) and Slot (0-35 shown as 1,C,D,E,F,G etc.) → Click ASSIGN. Click grid button to recall instantly. Border thickness shows click count. Multiple pages for unlimited slots. CLEAR button removes assignments."),
            
            // ===== AUDIO & URLs (Steps 6-7) =====
            ("Audio System: 40 Tiles (8×5 Grid) ON HIGH SPEC", 
             "WAV/MP3 files appear in audio tile grid. Each tile: Play/Duplicate/Clear buttons, Volume/Pan sliders, Mute/Solo checkboxes, Position dropdown. Toolbar: Play Selected, Pause/Resume, Stop, Export/Save/Load Grid. Master Volume slider controls overall level. Configurable 12-48 tiles in WaveGridDefaults.cs."),
            ("URL Sheets & Quality Scoring", 
             "URLs saved as collections (.urlsheet files). Copy URLs (one per line) or use 'Label[TAB]URL' format. 32 URL tiles per sheet (8×4 grid). Auto quality scoring: Excellent/Good/Fair/Poor based on length, HTTPS, domain reputation. Click tile to open. F9 toggles External/Embedded browser mode."),
            
            // ===== CONTROLS & NAVIGATION (Steps 8-9) =====
            ("Recall CB vs Copy Button", 
             "RECALL CB: Copies selected item to clipboard AND updates navigation position. COPY button (📋): Quick copy WITHOUT changing position—useful for repeated copying. Both work from containers and bottom bar. Green lamp confirms success."),
            ("Search: Date Range + Keywords", 
             "FROM/TO date pickers set range (leave empty for all time). Enter keywords to search Session/Category/Title/Comments. Click LOCATE button. Results shown in 'Number Found' area. UP/DOWN navigate results. SHOW checkbox toggles visibility. SELECT loads chosen clip."),
            
            // ===== ARCHIVES & MANAGEMENT (Steps 10-12) =====
            ("Archive Sets: Alt+PageUp/Down", 
             "Browse history in 180-clip windows. Alt+PageDown = older set. Alt+PageUp = newer set. Archive 0 = newest (current). Up to 50 archive sets supported. Virtual scrolling through thousands of clips without loading all at once."),
            ("Delete, Swap, Insert, Apply", 
             "DELETE: Removes clip (file + database, cannot undo). SWAP: Exchange two items—enter indices in SwapIndex1/2, click SWAP. INSERT: Move item to new position. APPLY: Saves pending edits to disk (text, URLs, metadata changes). All operations work within focused container."),
            ("Cleanup & Start Fresh", 
             "CLEANUP: Removes old entries per retention policy, deletes orphaned files, compacts database. Shows summary of removed items. START FRESH ⚠️: NUCLEAR option—deletes ENTIRE database and all files, restarts app. Multiple confirmations required. Backup %AppData%\\FENVETIA\\ first!"),
            
            // ===== VIEW & SETTINGS (Steps 13-14) =====
            ("FREEZE: Lock Container Order", 
             "Toggle FREEZE button to lock container positions. When frozen, new saves don't reorder containers (Rule 1 disabled). Focus changes still work. Useful when organizing your layout. Unfreeze to restore automatic 'last saved first' behavior."),
            ("View: F11 Compact, Logging, Tooltips", 
             "F11 or VIEW button: Toggles compact mode (hides extras). LOGGING OFF/ON: Enables ~500 debug log points for troubleshooting. ToolT ON/OFF: Shows/hides tooltips. Left pane resize: Click ↔ button to cycle Full→Half→Third→Full. All states persist between sessions."),
            
            // ===== SHORTCUTS (Step 15) =====
            ("Shortcuts: F9, F11, Alt+PgUp/Dn", 
             "F9: Toggle External/Embedded URL viewing. F11: Compact mode on/off. Alt+PageUp: Newer archive set. Alt+PageDown: Older archive set. Tab: Move between fields. Enter: Confirm in ComboBox. Prev/Next: Navigate items. Use grid buttons with mouse for fastest workflow."),
            
            // ===== ADVANCED FEATURES (Steps 16-17) =====
            ("File Collections (Multi-file Drop)", 
             "Copy multiple files from Explorer → Kolate saves as collection. Preview shows all files in group. Click individual file to recall just that one. Recall from container copies entire collection as FileDrop. Useful for project files, document sets, image batches."),
            ("Duplicate Detection & Override", 
             "SHA-1 hash checks for exact byte duplicates. 'Allow duplicates' checkbox controls behavior: UNCHECKED (default) = blocks exact dupes with red lamp. CHECKED = allows duplicates with orange lamp. Metadata similarity shows warnings. Protects against accidental double-saves."),
            
            // ===== POWER TOOLS (Step 18) =====
            ("Multi-Copy HUD & Advanced Features", 
             "Tools → Multi-Copy (HUD): Floating panel for collecting multiple items, paste all at once. Auto-fill intelligence: URLs→domain as category, Files→filename as title. Idle Paste Detector: 5-second timeout monitors clipboard changes. Display name mapping preserves friendly labels for files."),
            
            // ===== FINAL WORKFLOWS (Step 19) =====
            ("Pro Workflows & Best Practices", 
             "RESEARCH: Enable Auto-Save, copy everything, search later by keyword. AUDIO: Copy WAV/MP3, arrange tiles, adjust vol/pan, export grid config. URLS: Copy links, quality scores auto-calculate, F9 to toggle viewing. QUICK ACCESS: Save favorites to grid slots, use Page/Slot combos. PROJECT: Use Session names to group work."),
            
            // ===== SUMMARY (Step 20) =====
            ("You're Ready! Press F1 Anytime", 
             "Quick recap: Auto-Save for capture, Containers for organization, Grid for quick access, Audio tiles for sound, URL sheets for links. Search with date+keywords. Archive with Alt+PgUp/Dn. F11 compact mode. F9 URL toggle. FREEZE locks order. Press F1 to re-open this tour anytime. Happy clipping! 📋✨")
        };

        public QuickTourWindow(UIState ui)
        {
            InitializeComponent();
            _ui = ui;
            // Clamping waits until Loaded, when the window has its position. Any failure is
            // swallowed so the tour still opens.
            Loaded += (_, _) =>
            {
                try { ClampToVirtualScreen(); }
                catch { }
            };
            // A Preview (tunnelling) handler catches Enter and PageDown before the focused button
            // or other element can handle them.
            PreviewKeyDown += OnPreviewKeyDown;
            // Fills in step 1 before the window is first shown.
            UpdateStep();
        }

        /// <summary>
        /// Uses the virtual screen, meaning all monitors together, so a window on any monitor can
        /// stay put. Example: with VirtualScreenLeft 0 and width 1920, a 600-wide window at Left
        /// 1500 overflows (2100 &gt; 1920) and moves to 1920 - 600 - 10 = 1310. The right and
        /// bottom checks run last, so they decide the position when both edges are out.
        /// </summary>
        private void ClampToVirtualScreen()
        {
            double left = SystemParameters.VirtualScreenLeft;
            double top = SystemParameters.VirtualScreenTop;
            double width = SystemParameters.VirtualScreenWidth;
            double height = SystemParameters.VirtualScreenHeight;
            // An edge that sits off-screen is moved 10 units inside the boundary, not just onto
            // it.
            if (Left < left) Left = left + 10;
            if (Top < top) Top = top + 10;
            if (Left + Width > left + width) Left = left + width - Width - 10;
            if (Top + Height > top + height) Top = top + height - Height - 10;
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove returns when the mouse button is released and throws if the left button
                // is not down, hence the catch. The clamp then applies to the final drop position.
                DragMove();
                ClampToVirtualScreen();
            }
            catch { }
        }

        private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter skips the tour from any step. Marking it handled stops the focused button from
            // also acting on it.
            if (e.Key == Key.Enter) { SkipAndRemember(); e.Handled = true; return; }
            if (e.Key == Key.PageDown)
            {
                // On the last step PageDown finishes instead of advancing. Other keys pass through
                // unhandled.
                if (_i < _steps.Length - 1) Next(); else DoneAndRemember();
                e.Handled = true;
            }
        }

        private void UpdateStep()
        {
            // _i is always a valid index here, because it only changes inside bounded Next, Back
            // and Restart.
            var (heading, body) = _steps[_i];
            StepTitle.Text = heading;
            StepBody.Text = body;
            // Shown one-based: _i 0 with 20 steps reads "Step 1 of 20".
            StepCounter.Text = $"Step {_i + 1} of {_steps.Length}";

            BackBtn.IsEnabled = _i > 0;
            // On the last step Next is collapsed and Done appears in its place, so finishing is
            // the only forward action.
            var isLast = _i == _steps.Length - 1;
            NextBtn.Visibility = isLast ? Visibility.Collapsed : Visibility.Visible;
            DoneBtn.Visibility = isLast ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Both methods check the bounds themselves, so clicks at either end do nothing.
        /// </summary>
        private void Next() { if (_i < _steps.Length - 1) { _i++; UpdateStep(); } }
        private void Back() { if (_i > 0) { _i--; UpdateStep(); } }

        /// <summary>
        /// Saves right away so the flag is on disk without waiting for a later save.
        /// </summary>
        private void DoneAndRemember()
        {
            _ui.QuickTourSeen = true;
            PersistenceService.Save(_ui);
            Close();
        }

        /// <summary>
        /// A skipped tour is recorded as seen and saved exactly like a finished one.
        /// </summary>
        private void SkipAndRemember()
        {
            _ui.QuickTourSeen = true;
            PersistenceService.Save(_ui);
            Close();
        }

        private void BackBtn_Click(object sender, RoutedEventArgs e) => Back();
        private void NextBtn_Click(object sender, RoutedEventArgs e) => Next();
        private void DoneBtn_Click(object sender, RoutedEventArgs e) => DoneAndRemember();
        private void SkipBtn_Click(object sender, RoutedEventArgs e) => SkipAndRemember();

        // Called by F1 to open again at step 1.
        public void Restart()
        {
            // Resets this existing instance to step 1 and brings it to the front.
            _i = 0;
            UpdateStep();
            Activate();
        }
    }
}
