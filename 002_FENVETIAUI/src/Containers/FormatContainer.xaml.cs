/*
 * Runs one clipboard format's panel. It tracks which stored item or page is shown, drives the
 * Prev/Next pager and the page selector, and raises RecallRequested for every load, refresh and
 * copy instead of loading content itself. Session-paged formats move through a sorted list of page
 * numbers read from RecallEngineSqlite. In that mode, _currentPageIndex points into the list and
 * CurrentPageNumber names the page actually on screen. Other formats step an Index through up to
 * 1000 recent clips, and MIDI hands paging to the MidiGroupPreview grid found in the visual tree.
 * Each page turn first raises PageLeaving so a subscriber can cancel, then opens a 950 ms nav gate
 * that swallows further turns until the page lands. The attach mode and the per-format copy counts
 * are static, so all containers share them and mirror changes through static events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FENVETIA.Core;
using FENVETIA.Core.Capture;
using FENVETIA.Core.Config;
using FENVETIA.Core.Security;
using FENVETIA.Core.Services;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Config;
using FENVETIA.UI.Helpers;
using FENVETIA.UI.Preview;
using Button = System.Windows.Controls.Button;
using Control = System.Windows.Controls.Control;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseEventHandler = System.Windows.Input.MouseEventHandler;
using RichTextBox = System.Windows.Controls.RichTextBox;
using TextBox = System.Windows.Controls.TextBox;
using Brushes = System.Windows.Media.Brushes;

namespace FENVETIA.UI.Containers
{
    public partial class FormatContainer : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Bubbling routed event raised by RaiseNav, so ancestors can handle it with ordinary
        /// routed-event handlers.
        /// </summary>
        public static readonly RoutedEvent NavigationRequestedEvent =
            EventManager.RegisterRoutedEvent("NavigationRequested", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(FormatContainer));

        /// <summary>
        /// Static, so every container shares one attach mode. It is read from disk once when the
        /// type initialises and changed only through SetAttachMode.
        /// </summary>
        private static AttachMode _attachMode = LoadAttachMode();
        /// <summary>
        /// Copy-button click counts keyed by format tag. They are shared by all containers of that
        /// format and kept only in memory.
        /// </summary>
        private static readonly Dictionary<string, int> _clicksByFormat = new Dictionary<string, int>();

        /// <summary>
        /// Null until SetRecallEngine is called. Every database read below checks it first and does
        /// nothing without it.
        /// </summary>
        private RecallEngineSqlite _recDb;
        /// <summary>
        /// The payload on screen; SetCurrentPayload writes it together with CurrentPayload, and the
        /// scan haystack reads its path, extension and bytes.
        /// </summary>
        private ClipboardPayload _currentPayload;
        /// <summary>
        /// Page number actually on screen. The CurrentPageNumber setter realigns _currentPageIndex
        /// to it.
        /// </summary>
        private int? _currentPageNumber;
        private string _currentSession;
        /// <summary>
        /// A position within _sessionPageNumbers, not a page number: with pages [3, 7, 9], index 1
        /// means page 7.
        /// </summary>
        private int _currentPageIndex;
        private bool _isActiveContainer;
        private string _pendingGroupTitle;
        private string _pendingGroupCategory;
        private string _pendingGroupSummary;
        private bool _isExpanded;
        private bool _isContainerFocused;
        /// <summary>
        /// Set while the code itself changes the page selector, so PageSelector_SelectionChanged
        /// ignores those changes instead of navigating.
        /// </summary>
        private bool _suppressPageSelector;
        /// <summary>
        /// The three page toolbars are each created on first need and then reused.
        /// </summary>
        private TextNotepadToolbar _notepadTools;
        /// <summary>
        /// One settings repository shared by the text, RTF and HTML toolbars.
        /// </summary>
        private TextPageSettingsRepository _txtSettingsRepo;
        private RtfNotepadToolbar _rtfTools;
        private HtmlNotepadToolbar _htmlTools;
        /// <summary>
        /// True while a page turn is landing. BeginNavGate sets it and NavGate_Close clears it.
        /// </summary>
        private bool _navBusy;
        /// <summary>
        /// Time the gate opened. RequestRecallByPage uses it to let through only the recall issued
        /// in the same step that opened the gate.
        /// </summary>
        private DateTime _navGateOpenedUtc;
        /// <summary>
        /// One timer reused for every gate opening.
        /// </summary>
        private DispatcherTimer _navGateTimer;

        /// <summary>
        /// Recent clips for this format, narrowed to the current session by RefreshCount; Count
        /// follows its size.
        /// </summary>
        private List<ClipRecord> _clips = new List<ClipRecord>();
        /// <summary>
        /// Ascending page numbers above zero for the current session. It is empty for formats
        /// outside IsSessionPaged and when no session or engine is set.
        /// </summary>
        private List<int> _sessionPageNumbers = new List<int>();
        /// <summary>
        /// Position in the selector entries to mark as last visited; -1 means none.
        /// </summary>
        private int _lastVisitedPageIndex = -1;
        private ObservableCollection<PageSelectorItem> _pageSelectorItems = new ObservableCollection<PageSelectorItem>();
        /// <summary>
        /// Header exactly as passed to Initialise, before display renaming.
        /// </summary>
        private string _originalFormatName = "";

        /// <summary>
        /// InitAttachBar runs after InitializeComponent because it needs the named attach buttons
        /// and the count label.
        /// </summary>
        public FormatContainer()
        {
            InitializeComponent();
            InitAttachBar();
            Loaded += (_, __) =>
            {
                Logger.Log($"FormatContainer.Loaded: Header='{HeaderText?.Text ?? "(null)"}' " +
                           $"Format={Format.Tag()} Size={ActualWidth:F0}x{ActualHeight:F0} " +
                           $"Host(PreviewHost)={PreviewHost?.ActualWidth:F0}x{PreviewHost?.ActualHeight:F0}");
            };
        }

        public ClipboardPayload CurrentPayload { get; private set; }
        public string CurrentTitle { get; private set; }
        public string CurrentSummary { get; private set; }
        public string CurrentFile { get; private set; }

        /// <summary>
        /// Writes go through ReconcilePageIndexToShownPage, so setting the shown page also moves
        /// the pager index onto it.
        /// </summary>
        public int? CurrentPageNumber
        {
            get => _currentPageNumber;
            private set
            {
                _currentPageNumber = value;
                ReconcilePageIndexToShownPage();
            }
        }

        /// <summary>
        /// Keeps the pager index pointing at what is on screen. Nothing changes when there are no
        /// pages, no shown page, or the shown page is not in the list. Example: pages [3, 7, 9]
        /// with index 0 and page 9 shown set the index to 2, so Prev/Next step from page 9.
        /// </summary>
        private void ReconcilePageIndexToShownPage()
        {
            if (_sessionPageNumbers.Count == 0) return;
            if (!_currentPageNumber.HasValue) return;
            int index = _sessionPageNumbers.IndexOf(_currentPageNumber.Value);
            if (index < 0) return;
            if (index != _currentPageIndex)
            {
                Logger.Log($"[FC.Reconcile] {Format.Tag()}: shown page {_currentPageNumber.Value} " +
                           $"→ pager index corrected {_currentPageIndex} → {index} " +
                           $"(of {_sessionPageNumbers.Count} pages)");
                _currentPageIndex = index;
            }
        }

        /// <summary>
        /// Formats paged by session page number. MIDI is not listed; it pages through its grid, so
        /// its page list stays empty.
        /// </summary>
        private bool IsSessionPaged =>
            Format == ClipboardFormat.Url || Format == ClipboardFormat.Wav || Format == ClipboardFormat.Text ||
            Format == ClipboardFormat.Rtf || Format == ClipboardFormat.Png || Format == ClipboardFormat.Html ||
            Format == ClipboardFormat.Jpeg || Format == ClipboardFormat.Bmp || Format == ClipboardFormat.Svg ||
            Format == ClipboardFormat.Gif || Format == ClipboardFormat.Pdf || Format == ClipboardFormat.FileCollection;

        public string CurrentSessionRaw => _currentSession;
        /// <summary>
        /// Toggled by NavModeToggle_Click. While true, RefreshCount stops filtering clips by
        /// session.
        /// </summary>
        public bool IsGlobalMode { get; private set; }
        /// <summary>
        /// Read by SetCurrentSession to suppress its recall. Nothing in this class clears it.
        /// </summary>
        public bool SkipNextRecall { get; set; }
        /// <summary>
        /// Number of clips available for chronological paging, bounded by the 1000-row fetch.
        /// </summary>
        public int Count { get; private set; }
        public int Index { get; set; }
        public ClipboardFormat Format { get; private set; }
        /// <summary>
        /// One-shot flag: the next ShowPreview skips audio tile hydration and clears it.
        /// </summary>
        public bool SkipAudioTileHydration { get; set; }
        /// <summary>
        /// One-shot flag: the next SetRecallEngine or InsertFront skips LoadClips and clears it.
        /// </summary>
        public bool SkipNextHydrate { get; set; }

        /// <summary>
        /// These three are shown together as "GridPos:Page:Letter" in SourceIdText and set through
        /// SetGridInfo.
        /// </summary>
        public string GridPos { get; private set; } = "0";
        public string Page { get; private set; } = "00";
        public string Letter { get; private set; } = "0";

        /// <summary>
        /// Reset at the start of each DeleteCheckedTilesOrAll. Only the WAV branch sets it, from
        /// the audio preview's own flag.
        /// </summary>
        public bool WholePageJustCleared { get; private set; }

        /// <summary>
        /// The container's only channel for getting content shown or copied; see
        /// RecallRequestEventArgs for the fields each path fills.
        /// </summary>
        public event EventHandler<RecallRequestEventArgs> RecallRequested;
        /// <summary>
        /// Raised before a page change. A handler that sets Cancel keeps the current page and its
        /// edits.
        /// </summary>
        public event EventHandler<PageLeaveEventArgs> PageLeaving;
        public event EventHandler<bool> ExpandRequested;
        public event EventHandler<string> StatusMessageRequested;
        /// <summary>
        /// Forwarded from the text, RTF and HTML toolbars when they ask for a new page.
        /// </summary>
        public event EventHandler CreateNextPageRequested;

        public event RoutedEventHandler NavigationRequested
        {
            add => AddHandler(NavigationRequestedEvent, value);
            remove => RemoveHandler(NavigationRequestedEvent, value);
        }

        /// <summary>
        /// Static events, so a change made in one container reaches every live container. Each
        /// instance subscribes in InitAttachBar and unsubscribes when it is unloaded.
        /// </summary>
        private static event Action<AttachMode> AttachModeChanged;
        private static event Action ActionClicksChanged;

        /// <summary>
        /// Because SkipNextHydrate is one-shot, a set flag skips only this load and is then
        /// cleared.
        /// </summary>
        public void SetRecallEngine(RecallEngineSqlite recallDb)
        {
            _recDb = recallDb;
            Logger.Log($"[FC] SetRecallEngine ENTRY: Format={Format.Tag()}, SkipNextHydrate={SkipNextHydrate}, SkipAudioTileHydration={SkipAudioTileHydration}");
            if (!SkipNextHydrate)
            {
                Logger.Log("[FC] SetRecallEngine: Calling LoadClips() for format " + Format.Tag());
                LoadClips();
            }
            else
            {
                SkipNextHydrate = false;
                Logger.Log("[FC] SetRecallEngine: LoadClips() skipped by SkipNextHydrate=true for format " + Format.Tag());
            }
            Logger.Log($"[FC] SetRecallEngine EXIT: Format={Format.Tag()}, SkipAudioTileHydration={SkipAudioTileHydration}");
        }

        /// <summary>
        /// Rebuilds the page list for the new session, which can move the pager index, for example
        /// onto a newly added last page. A recall is issued only when the index actually moved,
        /// pages exist and SkipNextRecall is false, so setting the same session again on the same
        /// page does not reload it. The clip count is refreshed only for a non-blank session.
        /// </summary>
        public void SetCurrentSession(string session)
        {
            _currentSession = session;
            Logger.Log($"[FC] SetCurrentSession: Format={Format.Tag()}, Session={session ?? "(null)"}, SkipNextRecall={SkipNextRecall}");
            int previousIndex = _currentPageIndex;
            RefreshSessionPages();
            if (!string.IsNullOrWhiteSpace(session))
            {
                RefreshCount();
            }

            if (!SkipNextRecall && _currentPageIndex != previousIndex && _sessionPageNumbers.Count > 0)
            {
                int page = _sessionPageNumbers[_currentPageIndex];
                Logger.Log($"[FC] SetCurrentSession: Page index changed from {previousIndex} to {_currentPageIndex}, loading page {page}");
                RequestRecallByPage(page);
            }
            else if (SkipNextRecall)
            {
                Logger.Log("[FC] SetCurrentSession: Skipping RequestRecallByPage because SkipNextRecall=true (during save)");
            }

            // Display failures are logged, so a broken control does not abort the session change.
            try
            {
                UpdateIndexDisplay();
                UpdateButtonStates();
            }
            catch (Exception ex)
            {
                Logger.Log("[FC] SetCurrentSession: display refresh failed - " + ex.Message);
            }
        }

        /// <summary>
        /// The selector is built around the shown page, or else the first stored page, or else page
        /// 1.
        /// </summary>
        public void RefreshPagesAndSelector()
        {
            try
            {
                RefreshSessionPages();
                int total = _sessionPageNumbers.Count;
                int current = CurrentPageNumber ?? (_sessionPageNumbers.Count > 0 ? _sessionPageNumbers[0] : 1);
                UpdatePageSelectorComboBox(current, total);
                Logger.Log($"[FC.RefreshPagesAndSelector] {Format.Tag()}: selector rebuilt ({total} pages).");
            }
            catch (Exception ex)
            {
                Logger.Log("[FC.RefreshPagesAndSelector] failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the sorted page list from the database and chooses which page the pager points
        /// at. The old position and the shown page are captured first, because the list is cleared
        /// and rebuilt from scratch.
        /// </summary>
        private void RefreshSessionPages()
        {
            int previousCount = _sessionPageNumbers.Count;
            int? previousPage = null;
            if (_sessionPageNumbers.Count > 0 && _currentPageIndex >= 0 && _currentPageIndex < _sessionPageNumbers.Count)
            {
                previousPage = _sessionPageNumbers[_currentPageIndex];
            }
            int? shownPage = _currentPageNumber;

            _sessionPageNumbers.Clear();
            _currentPageIndex = 0;

            // Non-paged formats, a missing session or a missing engine leave an empty list and
            // index 0; CurrentPageNumber keeps its old value.
            if (!IsSessionPaged) return;
            if (string.IsNullOrWhiteSpace(_currentSession) || _recDb == null) return;

            try
            {
                List<ClipRecord> pages = _recDb.GetPagesForSession(_currentSession, Format.Tag());
                if (pages != null && pages.Count > 0)
                {
                    // Duplicate or missing page numbers show up as fewer distinct positive numbers
                    // than rows. For example, rows numbered 1, 2, 2 give 2 distinct out of 3, so
                    // the session is renumbered and read again. If renumbering fails, the original
                    // rows are kept.
                    int distinct = pages.Select(p => p.PageNumber.GetValueOrDefault()).Where(n => n > 0).Distinct().Count();
                    if (distinct < pages.Count)
                    {
                        Logger.Log($"[FC.RefreshSessionPages] {Format.Tag()}: {pages.Count} pages but only {distinct} distinct page number(s) - renumbering session '{_currentSession}'");
                        try
                        {
                            int changed = _recDb.RenumberSessionPages(_currentSession);
                            Logger.Log($"[FC.RefreshSessionPages] Renumber changed {changed} row(s); re-reading pages");
                            pages = _recDb.GetPagesForSession(_currentSession, Format.Tag());
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("[FC.RefreshSessionPages] Renumber failed: " + ex.Message);
                        }
                    }
                }

                if (pages != null && pages.Any())
                {
                    // Rows without a positive page number are dropped.
                    _sessionPageNumbers = pages
                        .Select(p => p.PageNumber.GetValueOrDefault())
                        .Where(n => n > 0)
                        .OrderBy(n => n)
                        .ToList();

                    // Priority order: a grown list jumps to its last page; otherwise the page on
                    // screen wins if it is still listed; otherwise the page the index pointed at
                    // before, or the last page if that page is gone; with no earlier position, the
                    // last page. Example: [1, 2, 3] viewing page 2 becoming [1, 2, 3, 4] moves to
                    // page 4, even though page 2 still exists.
                    int newCount = _sessionPageNumbers.Count;
                    if (previousCount > 0 && newCount > previousCount)
                    {
                        _currentPageIndex = _sessionPageNumbers.Count - 1;
                        Logger.Log($"[FC.RefreshSessionPages] NEW page detected ({previousCount} → {newCount}), jumped to page {_sessionPageNumbers[_currentPageIndex]} (index {_currentPageIndex})");
                    }
                    else if (shownPage.HasValue && _sessionPageNumbers.Contains(shownPage.Value))
                    {
                        _currentPageIndex = _sessionPageNumbers.IndexOf(shownPage.Value);
                        Logger.Log($"[FC.RefreshSessionPages] Anchored on the page ON SCREEN " +
                                   $"({shownPage.Value}) at index {_currentPageIndex} of {newCount}");
                    }
                    else if (previousPage.HasValue)
                    {
                        int restored = _sessionPageNumbers.IndexOf(previousPage.Value);
                        if (restored >= 0)
                        {
                            _currentPageIndex = restored;
                            Logger.Log($"[FC.RefreshSessionPages] Restored position to page {previousPage.Value} (index {_currentPageIndex})");
                        }
                        else
                        {
                            _currentPageIndex = _sessionPageNumbers.Count - 1;
                            Logger.Log($"[FC.RefreshSessionPages] Previous page deleted, moved to last page (index {_currentPageIndex})");
                        }
                    }
                    else
                    {
                        _currentPageIndex = _sessionPageNumbers.Count - 1;
                        Logger.Log($"[FC.RefreshSessionPages] New session, moved to last page (index {_currentPageIndex})");
                    }

                    Logger.Log($"[FC.RefreshSessionPages] Format={Format.Tag()}, Session='{_currentSession}', Found {_sessionPageNumbers.Count} pages: [{string.Join(", ", _sessionPageNumbers)}]");
                }
                else
                {
                    Logger.Log($"[FC.RefreshSessionPages] Format={Format.Tag()}, Session='{_currentSession}', No pages found");
                }

                // Assigned through the property, whose reconcile step agrees with the index just
                // chosen. An exception can leave the list partly built and the shown page
                // unchanged.
                CurrentPageNumber = _sessionPageNumbers.Count > 0 && _currentPageIndex >= 0 && _currentPageIndex < _sessionPageNumbers.Count
                    ? _sessionPageNumbers[_currentPageIndex]
                    : (int?)null;
            }
            catch (Exception ex)
            {
                Logger.Log("[FC.RefreshSessionPages] ERROR: " + ex.Message);
            }
        }

        /// <summary>
        /// A NaN height sizes the control to its content, so only the minimum height differs
        /// between states. The vertical scrollbar is offered only when expanded.
        /// </summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                _isExpanded = value;
                if (value)
                {
                    MinHeight = 400;
                    Height = double.NaN;
                }
                else
                {
                    MinHeight = 100;
                    Height = double.NaN;
                }
                if (PreviewScroller != null)
                {
                    PreviewScroller.VerticalScrollBarVisibility = value ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden;
                }
            }
        }

        public bool IsContainerFocused
        {
            get => _isContainerFocused;
            private set => _isContainerFocused = value;
        }

        /// <summary>
        /// Nulls become empty strings. Title and summary also feed the scan haystack.
        /// </summary>
        public void SetCurrentMetadata(string title, string summary, string filePath)
        {
            CurrentTitle = title ?? string.Empty;
            CurrentSummary = summary ?? string.Empty;
            CurrentFile = filePath ?? string.Empty;
        }

        public void SetCurrentFile(string filePath)
        {
            CurrentFile = filePath ?? string.Empty;
        }

        /// <summary>
        /// The active container gets a thick blue border and the others a thin grey one. SetFocus,
        /// Initialise and the scan flash also write RootBorder, so whichever runs last decides the
        /// border.
        /// </summary>
        public void SetActiveState(bool isActive)
        {
            _isActiveContainer = isActive;
            if (RootBorder != null)
            {
                RootBorder.BorderThickness = new Thickness(isActive ? 4 : 1);
                RootBorder.BorderBrush = isActive ? Brushes.DodgerBlue : Brushes.Gray;
            }
            Logger.Log($"[FC.SetActiveState] Format={Format.Tag()}, IsActive={isActive}, BorderThickness={(_isActiveContainer ? 4 : 1)}");
        }

        public bool IsActiveContainer => _isActiveContainer;

        /// <summary>
        /// Visibility is applied before the id is checked, so an id of the wrong length still shows
        /// or hides the label but leaves its text unchanged. A valid six-character id is stored in
        /// upper case.
        /// </summary>
        public void SetUniqueIdVisibility(bool show, string uniqueId = null)
        {
            if (UniqueIdText == null)
            {
                Logger.Log("[FC.SetUniqueIdVisibility] WARNING: UniqueIdText control not found");
                return;
            }
            try
            {
                UniqueIdText.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                if (!string.IsNullOrEmpty(uniqueId))
                {
                    if (uniqueId.Length != 6)
                    {
                        Logger.Log($"[FC.SetUniqueIdVisibility] ERROR: UniqueId must be 6 characters, got {uniqueId.Length}");
                        return;
                    }
                    UniqueIdText.Text = uniqueId.ToUpper();
                    Logger.Log($"[FC.SetUniqueIdVisibility] Format={Format.Tag()}, Show={show}, UniqueId='{uniqueId.ToUpper()}'");
                }
                else
                {
                    Logger.Log($"[FC.SetUniqueIdVisibility] Format={Format.Tag()}, Show={show}, UniqueId=default(000000)");
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[FC.SetUniqueIdVisibility] ERROR: " + ex.Message);
            }
        }

        /// <summary>
        /// Falls back to "000000" only when the label control is missing; otherwise it returns
        /// whatever the label holds.
        /// </summary>
        public string GetUniqueId()
        {
            return UniqueIdText?.Text ?? "000000";
        }

        /// <summary>
        /// Forces an immediate layout of the container, host, scroller and content, so the resized
        /// preview has real dimensions before it receives focus. Text editors also get keyboard
        /// focus explicitly.
        /// </summary>
        public void RefreshPreviewLayoutAfterExpand()
        {
            try
            {
                Logger.Log("[FC] RefreshPreviewLayoutAfterExpand ENTRY: fmt=" + Format.Tag());
                UpdateLayout();
                PreviewHost?.UpdateLayout();
                PreviewScroller?.UpdateLayout();
                if (PreviewHost?.Content is FrameworkElement content)
                {
                    content.UpdateLayout();
                    if (content is TextBox textBox)
                    {
                        textBox.Focus();
                        Keyboard.Focus(textBox);
                        Logger.Log("[FC] RefreshPreviewLayoutAfterExpand: Focus set to TextBox");
                    }
                    else if (content is RichTextBox richTextBox)
                    {
                        richTextBox.Focus();
                        Keyboard.Focus(richTextBox);
                        Logger.Log("[FC] RefreshPreviewLayoutAfterExpand: Focus set to RichTextBox");
                    }
                    else
                    {
                        content.Focus();
                    }
                }
                Logger.Log("[FC] RefreshPreviewLayoutAfterExpand EXIT: fmt=" + Format.Tag());
            }
            catch (Exception ex)
            {
                Logger.Log("[FC] RefreshPreviewLayoutAfterExpand error: " + ex.Message);
            }
        }

        private void ExpandBtn_Checked(object sender, RoutedEventArgs e)
        {
            Logger.Log($"[FC] ExpandBtn_Checked ENTRY: fmt={Format.Tag()} IsChecked={ExpandButton?.IsChecked}");
            ExpandBtn_Toggled(true);
            Logger.Log("[FC] ExpandBtn_Checked EXIT: fmt=" + Format.Tag());
        }

        private void ExpandBtn_Unchecked(object sender, RoutedEventArgs e)
        {
            Logger.Log($"[FC] ExpandBtn_Unchecked ENTRY: fmt={Format.Tag()} IsChecked={ExpandButton?.IsChecked}");
            ExpandBtn_Toggled(false);
            Logger.Log("[FC] ExpandBtn_Unchecked EXIT: fmt=" + Format.Tag());
        }

        /// <summary>
        /// Collapsing pins the width at exactly 350 twice: once now, and again at ContextIdle,
        /// after queued layout and event work that could have widened it. Expanding clears every
        /// width limit. The two Dispatcher.Invoke calls are synchronous and run layout at Loaded
        /// and then Render priority before ExpandRequested fires, so its handlers see settled
        /// sizes. A refresh recall follows only when UiBehaviorFlags allows it and a payload is
        /// shown.
        /// </summary>
        private void ExpandBtn_Toggled(bool expanded)
        {
            Logger.Log($"[FC] ExpandBtn_Toggled ENTRY: fmt={Format.Tag()} expanded={expanded} IsExpanded={IsExpanded}");
            Logger.Log($"[FC] ExpandBtn_Toggled: Before EnsureMeasuredForExpand - ActualW={ActualWidth:F0} ActualH={ActualHeight:F0}");
            EnsureMeasuredForExpand();
            Logger.Log("[FC] ExpandBtn_Toggled: After EnsureMeasuredForExpand");

            IsExpanded = expanded;
            Logger.Log($"[FC] ExpandBtn_Toggled: IsExpanded set to {expanded}");

            if (!expanded)
            {
                MinWidth = 350;
                MaxWidth = 350;
                Width = 350;
                Logger.Log("[FC] ExpandBtn_Toggled: Width constrained to 350 (minimized state)");
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    MinWidth = 350;
                    MaxWidth = 350;
                    Width = 350;
                    UpdateLayout();
                    Logger.Log("[FC] ExpandBtn_Toggled: Width re-enforced to 350 after events");
                }), DispatcherPriority.ContextIdle);
            }
            else
            {
                MinWidth = 0;
                MaxWidth = double.PositiveInfinity;
                Width = double.NaN;
                Logger.Log("[FC] ExpandBtn_Toggled: Width constraints cleared (maximized state)");
            }

            Logger.Log("[FC] ExpandBtn_Toggled: Dispatching UpdateLayout calls");
            Dispatcher.Invoke(new Action(() => UpdateLayout()), DispatcherPriority.Loaded);
            Dispatcher.Invoke(new Action(() => UpdateLayout()), DispatcherPriority.Render);
            Logger.Log("[FC] ExpandBtn_Toggled: UpdateLayout calls completed");

            Logger.Log($"[FC] ExpandBtn_Toggled: Invoking ExpandRequested event, expanded={expanded}");
            ExpandRequested?.Invoke(this, expanded);
            Logger.Log("[FC] ExpandBtn_Toggled: ExpandRequested invoked");

            if (UiBehaviorFlags.DoWorkOnExpandOrCollapse && _currentPayload != null)
            {
                Logger.Log("[FC] ExpandBtn_Toggled: Post-toggle work ENABLED – invoking RecallRequested with RefreshOnly=true");
                var args = new RecallRequestEventArgs { Format = Format.Tag(), Index = Index, CopyOnly = false, RefreshOnly = true };
                RecallRequested?.Invoke(this, args);
                Logger.Log("[FC] ExpandBtn_Toggled: RecallRequested invoked");
            }
            else
            {
                Logger.Log("[FC] ExpandBtn_Toggled: Post-toggle work SUPPRESSED (UiBehaviorFlags.DoWorkOnExpandOrCollapse=false)");
            }
            Logger.Log($"[FC] ExpandBtn_Toggled EXIT: fmt={Format.Tag()} expanded={expanded} IsExpanded={IsExpanded}");
        }

        /// <summary>
        /// Re-shows the current item without copying; nothing is sent when no payload is shown.
        /// </summary>
        public void RefreshNow()
        {
            if (_currentPayload == null) return;
            var args = new RecallRequestEventArgs { Format = Format.Tag(), Index = Index, CopyOnly = false, RefreshOnly = true };
            Logger.Log("[FC] RefreshNow: invoking RecallRequested with RefreshOnly=true");
            RecallRequested?.Invoke(this, args);
        }

        /// <summary>
        /// Forces layout only when the control has not been measured yet, that is, with zero width
        /// or height. Errors are ignored.
        /// </summary>
        private void EnsureMeasuredForExpand()
        {
            try
            {
                if (ActualWidth < 1 || ActualHeight < 1)
                {
                    UpdateLayout();
                    Dispatcher.Invoke(new Action(() => UpdateLayout()), DispatcherPriority.Loaded);
                }
            }
            catch { }
        }

        private void FormatContainer_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Log($"[FC] Loaded fmt={Format.Tag()} " +
                           $"containerWH={ActualWidth}x{ActualHeight} " +
                           $"scrollerWH={PreviewScroller?.ActualWidth ?? 0d}x{PreviewScroller?.ActualHeight ?? 0d}");
            }
            catch (Exception ex)
            {
                Logger.Log("[FC] Loaded: exception " + ex.Message);
            }
        }

        /// <summary>
        /// Takes the state from the toggle. Unlike ExpandBtn_Toggled, it leaves the width limits
        /// alone, and it reports the change in a status message.
        /// </summary>
        private void ExpandBtn_Click(object sender, RoutedEventArgs e)
        {
            IsExpanded = ExpandButton.IsChecked.GetValueOrDefault();
            Logger.Log($"[FC] ExpandBtn_Click fmt={Format.Tag()} isExpanded={IsExpanded} ccWH={ActualWidth}x{ActualHeight}");
            ExpandRequested?.Invoke(this, IsExpanded);
            if (UiBehaviorFlags.DoWorkOnExpandOrCollapse && _currentPayload != null)
            {
                var args = new RecallRequestEventArgs { Format = Format.Tag(), Index = Index, CopyOnly = false, RefreshOnly = true };
                RecallRequested?.Invoke(this, args);
            }
            StatusMessageRequested?.Invoke(this, IsExpanded ? $"{Format} view expanded" : $"{Format} view collapsed");
        }

        /// <summary>
        /// Depth-first pre-order search: each child is tested, then searched into, before its later
        /// siblings. It returns the first ScrollViewer found, and null for a null root or when
        /// there is none.
        /// </summary>
        private static ScrollViewer FindDescendantScrollViewer(DependencyObject root)
        {
            if (root == null) return null;
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(root); i < n; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is ScrollViewer sv) return sv;
                ScrollViewer nested = FindDescendantScrollViewer(child);
                if (nested != null) return nested;
            }
            return null;
        }

        /// <summary>
        /// An explicit page number always wins. Without one, a session-paged container keeps the
        /// shown page if it is still listed; otherwise it shows the page at the clamped index, so
        /// index 5 with three pages clamps to index 2. Non-paged formats clear the page number.
        /// </summary>
        public void SetCurrentPayload(ClipboardPayload payload, int? pageNumber = null)
        {
            _currentPayload = payload;
            CurrentPayload = payload;
            CurrentFile = payload?.FilePath ?? "";

            if (pageNumber.HasValue)
            {
                CurrentPageNumber = pageNumber;
                UpdateIndexDisplay();
                return;
            }

            if (IsSessionPaged && _sessionPageNumbers.Count > 0)
            {
                // Returns without touching the display when the shown page is still valid.
                if (CurrentPageNumber.HasValue && _sessionPageNumbers.Contains(CurrentPageNumber.Value)) return;
                int index = Math.Max(0, Math.Min(_currentPageIndex, _sessionPageNumbers.Count - 1));
                CurrentPageNumber = _sessionPageNumbers[index];
                UpdateIndexDisplay();
            }
            else
            {
                CurrentPageNumber = null;
            }
        }

        /// <summary>
        /// Setting IsChecked raises the toggle's Checked or Unchecked event when the value changes,
        /// so handlers attached to it run too. The BeginInvoke only logs the sizes once layout has
        /// run.
        /// </summary>
        public void SetExpanded(bool expanded)
        {
            Logger.Log($"[FC] SetExpanded ENTRY: Header='{HeaderText?.Text ?? "(null)"}' Format={Format.Tag()} -> {expanded} (current IsExpanded={IsExpanded})");
            Logger.Log($"[FC] SetExpanded: ExpandButton={(ExpandButton != null ? "exists" : "null")} IsChecked={ExpandButton?.IsChecked}");
            IsExpanded = expanded;
            Logger.Log($"[FC] SetExpanded: IsExpanded set to {expanded}");
            if (ExpandButton != null)
            {
                Logger.Log($"[FC] SetExpanded: Setting ExpandButton.IsChecked to {expanded}");
                ExpandButton.IsChecked = expanded;
                Logger.Log($"[FC] SetExpanded: ExpandButton.IsChecked set, now={ExpandButton.IsChecked}");
            }
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Logger.Log($"[FC] SetExpanded: post Layout Format={Format.Tag()} Expanded={IsExpanded} " +
                           $"ActualSize={ActualWidth:F0}x{ActualHeight:F0} ExpandButton.IsChecked={ExpandButton?.IsChecked}");
            }), DispatcherPriority.Loaded);
            Logger.Log($"[FC] SetExpanded EXIT: Format={Format.Tag()} expanded={expanded}");
        }

        /// <summary>
        /// Loads up to 1000 recent rows for the format with no session filter, resets to Index 0
        /// and requests that item. Without an engine nothing changes.
        /// </summary>
        private void LoadClips()
        {
            if (_recDb == null) return;
            _clips = _recDb.GetRecent(Format.Tag(), 1000);
            Count = _clips.Count;
            Logger.Log($"LoadClips {Format.Tag()} fetched={Count}");
            UpdateButtonStates();
            if (_clips.Count > 0)
            {
                Index = 0;
                Logger.Log("LoadClips " + Format.Tag() + " RequestRecall at Index=0");
                UpdateIndexDisplay();
                RequestRecall();
                return;
            }
            Logger.Log("LoadClips " + Format.Tag() + " no rows returned");
            UpdateIndexDisplay();
        }

        /// <summary>
        /// Logs whether Prev, Next and Copy exist and their enabled, visible and loaded state.
        /// </summary>
        private void VerifyButtonWiring()
        {
            Logger.Log("[FC.VerifyButtonWiring] ENTRY: Format=" + Format.Tag());
            if (PrevButton != null)
                Logger.Log($"[FC.VerifyButtonWiring] PrevButton exists - IsEnabled={PrevButton.IsEnabled}, IsVisible={PrevButton.IsVisible}, IsLoaded={PrevButton.IsLoaded}");
            else
                Logger.Log("[FC.VerifyButtonWiring] ERROR: PrevButton is NULL!");

            if (NextButton != null)
                Logger.Log($"[FC.VerifyButtonWiring] NextButton exists - IsEnabled={NextButton.IsEnabled}, IsVisible={NextButton.IsVisible}, IsLoaded={NextButton.IsLoaded}");
            else
                Logger.Log("[FC.VerifyButtonWiring] ERROR: NextButton is NULL!");

            if (CopyButton != null)
                Logger.Log($"[FC.VerifyButtonWiring] CopyButton exists - IsEnabled={CopyButton.IsEnabled}, IsVisible={CopyButton.IsVisible}, IsLoaded={CopyButton.IsLoaded}");
            else
                Logger.Log("[FC.VerifyButtonWiring] ERROR: CopyButton is NULL!");
            Logger.Log("[FC.VerifyButtonWiring] EXIT");
        }

        /// <summary>
        /// Reloads up to 1000 recent rows. Outside global mode, for formats other than MIDI and
        /// with a session set, it keeps only rows whose session matches, ignoring case. _clips is
        /// replaced by the filtered list, so Count and Index then refer to that session's rows.
        /// Exceptions are logged with their stack trace.
        /// </summary>
        public void RefreshCount()
        {
            try
            {
                Logger.Log($"[FC.RefreshCount] ENTRY: Format={Format.Tag()}, OldCount={Count}, Session={_currentSession ?? "(none)"}, Mode={(IsGlobalMode ? "Global" : "Session")}");
                if (_recDb != null)
                {
                    _clips = _recDb.GetRecent(Format.Tag(), 1000);
                    if (Format != ClipboardFormat.Midi && !IsGlobalMode && !string.IsNullOrWhiteSpace(_currentSession))
                    {
                        List<ClipRecord> inSession = _clips
                            .Where(c => string.Equals(c.Session, _currentSession, StringComparison.OrdinalIgnoreCase))
                            .ToList();
                        Count = inSession.Count;
                        Logger.Log($"[FC.RefreshCount] Session-filtered: Total={_clips.Count}, InSession={Count}, Session='{_currentSession}'");
                        _clips = inSession;
                    }
                    else
                    {
                        Count = _clips.Count;
                        Logger.Log($"[FC.RefreshCount] {(IsGlobalMode ? "Global mode" : "No session filter")}: Count={Count}");
                    }
                    UpdateButtonStates();
                    Logger.Log($"[FC.RefreshCount] UpdateButtonStates() called - PrevEnabled={PrevButton?.IsEnabled}, NextEnabled={NextButton?.IsEnabled}");
                    UpdateIndexDisplay();
                    Logger.Log("[FC.RefreshCount] UpdateIndexDisplay() called");
                }
                else
                {
                    Logger.Log("[FC.RefreshCount] WARNING: _recallDb is NULL");
                }
                Logger.Log($"[FC.RefreshCount] EXIT: Format={Format.Tag()}, NewCount={Count}");
            }
            catch (Exception ex)
            {
                Logger.Log("[FC.RefreshCount] ERROR: " + ex.Message);
                Logger.Log("[FC.RefreshCount] Stack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Resets Index to 0 and floors the count at 0. The header shows the display name while the
        /// raw name is kept.
        /// </summary>
        public void Initialise(string header, int count, ClipboardFormat format = ClipboardFormat.Text)
        {
            if (HeaderText != null)
            {
                HeaderText.Text = GetDisplayName(header);
                _originalFormatName = header;
            }
            Count = Math.Max(0, count);
            Index = 0;
            Format = format;
            Logger.Log($"[CC.Initialise] header='{header}' format={format} count={Count}");
            UpdateIndexDisplay();
            UpdateLamp(true);
            UpdateButtonStates();

            // Only URL, WAV and MIDI offer the session/global toggle.
            bool showNavMode = format == ClipboardFormat.Url || format == ClipboardFormat.Wav || format == ClipboardFormat.Midi;
            if (NavModeToggle != null)
            {
                NavModeToggle.Visibility = showNavMode ? Visibility.Visible : Visibility.Collapsed;
            }

            // MIDI hides the header pager because its grid has its own.
            if (format == ClipboardFormat.Midi)
            {
                if (PageSelectorComboBox != null) PageSelectorComboBox.Visibility = Visibility.Collapsed;
                if (IndexText != null) IndexText.Visibility = Visibility.Collapsed;
                if (PrevButton != null) PrevButton.Visibility = Visibility.Collapsed;
                if (NextButton != null) NextButton.Visibility = Visibility.Collapsed;
            }

            if (RootBorder != null)
            {
                RootBorder.BorderBrush = format.Colour();
            }
        }

        /// <summary>
        /// Exact, case-sensitive matches only; any other name is shown unchanged.
        /// </summary>
        private string GetDisplayName(string formatName)
        {
            switch (formatName)
            {
                case "FILECOLLECTION":
                    return "FILES";
                case "URLGROUP":
                    return "URLS";
                case "URL":
                    return "URLS";
                default:
                    return formatName;
            }
        }

        /// <summary>
        /// Picks one display, in this order. MIDI defers to RefreshMidiPageSelector. Paged formats
        /// with a shown page and at least one page rebuild the selector. WAV with a session shows
        /// its 1-based position. Everything else shows a countdown. SourceIdText is refreshed first
        /// in every case.
        /// </summary>
        public void UpdateIndexDisplay()
        {
            if (IndexText == null) return;

            int total = Math.Max(0, Count);
            int maxIndex = Math.Max(0, total - 1);
            // Index is clamped into 0..Count-1 for display only; the property itself is not
            // changed.
            int index = Math.Max(0, Math.Min(Index, maxIndex));

            if (SourceIdText != null)
            {
                SourceIdText.Text = $"{GridPos}:{Page}:{Letter}";
            }

            if (Format == ClipboardFormat.Midi)
            {
                RefreshMidiPageSelector();
                return;
            }

            if (IsSessionPaged && CurrentPageNumber.HasValue && PageSelectorComboBox != null)
            {
                int totalPages = _sessionPageNumbers.Count;
                if (totalPages >= 1)
                {
                    UpdatePageSelectorComboBox(CurrentPageNumber.Value, totalPages);
                    return;
                }
                // With no pages the selector is hidden and the code falls through to the plain
                // text display.
                PageSelectorComboBox.Visibility = Visibility.Collapsed;
                IndexText.Visibility = Visibility.Visible;
            }

            if (Format == ClipboardFormat.Wav && !string.IsNullOrWhiteSpace(_currentSession))
            {
                if (_sessionPageNumbers.Any())
                {
                    // Example: index 2 of 4 pages shows "3/4". An out-of-range index is clamped
                    // first.
                    int position = Math.Min(Math.Max(_currentPageIndex, 0), _sessionPageNumbers.Count - 1) + 1;
                    IndexText.Text = $"{position}/{_sessionPageNumbers.Count}";
                    return;
                }
                IndexText.Text = "0/0";
                return;
            }

            // The chronological display counts down from the total: Count 5 with Index 1 shows
            // "4/5", Index 0 shows "5/5", and no clips shows "0/0".
            int shown = total == 0 ? 0 : total - index;
            IndexText.Text = $"{shown}/{total}";
        }

        /// <summary>
        /// Rebuilds every selector entry from the page list, taking titles from one database query.
        /// The label shows the 1-based position of the current page: pages [2, 5, 9] with page 5
        /// current show "Page 2/3" and select entry 1. A page that is not in the list shows its own
        /// number and selects entry 0. On any failure the selector is hidden and only the text
        /// label remains.
        /// </summary>
        private void UpdatePageSelectorComboBox(int currentPage, int totalPages)
        {
            try
            {
                Logger.Log($"[FC.UpdatePageSelectorComboBox] ENTRY: CurrentPage={currentPage}, TotalPages={totalPages}");
                PageSelectorComboBox.Visibility = Visibility.Visible;
                IndexText.Visibility = Visibility.Visible;

                int position = _sessionPageNumbers.IndexOf(currentPage);
                IndexText.Text = position < 0 ? $"Page {currentPage}/{totalPages}" : $"Page {position + 1}/{totalPages}";

                _pageSelectorItems.Clear();

                List<ClipRecord> pages = null;
                if (_recDb != null && !string.IsNullOrWhiteSpace(_currentSession))
                {
                    try
                    {
                        pages = _recDb.GetPagesForSession(_currentSession, Format.Tag());
                        Logger.Log($"[FC.UpdatePageSelectorComboBox] Retrieved {pages?.Count ?? 0} page records for titles");
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("[FC.UpdatePageSelectorComboBox] DB query failed: " + ex.Message);
                    }
                }

                // With an empty page list, the entries are numbered 1..totalPages, with at least
                // one entry.
                List<int> pageNumbers = _sessionPageNumbers.Count > 0
                    ? new List<int>(_sessionPageNumbers)
                    : Enumerable.Range(1, Math.Max(1, totalPages)).ToList();

                foreach (int pageNumber in pageNumbers)
                {
                    _pageSelectorItems.Add(new PageSelectorItem
                    {
                        PageNumber = pageNumber,
                        Timestamp = GetPageTimestamp(pageNumber),
                        TitlePreview = GetPageTitlePreview(pageNumber, pages),
                        IsCurrent = pageNumber == currentPage,
                        IsLastVisited = false
                    });
                }

                // The last-visited mark is placed by position in the entry list, not by page
                // number.
                if (_lastVisitedPageIndex >= 0 && _lastVisitedPageIndex < _pageSelectorItems.Count)
                {
                    _pageSelectorItems[_lastVisitedPageIndex].IsLastVisited = true;
                    Logger.Log($"[FC.UpdatePageSelectorComboBox] Marked page {_lastVisitedPageIndex + 1} as last visited");
                }

                // ItemsSource is cleared and reassigned to force a rebind of the same collection.
                // The suppress flag keeps these changes and the reselection from navigating, and
                // the finally block clears it even if they throw.
                _suppressPageSelector = true;
                int selected = pageNumbers.IndexOf(currentPage);
                if (selected < 0) selected = 0;
                try
                {
                    PageSelectorComboBox.ItemsSource = null;
                    PageSelectorComboBox.ItemsSource = _pageSelectorItems;
                    if (_pageSelectorItems.Count > 0)
                    {
                        PageSelectorComboBox.SelectedIndex = selected;
                    }
                }
                finally
                {
                    _suppressPageSelector = false;
                }

                // SyncTilePagerToGrid runs last, so for WAV and URL the selector made visible
                // above is hidden again in favour of Prev/Next and the tile preview's own title.
                UpdateButtonStates();
                SyncTilePagerToGrid();
                Logger.Log($"[FC.UpdatePageSelectorComboBox] EXIT: Populated {_pageSelectorItems.Count} pages, selected index {selected}");
                Logger.Log($"[PAGESYNC] SELECTOR: {Format.Tag()} dropdown holds {_pageSelectorItems.Count} titles, selected='{(_pageSelectorItems.Count > selected && selected >= 0 ? _pageSelectorItems[selected].Display : "(none)")}'");
            }
            catch (Exception ex)
            {
                Logger.Log("[FC.UpdatePageSelectorComboBox] ERROR: " + ex.Message);
                PageSelectorComboBox.Visibility = Visibility.Collapsed;
                IndexText.Visibility = Visibility.Visible;
            }
        }

        private string GetPageTimestamp(int pageNumber)
        {
            return "";
        }

        /// <summary>
        /// Uses the first record whose page number matches. A blank title or any error gives an
        /// empty string, which GetPageItems turns into a plain "Page n" label.
        /// </summary>
        private string GetPageTitlePreview(int pageNumber, List<ClipRecord> pages)
        {
            try
            {
                if (pages == null || pages.Count == 0) return "";
                ClipRecord record = pages.FirstOrDefault(p => p.PageNumber == pageNumber);
                if (record == null || string.IsNullOrWhiteSpace(record.Title)) return "";
                return record.Title.Trim();
            }
            catch (Exception ex)
            {
                Logger.Log("[FC.GetPageTitlePreview] ERROR: " + ex.Message);
                return "";
            }
        }

        private MidiGroupPreview FindMidiGrid()
        {
            return FindDescendant<MidiGroupPreview>(this);
        }

        /// <summary>
        /// Depth-first search of the visual tree only, so it returns null until the target control
        /// has been rendered into the tree.
        /// </summary>
        private static T FindDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is T match) return match;
                T nested = FindDescendant<T>(child);
                if (nested != null) return nested;
            }
            return null;
        }

        /// <summary>
        /// Hides every header pager control for MIDI. The suppress flag doubles as a re-entry guard
        /// and is cleared in the finally block, including on the early return for other formats.
        /// </summary>
        public void RefreshMidiPageSelector()
        {
            if (_suppressPageSelector) return;
            try
            {
                _suppressPageSelector = true;
                if (Format != ClipboardFormat.Midi) return;
                if (PageSelectorComboBox != null) PageSelectorComboBox.Visibility = Visibility.Collapsed;
                if (IndexText != null) IndexText.Visibility = Visibility.Collapsed;
                if (PrevButton != null) PrevButton.Visibility = Visibility.Collapsed;
                if (NextButton != null) NextButton.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                Logger.Log("[FC.RefreshMidiPageSelector] " + ex.Message);
            }
            finally
            {
                _suppressPageSelector = false;
            }
        }

        /// <summary>
        /// Adopts a session only when none is set or force is true, and only when the trimmed value
        /// differs from the current one. The page list is then rebuilt without requesting a recall.
        /// </summary>
        public void EnsureSessionForTitles(string session, bool force = false)
        {
            if (force || string.IsNullOrWhiteSpace(_currentSession))
            {
                if (!string.IsNullOrWhiteSpace(session) && !string.Equals(_currentSession, session.Trim(), StringComparison.Ordinal))
                {
                    _currentSession = session.Trim();
                    RefreshSessionPages();
                }
            }
        }

        /// <summary>
        /// Only MIDI reloads its grid; other formats are left as they are.
        /// </summary>
        public void RefreshPageTitlesAfterEdit()
        {
            try
            {
                if (Format == ClipboardFormat.Midi)
                {
                    FindMidiGrid()?.Reload();
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[FC.RefreshPageTitlesAfterEdit] " + ex.Message);
            }
        }

        /// <summary>
        /// Re-reads page titles after an edit while staying on the current page. UpdateIndexDisplay
        /// rebuilds the selector, then the format's preview refreshes its own title or the MIDI
        /// grid reloads.
        /// </summary>
        public void ForceDropdownRefreshAfterEdit()
        {
            try
            {
                UpdateIndexDisplay();
                if (Format == ClipboardFormat.Wav)
                    FindDescendant<AudioGroupPreview>(this)?.RefreshPageTitleFromContainer();
                else if (Format == ClipboardFormat.Url)
                    FindDescendant<UrlGroupPreview>(this)?.RefreshPageTitleFromContainer();
                else if (Format == ClipboardFormat.Midi)
                    FindMidiGrid()?.Reload();

                var selected = PageSelectorComboBox?.SelectedItem as PageSelectorItem;
                Logger.Log("[FC.ForceDropdownRefreshAfterEdit] page list + title dropdown re-read from DB (page kept)");
                Logger.Log($"[PAGESYNC] DROPDOWN-REFRESH: {Format.Tag()} after UPDATE PAGE the selector now shows '{selected?.Display ?? "(grid combo)"}' for page {CurrentPageNumber}");
            }
            catch (Exception ex)
            {
                Logger.Log("[FC.ForceDropdownRefreshAfterEdit] " + ex.Message);
            }
        }

        /// <summary>
        /// WAV and URL page with Prev/Next and the tile preview's own title rather than the
        /// dropdown, so the selector is hidden and the preview is asked to refresh its title. Other
        /// formats return at once.
        /// </summary>
        private void SyncTilePagerToGrid()
        {
            try
            {
                bool isAudio = Format == ClipboardFormat.Wav;
                bool isUrl = Format == ClipboardFormat.Url;
                if (!isAudio && !isUrl) return;

                if (PrevButton != null) PrevButton.Visibility = Visibility.Visible;
                if (NextButton != null) NextButton.Visibility = Visibility.Visible;
                if (IndexText != null) IndexText.Visibility = Visibility.Visible;
                if (PageSelectorComboBox != null) PageSelectorComboBox.Visibility = Visibility.Collapsed;

                if (isAudio)
                    FindDescendant<AudioGroupPreview>(this)?.RefreshPageTitleFromContainer();
                else
                    FindDescendant<UrlGroupPreview>(this)?.RefreshPageTitleFromContainer();
            }
            catch (Exception ex)
            {
                Logger.Log("[FC.SyncTilePagerToGrid] " + ex.Message);
            }
        }

        /// <summary>
        /// Both of these go through the click handlers, so the leave guard and the nav gate still
        /// apply.
        /// </summary>
        public void GoPrevPage()
        {
            PrevBtn_Click(PrevButton, new RoutedEventArgs());
        }

        public void GoNextPage()
        {
            NextBtn_Click(NextButton, new RoutedEventArgs());
        }

        /// <summary>
        /// Returns the grid's 0-based page, or null when no grid has been rendered.
        /// </summary>
        public int? GetMidiCurrentPage()
        {
            return FindMidiGrid()?.CurrentPageIndex;
        }

        /// <summary>
        /// Produces labels such as "Page 3 — Intro" when a title exists and "Page 3" when it does
        /// not.
        /// </summary>
        public List<(int, string)> GetPageItems()
        {
            return _pageSelectorItems
                .Select(i => (i.PageNumber, string.IsNullOrWhiteSpace(i.TitlePreview) ? $"Page {i.PageNumber}" : $"Page {i.PageNumber} — {i.TitlePreview}"))
                .ToList();
        }

        /// <summary>
        /// Navigates by selecting the matching selector entry, which raises
        /// PageSelector_SelectionChanged and, through it, the leave guard and the recall. An entry
        /// that is already selected, or a page missing from the selector, causes no navigation.
        /// </summary>
        public void GoToSessionPage(int pageNumber)
        {
            Logger.Log($"[PAGESYNC] GRID-COMBO→NAV: {Format.Tag()} jump to page {pageNumber} requested by the grid Title dropdown");
            for (int i = 0; i < _pageSelectorItems.Count; i++)
            {
                if (_pageSelectorItems[i].PageNumber == pageNumber)
                {
                    if (PageSelectorComboBox.SelectedIndex != i)
                    {
                        PageSelectorComboBox.SelectedIndex = i;
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Ignores changes made by the code itself (suppress flag), cleared selections, and
        /// re-selection of the page already shown. MIDI entries are 1-based page numbers mapped to
        /// the grid's 0-based index. If a PageLeaving subscriber cancels, the selector is put back
        /// on the shown page, so the dropdown never names a page that is not on screen.
        /// </summary>
        private void PageSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PageSelectorComboBox == null || PageSelectorComboBox.SelectedItem == null) return;
            if (_suppressPageSelector) return;
            if (e.AddedItems.Count == 0) return;

            try
            {
                if (!(PageSelectorComboBox.SelectedItem is PageSelectorItem item)) return;
                int targetPage = item.PageNumber;

                if (Format == ClipboardFormat.Midi)
                {
                    MidiGroupPreview grid = FindMidiGrid();
                    if (grid != null && grid.CurrentPageIndex != targetPage - 1)
                    {
                        grid.JumpToPage(targetPage - 1);
                    }
                    return;
                }

                if (CurrentPageNumber.HasValue && CurrentPageNumber.Value == targetPage) return;

                Logger.Log($"[FC.PageSelector_SelectionChanged] User selected page {targetPage}");
                Logger.Log($"[PAGESYNC] DROPDOWN→NAV: {Format.Tag()} user chose page {targetPage} (display='{item}') - navigating, SCT will follow");

                if (CurrentPageNumber.HasValue)
                {
                    _lastVisitedPageIndex = CurrentPageNumber.Value - 1;
                    Logger.Log($"[FC.PageSelector_SelectionChanged] Stored last visited page: {CurrentPageNumber.Value}");
                }

                if (!ConfirmLeaveCurrentPage())
                {
                    RestorePageSelectorToShownPage();
                    return;
                }
                NavigateToPage(targetPage);
            }
            catch (Exception ex)
            {
                Logger.Log("[FC.PageSelector_SelectionChanged] ERROR: " + ex.Message);
            }
        }

        /// <summary>
        /// Only pages in the list are navigated to; an unknown page is only logged. The index is
        /// set before the recall, so the button states and display computed right after reflect the
        /// target page.
        /// </summary>
        private void NavigateToPage(int targetPage)
        {
            try
            {
                Logger.Log($"[FC.NavigateToPage] ENTRY: TargetPage={targetPage}, CurrentPage={CurrentPageNumber}");
                Logger.Log($"[PAGESYNC] NAV: {Format.Tag()} page {CurrentPageNumber} → {targetPage} (recall will refresh view + SCT + pager)");
                int index = _sessionPageNumbers.IndexOf(targetPage);
                if (index >= 0)
                {
                    Logger.Log($"[FC.NavigateToPage] Found target page {targetPage} at index {index}");
                    _currentPageIndex = index;
                    RequestRecallByPage(targetPage);
                    UpdateButtonStates();
                    UpdateIndexDisplay();
                    Logger.Log($"[FC.NavigateToPage] Navigation complete to page {targetPage}");
                }
                else
                {
                    Logger.Log($"[FC.NavigateToPage] WARNING: Target page {targetPage} not found in session pages");
                }
                Logger.Log("[FC.NavigateToPage] EXIT");
            }
            catch (Exception ex)
            {
                Logger.Log("[FC.NavigateToPage] ERROR: " + ex.Message);
                Logger.Log("[FC.NavigateToPage] Stack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Stores the grid coordinates and redraws the index display so SourceIdText shows them.
        /// </summary>
        public void SetGridInfo(string gridPos, string page, string letter)
        {
            GridPos = gridPos;
            Page = page;
            Letter = letter;
            UpdateIndexDisplay();
        }

        /// <summary>
        /// Created once, and only for Text. The persistence callbacks read the session and page
        /// when they are called, so saved settings follow navigation; with no shown page they see
        /// page 0. The settings repository is shared with the RTF and HTML toolbars and opens
        /// fenvetia.db under DataRoot. If wiring fails, the error is logged and the toolbar is
        /// still shown, without persistence.
        /// </summary>
        private void EnsureNotepadTools()
        {
            if (Format != ClipboardFormat.Text) return;
            if (_notepadTools != null) return;

            _notepadTools = new TextNotepadToolbar();
            _notepadTools.SaveCbNewPageRequested += (s, e) =>
            {
                Logger.Log("[NewPg] FC.SaveCbNewPageRequested -> raising CreateNextPageRequested");
                CreateNextPageRequested?.Invoke(this, EventArgs.Empty);
            };
            try
            {
                string dbPath = Path.Combine(DataRoot.Path, "fenvetia.db");
                if (_txtSettingsRepo == null) _txtSettingsRepo = new TextPageSettingsRepository(dbPath);
                _notepadTools.ConfigurePersistence(_txtSettingsRepo, () => CurrentSessionRaw, () => CurrentPageNumber.GetValueOrDefault());
            }
            catch (Exception ex)
            {
                Logger.Log("[FC] TextPageSettings wiring failed: " + ex.Message);
            }

            if (PageRowToolHost != null)
            {
                PageRowToolHost.Content = _notepadTools;
                PageRowToolHost.Visibility = Visibility.Visible;
            }
            if (PageStatusHost != null)
            {
                PageStatusHost.Content = _notepadTools.StatusElement;
                PageStatusHost.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Same pattern as EnsureNotepadTools for RTF panes, including the shared settings
        /// repository and the forwarding of new-page requests.
        /// </summary>
        private void EnsureRtfTools()
        {
            if (Format != ClipboardFormat.Rtf) return;
            if (_rtfTools != null) return;

            _rtfTools = new RtfNotepadToolbar();
            _rtfTools.SaveCbNewPageRequested += (s, e) =>
            {
                Logger.Log("[NewPg] FC(RTF).SaveCbNewPageRequested -> raising CreateNextPageRequested");
                CreateNextPageRequested?.Invoke(this, EventArgs.Empty);
            };
            try
            {
                string dbPath = Path.Combine(DataRoot.Path, "fenvetia.db");
                if (_txtSettingsRepo == null) _txtSettingsRepo = new TextPageSettingsRepository(dbPath);
                _rtfTools.ConfigurePersistence(_txtSettingsRepo, () => CurrentSessionRaw, () => CurrentPageNumber.GetValueOrDefault());
            }
            catch (Exception ex)
            {
                Logger.Log("[FC] RtfPageSettings wiring failed: " + ex.Message);
            }

            if (PageRowToolHost != null)
            {
                PageRowToolHost.Content = _rtfTools;
                PageRowToolHost.Visibility = Visibility.Visible;
            }
            if (PageStatusHost != null)
            {
                PageStatusHost.Content = _rtfTools.StatusElement;
                PageStatusHost.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// HTML variant of the same pattern. Unlike the other two, it places no status element.
        /// </summary>
        private void EnsureHtmlTools()
        {
            if (Format != ClipboardFormat.Html) return;
            if (_htmlTools != null) return;

            _htmlTools = new HtmlNotepadToolbar();
            _htmlTools.SaveCbNewPageRequested += (s, e) =>
            {
                Logger.Log("[NewPg] FC(HTML).SaveCbNewPageRequested -> raising CreateNextPageRequested");
                CreateNextPageRequested?.Invoke(this, EventArgs.Empty);
            };
            try
            {
                string dbPath = Path.Combine(DataRoot.Path, "fenvetia.db");
                if (_txtSettingsRepo == null) _txtSettingsRepo = new TextPageSettingsRepository(dbPath);
                _htmlTools.ConfigurePersistence(_txtSettingsRepo, () => CurrentSessionRaw, () => CurrentPageNumber.GetValueOrDefault());
            }
            catch (Exception ex)
            {
                Logger.Log("[FC] HtmlPageSettings wiring failed: " + ex.Message);
            }

            if (PageRowToolHost != null)
            {
                PageRowToolHost.Content = _htmlTools;
                PageRowToolHost.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Gives focus to the pane by type: text editors also get keyboard focus, and the HTML
        /// editor focuses its page itself. Failures are ignored.
        /// </summary>
        public void FocusLivePage()
        {
            try
            {
                object content = PreviewHost?.Content;
                if (content is TextBox textBox)
                {
                    textBox.Focus();
                    Keyboard.Focus(textBox);
                }
                else if (content is RichTextBox richTextBox)
                {
                    richTextBox.Focus();
                    Keyboard.Focus(richTextBox);
                }
                else if (content is HtmlEditPreview html)
                {
                    html.FocusPage();
                }
                else if (content is UIElement element)
                {
                    element.Focus();
                }
            }
            catch { }
        }

        /// <summary>
        /// Acts only when the pane is a TextBox.
        /// </summary>
        public void FocusPreviewTextSelectAll()
        {
            if (PreviewHost?.Content is TextBox textBox)
            {
                textBox.Focus();
                Keyboard.Focus(textBox);
                textBox.SelectAll();
            }
        }

        /// <summary>
        /// Places a pane in the host and wires it up. The mouse and key handlers are registered
        /// with handledEventsToo set to true, so they log even when inner controls handle the
        /// event. Text-like panes get their toolbar and, once loaded and visible, keyboard focus,
        /// which also ends the nav gate early for Text and RTF. Other panes get a three-level
        /// visual tree dump. Audio tile hydration follows unless the one-shot
        /// SkipAudioTileHydration flag is set, in which case the flag is cleared instead.
        /// </summary>
        public void ShowPreview(UIElement pane)
        {
            if (PreviewHost == null) return;

            PreviewHost.Content = pane;
            PreviewHost.UpdateLayout();
            Logger.Log($"[FC] ShowPreview fmt={Format.Tag()} pane={pane.GetType().Name} " +
                       $"expanded={IsExpanded} hostWH={PreviewHost.ActualWidth}x{PreviewHost.ActualHeight} " +
                       $"scrollerWH={PreviewScroller?.ActualWidth ?? 0d}x{PreviewScroller?.ActualHeight ?? 0d}");

            if (pane is FrameworkElement fe)
            {
                fe.IsEnabled = true;
                fe.Focusable = true;
                Logger.Log($"[FC] ShowPreview: Pane enabled - IsEnabled={fe.IsEnabled}, Focusable={fe.Focusable}");
            }

            try
            {
                pane.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(Pane_PreviewMouseLeftButtonDown), true);
                pane.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(Pane_MouseLeftButtonDown), true);
                pane.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler((s, e) =>
                {
                    string src = e.Source?.GetType().Name ?? "null";
                    string orig = e.OriginalSource?.GetType().Name ?? "null";
                    Logger.Log($"[PaneTap] PMouseUp fmt={Format.Tag()} idx={Index} " +
                               $"src={src} orig={orig} handled={e.Handled}");
                }), true);
                pane.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler((s, e) =>
                {
                    string src = e.Source?.GetType().Name ?? "null";
                    string orig = e.OriginalSource?.GetType().Name ?? "null";
                    Logger.Log($"[PaneTap] BMouseUp fmt={Format.Tag()} idx={Index} " +
                               $"src={src} orig={orig} handled={e.Handled}");
                }), true);
                pane.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler((s, e) =>
                {
                    Logger.Log($"[PaneTap] PreviewKeyDown fmt={Format.Tag()} idx={Index} " +
                               $"key={e.Key} handled={e.Handled}");
                }), true);
            }
            catch (Exception ex)
            {
                Logger.Log("[FC] ShowPreview: Event handler attachment failed: " + ex.Message);
            }

            if (pane is TextBox tb)
            {
                Logger.Log("[FC] ShowPreview: Attaching TextBox-specific handlers");
                if (Format == ClipboardFormat.Text)
                {
                    EnsureNotepadTools();
                    _notepadTools?.AttachTo(tb);
                }
                tb.GotFocus += (s, e) => Logger.Log($"[TextBox] GotFocus - IsReadOnly={tb.IsReadOnly}, IsEnabled={tb.IsEnabled}");
                tb.LostFocus += (s, e) => Logger.Log("[TextBox] LostFocus");
                tb.TextChanged += (s, e) => Logger.Log($"[TextBox] TextChanged: Length={tb.Text.Length}");
                tb.SelectionChanged += (s, e) => Logger.Log($"[TextBox] SelectionChanged: Start={tb.SelectionStart}, Length={tb.SelectionLength}, Text.Length={tb.Text.Length}");
                tb.MouseEnter += (s, e) => Logger.Log($"[TextBox] MouseEnter - Cursor={tb.Cursor}, IsMouseOver={tb.IsMouseOver}");
                // Deferred to Loaded priority so the TextBox is in the visual tree before it is
                // focused. Focus is skipped if the container is not loaded or the box is not
                // visible.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Logger.Log($"[FC] ShowPreview: BeginInvoke - Container.IsLoaded={IsLoaded}");
                    if (IsLoaded && tb.IsVisible)
                    {
                        tb.Focus();
                        Keyboard.Focus(tb);
                        Logger.Log("[FC] ShowPreview: Focus set");
                        Logger.Log($"[FC] ShowPreview: TextBox state after focus - " +
                                   $"IsFocused={tb.IsFocused}, IsKeyboardFocused={tb.IsKeyboardFocused}, " +
                                   $"IsReadOnly={tb.IsReadOnly}, IsEnabled={tb.IsEnabled}, Cursor={tb.Cursor}");
                        NavGate_CloseEarlyForText();
                    }
                }), DispatcherPriority.Loaded);
            }
            else if (pane is HtmlEditPreview html)
            {
                if (Format == ClipboardFormat.Html)
                {
                    EnsureHtmlTools();
                    _htmlTools?.AttachTo(html);
                }
            }
            else if (pane is RichTextBox rtb)
            {
                Logger.Log("[FC] ShowPreview: Attaching RichTextBox-specific handlers");
                if (Format == ClipboardFormat.Rtf)
                {
                    EnsureRtfTools();
                    _rtfTools?.AttachTo(rtb);
                }
                rtb.GotFocus += (s, e) => Logger.Log($"[RichTextBox] GotFocus - IsReadOnly={rtb.IsReadOnly}, IsEnabled={rtb.IsEnabled}");
                rtb.LostFocus += (s, e) => Logger.Log("[RichTextBox] LostFocus");
                rtb.SelectionChanged += (s, e) => Logger.Log($"[RichTextBox] SelectionChanged: IsEmpty={rtb.Selection.IsEmpty}, Text='{rtb.Selection.Text}'");
                rtb.MouseEnter += (s, e) => Logger.Log($"[RichTextBox] MouseEnter - Cursor={rtb.Cursor}, IsMouseOver={rtb.IsMouseOver}");
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Logger.Log($"[FC] ShowPreview: BeginInvoke - Container.IsLoaded={IsLoaded}");
                    if (IsLoaded && rtb.IsVisible)
                    {
                        rtb.Focus();
                        Keyboard.Focus(rtb);
                        Logger.Log("[FC] ShowPreview: Focus set");
                        Logger.Log($"[FC] ShowPreview: RichTextBox state after focus - " +
                                   $"IsFocused={rtb.IsFocused}, IsKeyboardFocused={rtb.IsKeyboardFocused}, " +
                                   $"IsReadOnly={rtb.IsReadOnly}, IsEnabled={rtb.IsEnabled}");
                        NavGate_CloseEarlyForText();
                    }
                }), DispatcherPriority.Loaded);
            }
            else
            {
                Logger.Log($"[PaneTree] BEGIN dump for {pane.GetType().Name} fmt={Format.Tag()} idx={Index}");
                DumpVisualTree(pane, 3, 0);
                Logger.Log("[PaneTree] END dump for " + pane.GetType().Name);
            }

            Logger.Log($"[FC] ShowPreview: Before audio hydration check - SkipAudioTileHydration={SkipAudioTileHydration}, Format={Format.Tag()}");
            if (!SkipAudioTileHydration)
            {
                Logger.Log("[FC] ShowPreview: Calling TryHydrateAudioTilesIfEmpty for format " + Format.Tag());
                TryHydrateAudioTilesIfEmpty();
                return;
            }
            Logger.Log("[FC] ShowPreview: Skipping TryHydrateAudioTilesIfEmpty due to SkipAudioTileHydration=true");
            SkipAudioTileHydration = false;
        }

        /// <summary>
        /// Logs elements down to maxDepth levels: maxDepth 3 covers the pane, its children and its
        /// grandchildren. An error stops only the branch where it happens.
        /// </summary>
        private void DumpVisualTree(DependencyObject d, int maxDepth, int depth = 0)
        {
            try
            {
                if (depth >= maxDepth) return;

                string indent = new string(' ', depth * 2);
                string typeName = d.GetType().Name;
                var fe = d as FrameworkElement;
                string name = fe?.Name ?? "";
                bool enabled = fe?.IsEnabled ?? false;
                bool hit = fe?.IsHitTestVisible ?? false;
                double width = fe?.ActualWidth ?? 0d;
                double height = fe?.ActualHeight ?? 0d;
                Logger.Log($"[PaneTree]{indent}{typeName}{(string.IsNullOrEmpty(name) ? "" : "#" + name)} enabled={enabled} hit={hit} size={width:F0}x{height:F0}");

                for (int count = VisualTreeHelper.GetChildrenCount(d), i = 0; i < count; i++)
                {
                    DumpVisualTree(VisualTreeHelper.GetChild(d, i), maxDepth, depth + 1);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[PaneTree] error at depth {depth}: {ex.Message}");
            }
        }

        /// <summary>
        /// Acts only when the shown pane is an AudioPreview with a group, or an AudioGroupPreview,
        /// and only when that group has no content yet. It fills the group with recent audio, then
        /// adopts the session of the most recent record of this format. That session change can
        /// request a page recall. The pager index is then realigned to the shown page and the
        /// buttons recomputed.
        /// </summary>
        private void TryHydrateAudioTilesIfEmpty()
        {
            try
            {
                Logger.Log($"[FC] TryHydrateAudioTilesIfEmpty ENTRY: Format={Format.Tag()}, HasRecallDb={_recDb != null}");
                if (_recDb == null)
                {
                    Logger.Log("[FC] TryHydrateAudioTilesIfEmpty: No RecallDb, exiting");
                    return;
                }

                object content = PreviewHost?.Content;
                Logger.Log("[FC] TryHydrateAudioTilesIfEmpty: PreviewHost content type = " + (content?.GetType().Name ?? "null"));

                AudioGroupPreview group = null;
                if (content is AudioPreview wrapper && wrapper.Group != null)
                {
                    group = wrapper.Group;
                    Logger.Log("[FC] TryHydrateAudioTilesIfEmpty: Found AudioGroupPreview via AudioPreview wrapper");
                }
                else if (content is AudioGroupPreview direct)
                {
                    group = direct;
                    Logger.Log("[FC] TryHydrateAudioTilesIfEmpty: Found AudioGroupPreview directly");
                }

                if (group != null)
                {
                    bool hasContent = group.HasAnyContent();
                    Logger.Log($"[FC] TryHydrateAudioTilesIfEmpty: AudioGroup found, HasAnyContent={hasContent}");
                    if (!hasContent)
                    {
                        Logger.Log($"[FC] TryHydrateAudioTilesIfEmpty: Loading recent audio from RecallDb, MaxTiles={WaveGridDefaults.MaxTiles}");
                        group.LoadRecentFromRecallDb(_recDb, WaveGridDefaults.MaxTiles);
                        Logger.Log("[FC] TryHydrateAudioTilesIfEmpty: LoadRecentFromRecallDb completed");

                        // Only the newest of the three fetched records is used for its session.
                        List<ClipRecord> recent = _recDb.GetRecent(Format.Tag(), 3);
                        if (recent != null && recent.Count > 0)
                        {
                            ClipRecord latest = recent[0];
                            if (!string.IsNullOrWhiteSpace(latest.Session))
                            {
                                Logger.Log("[FC] TryHydrateAudioTilesIfEmpty: Setting session context from AudioSheet: '" + latest.Session + "'");
                                SetCurrentSession(latest.Session);
                                ReconcilePageIndexToShownPage();
                                Logger.Log($"[FC] TryHydrateAudioTilesIfEmpty: pager anchored on shown page {(CurrentPageNumber.HasValue ? CurrentPageNumber.Value.ToString() : "(none yet)")} " +
                                           $"→ index {_currentPageIndex}");
                                UpdateButtonStates();
                                Logger.Log("[FC] TryHydrateAudioTilesIfEmpty: Session context initialized for navigation");
                            }
                        }
                    }
                }
                else
                {
                    Logger.Log("[FC] TryHydrateAudioTilesIfEmpty: No AudioGroupPreview found");
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[FC] TryHydrateAudioTilesIfEmpty ERROR: " + ex.Message);
            }
            Logger.Log("[FC] TryHydrateAudioTilesIfEmpty EXIT");
        }

        /// <summary>
        /// Green means saved and red means not saved. The copy paths turn it red for 500 ms as
        /// feedback.
        /// </summary>
        public void UpdateLamp(bool saved)
        {
            if (Lamp != null)
            {
                Lamp.Background = saved ? Brushes.Green : Brushes.Red;
            }
        }

        /// <summary>
        /// A focused container gets a red 2-pixel border; otherwise the border returns to the
        /// format colour at 1 pixel.
        /// </summary>
        public void SetFocus(bool hasFocus)
        {
            IsContainerFocused = hasFocus;
            if (RootBorder != null)
            {
                RootBorder.BorderBrush = hasFocus ? Brushes.Red : Format.Colour();
                RootBorder.BorderThickness = new Thickness(hasFocus ? 2 : 1);
            }
        }

        /// <summary>
        /// Without SkipNextHydrate, Count is raised at once for the display and then replaced by
        /// the real count in LoadClips. With the flag set, Count is left as it was set earlier and
        /// the flag is cleared. Index resets to 0 either way.
        /// </summary>
        public void InsertFront(string fileName)
        {
            bool increment = !SkipNextHydrate;
            Logger.Log($"[FC.InsertFront] ENTRY: Format={Format.Tag()}, FileName={fileName}, Count={Count}, SkipNextHydrate={SkipNextHydrate}");
            if (increment)
            {
                Count++;
                Logger.Log($"[FC.InsertFront] Incremented Count to {Count} (will be corrected by LoadClips)");
            }
            else
            {
                Logger.Log($"[FC.InsertFront] NOT incrementing Count (already set by RefreshCount to {Count})");
            }
            Index = 0;
            UpdateIndexDisplay();
            if (!SkipNextHydrate)
            {
                Logger.Log("[FC.InsertFront] Calling LoadClips()");
                LoadClips();
            }
            else
            {
                SkipNextHydrate = false;
                Logger.Log("[FC.InsertFront] Skipped LoadClips, reset SkipNextHydrate flag");
            }
            Logger.Log($"[FC.InsertFront] EXIT: Format={Format.Tag()}, Index={Index}, Count={Count}");
        }

        /// <summary>
        /// Sets the host content without any of the wiring, focus or hydration done by ShowPreview.
        /// </summary>
        public void AddPreview(UIElement pane)
        {
            if (PreviewHost != null)
            {
                PreviewHost.Content = pane;
            }
        }

        /// <summary>
        /// Replaces the count from outside and redraws the display and the buttons.
        /// </summary>
        public void UpdateCounts(int newTotal)
        {
            Count = newTotal;
            UpdateIndexDisplay();
            UpdateButtonStates();
        }

        /// <summary>
        /// Computes the Prev/Next/Copy enabled state in up to three passes, each later pass
        /// overriding the earlier ones. The first pass uses the session page index when the format
        /// is paged and has pages and a session; otherwise it uses the chronological Index and
        /// Count. For MIDI, a second pass replaces Prev/Next with the grid's position, disabling
        /// both when no grid is rendered yet. For other formats with pages, a final pass realigns
        /// the index to the shown page and recomputes Prev/Next. Example: pages [1, 4, 6] showing
        /// page 1 give Prev disabled and Next enabled.
        /// </summary>
        private void UpdateButtonStates()
        {
            // The selector is shown for every format except WAV, URL and MIDI, which page through
            // their own previews.
            if (PageSelectorComboBox != null)
            {
                PageSelectorComboBox.Visibility =
                    Format != ClipboardFormat.Wav && Format != ClipboardFormat.Url && Format != ClipboardFormat.Midi
                        ? Visibility.Visible
                        : Visibility.Collapsed;
            }

            try
            {
                string prevSymbol = PrevButton?.Content?.ToString() ?? "null";
                string nextSymbol = NextButton?.Content?.ToString() ?? "null";
                Logger.Log($"[FC.UpdateButtonStates] ENTRY: PrevButton='{prevSymbol}', NextButton='{nextSymbol}'");

                bool canPrev;
                bool canNext;
                bool canCopy;
                if (IsSessionPaged && _sessionPageNumbers.Any() && !string.IsNullOrWhiteSpace(_currentSession))
                {
                    canPrev = _currentPageIndex > 0;
                    canNext = _currentPageIndex < _sessionPageNumbers.Count - 1;
                    canCopy = _sessionPageNumbers.Any();
                    Logger.Log($"[FC.UpdateButtonStates] SESSION-AWARE: PageIndex={_currentPageIndex}, TotalPages={_sessionPageNumbers.Count}, Prev={canPrev}, Next={canNext}");
                }
                else
                {
                    canPrev = Index > 0;
                    canNext = Index < Count - 1;
                    canCopy = Count > 0;
                    Logger.Log($"[FC.UpdateButtonStates] CHRONOLOGICAL: Index={Index}, Count={Count}, Prev={canPrev}, Next={canNext}");
                }

                Logger.Log("[FC.UpdateButtonStates] → PrevButton '" + prevSymbol + "' will be " + (canPrev ? "ENABLED" : "DISABLED"));
                Logger.Log("[FC.UpdateButtonStates] → NextButton '" + nextSymbol + "' will be " + (canNext ? "ENABLED" : "DISABLED"));

                if (PrevButton != null)
                {
                    bool was = PrevButton.IsEnabled;
                    PrevButton.IsEnabled = canPrev;
                    if (was != canPrev)
                        Logger.Log($"[FC.UpdateButtonStates] ★ PrevButton '{prevSymbol}' state changed: {was} → {canPrev}");
                }
                if (NextButton != null)
                {
                    bool was = NextButton.IsEnabled;
                    NextButton.IsEnabled = canNext;
                    if (was != canNext)
                        Logger.Log($"[FC.UpdateButtonStates] ★ NextButton '{nextSymbol}' state changed: {was} → {canNext}");
                }
                if (CopyButton != null)
                {
                    CopyButton.IsEnabled = canCopy;
                }

                if (Format == ClipboardFormat.Midi)
                {
                    MidiGroupPreview grid = FindMidiGrid();
                    if (grid != null)
                    {
                        // Both values are clamped: CurrentPageIndex 3 with PageCount 2 becomes 1,
                        // so Next is disabled.
                        int pageCount = Math.Max(1, grid.PageCount);
                        int page = Math.Max(0, Math.Min(grid.CurrentPageIndex, pageCount - 1));
                        bool midiPrev = page > 0;
                        bool midiNext = page < pageCount - 1;
                        if (PrevButton != null) PrevButton.IsEnabled = midiPrev;
                        if (NextButton != null) NextButton.IsEnabled = midiNext;
                        if (CopyButton != null) CopyButton.IsEnabled = true;
                        Logger.Log($"[FC.UpdateButtonStates] MIDI-GRID: Page {page + 1}/{pageCount}, Prev={midiPrev}, Next={midiNext}");
                    }
                    else
                    {
                        if (PrevButton != null) PrevButton.IsEnabled = false;
                        if (NextButton != null) NextButton.IsEnabled = false;
                        Logger.Log("[FC.UpdateButtonStates] MIDI-GRID: grid not built yet - ◀ ▶ greyed until first render");
                    }
                }
                else if (_sessionPageNumbers.Count > 0)
                {
                    // Realigned before the recompute so the buttons match the page on screen even
                    // after an outside SetCurrentPayload.
                    ReconcilePageIndexToShownPage();
                    int index = Math.Max(0, Math.Min(_currentPageIndex, _sessionPageNumbers.Count - 1));
                    bool pagePrev = index > 0;
                    bool pageNext = index < _sessionPageNumbers.Count - 1;
                    if (PrevButton != null) PrevButton.IsEnabled = pagePrev;
                    if (NextButton != null) NextButton.IsEnabled = pageNext;
                    string shown = CurrentPageNumber.HasValue ? CurrentPageNumber.Value.ToString() : "?";
                    Logger.Log($"[FC.UpdateButtonStates] AUTHORITATIVE: {Format.Tag()} Page {index + 1}/{_sessionPageNumbers.Count} (shown page {shown}), Prev={pagePrev}, Next={pageNext}");
                }

                Logger.Log($"[FC.UpdateButtonStates] EXIT: PrevButton '{prevSymbol}'={PrevButton?.IsEnabled}, NextButton '{nextSymbol}'={NextButton?.IsEnabled}");
            }
            catch (Exception ex)
            {
                Logger.Log("[FC.UpdateButtonStates] ERROR: " + ex.Message);
            }
        }

        /// <summary>
        /// MIDI steps the grid directly, without the leave guard or the nav gate; other formats go
        /// through the click handlers.
        /// </summary>
        public void PageBack()
        {
            if (Format == ClipboardFormat.Midi)
            {
                MidiPageStep(-1);
                return;
            }
            PrevBtn_Click(this, new RoutedEventArgs());
        }

        public void PageForward()
        {
            if (Format == ClipboardFormat.Midi)
            {
                MidiPageStep(1);
                return;
            }
            NextBtn_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Clamps the target to the grid's pages. With 5 pages on index 3, delta -1 gives 2, delta
        /// +4 gives 4, and delta int.MinValue / 2 gives 0. When clamping leaves the page unchanged,
        /// no jump happens and only the nav state is brought back in line.
        /// </summary>
        private void MidiPageStep(int delta)
        {
            try
            {
                MidiGroupPreview grid = FindMidiGrid();
                if (grid == null)
                {
                    Logger.Log("[FC.MidiPageStep] no MIDI grid found - nothing to page");
                    return;
                }
                int pageCount = Math.Max(1, grid.PageCount);
                int current = Math.Max(0, Math.Min(grid.CurrentPageIndex, pageCount - 1));
                int target = Math.Max(0, Math.Min(current + delta, pageCount - 1));
                if (target == current)
                {
                    Logger.Log($"[FC.MidiPageStep] already at {(delta < 0 ? "first" : "last")} " +
                               $"page (Page {current + 1}/{pageCount}) - no move");
                    SyncMidiNavState();
                    return;
                }
                Logger.Log($"[FC.MidiPageStep] Page {current + 1}/{pageCount} → Page {target + 1}/{pageCount}");
                grid.JumpToPage(target);
            }
            catch (Exception ex)
            {
                Logger.Log("[FC.MidiPageStep] ERROR: " + ex.Message);
            }
        }

        /// <summary>
        /// Keeps the header index text hidden for MIDI and recomputes Prev/Next from the grid.
        /// </summary>
        public void SyncMidiNavState()
        {
            try
            {
                if (Format != ClipboardFormat.Midi) return;
                MidiGroupPreview grid = FindMidiGrid();
                if (grid == null) return;
                int pageCount = Math.Max(1, grid.PageCount);
                int current = Math.Max(0, Math.Min(grid.CurrentPageIndex, pageCount - 1));
                if (IndexText != null) IndexText.Visibility = Visibility.Collapsed;
                Logger.Log($"[PAGESYNC] MIDI-PAGER: grid at 'Page {current + 1}/{pageCount}' (single pager - header indicator stays hidden)");
                UpdateButtonStates();
            }
            catch (Exception ex)
            {
                Logger.Log("[FC.SyncMidiNavState] ERROR: " + ex.Message);
            }
        }

        /// <summary>
        /// Allows only one page turn in flight. A turn attempted while the gate is open is
        /// swallowed with a toast and returns false. Opening the gate disables Prev/Next, tints the
        /// index text green, and starts or restarts a 950 ms timer whose tick closes the gate. The
        /// tick handler is removed before being added, so repeated openings never stack
        /// subscriptions on the reused timer.
        /// </summary>
        private bool BeginNavGate(string source)
        {
            if (_navBusy)
            {
                Logger.Log($"[FC.NavGate] SWALLOWED {source} for {Format.Tag()} - previous page turn has not finished landing.");
                try { ToastService.Show("Page still landing — please wait a moment…", 3); } catch { }
                return false;
            }

            _navBusy = true;
            _navGateOpenedUtc = DateTime.UtcNow;
            try
            {
                if (PrevButton != null) PrevButton.IsEnabled = false;
                if (NextButton != null) NextButton.IsEnabled = false;
                if (IndexText != null) IndexText.Foreground = Brushes.LimeGreen;
            }
            catch { }

            Logger.Log($"[FC.NavGate] OPEN ({source}) for {Format.Tag()} - nav held for the landing window (~950 ms).");
            if (_navGateTimer == null)
            {
                _navGateTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(950) };
            }
            _navGateTimer.Stop();
            _navGateTimer.Tick -= NavGate_Tick;
            _navGateTimer.Tick += NavGate_Tick;
            _navGateTimer.Start();
            return true;
        }

        private void NavGate_Tick(object sender, EventArgs e)
        {
            NavGate_Close();
        }

        /// <summary>
        /// Stops the timer first and does nothing more if the gate is already closed. The index
        /// text goes back to the theme brush and the buttons are recomputed from the current page.
        /// </summary>
        private void NavGate_Close()
        {
            _navGateTimer?.Stop();
            if (!_navBusy) return;
            _navBusy = false;
            try
            {
                // A resource reference rather than a fixed brush, so later changes to Kt.TextFg
                // still apply.
                IndexText?.SetResourceReference(TextBlock.ForegroundProperty, "Kt.TextFg");
                UpdateButtonStates();
            }
            catch { }
            Logger.Log("[FC.NavGate] CLOSED for " + Format.Tag() + " - landing window complete, nav re-enabled.");
        }

        /// <summary>
        /// Text and RTF panes close the gate as soon as the editor has focus instead of waiting out
        /// the full window; other formats wait for the timer.
        /// </summary>
        private void NavGate_CloseEarlyForText()
        {
            if (!_navBusy) return;
            if (Format != ClipboardFormat.Text && Format != ClipboardFormat.Rtf) return;
            NavGate_Close();
        }

        /// <summary>
        /// Returns true without asking while a page turn is landing, because that turn already
        /// passed the guard. With no subscribers the leave goes ahead. Any subscriber that sets
        /// Cancel keeps the current page.
        /// </summary>
        private bool ConfirmLeaveCurrentPage()
        {
            if (_navBusy) return true;
            int subscribers = PageLeaving?.GetInvocationList().Length ?? 0;
            Logger.Log($"[FC.LeaveGuard] {Format.Tag()} ENTRY - firing PageLeaving (subscribers={subscribers}).");
            var args = new PageLeaveEventArgs();
            PageLeaving?.Invoke(this, args);
            Logger.Log($"[FC.LeaveGuard] {Format.Tag()} decision: {(args.Cancel ? "CANCEL - staying, edits kept" : "PROCEED")}.");
            return !args.Cancel;
        }

        /// <summary>
        /// Reselects the entry for the shown page with the suppress flag set, so the reselection
        /// does not trigger another navigation. The finally block clears the flag on the early
        /// return as well.
        /// </summary>
        private void RestorePageSelectorToShownPage()
        {
            if (PageSelectorComboBox == null || !CurrentPageNumber.HasValue) return;
            _suppressPageSelector = true;
            try
            {
                foreach (object entry in PageSelectorComboBox.Items)
                {
                    if (entry is PageSelectorItem item && item.PageNumber == CurrentPageNumber.Value)
                    {
                        PageSelectorComboBox.SelectedItem = entry;
                        return;
                    }
                }
            }
            finally
            {
                _suppressPageSelector = false;
            }
        }

        /// <summary>
        /// The leave guard runs before the gate, so a cancelled leave does not lock navigation for
        /// the gate window. The recall follows right after the gate opens, inside the 50 ms that
        /// RequestRecallByPage allows for the turn that opened it.
        /// </summary>
        public void PrevBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmLeaveCurrentPage()) return;
            if (!BeginNavGate("Prev click")) return;

            string symbol = PrevButton?.Content?.ToString() ?? "unknown";
            bool enabled = PrevButton?.IsEnabled ?? false;
            Logger.Log("[FC.PrevBtn_Click] ═══════════════════════════════════════════════════════");
            Logger.Log($"[FC.PrevBtn_Click] BUTTON CLICKED: Symbol='{symbol}', Enabled={enabled}");

            if (Format == ClipboardFormat.Midi)
            {
                MidiPageStep(-1);
                Logger.Log("[FC.PrevBtn_Click] ═══════════════════════════════════════════════════════");
                return;
            }

            // The index is realigned first, so the step starts from the page actually shown.
            ReconcilePageIndexToShownPage();
            Logger.Log($"[FC.PrevBtn_Click] ENTRY: Format={Format.Tag()}, CurrentPageIndex={_currentPageIndex}, SessionPages={_sessionPageNumbers.Count}");
            Logger.Log($"[FC.PrevBtn_Click] Current State: Index={Index}, Count={Count}");

            if (IsSessionPaged && _sessionPageNumbers.Any() && !string.IsNullOrWhiteSpace(_currentSession))
            {
                if (_currentPageIndex > 0)
                {
                    int fromIndex = _currentPageIndex;
                    int fromPage = _sessionPageNumbers[_currentPageIndex];
                    _lastVisitedPageIndex = _currentPageIndex;
                    Logger.Log($"[FC.PrevBtn_Click] STAGE 1: Stored last visited page index: {_lastVisitedPageIndex}");
                    _currentPageIndex = _currentPageIndex - 1;
                    int toPage = _sessionPageNumbers[_currentPageIndex];
                    Logger.Log($"[FC.PrevBtn_Click] SESSION-AWARE: Page {fromPage} (index {fromIndex}) → Page {toPage} (index {_currentPageIndex})");
                    Logger.Log($"[PAGESYNC] PREV: {Format.Tag()} page {fromPage} → {toPage} - view, indicator, dropdown and SCT must all follow");
                    Logger.Log("[FC.PrevBtn_Click] ▶ Direction: Moving BACKWARD in page numbers");
                    RequestRecallByPage(toPage);
                    UpdateButtonStates();
                    UpdateIndexDisplay();
                    // Overwrites whatever UpdateIndexDisplay chose with the 1-based position:
                    // index 0 of 3 pages reads "Page 1/3".
                    if (IndexText != null)
                    {
                        string display = $"Page {_currentPageIndex + 1}/{_sessionPageNumbers.Count}";
                        IndexText.Text = display;
                        Logger.Log("[FC.PrevBtn_Click] Display updated to: '" + display + "'");
                    }
                }
                else
                {
                    Logger.Log("[FC.PrevBtn_Click] ⚠ Already at first page in session (index=0)");
                }
            }
            else if (Index > 0)
            {
                int oldIndex = Index;
                Index = Index - 1;
                Logger.Log($"[FC.PrevBtn_Click] CHRONOLOGICAL: Index {oldIndex} → {Index} (decremented)");
                Logger.Log("[FC.PrevBtn_Click] ▶ Direction: Moving BACKWARD in chronological order");
                UpdateButtonStates();
                UpdateIndexDisplay();
                RequestRecall();
                if (PreviewHost?.Content is UrlGroupPreview urlPreview)
                {
                    Logger.Log($"[FC.PrevBtn_Click] Forcing preview refresh for Index={Index}");
                    urlPreview.InvalidateVisual();
                    urlPreview.UpdateLayout();
                }
            }
            else
            {
                Logger.Log("[FC.PrevBtn_Click] ⚠ Already at first item (Index=0)");
            }

            Logger.Log($"[FC.PrevBtn_Click] EXIT: Button='{symbol}', LastVisitedIndex={_lastVisitedPageIndex}");
            Logger.Log("[FC.PrevBtn_Click] ═══════════════════════════════════════════════════════");
        }

        /// <summary>
        /// Same flow as PrevBtn_Click in the forward direction, wrapped in a try block so an
        /// exception is logged rather than escaping the click.
        /// </summary>
        public void NextBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmLeaveCurrentPage()) return;
            if (!BeginNavGate("Next click")) return;

            try
            {
                string symbol = NextButton?.Content?.ToString() ?? "unknown";
                bool enabled = NextButton?.IsEnabled ?? false;
                Logger.Log("[FC.NextBtn_Click] ═══════════════════════════════════════════════════════");
                Logger.Log($"[FC.NextBtn_Click] BUTTON CLICKED: Symbol='{symbol}', Enabled={enabled}");

                if (Format == ClipboardFormat.Midi)
                {
                    MidiPageStep(1);
                    Logger.Log("[FC.NextBtn_Click] ═══════════════════════════════════════════════════════");
                    return;
                }

                ReconcilePageIndexToShownPage();
                Logger.Log($"[FC.NextBtn_Click] ENTRY: Format={Format.Tag()}, CurrentPageIndex={_currentPageIndex}, SessionPages={_sessionPageNumbers.Count}");
                Logger.Log($"[FC.NextBtn_Click] Current State: Index={Index}, Count={Count}");

                if (IsSessionPaged && _sessionPageNumbers.Any() && !string.IsNullOrWhiteSpace(_currentSession))
                {
                    if (_currentPageIndex < _sessionPageNumbers.Count - 1)
                    {
                        int fromIndex = _currentPageIndex;
                        int fromPage = _sessionPageNumbers[_currentPageIndex];
                        _lastVisitedPageIndex = _currentPageIndex;
                        Logger.Log($"[FC.NextBtn_Click] STAGE 1: Stored last visited page index: {_lastVisitedPageIndex}");
                        _currentPageIndex = _currentPageIndex + 1;
                        int toPage = _sessionPageNumbers[_currentPageIndex];
                        Logger.Log($"[FC.NextBtn_Click] SESSION-AWARE: Page {fromPage} (index {fromIndex}) → Page {toPage} (index {_currentPageIndex})");
                        Logger.Log($"[PAGESYNC] NEXT: {Format.Tag()} page {fromPage} → {toPage} - view, indicator, dropdown and SCT must all follow");
                        Logger.Log("[FC.NextBtn_Click] ▶ Direction: Moving FORWARD in page numbers");
                        RequestRecallByPage(toPage);
                        UpdateButtonStates();
                        UpdateIndexDisplay();
                        if (IndexText != null)
                        {
                            string display = $"Page {_currentPageIndex + 1}/{_sessionPageNumbers.Count}";
                            IndexText.Text = display;
                            Logger.Log("[FC.NextBtn_Click] Display updated to: '" + display + "'");
                        }
                    }
                    else
                    {
                        Logger.Log($"[FC.NextBtn_Click] ⚠ Already at last page in session (index={_currentPageIndex}, total={_sessionPageNumbers.Count})");
                    }
                }
                else
                {
                    // At Index = Count - 1 there is nothing further. This includes no clips at
                    // all, where Index 0 is at least Count - 1 = -1.
                    if (Index >= Count - 1)
                    {
                        Logger.Log($"[FC.NextBtn_Click] ⚠ Already at last item (Index={Index}, Count={Count})");
                        Logger.Log("[FC.NextBtn_Click] EXIT: Button='" + symbol + "'");
                        Logger.Log("[FC.NextBtn_Click] ═══════════════════════════════════════════════════════");
                        return;
                    }
                    int oldIndex = Index;
                    Index = Index + 1;
                    Logger.Log($"[FC.NextBtn_Click] CHRONOLOGICAL: Index {oldIndex} → {Index} (incremented)");
                    Logger.Log("[FC.NextBtn_Click] ▶ Direction: Moving FORWARD in chronological order");
                    UpdateIndexDisplay();
                    UpdateButtonStates();
                    RequestRecall();
                }

                Logger.Log($"[FC.NextBtn_Click] EXIT: Button='{symbol}', LastVisitedIndex={_lastVisitedPageIndex}");
                Logger.Log("[FC.NextBtn_Click] ═══════════════════════════════════════════════════════");
            }
            catch (Exception ex)
            {
                Logger.Log("[FC.NextBtn_Click] ═══════════════════════════════════════════════════════");
                Logger.Log("[FC.NextBtn_Click] ERROR: " + ex.Message);
                Logger.Log("[FC.NextBtn_Click] StackTrace: " + ex.StackTrace);
                Logger.Log("[FC.NextBtn_Click] ═══════════════════════════════════════════════════════");
            }
        }

        /// <summary>
        /// Logs the press only; navigation is done by the click handler.
        /// </summary>
        private void PrevButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var button = sender as Button;
            string symbol = button?.Content?.ToString() ?? "unknown";
            bool enabled = button?.IsEnabled ?? false;
            Logger.Log("[FC.PrevButton_MouseDown] ★★★ PHYSICAL BUTTON CLICKED ★★★");
            Logger.Log("[FC.PrevButton_MouseDown] Button: LEFT position (first navigation button)");
            Logger.Log("[FC.PrevButton_MouseDown] Symbol displayed: '" + symbol + "'");
            Logger.Log("[FC.PrevButton_MouseDown] Button state: " + (enabled ? "ENABLED" : "DISABLED"));
            Logger.Log("[FC.PrevButton_MouseDown] Handler: Will call PrevBtn_Click");
            Logger.Log("[FC.PrevButton_MouseDown] Expected behavior: Go to lower page numbers (backward)");
        }

        private void NextButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var button = sender as Button;
            string symbol = button?.Content?.ToString() ?? "unknown";
            bool enabled = button?.IsEnabled ?? false;
            Logger.Log("[FC.NextButton_MouseDown] ★★★ PHYSICAL BUTTON CLICKED ★★★");
            Logger.Log("[FC.NextButton_MouseDown] Button: RIGHT position (third navigation button)");
            Logger.Log("[FC.NextButton_MouseDown] Symbol displayed: '" + symbol + "'");
            Logger.Log("[FC.NextButton_MouseDown] Button state: " + (enabled ? "ENABLED" : "DISABLED"));
            Logger.Log("[FC.NextButton_MouseDown] Handler: Will call NextBtn_Click");
            Logger.Log("[FC.NextButton_MouseDown] Expected behavior: Go to higher page numbers (forward)");
        }

        /// <summary>
        /// Returns -1 when nothing is marked.
        /// </summary>
        public int GetLastVisitedPageIndex()
        {
            return _lastVisitedPageIndex;
        }

        public void ResetLastVisitedPageIndex()
        {
            _lastVisitedPageIndex = -1;
            Logger.Log("[FC.ResetLastVisitedPageIndex] Format=" + Format.Tag() + ", Reset to -1");
        }

        private string FmtKey => Format.Tag();

        /// <summary>
        /// A format with no recorded clicks shows 0.
        /// </summary>
        private void ApplyActionCount()
        {
            if (ActionCountLabel == null) return;
            _clicksByFormat.TryGetValue(FmtKey, out int clicks);
            ActionCountLabel.Text = clicks.ToString();
        }

        /// <summary>
        /// A double-click resets this format's count and notifies every container, so each badge
        /// for the format updates.
        /// </summary>
        private void ActionCountBadge_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                _clicksByFormat[FmtKey] = 0;
                ApplyActionCount();
                ActionClicksChanged?.Invoke();
                Logger.Log("[FC.Attach] " + FmtKey + " click-counter reset");
                e.Handled = true;
            }
        }

        /// <summary>
        /// Kept under AppPaths.LocalAppData in a FENVETIA folder.
        /// </summary>
        private static string AttachModeFile => Path.Combine(AppPaths.LocalAppData, "FENVETIA", "attach_mode.txt");

        /// <summary>
        /// Parses the saved text as an AttachMode, by name or number. A missing or unreadable file,
        /// or text that does not parse, gives CopyShown.
        /// </summary>
        private static AttachMode LoadAttachMode()
        {
            try
            {
                if (File.Exists(AttachModeFile) && Enum.TryParse(File.ReadAllText(AttachModeFile).Trim(), out AttachMode mode))
                {
                    return mode;
                }
            }
            catch { }
            return AttachMode.CopyShown;
        }

        /// <summary>
        /// Creates the folder if needed. Write failures are ignored, so the mode still applies in
        /// memory but is not restored on the next start.
        /// </summary>
        private static void SaveAttachMode(AttachMode m)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(AttachModeFile));
                File.WriteAllText(AttachModeFile, m.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Both append modes check the Append button, and Row or Collection then shows which one.
        /// Only AttachCopyBtn is tested for presence.
        /// </summary>
        private void ApplyAttachMode(AttachMode m)
        {
            if (AttachCopyBtn == null) return;
            AttachCopyBtn.IsChecked = m == AttachMode.CopyShown;
            AttachFileBtn.IsChecked = m == AttachMode.AsFile;
            AttachZipBtn.IsChecked = m == AttachMode.AsZip;
            AttachAppendBtn.IsChecked = m == AttachMode.AppendRow || m == AttachMode.AppendCollection;
            AttachRowBtn.IsChecked = m == AttachMode.AppendRow;
            AttachCollectionBtn.IsChecked = m == AttachMode.AppendCollection;
        }

        /// <summary>
        /// Each container subscribes to the static events, so changes made in any container are
        /// mirrored here. Unloaded unsubscribes, so the static events stop holding references to an
        /// unloaded control. The count is applied again on Loaded so a reloaded control shows the
        /// current value.
        /// </summary>
        private void InitAttachBar()
        {
            ApplyAttachMode(_attachMode);
            AttachModeChanged += ApplyAttachMode;
            ApplyActionCount();
            ActionClicksChanged += ApplyActionCount;
            Loaded += (_, __) => ApplyActionCount();
            Unloaded += (_, __) =>
            {
                AttachModeChanged -= ApplyAttachMode;
                ActionClicksChanged -= ApplyActionCount;
            };
        }

        /// <summary>
        /// Updates the static mode, the saved file and this container, then every subscribed
        /// container, which includes this one a second time. The optional control gets the
        /// done-flash.
        /// </summary>
        private void SetAttachMode(AttachMode m, Control flash)
        {
            _attachMode = m;
            SaveAttachMode(m);
            ApplyAttachMode(m);
            AttachModeChanged?.Invoke(m);
            if (flash != null)
            {
                UxFeedback.FlashDone(flash);
            }
            Logger.Log($"[FC.Attach] mode set to {m}");
        }

        /// <summary>
        /// Maps a mode to the CopyKind string sent in RecallRequestEventArgs. CopyShown falls to
        /// the default "native", the same value the args start with.
        /// </summary>
        private static string AttachKindString(AttachMode m)
        {
            switch (m)
            {
                case AttachMode.AsFile:
                    return "file";
                case AttachMode.AsZip:
                    return "zip";
                case AttachMode.AppendRow:
                    return "appendrow";
                case AttachMode.AppendCollection:
                    return "appendcollection";
                default:
                    return "native";
            }
        }

        /// <summary>
        /// With no session pages, it asks for the current Index with CopyOnly. Otherwise it asks
        /// for the shown page, or else the page at the index, or else the first page. It returns
        /// true in both cases.
        /// </summary>
        private bool RequestAttach(string copyKind)
        {
            if (_sessionPageNumbers == null || _sessionPageNumbers.Count == 0)
            {
                Logger.Log($"[FC.Attach] RequestAttach({copyKind}): NO _sessionPageNumbers (session='{_currentSession}') - falling back to index recall");
                // Index-based fallback still carries copyKind, so the attach kind is not lost.
                RecallRequested?.Invoke(this, new RecallRequestEventArgs { Format = Format.Tag(), Index = Index, CopyOnly = true, CopyKind = copyKind });
                return true;
            }

            int page = CurrentPageNumber ??
                       (_currentPageIndex >= 0 && _currentPageIndex < _sessionPageNumbers.Count
                           ? _sessionPageNumbers[_currentPageIndex]
                           : _sessionPageNumbers[0]);
            Logger.Log($"[FC.Attach] RequestAttach({copyKind}): recall session='{_currentSession}' page={page}");
            RecallRequested?.Invoke(this, new RecallRequestEventArgs
            {
                Format = Format.Tag(),
                Index = -1,
                CopyOnly = true,
                Session = _currentSession ?? "",
                PageNumber = page,
                CopyKind = copyKind
            });
            return true;
        }

        private void AttachCopy_Click(object s, RoutedEventArgs e)
        {
            SetAttachMode(AttachMode.CopyShown, s as Control);
        }

        private void AttachFile_Click(object s, RoutedEventArgs e)
        {
            SetAttachMode(AttachMode.AsFile, s as Control);
        }

        private void AttachZip_Click(object s, RoutedEventArgs e)
        {
            SetAttachMode(AttachMode.AsZip, s as Control);
        }

        /// <summary>
        /// The Append button and the Row button both select AppendRow; AppendCollection is reached
        /// only through its own button.
        /// </summary>
        private void AttachAppend_Click(object s, RoutedEventArgs e)
        {
            SetAttachMode(AttachMode.AppendRow, s as Control);
        }

        private void AttachRow_Click(object s, RoutedEventArgs e)
        {
            SetAttachMode(AttachMode.AppendRow, s as Control);
        }

        private void AttachCollection_Click(object s, RoutedEventArgs e)
        {
            SetAttachMode(AttachMode.AppendCollection, s as Control);
        }

        /// <summary>
        /// Every click is counted, whatever the mode, and the count is shared by all containers of
        /// this format. Any mode other than CopyShown turns the click into an attach request of
        /// that kind; CopyShown copies what is in view.
        /// </summary>
        private void CopyBtn_Click(object sender, RoutedEventArgs e)
        {
            _clicksByFormat.TryGetValue(FmtKey, out int clicks);
            _clicksByFormat[FmtKey] = clicks + 1;
            ApplyActionCount();
            ActionClicksChanged?.Invoke();
            Logger.Log($"[FC.Attach] View-Copier clicked ({FmtKey}={clicks + 1}); latched mode={_attachMode}");

            if (_attachMode != AttachMode.CopyShown)
            {
                bool ok = RequestAttach(AttachKindString(_attachMode));
                Logger.Log($"[FC.Attach] RequestAttach({AttachKindString(_attachMode)}) -> {ok}");
                UxFeedback.FlashDone(CopyButton);
                return;
            }
            RecallCopyFriendly();
        }

        /// <summary>
        /// MIDI and WAV copy their ticked tiles. Other formats copy the shown page when they have
        /// session pages. False means nothing was attempted.
        /// </summary>
        public bool RecallCopyFriendly()
        {
            if (Format == ClipboardFormat.Midi || Format == ClipboardFormat.Wav)
            {
                CopyCheckedTiles();
                return true;
            }
            if (_sessionPageNumbers != null && _sessionPageNumbers.Count > 0)
            {
                CopySingleInView();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Deletes the ticked tiles, or all of them, on MIDI, WAV and URL pages through the preview
        /// found in the visual tree. A preview result of -1 returns false, as does any other
        /// format. Every other outcome, including a missing preview or an exception, returns true
        /// after any status message. Only WAV reports whether the whole page was cleared.
        /// </summary>
        public bool DeleteCheckedTilesOrAll()
        {
            WholePageJustCleared = false;
            try
            {
                if (Format == ClipboardFormat.Midi)
                {
                    MidiGroupPreview grid = FindMidiGrid();
                    Logger.Log($"[FC.DeleteCheckedTiles] MIDI grid found={grid != null}");
                    if (grid == null)
                    {
                        StatusMessageRequested?.Invoke(this, "MIDI delete: grid not ready - click the page once and retry.");
                        return true;
                    }
                    return grid.DeleteCheckedOrAll() != -1;
                }
                if (Format == ClipboardFormat.Wav)
                {
                    AudioGroupPreview audio = FindDescendant<AudioGroupPreview>(this);
                    Logger.Log($"[FC.DeleteCheckedTiles] WAV preview found={audio != null}");
                    if (audio == null)
                    {
                        StatusMessageRequested?.Invoke(this, "WAV delete: page not ready - click the page once and retry.");
                        return true;
                    }
                    int result = audio.DeleteCheckedOrAll();
                    WholePageJustCleared = audio.LastWholePageCleared;
                    return result != -1;
                }
                if (Format == ClipboardFormat.Url)
                {
                    UrlGroupPreview urls = FindDescendant<UrlGroupPreview>(this);
                    Logger.Log($"[FC.DeleteCheckedTiles] URL preview found={urls != null}");
                    if (urls == null)
                    {
                        StatusMessageRequested?.Invoke(this, "URL delete: page not ready - click the page once and retry.");
                        return true;
                    }
                    return urls.DeleteCheckedOrAll() != -1;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[FC.DeleteCheckedTiles] " + ex.Message);
                StatusMessageRequested?.Invoke(this, Format.Tag() + " delete failed: " + ex.Message);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Collects (display name, stored path) pairs from the ticked tiles. Every non-MIDI format
        /// reads them from an AudioGroupPreview. The files are copied under readable names into a
        /// temp folder, and those copies go on the clipboard as a file drop list.
        /// </summary>
        public void CopyCheckedTiles()
        {
            List<(string, string)> files = Format != ClipboardFormat.Midi
                ? FindDescendant<AudioGroupPreview>(this)?.GetCheckedFiles() ?? new List<(string, string)>()
                : FindMidiGrid()?.GetCheckedFiles() ?? new List<(string, string)>();

            if (files.Count == 0)
            {
                StatusMessageRequested?.Invoke(this, Format.Tag() + " copy → tick the tile checkbox of each item to copy first");
                return;
            }

            try
            {
                List<string> staged = StageFriendlyCopies(files);
                if (staged.Count == 0)
                {
                    StatusMessageRequested?.Invoke(this, Format.Tag() + " copy → no readable files among the checked tiles");
                    return;
                }

                var dropList = new StringCollection();
                foreach (string path in staged)
                {
                    dropList.Add(path);
                }
                // A busy clipboard ends the copy with a retry message; the staged files stay in
                // the temp folder.
                if (!ClipboardSafe.TrySetFileDropList(dropList))
                {
                    StatusMessageRequested?.Invoke(this, Format.Tag() + " copy → clipboard busy (held by another app) - try again");
                    return;
                }

                UpdateLamp(false);
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                timer.Tick += (s, ev) =>
                {
                    UpdateLamp(true);
                    timer.Stop();
                };
                timer.Start();
                StatusMessageRequested?.Invoke(this, $"Copied {staged.Count} {Format.Tag()} file(s) to clipboard with friendly names");
                UxFeedback.FlashDone(CopyButton);
            }
            catch (Exception ex)
            {
                Logger.Log("[FC.CopyCheckedTiles] " + Format.Tag() + " friendly copy failed: " + ex.Message);
                StatusMessageRequested?.Invoke(this, Format.Tag() + " copy failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies the shown page by session and page number first. Only when that returns false
        /// does it fall back to copying by Index. Both paths turn the lamp red for 500 ms.
        /// </summary>
        private void CopySingleInView()
        {
            if (CopyShownPageToClipboard())
            {
                UpdateLamp(false);
                var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                t.Tick += (s, ev) =>
                {
                    UpdateLamp(true);
                    t.Stop();
                };
                t.Start();
                StatusMessageRequested?.Invoke(this, $"Copied the {Format} page in view to the clipboard");
                return;
            }

            var args = new RecallRequestEventArgs { Format = Format.Tag(), Index = Index, CopyOnly = true };
            RecallRequested?.Invoke(this, args);
            UpdateLamp(false);
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            timer.Tick += (s, ev) =>
            {
                UpdateLamp(true);
                timer.Stop();
            };
            timer.Start();
            StatusMessageRequested?.Invoke(this, $"Copied {Format} item {Index + 1} to clipboard");
        }

        /// <summary>
        /// Builds each file name from its display name: a repeated extension is stripped, invalid
        /// characters become '_', an empty result becomes "item", the stem is cut to 120
        /// characters, and the source file's extension is added back. Example: display "Take 1.wav"
        /// for a .wav file gives "Take 1.wav", and a second "Take 1" gives "Take 1 (2).wav". Names
        /// are made unique, ignoring case, only within one call. Missing sources are skipped, and a
        /// failure on one file is logged and skips only that file.
        /// </summary>
        private static List<string> StageFriendlyCopies(List<(string, string)> files)
        {
            var staged = new List<string>();
            string workDir = MediaVault.WorkDir(Path.Combine(Path.GetTempPath(), "FENVETIA_Clipboard"), "FENVETIA_Clipboard");
            Directory.CreateDirectory(workDir);
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var (displayName, storedPath) in files)
            {
                try
                {
                    string source = DataRoot.FixPath(storedPath);
                    if (string.IsNullOrWhiteSpace(source) || !File.Exists(source)) continue;

                    string ext = Path.GetExtension(source);
                    string name = (displayName ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        // A blank display name falls back to the stem of the stored file.
                        name = Path.GetFileNameWithoutExtension(storedPath);
                    }
                    if (!string.IsNullOrEmpty(ext) && name.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                    {
                        name = name.Substring(0, name.Length - ext.Length);
                    }
                    foreach (char invalid in Path.GetInvalidFileNameChars())
                    {
                        name = name.Replace(invalid, '_');
                    }
                    name = name.Trim();
                    if (name.Length == 0) name = "item";
                    if (name.Length > 120) name = name.Substring(0, 120);

                    string fileName = name + ext;
                    int n = 2;
                    // HashSet.Add returns false for a name already used, so the counter climbs
                    // from 2 until a free name is found.
                    while (!usedNames.Add(fileName))
                    {
                        fileName = $"{name} ({n++}){ext}";
                    }

                    string target = Path.Combine(workDir, fileName);
                    MediaVault.CopyOut(source, target, true);
                    staged.Add(target);
                }
                catch (Exception ex)
                {
                    Logger.Log("[FC.StageFriendlyCopies] Skipped '" + displayName + "': " + ex.Message);
                }
            }
            return staged;
        }

        /// <summary>
        /// Index-based recall used by chronological navigation. Exceptions thrown by handlers are
        /// logged.
        /// </summary>
        public void RequestRecall()
        {
            try
            {
                Logger.Log($"[FC.RequestRecall] ENTRY: Format={Format.Tag()}, Index={Index}");
                var args = new RecallRequestEventArgs { Format = Format.Tag(), Index = Index, CopyOnly = false };
                Logger.Log($"[FC.RequestRecall] Created RecallRequestEventArgs - Format={args.Format}, Index={args.Index}, CopyOnly={args.CopyOnly}");
                RecallRequested?.Invoke(this, args);
                Logger.Log("[FC.RequestRecall] RecallRequested event invoked, EXIT");
            }
            catch (Exception ex)
            {
                Logger.Log("[FC.RequestRecall] ERROR: " + ex.Message);
                Logger.Log("[FC.RequestRecall] Stack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Public entry for showing a given page. The leave guard runs first, the index follows the
        /// page when it is listed, and an unlisted page is still requested.
        /// </summary>
        public void RecallPage(int pageNumber)
        {
            try
            {
                if (!ConfirmLeaveCurrentPage()) return;
                if (_sessionPageNumbers.Count > 0)
                {
                    int index = _sessionPageNumbers.IndexOf(pageNumber);
                    if (index >= 0) _currentPageIndex = index;
                }
                RequestRecallByPage(pageNumber);
                UpdateButtonStates();
                UpdateIndexDisplay();
            }
            catch (Exception ex)
            {
                Logger.Log("[FC.RecallPage] ERROR: " + ex.Message);
            }
        }

        /// <summary>
        /// Gate rule: if a gate opened more than 50 ms ago is still open, the request is swallowed
        /// with a toast. If no gate is open, this request opens one. A request within 50 ms of the
        /// gate opening belongs to the turn that opened it and goes through. Example: a Next click
        /// opens the gate and calls this at once, so it proceeds; a further call 300 ms later, with
        /// the gate still open, is swallowed. The args carry Index -1, with the target in Session
        /// and PageNumber.
        /// </summary>
        private void RequestRecallByPage(int pageNumber)
        {
            try
            {
                Logger.Log($"[FC.RequestRecallByPage] ENTRY: Session='{_currentSession}', PageNumber={pageNumber}");
                if (_navBusy && (DateTime.UtcNow - _navGateOpenedUtc).TotalMilliseconds > 50)
                {
                    Logger.Log($"[FC.NavGate] SWALLOWED RequestRecallByPage({pageNumber}) - landing in flight.");
                    try { ToastService.Show("Page still landing — please wait a moment…", 3); } catch { }
                    return;
                }
                if (!_navBusy)
                {
                    BeginNavGate($"direct: page {pageNumber}");
                }

                var args = new RecallRequestEventArgs
                {
                    Format = Format.Tag(),
                    Index = -1,
                    CopyOnly = false,
                    Session = _currentSession ?? "",
                    PageNumber = pageNumber
                };
                Logger.Log($"[FC.RequestRecallByPage] Invoking RecallRequested event - Session={args.Session}, PageNumber={args.PageNumber}");
                RecallRequested?.Invoke(this, args);
                Logger.Log("[FC.RequestRecallByPage] EXIT");
            }
            catch (Exception ex)
            {
                Logger.Log("[FC.RequestRecallByPage] ERROR: " + ex.Message);
                Logger.Log("[FC.RequestRecallByPage] Stack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Copies the page on screen: the shown page, or else the page at the index, or else the
        /// first page. Returns false only when there are no pages or an error occurs.
        /// </summary>
        public bool CopyShownPageToClipboard()
        {
            try
            {
                if (_sessionPageNumbers == null || _sessionPageNumbers.Count == 0) return false;

                int page = CurrentPageNumber ??
                           (_currentPageIndex >= 0 && _currentPageIndex < _sessionPageNumbers.Count
                               ? _sessionPageNumbers[_currentPageIndex]
                               : _sessionPageNumbers[0]);
                Logger.Log($"[FC.CopyShownPage] {Format.Tag()} copying SHOWN page {page} " +
                           $"(index {_currentPageIndex}, session='{_currentSession}')");
                RecallRequested?.Invoke(this, new RecallRequestEventArgs
                {
                    Format = Format.Tag(),
                    Index = -1,
                    CopyOnly = true,
                    Session = _currentSession ?? "",
                    PageNumber = page
                });
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("[FC.CopyShownPage] ERROR: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Handler aliases that route to the full click handlers, so the guard and gate apply.
        /// </summary>
        private void PrevClick(object s, RoutedEventArgs e)
        {
            PrevBtn_Click(s, e);
        }

        private void NextClick(object s, RoutedEventArgs e)
        {
            NextBtn_Click(s, e);
        }

        /// <summary>
        /// Raises the bubbling NavigationRequested event from this container.
        /// </summary>
        private void RaiseNav()
        {
            RaiseEvent(new RoutedEventArgs(NavigationRequestedEvent, this));
        }

        /// <summary>
        /// Switches between session-scoped and global counting. For MIDI, the choice is mirrored
        /// into the grid's all-sessions radio button. RefreshCount then re-reads the clips with or
        /// without the session filter.
        /// </summary>
        private void NavModeToggle_Click(object sender, RoutedEventArgs e)
        {
            IsGlobalMode = !IsGlobalMode;
            if (Format == ClipboardFormat.Midi)
            {
                MidiGroupPreview grid = FindMidiGrid();
                if (grid != null)
                {
                    grid.ScopeAllSessionsRb.IsChecked = IsGlobalMode;
                }
            }
            if (NavModeToggle != null)
            {
                NavModeToggle.Content = IsGlobalMode ? "🌐 Global" : "🔒 Session";
                NavModeToggle.ToolTip = IsGlobalMode
                    ? "Showing all pages across all sessions. Click to filter by session."
                    : "Showing pages in current session only. Click for global view.";
            }
            Logger.Log("[FC] Navigation mode toggled: " + (IsGlobalMode ? "GLOBAL" : "SESSION") + " for format " + Format.Tag());
            RefreshCount();
            UpdateIndexDisplay();
            UpdateButtonStates();
        }

        /// <summary>
        /// These two handlers only log where a left press landed and whether it was already
        /// handled; ShowPreview registers them with handledEventsToo.
        /// </summary>
        private void Pane_PreviewMouseLeftButtonDown(object s, MouseButtonEventArgs e)
        {
            string src = e.Source?.GetType().Name ?? "null";
            string orig = e.OriginalSource?.GetType().Name ?? "null";
            var element = e.OriginalSource as FrameworkElement;
            string name = element?.Name ?? "";
            bool enabled = element?.IsEnabled ?? false;
            bool focusable = element?.Focusable ?? false;
            bool hitTest = element?.IsHitTestVisible ?? false;
            Logger.Log($"[PaneTap] PMouseDown fmt={Format.Tag()} idx={Index} " +
                       $"src={src} orig={orig} name='{name}' " +
                       $"enabled={enabled} focusable={focusable} hitTest={hitTest} " +
                       $"handled={e.Handled}");
        }

        private void Pane_MouseLeftButtonDown(object s, MouseButtonEventArgs e)
        {
            string src = e.Source?.GetType().Name ?? "null";
            string orig = e.OriginalSource?.GetType().Name ?? "null";
            var element = e.OriginalSource as FrameworkElement;
            string name = element?.Name ?? "";
            bool enabled = element?.IsEnabled ?? false;
            bool focusable = element?.Focusable ?? false;
            Logger.Log($"[PaneTap] BMouseDown fmt={Format.Tag()} idx={Index} " +
                       $"src={src} orig={orig} name='{name}' " +
                       $"enabled={enabled} focusable={focusable} " +
                       $"handled={e.Handled}");
        }

        /// <summary>
        /// One request type for loads, refreshes and copies. Chronological recalls fill Index; page
        /// recalls send Index -1 with Session and PageNumber. The copy and attach paths set
        /// CopyOnly; expand/collapse and RefreshNow set RefreshOnly. CopyKind carries the attach
        /// kind and defaults to "native".
        /// </summary>
        public class RecallRequestEventArgs : EventArgs
        {
            public int Index { get; set; }
            public bool CopyOnly { get; set; }
            public bool RefreshOnly { get; set; }
            public int PageNumber { get; set; }
            public string Format { get; set; } = "";
            public string Session { get; set; } = "";
            public string CopyKind { get; set; } = "native";
        }

        /// <summary>
        /// The mode is saved by name in attach_mode.txt, so renaming a member makes a saved value
        /// fall back to CopyShown on the next load.
        /// </summary>
        public enum AttachMode
        {
            CopyShown = 0,
            AsFile = 1,
            AsZip = 2,
            AppendRow = 3,
            AppendCollection = 4,
        }
    }
}
