using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using FENVETIA.Core.Utils;
using FENVETIA.Core.Recall;
using FENVETIA.Core.Services;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.Core.Validation;
using FENVETIA.Core.Config;
using FENVETIA.UI.AutoCopy;
using FENVETIA.UI.Containers;
using FENVETIA.UI.Onboarding;
using FENVETIA.UI.Statistics;
using Math = System.Math;
using ClipRecord = FENVETIA.Core.Storage.Sqlite.ClipRecord;
using ValidationResult = FENVETIA.Core.Validation.ValidationResult;

namespace FENVETIA.UI
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        // ===============================
        // IDLE TIMER TIMEOUT - Window scope
        // ===============================
        private const int IDLE_TIMEOUT_SECONDS = 5;

        // ===============================
        // METADATA VALIDATION
        // ===============================
        private MetadataValidator _metadataValidator;
        private ValidationResult _lastValidationResult;

        // --- LEFT SIDEBAR EXPANDER (sidebar width cycling: default -> C (collapse) -> default) ---
        private double _leftPaneDefaultWidth = 500;   // user-resized sidebar width, remembered across toggles
        private int _leftPaneCycleState = 0;           // 0 = default width, 1 = C collapsed
        private const double _leftPaneCollapsedWidth = 50;
        // ------------------------------------------------------------
        private bool _suppressSessionEvents;

        private ClipRecord? _currentClip;

        private bool _registered;
        private readonly RecallEngine _recall;
        private readonly RecallEngineSqlite _recDb;
        private readonly IdlePasteDetector _idle;
        private int _archiveSetOffset = 0; // 0 = newest 50, 1 = next 50, etc.

        // Duplicate Detection
        private readonly DuplicateDetector _dupDetector;

        // Grid Shortcut System
        private readonly GridShortcutManager _gridShortcutManager;

        // FileSheet Management
        private readonly FileSheetManager _fileSheetManager;

        // Bridge button to connect CopyButtonControl Save to SaveButton_Click
        private Button? _changeSessionButton;
        
        // SESSION CHANGE: Checkboxes to control what to clear
        private bool _clearSession = false;
        private bool _clearCategory = false;
        private bool _clearTitle = false;
        private bool _clearComment = false;

        private FENVETIA.UI.AutoCopy.AutoCopyHud? _autoCopyHud; // AUTO COPY HUD (Kolate Addition)
        private int _saveCounter = 0; // Save Counter Feature
        private string _pendingGroupTitle;
        private string _pendingGroupCategory;
        private string _pendingGroupSummary;
        
        private FormatContainer? _focusedContainer; //Keeps track of which container you last clicked
        private FormatContainer? _expandedContainer; //Keeps track of which container is currently expanded
        
        // ===============================
        // URL Session Tracking (for auto-reload)
        // ===============================
        private string? _activeUrlSession;  // Tracks URL/PowerPoint session for auto-reload
        private string? _activeAudioSession; // Tracks Audio session for auto-reload
        private string? _pendingAudioLabel;  // label edited in the audio row, applied on the new grid/on move
        private SearchHistoryManager _searchHistory;  // Search History Dropdown
        private string _lastLockedSession;
        private bool _sessionChangeConfirmed;
        private bool _freshAwaitingName;   // NEW chrome: waiting for the new session's name
        private string? _freshFormat;      // format for the new session (from SD)
        private string? _pendingNewSessionName;  // name staged at naming; session starts at page 01
        private int? _pendingNewPageNumber;      // legacy key; page naming no longer starts a session

        private readonly DatabaseMaintenanceService _maintenance;
        private readonly DispatcherTimer _maintenanceTimer;
        private uint _lastAutoSaveSeq;
        private DispatcherTimer? _autoSaveDebounce;
        private const int AutoSaveQuietMs = 350;
        private string? _latestSavedFormat;
        private string? _renderFeedPath;
        private bool _suppressFormatJump;
        private bool _suppressViewToggle;
        private int _viewState;
        private Brush? _retitleCardBg;
        private Brush? _retitleTitleBg;
        private DispatcherTimer? _retitleWaitTimer;
        private FormatContainer? _pendingRetitleContainer;
        private int _newPgImageW;
        private int _newPgImageH;
        private bool _newPgImageTransparent;
        private DispatcherTimer? _applyIndicatorTimer;
        private CommitOnLeaveMode _commitOnLeaveMode;
        private bool _suppressCommitCombo;
        
        private int _suggestedPage;   // lowest fully-empty page on this list; 0 = none
        private bool _legendComboLoading;  // while true, the legend combo is being repopulated (no slot jumping)

        private DispatcherTimer? _searchHeaderTimer;

        // ===============================
        // SAVE NOTICE — 8-second teaching bar.
        // Null timer = idle.
        // ===============================
        private DispatcherTimer? _saveNoticeTimer;
        private const int SaveNoticeSeconds = 8;

        // ===============================
        // Session guard state
        // ===============================
        private bool _sessionGuardActive;
        
        // ——————————————————————————————————————————————
        // function for taskbar flashing
        // ——————————————————————————————————————————————
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        /// <summary>
        /// This Win32 flag flashes only the taskbar button, not the window caption.
        /// </summary>
        private const uint FLASHW_TRAY = 0x00000002;
        
        // ——————————————————————————————————————————————
        // busy overlay progress
        // ——————————————————————————————————————————————
        private int _busyTotal;
        private int _busyDone;
        private StatisticsWindow? _statsWindow;
        private DispatcherTimer? _playIndTimer;   // Ready/Active flip cadence
        private bool _playIndActive;               // current flip side: Active
        private bool _compacting;
        private Controls.TitleChoiceStrip? _titleStrip;
        private bool _suppressBaseTitleTracking;   // the strip is writing the Base Title combo
        private const int StripDoneCloseMs = 1200; // strip window close after the green pause
        private DispatcherTimer? _stripIdleTimer;
        private DispatcherTimer? _stripDoneTimer;
        private const int SuggestMaxWords = 6;
        private const int SuggestMaxChars = 48;
        private const double StripShadowMargin = 8;

        // ——————————————————————————————————————————————
        // Output strip overlay: a separate borderless Window tagged as an overlay.
        // ——————————————————————————————————————————————
        private Window? _stripLayer;
        public const string OverlayWindowTag = "KolateOverlay";
        private const double DeckWheelStepPx = 120;

        private static int TotalGrid
        {
            get { return FenvetiaLimits.TotalGrid; }
        }

        public double AnimatedSidebarWidth
        {
            // This is a CLR wrapper over a dependency property, so it can serve as a binding or
            // animation target. WPF bindings skip the wrapper, so it must stay a plain
            // GetValue/SetValue pass-through.
            get { return (double)GetValue(AnimatedSidebarWidthProperty); }
            set { SetValue(AnimatedSidebarWidthProperty, value); }
        }

        // F9 toggles the open mode; Alt+PageDown / Alt+PageUp step through the archive sets.
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The palette gets the key first. When it claims the key, F9 and the archive-set keys
            // are not checked at all.
            if (TryPaletteKey(e))
            {
                return;
            }
            if (e.Key == Key.F9)
            {
                // A null (indeterminate) IsChecked counts as unchecked, so F9 from that state
                // turns the mode on. Setting IsChecked raises the toggle's Checked or Unchecked
                // event, just as a click would.
                bool openMode = !OpenModeToggle.IsChecked.GetValueOrDefault();
                OpenModeToggle.IsChecked = openMode;
                e.Handled = true;
                return;
            }
            // Alt combinations reach WPF as Key.System, with the real key in SystemKey. Without
            // this unwrap, Alt+PageDown and Alt+PageUp would never match.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            // The modifiers must be exactly Alt, so Ctrl+Alt+PageDown or Shift+Alt+PageDown fall
            // through unhandled.
            if (Keyboard.Modifiers == ModifierKeys.Alt && key == Key.PageDown)
            {
                // The offset is capped at 50. Pressing again at 50 keeps it there but still
                // reloads the grid and rewrites the status text.
                _archiveSetOffset = Math.Min(_archiveSetOffset + 1, 50);
                UpdateGridFromDatabaseView();
                StatusStrip.Text = $"Archive set {_archiveSetOffset} (older)";
                e.Handled = true;
                return;
            }
            if (Keyboard.Modifiers == ModifierKeys.Alt && key == Key.PageUp)
            {
                // The offset never drops below 0. At 0 a further Alt+PageUp still reloads and
                // shows "Newest set".
                _archiveSetOffset = Math.Max(0, _archiveSetOffset - 1);
                UpdateGridFromDatabaseView();
                StatusStrip.Text = _archiveSetOffset == 0 ? "Newest set" : $"Archive set {_archiveSetOffset}";
                e.Handled = true;
            }
        }

        /// <summary>
        /// Static, so the value is shared by every MainWindow instance and can only be set inside
        /// this class.
        /// </summary>
        public static bool RegisteredMode { get; private set; }

        public string GridPageLabel
        {
            // GridPageIndex is zero-based and the label is one-based with at least two digits:
            // index 0 gives "01", 9 gives "10", 99 gives "100".
            get { return (_ui.GridPageIndex + 1).ToString("D2"); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when called with no argument from
        /// a getter or setter.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        // Places the quick tour near the bottom-right of the main window, kept inside the work area.
        private void PositionQuickTour(QuickTourWindow tour)
        {
            try
            {
                // Before the window's first layout, ActualWidth and ActualHeight are 0. The target
                // then lies up and to the left of the window, and only the clamp keeps it on
                // screen.
                double left = Left;
                double top = Top;
                double width = ActualWidth;
                double height = ActualHeight;
                double targetLeft = left + width - tour.Width - 20;
                double targetTop = top + height - tour.Height - 80;
                // SystemParameters.WorkArea describes only the primary monitor. A main window on
                // another monitor still has its tour clamped onto the primary one.
                Rect workArea = SystemParameters.WorkArea;
                // Min is applied first and Max last, so the work area's left margin wins when the
                // tour is too wide to fit. Example: work area 0 to 1920, window at 1500 with width
                // 800, tour width 400. The target is 1880, which the right edge limits to 1510.
                double clampedLeft = Math.Max(workArea.Left + 10, Math.Min(targetLeft, workArea.Right - tour.Width - 10));
                double clampedTop = Math.Max(workArea.Top + 10, Math.Min(targetTop, workArea.Bottom - tour.Height - 10));
                tour.Left = clampedLeft;
                tour.Top = clampedTop;
                // The tour is not kept above other applications' windows.
                tour.Topmost = false;
                if (!tour.IsVisible)
                {
                    tour.Activate();
                }
            }
            catch
            {
                // The fallback uses no work-area clamp. It puts the tour 20 px in from the right
                // edge and 60 px below the top.
                tour.Left = Left + ActualWidth - tour.Width - 20;
                tour.Top = Top + 60;
            }
        }
    }
}
