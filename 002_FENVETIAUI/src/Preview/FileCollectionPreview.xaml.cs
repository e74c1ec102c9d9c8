/*
 * Shows a list of file paths, read as a JSON string array, as rows with an icon, a size and a flag
 * for whether the file exists, and lets the user open, copy or rename those files. LoadBytes
 * stores the array in _paths, and BuildRows turns each path into a FileRow in _rows, which the
 * list control is bound to. The toolbar handlers select rows by their IsChecked and Exists flags.
 * Renaming shows a modal grid, moves the files on disk, remaps _paths and rebuilds the rows, and
 * if BackingFilePath is set it writes the new array back as JSON. Each FileRow reads the disk only
 * when it is built, so the rows show the files as they were at the last BuildRows.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FENVETIA.Core.Utils;
using FENVETIA.Core.Security;
using FENVETIA.UI.Services;

namespace FENVETIA.UI.Preview
{
    // Displays a Collection's results: each row is a file PATH (links),
    // double-click opens it in its DEFAULT app instead of showing its
    // content. Not editable - its bytes are just the path list.
    public partial class FileCollectionPreview : UserControl, IPreviewPane
    {
        /// <summary>
        /// The one collection bound to List; BuildRows clears and refills this same instance rather
        /// than replacing it.
        /// </summary>
        private readonly ObservableCollection<FileRow> _rows = new ObservableCollection<FileRow>();
        /// <summary>
        /// Keeps the loaded order; renaming maps entries in place, so the array that is saved keeps
        /// the same order as the one loaded.
        /// </summary>
        private string[] _paths = Array.Empty<string>();
        public string Title        { get; private set; } = "(files)";
        /// <summary>
        /// Always null: this pane never produces edited content.
        /// </summary>
        public byte[]? EditedBytes => null;

        // The vault file this preview was opened from
        public string? BackingFilePath { get; set; }
        public FileCollectionPreview()
        {
            InitializeComponent();
            Loaded += (_, __) => Logger.Log($"[FileCollectionPreview.Loaded] Items={List?.Items?.Count}");
        }

        /// <summary>
        /// The second parameter is ignored. A JSON literal null falls back to an empty array, which
        /// gives a title of "0 file(s)" and no rows.
        /// </summary>
        public void LoadBytes(byte[] bytes, string _)
        {
            Logger.Log($"[FileCollectionPreview.LoadBytes] bytes={bytes?.Length ?? 0}");
            string[] paths = JsonSerializer.Deserialize<string[]>(bytes) ?? Array.Empty<string>();
            _paths = paths;
            Title  = $"{paths.Length} file(s)";
            BuildRows(paths);
            List.ItemsSource = _rows;
            Logger.Log($"[FileCollectionPreview.LoadBytes] rows={_rows.Count}");
        }

        private void OnCopyPath(object s, RoutedEventArgs e)
        {
            // Copies only the row that is selected in the list, not the checked rows.
            if (List.SelectedItem is FileRow row) Clipboard.SetText(row.FullPath);
        }

        private void OnOpenFolder(object s, RoutedEventArgs e)
        {
            if (List.SelectedItem is not FileRow row) return;
            var dir = Path.GetDirectoryName(row.FullPath);
            // Opens Explorer on the containing folder. Nothing happens when the path has no
            // directory part or the folder is gone.
            if (dir != null && Directory.Exists(dir)) Process.Start("explorer.exe", dir);
        }

        private void OnOpenFile(object s, MouseButtonEventArgs e)
        {
            // The handler sees every mouse click, so the ClickCount filter makes only a double
            // click open the file.
            if (e.ClickCount != 2) return;
            if (List.SelectedItem is not FileRow row) return;
            // Existence is tested on the listed path, and only then is the path passed through
            // MediaVault.PlainPath. UseShellExecute lets the shell pick the associated
            // application.
            if (File.Exists(row.FullPath))
                Process.Start(new ProcessStartInfo(MediaVault.PlainPath(row.FullPath)) { UseShellExecute = true });
        }

        // ── Open All / Sel ─────────────────────────────────────────────────────
        private void OpenAllBtn_Click(object s, RoutedEventArgs e)
            => OpenFiles(_rows.Where(r => r.Exists), "Open All Results");

        private void OpenSelBtn_Click(object s, RoutedEventArgs e)
        {
            // Checked rows whose file is missing are dropped without notice; the message shows
            // only when no row is both checked and present.
            var checkedRows = _rows.Where(r => r.IsChecked && r.Exists).ToList();
            if (checkedRows.Count == 0) { Notify.Info("No files are checked.", "Open Sel"); return; }
            OpenFiles(checkedRows, "Open Sel Results");
        }

        /// <summary>
        /// Launches each row through the shell and counts attempts against successes. A message
        /// appears only if at least one launch threw.
        /// </summary>
        private void OpenFiles(IEnumerable<FileRow> rows, string caption)
        {
            int opened = 0, attempted = 0;
            var errors = new List<string>();

            foreach (var row in rows)
            {
                // Checked again here because OpenFiles accepts any sequence of rows, not only
                // pre-filtered ones.
                if (!row.Exists) continue;
                attempted++;
                try
                {
                    Process.Start(new ProcessStartInfo(MediaVault.PlainPath(row.FullPath)) { UseShellExecute = true });
                    opened++;
                }
                catch (Exception ex)
                {
                    errors.Add($"{Path.GetFileName(row.FullPath)}: {ex.Message}");
                }
            }

            if (errors.Any())
            {
                var summary = $"Opened {opened}/{attempted} files successfully.\n\nErrors:\n" +
                              string.Join("\n", errors.Take(5));
                // At most five errors are listed. For example, 7 failures list 5 and then add "…
                // and 2 more errors."
                if (errors.Count > 5) summary += $"\n… and {errors.Count - 5} more errors.";
                KolateMessageBox.Show(summary, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void SelToCbBtn_Click(object s, RoutedEventArgs e)
        {
            // Puts the actual files on the clipboard (ready to paste), like
            // Explorer's Ctrl+C.
            var paths = _rows.Where(r => r.IsChecked).Select(r => r.FullPath).Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
            if (paths.Length == 0) { Notify.Info("No files are checked.", "Sel To CB"); return; }
            // SetFileDropList needs a StringCollection. The checked paths are passed through
            // MediaVault.PlainPaths first, and those results are what goes on the clipboard.
            var col = new StringCollection();
            foreach (var p in MediaVault.PlainPaths(paths)) col.Add(p);
            Clipboard.SetFileDropList(col);
        }

        // Gather the rows the user checked, then hand off to the modal.
        private void RenameSelBtn_Click(object s, RoutedEventArgs e)
        {
            var rows = _rows.Where(r => r.IsChecked).ToList();
            if (rows.Count == 0)
            {
                Notify.Info("No files are checked.\n\nTick the files to rename first.", "Rename Sel");
                return;
            }
            var missing = rows.Where(r => !r.Exists).ToList();
            // Checked rows whose file is already gone (moved/renamed externally) -
            // renaming one would throw FileNotFound for every remaining file.
            if (missing.Count > 0)
            {
                KolateMessageBox.Show(
                    "These checked files no longer exist and cannot be renamed:\n\n  " +
                    string.Join("\n  ", missing.Select(m => m.Name).Take(8)) +
                    (missing.Count > 8 ? $"\n  … and {missing.Count - 8} more" : "") +
                    "\n\nUntick them and try again.",
                    "Rename Sel", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // NewName starts as the current name, so a row left untouched in the grid counts as
            // unchanged later.
            var entries = rows.Select(r => new RenameEntry
            {
                FullPath    = r.FullPath,
                CurrentName = r.Name,
                NewName     = r.Name,
            }).ToList();

            // With add, delete and sort turned off, the grid rows stay in one-to-one order with
            // entries, which the apply loop relies on.
            var grid = new DataGrid
            {
                ItemsSource         = entries,
                AutoGenerateColumns = false,
                CanUserAddRows      = false,
                CanUserDeleteRows   = false,
                CanUserReorderColumns = false,
                CanUserSortColumns  = false,
                HeadersVisibility   = DataGridHeadersVisibility.Column,
                Margin              = new Thickness(10, 6, 10, 6),
            };
            grid.Columns.Add(new DataGridTextColumn
            {
                Header    = "Current name",
                Binding   = new System.Windows.Data.Binding(nameof(RenameEntry.CurrentName)),
                IsReadOnly = true,
                Width     = new DataGridLength(1, DataGridLengthUnitType.Star),
            });
            // With PropertyChanged, each keystroke is written to NewName instead of waiting for
            // the cell to lose focus.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header  = "New name",
                Binding = new System.Windows.Data.Binding(nameof(RenameEntry.NewName))
                          { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
                Width   = new DataGridLength(1, DataGridLengthUnitType.Star),
            });

            var okBtn = new Button { Content = "OK", Width = 90, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            var caBtn = new Button { Content = "Cancel", Width = 90, IsCancel = true };

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(10, 0, 10, 10),
                Children = { okBtn, caBtn },
            };

            // The buttons and the hint are docked before the grid is added, so the grid, as the
            // last child, fills the space that is left.
            var content = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Bottom);
            content.Children.Add(buttons);

            var hint = new TextBlock
            {
                Text = "Edit the New name column, then press OK. Files are renamed in their own folders; "
                     + "a missing extension keeps the original one.",
                TextWrapping = TextWrapping.Wrap,
                Foreground   = System.Windows.Media.Brushes.Gray,
                Margin       = new Thickness(10, 8, 10, 0),
            };
            DockPanel.SetDock(hint, Dock.Top);
            content.Children.Add(hint);
            content.Children.Add(grid);

            // Height grows by 26 per entry from a base of 170, capped at 560. For example, 3
            // entries give 248, and 20 entries (690) are capped to 560.
            var dlg = new Window
            {
                Title   = $"Rename {entries.Count} file(s)",
                Width   = 640,
                Height  = Math.Min(560, 170 + entries.Count * 26),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner   = Window.GetWindow(this),
                Content = content,
            };
            // CommitEdit runs first so that a cell still in edit mode is written to its entry
            // before the dialog closes. Cancel closes through IsCancel without setting true.
            okBtn.Click += (_, __) => { grid.CommitEdit(DataGridEditingUnit.Row, true); dlg.DialogResult = true; };

            // A closed or cancelled dialog gives false, and in that case nothing is renamed.
            if (dlg.ShowDialog() != true) return;

            // ── Apply ────────────────────────────────────────────────────────
            var bad = Path.GetInvalidFileNameChars();
            int renamed = 0, unchanged = 0;
            var errors = new List<string>();

            // Maps each old full path to its new one, ignoring case, so the lookup into _paths
            // below matches paths whose case differs.
            var pathMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries)
            {
                var nn = (entry.NewName ?? "").Trim();
                // An empty or blank name means "leave as is". The comparison is ordinal, so a
                // change of case alone ("a.txt" to "A.txt") still counts as a rename.
                if (nn.Length == 0 || string.Equals(nn, entry.CurrentName, StringComparison.Ordinal))
                { unchanged++; continue; }

                // The invalid characters include the directory separators, so a new name cannot
                // move a file into another folder.
                if (nn.IndexOfAny(bad) >= 0)
                { errors.Add($"{entry.CurrentName}: new name contains invalid characters"); continue; }

                // Typing "report" over "report.pdf" would silently strip the
                // extension (the file then loses its icon/association) - keep it.
                if (!Path.HasExtension(nn) && Path.HasExtension(entry.CurrentName))
                    nn += Path.GetExtension(entry.CurrentName);

                // The new path is built in the file's own folder. For example, "report" typed over
                // "report.pdf" becomes "report.pdf", while "report.txt" keeps its own .txt
                // extension.
                var newPath = Path.Combine(Path.GetDirectoryName(entry.FullPath) ?? "", nn);
                // The target is skipped when it is the same path apart from case, so a rename that
                // changes only case is not reported as a clash. Files renamed earlier in this loop
                // are already on disk and are caught here too.
                if (File.Exists(newPath) && !string.Equals(newPath, entry.FullPath, StringComparison.OrdinalIgnoreCase))
                { errors.Add($"{entry.CurrentName}: '{nn}' already exists in that folder"); continue; }

                try
                {
                    // Update the sheet paths too, otherwise reopening the
                    // collection later points at files that no longer exist:
                    // but ONLY after the rename actually succeeds (a path that
                    // wasn't renamed must not be recorded as if it was)
                    File.Move(entry.FullPath, newPath);
                    pathMap[entry.FullPath] = newPath;
                    renamed++;
                }
                catch (Exception ex) { errors.Add($"{entry.CurrentName}: {ex.Message}"); }
            }

            // Rebuild from the MAPPED paths: the files are already renamed on
            // disk while the sheet and grid still named the old paths.
            if (pathMap.Count > 0)
            {
                // Paths that were not renamed, or whose rename failed, pass through unchanged.
                _paths = _paths.Select(p => pathMap.TryGetValue(p, out var np) ? np : p).ToArray();
                BuildRows(_paths);
                // Clearing and then reassigning ItemsSource rebinds the list to the same, just
                // rebuilt, collection instance.
                List.ItemsSource = null;
                List.ItemsSource = _rows;
                Title = $"{_paths.Length} file(s)";

                // The list is written back only when there is a backing file. A failed write is
                // reported in the summary, and the files stay renamed on disk and in the list.
                if (!string.IsNullOrWhiteSpace(BackingFilePath))
                {
                    try
                    {
                        // Uses the same JSON string-array format that LoadBytes reads.
                        MediaVault.WriteAllBytes(BackingFilePath, JsonSerializer.SerializeToUtf8Bytes(_paths));
                        Logger.Log($"[FileCollectionPreview] Rename: sheet updated ({BackingFilePath})");
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"Collection sheet could not be updated: {ex.Message}");
                    }
                }
                else
                {
                    Logger.Log("[FileCollectionPreview] Rename: no BackingFilePath - sheet NOT persisted");
                }
            }

            // The summary lists up to eight problems, and its icon becomes a warning whenever
            // there is at least one error.
            KolateMessageBox.Show(
                $"Renamed {renamed} file(s)." +
                (unchanged > 0 ? $"  Unchanged: {unchanged}." : "") +
                (errors.Count > 0 ? "\n\nProblems:\n  " + string.Join("\n  ", errors.Take(8)) +
                    (errors.Count > 8 ? $"\n  … and {errors.Count - 8} more" : "") : ""),
                "Rename Sel", MessageBoxButton.OK, errors.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        /// <summary>
        /// One row of the rename dialog. Only NewName is edited; FullPath is the key used when the
        /// file is moved.
        /// </summary>
        private sealed class RenameEntry
        {
            public string FullPath    { get; set; } = "";
            public string CurrentName { get; set; } = "";
            public string NewName     { get; set; } = "";
        }

        /// <summary>
        /// Each new FileRow checks the file, reads its size and asks the shell for an icon, so the
        /// cost grows with the number of paths.
        /// </summary>
        private void BuildRows(string[] paths)
        {
            _rows.Clear();
            foreach (var p in paths)
                _rows.Add(new FileRow(p));
        }

        /// <summary>
        /// Only IsChecked raises change notifications. The other values are fixed at construction,
        /// so a later change on disk needs a new row to show.
        /// </summary>
        private sealed class FileRow : System.ComponentModel.INotifyPropertyChanged
        {
            public string         FullPath      { get; }
            public string         Name          => Path.GetFileName(FullPath);
            public long           SizeBytes     { get; }
            /// <summary>
            /// For example, 1536 bytes shows as "1.5 KB". A size of zero shows "—", both for a
            /// missing file and for an existing empty one.
            /// </summary>
            public string         SizeFormatted => SizeBytes != 0 ? $"{SizeBytes / 1024d:0.#} KB" : "—";
            public bool           Exists        { get; }
            public System.Windows.Media.Imaging.BitmapSource SmallIcon { get; }
            private bool _isChecked;
            public bool IsChecked
            {
                get => _isChecked;
                set
                {
                    // Raises PropertyChanged only on an actual change, so setting the same value
                    // again does not notify bindings.
                    if (_isChecked != value)
                    {
                        _isChecked = value;
                        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsChecked)));
                    }
                }
            }

            public FileRow(string path)
            {
                FullPath  = path;
                Exists    = File.Exists(path);
                if (Exists)
                {
                    // Plain length for sealed files - the ciphertext is larger,
                    // so listing the raw file would report the wrong size.
                    SizeBytes = MediaVault.IsSealedFile(path) ? MediaVault.PlainLength(path) : new FileInfo(path).Length;
                }
                else SizeBytes = 0;
                // An icon is requested even for a missing path; GetSmallIcon handles that case.
                SmallIcon = IconExtractor.GetSmallIcon(path);
            }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        }

        /// <summary>
        /// Converts a shell small icon into a WPF bitmap using shell32 and user32 calls.
        /// </summary>
        private static class IconExtractor
        {
            [DllImport("shell32.dll", CharSet = CharSet.Auto)]
            private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, out SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

            [DllImport("user32.dll", SetLastError = true)]
            private static extern bool DestroyIcon(IntPtr hIcon);

            private struct SHFILEINFO
            {
                public IntPtr hIcon;
                public int iIcon;
                public uint dwAttributes;
                /// <summary>
                /// These fixed string lengths have to match the native structure layout for the
                /// marshalled call to fill it correctly.
                /// </summary>
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
            }

            private const uint SHGFI_ICON = 0x000000100;
            private const uint SHGFI_SMALLICON = 0x000000001;
            private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;
            private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

            public static System.Windows.Media.Imaging.BitmapSource GetSmallIcon(string path)
            {
                uint flags = SHGFI_ICON | SHGFI_SMALLICON;
                // For a missing file, this flag makes the shell build the icon from the name and
                // the given attributes instead of opening the file.
                if (!File.Exists(path)) flags |= SHGFI_USEFILEATTRIBUTES;

                // The return value is not checked, so the result depends only on the hIcon that
                // the call leaves in shfi.
                SHGetFileInfo(path, FILE_ATTRIBUTE_NORMAL, out var shfi, (uint)Marshal.SizeOf(typeof(SHFILEINFO)), flags);
                
                try
                {
                    return System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                        shfi.hIcon,
                        System.Windows.Int32Rect.Empty,
                        System.Windows.Media.Imaging.BitmapSizeOptions.FromWidthAndHeight(16, 16));
                }
                finally
                {
                    // Releases the native icon handle whether the conversion succeeds or throws.
                    DestroyIcon(shfi.hIcon);
                }
            }
        }
    }
}
