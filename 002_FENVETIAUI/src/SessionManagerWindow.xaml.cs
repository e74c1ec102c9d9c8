/*
 * Shows the sessions stored in the SQLite recall engine in a grid and lets the user filter, open
 * or delete them. The full list is read once when the window loads and kept in _allSessions. The
 * search box and format filter each build a new list from that master copy and put it in the grid,
 * and the statistics line always counts whatever the grid currently shows. View stores the chosen
 * session in SelectedSession and closes with DialogResult true, so a caller using ShowDialog reads
 * SelectedSession only after a true result.
 */
using System;
using System.Windows;
using FENVETIA.UI.Services;
using FENVETIA.Core.Models;
using FENVETIA.Core.Storage.Sqlite;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using FENVETIA.Core.Utils;

namespace FENVETIA.UI
{
    public partial class SessionManagerWindow : Window
    {
        private readonly RecallEngineSqlite _db;
        /// <summary>
        /// Master list that filtering reads from but never changes; it is replaced on every load.
        /// </summary>
        private List<SessionInfo> _allSessions;
        /// <summary>
        /// Set only by ViewButton_Click, so it stays null when the dialog is closed any other way.
        /// </summary>
        public SessionInfo SelectedSession { get; private set; }

        public SessionManagerWindow(RecallEngineSqlite db)
        {
            InitializeComponent();
            
            _db = db ?? throw new ArgumentNullException(nameof(db));
            // Starts empty so filter events that fire before the Loaded handler find an empty list
            // instead of null.
            _allSessions = new();
            
            // Load sessions when window opens
            Loaded += (s, e) => LoadSessions();
        }

        private void LoadSessions()
        {
            try
            {
                // Query database for all sessions with stats
                _allSessions = _db.GetAllSessionsWithStats();
                
                // Assigning the full list drops any filtered view; the search and format controls
                // keep their values until they change or Refresh resets them.
                SessionGrid.ItemsSource = _allSessions;
                UpdateStatistics();
                
                Logger.Log($"[SessionManager] Loaded {_allSessions.Count} sessions");
            }
            catch (Exception ex)
            {
                Logger.Log($"[SessionManager] ERROR loading sessions: {ex.Message}");
                // On failure _allSessions and the grid keep their previous contents.
                KolateMessageBox.Show($"Error loading sessions: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UpdateStatistics()
        {
            // Falls back to the master list when ItemsSource is not a SessionInfo sequence, for
            // example while it is still null.
            var sessions = SessionGrid.ItemsSource as IEnumerable<SessionInfo> ?? _allSessions;
            
            // For example, two sessions with 3 and 5 pages and 10 and 4 items give "2 sessions • 8
            // pages • 14 items".
            var sessionCount = sessions.Count();
            var totalPages = sessions.Sum(s => s.PageCount);
            var totalItems = sessions.Sum(s => s.ItemCount);
            
            StatsText.Text = $"Showing: {sessionCount} sessions  •  {totalPages} pages  •  {totalItems} items";
        }

        private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ApplyFilters();
        }

        private void FormatFilter_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ApplyFilters();
        }

        private void ApplyFilters()
        {
            // Change events can fire while InitializeComponent is still building the controls,
            // before SessionGrid is assigned.
            if (SessionGrid == null || _allSessions == null)
                return;

            // Both sides are lowercased, so matching is a case-insensitive substring test on name
            // or format; a blank or whitespace-only search adds no condition.
            var search = SearchBox.Text.ToLower();
            var selectedFormat = (FormatFilterBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString();
            
            var filtered = _allSessions.AsEnumerable();
            
            if (!string.IsNullOrWhiteSpace(search))
            {
                filtered = filtered.Where(s => 
                    s.SessionName.ToLower().Contains(search) || 
                    s.Format.ToLower().Contains(search));
            }
            
            // Any other selection is an exact, case-sensitive match on the item's text; with
            // nothing selected, only sessions whose Format is null remain.
            if (selectedFormat != "All Formats")
            {
                filtered = filtered.Where(s => s.Format == selectedFormat);
            }
            
            // ToList gives the grid a fixed list, which UpdateStatistics then counts.
            SessionGrid.ItemsSource = filtered.ToList();
            UpdateStatistics();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            LoadSessions();
            // Reloading comes first, so when clearing these controls raises their change handlers,
            // ApplyFilters runs over the fresh list.
            SearchBox.Text = "";
            FormatFilterBox.SelectedIndex = 0;
        }

        private void SessionGrid_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click shows the selected session
            ViewButton_Click(sender, e);
        }

        private void ViewButton_Click(object sender, RoutedEventArgs e)
        {
            var selected = SessionGrid.SelectedItem as SessionInfo;
            if (selected == null)
            {
                Notify.Info("Please select a session to view.", "No Selection");
                return;
            }
            
            Logger.Log($"[SessionManager] User selected session: {selected.SessionName} ({selected.Format})");
            SelectedSession = selected;
            // Setting DialogResult ends the modal loop, so ShowDialog returns true.
            DialogResult = true;
            Close();
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var selected = SessionGrid.SelectedItem as SessionInfo;
            if (selected == null)
            {
                Notify.Info("Please select a session to delete.", "No Selection");
                return;
            }
            
            var result = KolateMessageBox.Show(
                $"Delete session '{selected.SessionName}'?\n\n" +
                $"Format: {selected.Format}\n" +
                $"Pages: {selected.PageCount}\n" +
                $"Items: {selected.ItemCount}\n\n" +
                $"This action cannot be undone.",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
                
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // Delete all clips from this session
                    foreach (var clipId in selected.ClipIds)
                    {
                        // Clips are removed one at a time; if one call throws, the earlier
                        // deletions stay and the remaining clips are skipped.
                        _db.DeleteClipById(clipId);
                    }
                    
                    Logger.Log($"[SessionManager] Deleted session: {selected.SessionName} ({selected.ClipIds.Count} clips)");
                    LoadSessions(); // Reload
                    Notify.Success($"Session '{selected.SessionName}' deleted successfully.", "Deleted");
                }
                catch (Exception ex)
                {
                    Logger.Log($"[SessionManager] ERROR deleting session: {ex.Message}");
                    KolateMessageBox.Show($"Error deleting session: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            var selected = SessionGrid.SelectedItem as SessionInfo;
            if (selected == null)
            {
                Notify.Info("Please select a session to export.", "No Selection");
                return;
            }

            // A selection is required, but only this notice is shown; no data is written.
            Notify.Info("Export functionality coming soon!\n\nThis will allow you to export session data as:\n• JSON (metadata + file paths)\n• CSV (spreadsheet format)\n• Archive (with actual files)", "Export Feature");
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // A false result tells the caller that SelectedSession was not set.
            DialogResult = false;
            Close();
        }
    }
}
