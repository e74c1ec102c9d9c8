using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using FENVETIA.Core.Capture;
using FENVETIA.Core.ClipboardMonitor;
using FENVETIA.Core.Config;
using FENVETIA.Core.Recall;
using FENVETIA.Core.Services;
using FENVETIA.Core.Storage;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.Core.Utils;
using FENVETIA.Core.Validation;
using FENVETIA.UI.Models;
using FENVETIA.UI.Services;
using FENVETIA.UI.Helpers;
using FENVETIA.UI.Dialogs;
using FENVETIA.UI.Containers;
using FENVETIA.UI.Controls;
using FENVETIA.UI.Onboarding;
using FENVETIA.Core.Security;
using FENVETIA.Core.Session;
// ReSharper disable InconsistentNaming
// ReSharper disable AsyncVoidMethodIsDangerous

namespace FENVETIA.UI;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private readonly string _faces = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private readonly double[] _widthFactors = new double[] { 1.0, 0.5, 0.3333333333333333 };
    private long _currentClipId = -1;
    private string _deckSession = "";
    private string _userId = "";

    // Live plugin containers: format code -> FormatContainer
    private readonly Dictionary<string, FormatContainer> _live = new();

    public System.Collections.ObjectModel.ObservableCollection<FormatContainer> CCCollection { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<string> SessionHistory { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<string> CategoryHistory { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<string> TitleHistory { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<string> CommentHistory { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<QueueEntry> HistoryQueue { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<QueueEntry> SessionQueue { get; } = new();

    public System.Collections.ObjectModel.ObservableCollection<string> AllMappings { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<string> RecentClicks { get; } = new();
    private readonly List<GridButton> _gridButtons = new();

    private readonly UIState _ui = PersistenceService.Load();
    private readonly ClipboardMonitorService _monitor = new(enableWin32Fallback: true);
    private readonly FormatInspector _inspector = new();
    private readonly FileSaver _saver = new();
    private readonly GridMemory _grid = new();

    private readonly DispatcherTimer _fieldClearTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
    private string _autoSession = "";
    private string _autoCategory = "";
    private readonly SessionLockManager _sessionLock = new();

    private string _currentClipPath = string.Empty;
    private readonly List<SearchHit> _locateHits = new();
    private int _locatePos = -1;
    private List<EnhancedSearchHit> _enhancedHits = new();
    private int _pendingQuickRenamePos = -1;
    private readonly string[] _gridFaces = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ".Select(c => c.ToString()).ToArray();
    private string _legendActiveFormat = "";
    private bool _assistanceEnabled = true;
    private string _playIndSaved = "";
    private (string, string) _pendingTitleChoices = ("", "");
    private string _pendingSummarySuggestion = "";
    private string _pendingTitleNote = "";
    private string _lastSavedSummary = "";
    private string _titleChoiceSummary = "";
    private string _titleChoicePath = "";
    private string _titleChoiceFormat = "";
    private DateTime _stripLastActivity = DateTime.MinValue;

    public MainWindow()
    {
        // Logging "from startup" must capture everything — including THIS
        // constructor, before InitializeComponent runs.
        if (_ui.LoggingFromStartup)
        {
            Logger.Enabled = true;
            Logger.Log("[Startup] logging-from-startup ON - transition capture begins (before InitializeComponent)");
        }
        InitializeComponent();
        LoadCommitOnLeavePref();
        InitTitleChoices();
        SyncThemeMenu();
        // Mark the running environment in the titlebar so the real store can
        // never be confused with a test run. Normal launches look identical.
        if (FENVETIA.Core.Config.AppPaths.IsSandbox)
            Title += "   [TEST SANDBOX: " + FENVETIA.Core.Config.AppPaths.SandboxRoot + "]";
        ClipboardSafe.MarkSessionStart();
        // BUILD MARKER — identifies the running build in the log.
        Logger.Log("FENVETIA BUILD MARKER: FIX17 STORE-LOCK 2026-07-27 (Option A: passphrase gate + machine re-binding for a moved CIMAdb; Tools menu protection form)");
        // -----------------------------------------------------------------
        // STORE PROTECTION LOCK: a protected store that is bound to another
        // machine asks for the passphrase before it is opened.
        // -----------------------------------------------------------------
        try
        {
            // This gate runs before Db.Init, so a store bound to another machine is refused before
            // anything in it is opened. If the check itself throws, the error is logged and the
            // app closes.
            if (StoreLock.IsProtectionEnabled && !StoreLock.IsBoundToThisMachine)
            {
                Logger.Log("[StoreLock] store bound to another machine - unlock form");
                // ShowDialog returns bool?, and a window closed without a result counts as a
                // refusal. Environment.Exit ends the process from inside this constructor, so
                // nothing after it runs.
                if (!new StoreUnlockWindow().ShowDialog().GetValueOrDefault())
                {
                    Logger.Log("[StoreLock] access refused - exiting");
                    Environment.Exit(0);
                }
            }
        }
        catch (Exception stoLockEx)
        {
            Logger.Log("[StoreLock] gate error - exiting: " + stoLockEx.Message);
            Environment.Exit(0);
        }

        // Store protection: unlock the key and make sure the db + stored files
        // match the saved preference. The first launch after someone enables it
        // performs the whole encryption pass HERE - before any reader touches
        // user data - with a progress window shown while every stored file is
        // wrapped.
        try
        {
            // The database is initialised before the encryption flags are acted on, because both
            // the in-place encrypt and decrypt passes below work on the db file it sets up.
            Db.Init();
            if (StoreCrypto.IsEncryptionEnabled)
            {
                // A store already unlocked by the machine-binding form above counts as unlocked.
                var unlocked = StoreCrypto.IsUnlocked || StoreCrypto.TryUnlockFromMachineCache();
                // The unlock window is shown only when the cached machine key fails. After the
                // dialog, IsUnlocked is read again, because a true dialog result is not assumed to
                // mean the key is now available.
                if (!unlocked)
                {
                    if (!new StoreUnlockWindow().ShowDialog().GetValueOrDefault())
                    {
                        Logger.Log("[StoreCrypto] unlock refused - exiting");
                        Environment.Exit(0);
                    }
                    unlocked = StoreCrypto.IsUnlocked;
                }
                if (unlocked)
                {
                    // The path, key and root are captured once here and used for every pass below,
                    // so the db and the stored files are processed with the same key and location.
                    string dbPath = Db.StoreDbPath;
                    string dekHex = StoreCrypto.DekHex;
                    string rootPath = DataRoot.Path;
                    MediaVault.Refresh();
                    if (StoreCrypto.PendingDisable)
                    {
                        // The one explicit way back: decrypt everything, then
                        // clear the preferences. If files remain encrypted the
                        // removal is cancelled and protection stays on.
                        var d = StoreMigrationWindow.Run(rootPath, encrypting: false);
                        // When the run reports success, the files are counted again instead of
                        // trusting the report. For example, if d.Ok is true but 2 files are still
                        // sealed, bad is 2 and the removal is cancelled. When the run fails, its
                        // own failure count is shown.
                        int bad = d.Ok ? MediaVault.CountSealedOrUnreadable(rootPath) : d.Failed;
                        if (!d.Ok || bad > 0)
                        {
                            Logger.Log($"[StoreCrypto] removal not finished: {bad} file(s) still encrypted - protection kept ON");
                            // Clearing the media flag means the next start takes the encrypt
                            // branch below and wraps again any file this pass already decrypted.
                            // The database file has not been touched at this point.
                            StoreCrypto.CancelDisable();
                            MediaVault.Refresh();
                            StoreCrypto.MarkMediaEncrypted(false);
                            KolateMessageBox.Show(
                                "Protection could NOT be removed: " + bad +
                                " stored file(s) could not be decrypted " +
                                "(they may be open in another program, or damaged). " +
                                "Nothing has been lost - your store stays protected and Dratano " +
                                "opens normally. Close other programs and choose Remove " +
                                "protection again later." +
                                (d.Errors.Count > 0 ? "\n\n" + string.Join("\n",
                                    d.Errors.Take(5)) : ""),
                                "Dratano - encryption",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        else
                        {
                            // Decrypt the db's OWN file first, and only then clear
                            // the flags - a failure leaves the toggle ON so the next
                            // start retries from a consistent state.
                            if (StoreCrypto.IsDbEncrypted)
                            {
                                Db.DecryptToPlaintextInPlace(dbPath, dekHex);
                                // Recorded at once, so a stop before the vault is removed does not
                                // retry the decrypt on a file that is already plaintext.
                                StoreCrypto.MarkDbEncrypted(false);
                            }
                            // This point is reached only after the db file is plaintext. The media
                            // flag is cleared before encryption is switched off, so a stop between
                            // the two calls still leaves protection on and the decrypt path is
                            // retried.
                            StoreCrypto.MarkMediaEncrypted(false);
                            StoreCrypto.DisableEncryption();
                            MediaVault.Refresh();
                            Logger.Log("[StoreCrypto] protection removed on startup");
                        }
                    }
                    else
                    {
                        // The db file is encrypted before the stored files. Its flag is set only
                        // after the in-place pass returns, so an exception reaches the catch below
                        // with the flag still false, and the next start repeats the step.
                        if (!StoreCrypto.IsDbEncrypted)
                        {
                            Logger.Log("[StoreCrypto] first run after enable - encrypting fenvetia.db");
                            Db.EncryptPlaintextInPlace(dbPath, dekHex);
                            StoreCrypto.MarkDbEncrypted(true);
                        }
                        if (!StoreCrypto.IsMediaEncrypted)
                        {
                            Logger.Log("[StoreCrypto] encrypting stored files");
                            var m = StoreMigrationWindow.Run(rootPath, encrypting: true);
                            // The media flag is set only when every file was wrapped; otherwise
                            // the whole pass runs again at the next start. The plaintext backup is
                            // wiped only in that success case, so it survives any partial run.
                            if (m.Ok)
                            {
                                StoreCrypto.MarkMediaEncrypted(true);
                                WipeFile(dbPath + ".preencrypt.bak"); // proven OK: drop the data's second plaintext copy
                            }
                            else
                            {
                                Logger.Log($"[StoreCrypto] {m.Failed} file(s) not yet encrypted - retry next start");
                                KolateMessageBox.Show(
                                    m.Failed + " stored file(s) could not be encrypted yet " +
                                    "(they may be open in another program). Dratano works normally " +
                                    "and will try them again the next time it starts.",
                                    "Dratano - encryption",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }
                        else if (System.IO.File.Exists(dbPath + ".preencrypt.bak"))
                            WipeFile(dbPath + ".preencrypt.bak"); // clear the leftover plaintext copy
                    }
                }
            }
        }
        catch (Exception encEx)
        {
            Logger.Log("[StoreCrypto] startup error: " + encEx.Message);
            KolateMessageBox.Show(
                "The data store encryption could not be initialised:\n\n" + encEx.Message +
                "\n\nDratano will close to protect your data. Your data is unchanged; " +
                "nothing has been lost and the next start continues where this one stopped.",
                "Dratano - encryption", MessageBoxButton.OK, MessageBoxImage.Error);
            // Any failure in the protection steps closes the app, so readers never open a store
            // whose flags and files disagree. Each step sets its flag only after it completes, so
            // the next start resumes from there.
            Environment.Exit(0);
        }
        InitSectionStatePersistence();
        _sessionLock.LockStateChanged += OnSessionLockStateChanged;
        DataContext = this;
        Logger.Log("MainWindow initialized");
        // Search history
        try
        {
            // The value is discarded; the property is read only for its getter's effect before
            // DataRoot.Path is used.
            _ = AppPaths.AppData;
            var dataRoot = DataRoot.Path;
            _searchHistory = new FENVETIA.Core.Services.SearchHistoryManager(dataRoot);
            Logger.Log("[Search] SearchHistoryManager initialized");
        }
        catch (System.Exception searchEx)
        {
            Logger.Log("[Search] Failed to initialize SearchHistoryManager: " + searchEx.Message);
        }
        // Bind the queue lists to their ComboBoxes.
        AllMappingsCmb.ItemsSource = HistoryQueue;
        RecentClicksCmb.ItemsSource = SessionQueue;
        // Sizing/positioning hooks.
        Loaded += MainWindow_Loaded;
        SizeChanged += MainWindow_SizeChanged;
        // Keep the clipboard-capture toast anchored to the window's bottom-left
        // corner whenever the window moves, resizes or re-lays out.
        // Position restore comes from a text file (FENVETIA_Position.txt).
        SizeChanged += (_, __) => UpdateToastAnchor();
        LocationChanged += (_, __) => UpdateToastAnchor();
        // LayoutUpdated fires on every layout pass, so UpdateToastAnchor runs very often and has
        // to stay cheap.
        LayoutUpdated += (_, __) => UpdateToastAnchor();
        Closing += Window_Closing;
        if (!TryRestoreWindowPositionFromTextFile())
            Logger.Log("Window position: using default XAML placement (no FENVETIA_Position.txt).");
        var fenvetiaDb = new FenvetiaDb();
        _dupDetector = new DuplicateDetector(fenvetiaDb.Connection, 50);
        _recDb = new RecallEngineSqlite(fenvetiaDb.Connection);
        // Keep FC-Jump list in sync with CCCollection.
        CCCollection.CollectionChanged += (_, __) => RefreshFormatJumpCombo();
        // Repair stored paths and titles left behind by earlier builds.
        RebaseLegacyStorePaths(fenvetiaDb.Connection);
        RebaseForeignRootPaths(fenvetiaDb.Connection);            HealCompoundedPageTitles(fenvetiaDb.Connection);
        HealCompoundedUrlSidecarTitles(fenvetiaDb.Connection);
        OnlineGatingCodec.LoadPatternFile(null);   // online-library gating pattern
        Logger.Log($"MainWindow initialized. DB Connection: {fenvetiaDb.Connection.State}");
        InitRegistration();
        // Tables must exist before the recall engine is built and the category dropdown queries
        // them.
        EnsureDatabaseReadyForUsers(fenvetiaDb);
        // Do not init the recall engine or populate dropdown until tables exist.
        _recall = new RecallEngine(_recDb);
        try
        {
            _metadataValidator = new MetadataValidator();
            Logger.Log("MainWindow: MetadataValidator initialized");
        }
        catch (Exception valEx)
        {
            Logger.Log("MainWindow: Failed to initialize MetadataValidator - " + valEx.Message);
            // A null validator is allowed, so any later use of it must tolerate null.
            _metadataValidator = null;
        }
        PopulateCategoryDropdown();
        // Once the window is on screen the header band is measurable: re-run
        // the alignment fix then, and keep it true on every resize.
        Loaded += (_, __) => EnsureCccHeadersFullyVisible();
        SizeChanged += (_, __) => EnsureCccHeadersFullyVisible();
        _gridShortcutManager = new GridShortcutManager(fenvetiaDb.Connection, _recDb);            _fileSheetManager = new FileSheetManager(fenvetiaDb.Connection);
        // Idle paste lamp
        _idle = new IdlePasteDetector(IDLE_TIMEOUT_SECONDS, () => Lamp.Background = Brushes.Green);
        // Initialize toggles from saved state
        FreezeBtn.IsChecked = _ui.FreezeOn;
        // AutoSave left on at the last close listens to the clipboard again from the start.
        AutoSaveToggle.IsChecked = _ui.AutoSaveOn;
        TooltipToggle.IsChecked = _ui.AssistanceEnabled;
        AssistanceEnabled = _ui.AssistanceEnabled;   // main-window tooltips, switched once they exist
        Loaded += (_, __) => UpdateAssistanceVisibility();
        TooltipToggle.Content = _ui.AssistanceEnabled ? "ToolT ON" : "ToolT OFF";
        // When logging is not on from startup, the flag, the toggle and the Logger are all forced
        // off, even if logging was left on at the last close.
        if (_ui.LoggingFromStartup)
        {
            Logger.Enabled = true;
            LogToggle.IsChecked = true;
        }
        else
        {
            _ui.LoggingEnabled = false;
            LogToggle.IsChecked = false;
            Logger.Enabled = false;
            LogToggle.Content = "LOGGING\nOFF";
            LogToggle.ClearValue(Control.ForegroundProperty);
            LogToggle.FontWeight = FontWeights.Normal;
        }
        // Logging auto-start (one-time per session, after UI on screen).
        if (!_ui.LoggingFromStartup && _ui.LoggingAutoStart)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var r = KolateMessageBox.Show(this,
                    "Logging auto-start is on. Progress with LOGGING ACTIVE for this session?",
                    "Dratano — Logging auto-start",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question,
                    MessageBoxResult.Yes);

                if (r == MessageBoxResult.Yes)
                    LogToggle.IsChecked = true;
                else if (r == MessageBoxResult.No)
                {
                    _ui.LoggingAutoStart = false;
                    PersistenceService.Save(_ui);
                }
            }), priority: System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        // ApplyViewState sets the view toggle itself, without cycling the view.
        ApplyViewState(_ui.ViewState);
        OpenModeToggle.IsChecked = _ui.UrlUseEmbedded;
        OpenModeToggle.Content = _ui.UrlUseEmbedded ? "OPEN: Embedded" : "OPEN: External";
        CloseOnSwitchCheck.IsChecked = _ui.UrlCloseOnSwitch;
        UrlNavigationService.UseEmbedded = _ui.UrlUseEmbedded;
        UrlNavigationService.CloseOnSwitch = _ui.UrlCloseOnSwitch;
        LoadHistories();
        _fieldClearTimer.Tick += FieldClearTimer_Tick;
        PreviewKeyDown += (s, e) =>
        {
            // F1 = user guide. Checked HERE, on the window, so it fires
            // wherever focus is.
            if (e.Key == Key.F1)
            {
                OpenUserGuide();
                e.Handled = true;
                return;
            }
            // F11 = compact mode.
            if (e.Key == Key.F11)
            {
                ToggleCompactMode();
                e.Handled = true;
                return;
            }
        };
        BuildGrid();
        BuildContainers();
        // Load saved mappings
        foreach (var m in _ui.GridMappings)
            AllMappings.Add(m.ToDisplayString());
        // Initialize DatabaseMaintenanceService with UI settings
        _maintenance = new DatabaseMaintenanceService(
            fenvetiaDb.Connection,
            maxClipsPerFormat: _ui.MaxClipsPerFormat,
            maxTotalClips: _ui.MaxTotalClips,
            maxClipAge: TimeSpan.FromDays(_ui.MaxClipAgeDays));
        // Start maintenance scheduler
        _maintenanceTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromHours(_ui.MaintenanceIntervalHours)
        };
        _maintenanceTimer.Tick += (_, __) =>
        {
            // The timer always runs; the saved setting is checked on every tick, so switching
            // maintenance on or off takes effect without restarting the timer.
            if (_ui.AutoMaintenanceEnabled)
                _maintenance.PerformMaintenance();
        };
        _maintenanceTimer.Start();
        // Initialize GridShortcutManager
        PageCombo.ItemsSource = _gridShortcutManager.AvailablePages;
        SlotCombo.ItemsSource = _gridShortcutManager.FreeSlots;
        // The saved index is 0-based and the manager's pages are 1-based, so a saved 0 selects
        // page 1.
        int currentPage = _ui.GridPageIndex + 1;  // Convert from 0-based to 1-based
        _gridShortcutManager.RefreshForPage(currentPage);
        PageCombo.SelectedItem = currentPage;
        // The first free slot is preselected only when one exists.
        if (SlotCombo.Items.Count > 0)
            SlotCombo.SelectedIndex = 0;
        // Validation handlers for metadata fields
        SessionBox.LostKeyboardFocus += (s, e) => ValidateMetadataFields();
        CategoryBox.LostKeyboardFocus += (s, e) => ValidateMetadataFields();
        TitleBox.LostKeyboardFocus += (s, e) => ValidateMetadataFields();
        CommentsBox.LostKeyboardFocus += (s, e) => ValidateMetadataFields();
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The default width is read here, after layout, because the XAML width is the base for
        // every cycle state.
        _leftPaneDefaultWidth = LeftPaneColumn.Width.Value;
        AnimatedSidebarWidth = _leftPaneDefaultWidth;
        // There is one cycle state per width factor plus one extra hidden state. With three
        // factors, states 0 to 2 give full, half and a third of the XAML width, and state 3 hides
        // the pane. A saved value outside 0 to 3 is clamped. For example, a default width of 300
        // in state 1 gives 150.
        int cycleStates = _widthFactors.Length + 1; // includes hide-left-pane state
        _leftPaneCycleState = Math.Max(0, Math.Min(_ui.LeftPaneCycleState, cycleStates - 1));
        bool hideLeftPaneState = _leftPaneCycleState == _widthFactors.Length;
        AnimatedSidebarWidth = hideLeftPaneState
            ? _leftPaneCollapsedWidth
            : _leftPaneDefaultWidth * _widthFactors[_leftPaneCycleState];
        SetLeftPanelCollapsed(hideLeftPaneState);
        StartApplyIndicatorWatchdog();

        // Quick tour on first use, while assistance is on.
        try
        {
            if (_ui.AssistanceEnabled && !_ui.QuickTourSeen)
            {
                var guide = new GuideWindow(_ui) { Owner = this, Topmost = false };
                guide.Show();
            }
        }
        catch { }

        try
        {
            if (!FENVETIA.UI.Services.MachineCalibrationService.IsCalibrated)
            {
                ToastService.Show("Calibration in progress — measuring this computer for Sound Studio…", 4);
                // The completion toast goes through the Dispatcher, so it is shown on the UI
                // thread whichever thread runs the callback.
                FENVETIA.UI.Services.MachineCalibrationService.RunCalibrationAsync(profile =>
                {
                    Dispatcher.BeginInvoke(() => ToastService.Show(
                        $"Calibration complete: {profile.Rating} spec — Sound Studio starts in {profile.DefaultStudioMode} adjustment mode.", 5));
                });
            }
        }
        catch { }

        _playIndTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _playIndTimer.Tick += (_, __) => UpdatePlayingIndicator();
        _playIndTimer.Start();
        // The layout pass runs at ApplicationIdle, after the containers have been built and
        // rendered once.
        Dispatcher.BeginInvoke(InitialLayoutPass, DispatcherPriority.ApplicationIdle);
        // Startup session loading
        try
        {
            Logger.Log("MainWindow: Loading sessions on startup");
            // Session loading is queued at Background priority, so it runs after the window has
            // finished loading.
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    LoadSessionDropdown("TXT");
                    PopulateExtFunctions();

                    // First-launch setup, gated on a saved flag.
                    if (!FENVETIA.Core.Config.FenvetiaLimits.SetupCompleted)
                    {
                        try
                        {
                            var setupWin = new SetupWindow { Owner = this };
                            setupWin.ShowDialog();
                        }
                        catch (Exception setupEx)
                        {
                            FENVETIA.Core.Utils.Logger.Log("[Setup] first-run form failed: " + setupEx.Message);
                        }
                    }

                    // Restore the session that was active at last close, so a restart
                    // doesn't fall back to SessionBox's XAML default.
                    var restored = (_ui.LastSession ?? "").Trim();
                    // A blank or whitespace-only saved session leaves SessionBox at its XAML
                    // default.
                    if (!string.IsNullOrWhiteSpace(restored))
                    {
                        SessionBox.Text = restored;
                        LoadSessionContent(restored);
                        Logger.Log($"MainWindow: Restored last session '{restored}' on startup");
                    }
                    Logger.Log("MainWindow: Startup session loading complete");
                }
                catch (Exception ex)
                {
                    Logger.Log("MainWindow: Error loading sessions on startup - " + ex.Message);
                }
            }, DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            Logger.Log("MainWindow: Error setting up startup session loading - " + ex.Message);
        }
    }

    // Apply saved URL-open preferences to the UI once, at startup.
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        OpenModeToggle.IsChecked = _ui.UrlUseEmbedded;
        CloseOnSwitchCheck.IsChecked = _ui.UrlCloseOnSwitch;
        UrlNavigationService.UseEmbedded = _ui.UrlUseEmbedded;
        UrlNavigationService.CloseOnSwitch = _ui.UrlCloseOnSwitch;
    }

    // F9 = toggle OPEN mode, handled on the window before the focused
    // child sees the key.
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.F9)
        {
            // A null IsChecked counts as unchecked, so F9 always leaves the toggle in a definite
            // state.
            OpenModeToggle.IsChecked = !(OpenModeToggle.IsChecked ?? false);
            e.Handled = true;
            return;
        }
        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// Each container is measured again and its preview re-laid out once the first render has
    /// finished. Layout errors here are ignored.
    /// </summary>
    private void InitialLayoutPass()
    {
        try
        {
            CCItems?.UpdateLayout();
            foreach (var c in CCCollection)
            {
                c.UpdateLayout();
                c.RefreshPreviewLayoutAfterExpand();
            }
        }
        catch { /* ignore layout signals */ }
    }

    /// <summary>
    /// The recall db's path is read first from a DatabasePath property, then from a _dbPath or
    /// DbPath field. Only a non-empty rooted path is accepted.
    /// </summary>
    private string GetDbPath()
    {
        // Return DB path from a private-instance recall DB (DatabasePath property or _dbPath field).
        try
        {
            var prop = _recDb.GetType().GetProperty("DatabasePath");
            if (prop != null)
            {
                var val = Convert.ToString(prop.GetValue(_recDb)) ?? "";
                if (!string.IsNullOrWhiteSpace(val) && Path.IsPathRooted(val))
                    return val;
            }
            var fld = _recDb.GetType().GetField("_dbPath", BindingFlags.NonPublic | BindingFlags.Instance)
                      ?? _recDb.GetType().GetField("DbPath", BindingFlags.NonPublic | BindingFlags.Instance);
            if (fld != null)
            {
                var val = Convert.ToString(fld.GetValue(_recDb)) ?? "";
                if (!string.IsNullOrWhiteSpace(val) && Path.IsPathRooted(val))
                    return val;
            }
        }
        catch { }
        // Single source of truth for *our* database name + location.
        _ = AppPaths.AppData;
        var fenvetiaRoot = DataRoot.Path;
        // When no rooted path is found, a non-empty fenvetia.db at the root wins over one under
        // ClipboardStore. If neither exists, the root path is returned anyway, even though no file
        // is there yet.
        var preferred = Path.Combine(fenvetiaRoot, "fenvetia.db");
        var legacy = Path.Combine(fenvetiaRoot, "ClipboardStore", "fenvetia.db");
        try
        {
            if (File.Exists(preferred) && new FileInfo(preferred).Length > 0)
                return preferred;
            if (File.Exists(legacy) && new FileInfo(legacy).Length > 0)
                return legacy;
        }
        catch { /* fall through */ }
        return preferred;
    }

    private static bool ClipsTableExists(SqliteConnection cx)
    {
        using var cmd = cx.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name='Clips' LIMIT 1;";
        return cmd.ExecuteScalar() != null;
    }
    /// <summary>
    /// This checks only that the file exists and is non-empty; its contents are never read.
    /// </summary>
    private static bool FileLooksLikeSqlite(string path)
    {
        try { return File.Exists(path) && new FileInfo(path).Length > 0; }
        catch { return false; }
    }
    private static string GetFenvetiaRootFolder()
    {
        var root = Path.Combine(DataRoot.Path);
        try
        {
            Directory.CreateDirectory(root);
        }
        catch { }
        return root;
    }

    /// <summary>
    /// The result is false only in Ask mode, when the user cancels and allowCancel is true. Off
    /// mode, Discard, a refused cancel, save failures and exceptions all return true, so the caller
    /// goes ahead.
    /// </summary>
    private bool CommitAllEditableBeforeLeaving(string reason, bool allowCancel)
    {
        try
        {
            var containers = new List<FormatContainer>();

            foreach (var c in CCCollection)
            {
                if (c == null)
                    continue;

                if (IsPaneEditableDirty(c.PreviewHost?.Content))
                    containers.Add(c);
            }

            if (containers.Count == 0)
                return true;

            Logger.Log($"[CommitOnLeave] {reason}: {containers.Count} unsaved editable page(s), mode={_commitOnLeaveMode}");

            if (_commitOnLeaveMode == CommitOnLeaveMode.Off)
                return true;

            if (_commitOnLeaveMode == CommitOnLeaveMode.Ask)
            {
                var choice = UnsavedChangesDialog.Ask(this);

                if (choice == UnsavedChangesChoice.Cancel)
                    return !allowCancel;

                if (choice == UnsavedChangesChoice.Discard)
                    return true;
            }

            var oldFocused = _focusedContainer;
            int ok = 0;
            int failed = 0;

            // ApplyEditsToClip acts on the focused container, so each dirty page is focused before
            // it is applied. A page that is still dirty afterwards counts as failed. The earlier
            // focus is restored at the end.
            foreach (var c in containers)
            {
                FocusContainerOnly(c);
                ApplyEditsToClip(this, new RoutedEventArgs());

                if (IsPaneEditableDirty(c.PreviewHost?.Content))
                    failed++;
                else
                    ok++;
            }

            if (oldFocused != null)
                FocusContainerOnly(oldFocused);

            try
            {
                ToastService.Show(failed == 0
                    ? $"Saved {ok} page(s) before {reason}"
                    : $"Saved {ok}, {failed} could not be saved", 3);
            }
            catch { }

            Logger.Log($"[CommitOnLeave] {reason}: saved={ok} failed={failed}");
            return true;
        }
        catch (Exception ex)
        {
            Logger.Log("[CommitOnLeave] " + reason + " error: " + ex.Message);
            return true;
        }
    }
}
