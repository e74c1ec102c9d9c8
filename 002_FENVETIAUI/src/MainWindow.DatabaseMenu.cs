/*
 * Handles the main window's database-menu commands. Production Mode is switched by writing or
 * deleting a flag file, and the database location is switched by saving a folder pointer. Both
 * changes only take effect after a restart, which the user can trigger at once. Merge Database
 * copies rows and their media files from another store's database into this one, renumbering pages
 * so they follow the existing ones. Other handlers open the setup and data-collation windows. A
 * half-second timer keeps the Apply button's colour in step with unsaved edits in the focused
 * container.
 */
using FENVETIA.Core.Config;
using FENVETIA.Core.Security;
using FENVETIA.Core.Storage;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Dialogs;
using FENVETIA.UI.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace FENVETIA.UI
{
    public partial class MainWindow : Window, INotifyPropertyChanged, IComponentConnector, IStyleConnector
    {
        /// <summary>
        /// The flag file's presence is the whole setting. This handler only writes or removes it,
        /// and nothing changes in the running process.
        /// </summary>
        private void OnProductionMode(object sender, RoutedEventArgs e)
        {
            try
            {
                // The menu item's check mark has already flipped on click, so an unregistered
                // build puts it back to the mode currently in force before refusing.
                if (!_registered)
                {
                    ProductionModeMenuItem.IsChecked = FenvetiaLimits.ProductionMode;
                    Notify.Info("Production Mode is available in the registered edition of Kolate.", "Production Mode");
                    return;
                }
                // The check mark after the click is the state the user is asking for.
                bool requested = ProductionModeMenuItem.IsChecked;
                string productionFlagPath = FenvetiaLimits.ProductionFlagPath;
                // Creating the parent folder first keeps WriteAllText from failing the first time
                // the flag is set.
                Directory.CreateDirectory(Path.GetDirectoryName(productionFlagPath)!);
                if (requested)
                {
                    File.WriteAllText(productionFlagPath, "production");
                }
                else if (File.Exists(productionFlagPath))
                {
                    File.Delete(productionFlagPath);
                }
                // The new limits are read only at start-up, so the user is offered a relaunch.
                // Answering No leaves the file changed but the session unchanged.
                if (KolateMessageBox.Show((requested ? "Production Mode requested (40 URLs / 30 sounds per page)." : "Production Mode switched off (development capacities).") + Environment.NewLine + Environment.NewLine + "It activates on restart. Restart Kolate now?", "Production Mode", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // MainModule can be null. In that case no new instance is launched, but the
                    // app still shuts down below.
                    string? fileName = Process.GetCurrentProcess().MainModule?.FileName;
                    if (!string.IsNullOrWhiteSpace(fileName))
                    {
                        using Process? process = Process.Start(new ProcessStartInfo(fileName)
                        {
                            UseShellExecute = true
                        });
                    }
                    Application.Current.Shutdown();
                }
            }
            catch (Exception ex)
            {
                // A failure after the file was written leaves the flag in its new state, so it
                // will still apply on the next start.
                Logger.Log("[ProductionMode] failed: " + ex.Message);
                KolateMessageBox.Show("Production Mode failed: " + ex.Message, "Production Mode", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// The setup window is modal. A failure here is only logged, and no message is shown to the
        /// user.
        /// </summary>
        private void OnSetupLimits(object sender, RoutedEventArgs e)
        {
            try
            {
                new SetupWindow
                {
                    Owner = this
                }.ShowDialog();
            }
            catch (Exception ex)
            {
                Logger.Log("[Setup] Setup Limits failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies every row of another database's Clips table into this one inside a single
        /// transaction. Rows whose stored file is already known here are skipped, and media files
        /// are copied from the ClipboardStore folder beside the chosen file.
        /// </summary>
        private void OnMergeDatabase(object sender, RoutedEventArgs e)
        {
            List<string> Cols(SqliteConnection c)
            {
                List<string> names = new List<string>();
                using SqliteCommand pragma = c.CreateCommand();
                pragma.CommandText = "PRAGMA table_info(Clips);";
                using SqliteDataReader info = pragma.ExecuteReader();
                while (info.Read())
                {
                    names.Add(info.GetString(1));
                }
                return names;
            }
            // A separator is appended to the base before the prefix test so that a sibling folder
            // does not count as inside. For example, base "D:\Store" becomes "D:\Store\", which
            // "D:\Store2\a.png" does not start with. The test ignores case.
            bool Within(string baseDir, string path)
            {
                string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    Title = "Merge Database - pick the OTHER data store's fenvetia.db",
                    Filter = "Kolate database (fenvetia.db)|fenvetia.db|SQLite database (*.db)|*.db",
                    CheckFileExists = true
                };
                // Cancelling the picker ends the merge with nothing changed.
                if (openFileDialog.ShowDialog(this) != true)
                {
                    return;
                }
                string fileName = openFileDialog.FileName;
                string dbPath = GetDbPath();
                // Full paths are compared, ignoring case, so a relative or differently cased path
                // to the current database is still refused.
                if (string.Equals(Path.GetFullPath(fileName), Path.GetFullPath(dbPath), StringComparison.OrdinalIgnoreCase))
                {
                    Notify.Info("That is THIS database - pick the copy from the other computer.", "Merge Database");
                    return;
                }
                // The source media folder is expected next to the chosen fenvetia.db.
                string sourceStore = Path.Combine(Path.GetDirectoryName(fileName) ?? "", "ClipboardStore");
                // Copied files always land in the ClipboardStore of the current data root,
                // whatever folder the source came from.
                string destination = Path.Combine(DataRoot.Path, "ClipboardStore");
                Directory.CreateDirectory(destination);
                // If the user continues without a source store, rows are still merged, but the
                // file-copy branch below is never entered.
                if (!Directory.Exists(sourceStore) && KolateMessageBox.Show("No ClipboardStore folder found beside the chosen fenvetia.db.\nRecords will merge, but their FILES cannot be copied - continue anyway?", "Merge Database", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }
                if (KolateMessageBox.Show("Merge INTO this database:\n\n  " + fileName + "\n\nItems and files are ADDED here; duplicates are skipped; pages of matching sessions continue after your last page. The source database is opened read-only and never changed.\n\nProceed?", "Merge Database", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
                int imported = 0;
                int duplicates = 0;
                int filesCopied = 0;
                int filesMissing = 0;
                using SqliteConnection source = new SqliteConnection(new SqliteConnectionStringBuilder
                {
                    DataSource = fileName,
                    Mode = SqliteOpenMode.ReadOnly
                }.ToString());
                Db.OpenKeyed(source);
                using SqliteConnection target = new SqliteConnection(new SqliteConnectionStringBuilder
                {
                    DataSource = dbPath
                }.ToString());
                Db.OpenKeyed(target);
                // Only columns that exist in both tables are carried over, and Id is left out so
                // the target assigns fresh keys. Columns found on only one side are dropped from
                // the insert.
                List<string> columns = (from c in Cols(source).Intersect(Cols(target), StringComparer.OrdinalIgnoreCase)
                                        where !string.Equals(c, "Id", StringComparison.OrdinalIgnoreCase)
                                        select c).ToList();
                string columnList = string.Join(", ", columns);
                // Collects the path below "\ClipboardStore\" for every target row, from both
                // FullPath and Path. This relative path is the duplicate key. For example,
                // "C:\Data\ClipboardStore\img\a.png" yields "img\a.png". Paths without that
                // backslash-delimited segment contribute nothing.
                HashSet<string> knownFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (SqliteCommand command = target.CreateCommand())
                {
                    command.CommandText = "SELECT FullPath, Path FROM Clips;";
                    using SqliteDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        string[] storedPaths = new string[2]
                        {
                            (!reader.IsDBNull(0)) ? reader.GetString(0) : "",
                            (!reader.IsDBNull(1)) ? reader.GetString(1) : ""
                        };
                        foreach (string storedPath in storedPaths)
                        {
                            int index = storedPath.IndexOf("\\ClipboardStore\\", StringComparison.OrdinalIgnoreCase);
                            if (index >= 0)
                            {
                                knownFiles.Add(storedPath.Substring(index + "\\ClipboardStore\\".Length));
                            }
                        }
                    }
                }
                Dictionary<string, int> lastPage = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                using (SqliteCommand command = target.CreateCommand())
                {
                    command.CommandText = "SELECT Session, Format, MAX(PageNumber) FROM Clips GROUP BY Session, Format;";
                    using SqliteDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        lastPage[reader.GetString(0) + "\u0001" + reader.GetString(1)] = (reader.IsDBNull(2) ? 0 : reader.GetInt32(2));
                    }
                }
                // All source rows are buffered before the write transaction starts. The ORDER BY
                // makes new page numbers follow the source page order within each session and
                // format.
                List<Dictionary<string, object?>> rows = new List<Dictionary<string, object?>>();
                using (SqliteCommand command = source.CreateCommand())
                {
                    command.CommandText = "SELECT " + columnList + " FROM Clips ORDER BY Session, Format, PageNumber, Id;";
                    using SqliteDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        Dictionary<string, object?> row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                        for (int j = 0; j < columns.Count; j++)
                        {
                            // The reader's columns line up with the columns list by position,
                            // because the SELECT was built from that list. NULL cells are stored
                            // as null.
                            row[columns[j]] = ((!reader.IsDBNull(j)) ? reader.GetValue(j) : null);
                        }
                        rows.Add(row);
                    }
                }
                using SqliteTransaction transaction = target.BeginTransaction();
                // Maps each source page (session, format, old page) to the page it gets in the
                // target, so rows that shared a page stay together.
                Dictionary<string, int> pageMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (Dictionary<string, object?> clip in rows)
                {
                    clip.TryGetValue("FullPath", out object? fullPathValue);
                    string fullPath = (fullPathValue as string) ?? "";
                    clip.TryGetValue("Path", out object? pathValue);
                    string plainPath = pathValue as string ?? "";
                    // FullPath is preferred, and Path is used only when FullPath is blank.
                    string originalPath = (string.IsNullOrWhiteSpace(fullPath) ? plainPath : fullPath);
                    int storeIndex = originalPath.IndexOf("\\ClipboardStore\\", StringComparison.OrdinalIgnoreCase);
                    string relativePath = ((storeIndex >= 0) ? originalPath.Substring(storeIndex + "\\ClipboardStore\\".Length) : "");
                    // Duplicates are judged only by the relative store path. Rows with no store
                    // path are never skipped.
                    if (relativePath.Length > 0 && knownFiles.Contains(relativePath))
                    {
                        duplicates++;
                        continue;
                    }
                    // Without a source store folder, no copy is attempted and the miss is not
                    // counted.
                    if (relativePath.Length > 0 && Directory.Exists(sourceStore))
                    {
                        string sourceFileName = Path.Combine(sourceStore, relativePath);
                        string targetFile = Path.Combine(destination, relativePath);
                        try
                        {
                            // Both containment checks reject relative paths such as "..\x" that
                            // would leave either store. Such rows, like rows whose source file is
                            // absent, count as missing but are still inserted.
                            if (Within(sourceStore, sourceFileName) && Within(destination, targetFile) && File.Exists(sourceFileName))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(targetFile)!);
                                // A same-named target file is treated as the same file when its
                                // plain length matches the source. Otherwise a free name is
                                // searched for: "img\a.png" becomes "img\a_m2.png", then
                                // "img\a_m3.png", and so on. The row is re-pointed to the new name
                                // through relativePath.
                                if (File.Exists(targetFile) && MediaVault.PlainLength(targetFile) != MediaVault.PlainLength(sourceFileName))
                                {
                                    string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(relativePath);
                                    string extension = Path.GetExtension(relativePath);
                                    string relativeDir = Path.GetDirectoryName(relativePath) ?? "";
                                    int suffix = 2;
                                    do
                                    {
                                        string directory = relativeDir;
                                        relativePath = Path.Combine(directory, $"{fileNameWithoutExtension}_m{suffix++}{extension}");
                                    }
                                    while (File.Exists(Path.Combine(destination, relativePath)));
                                    targetFile = Path.Combine(destination, relativePath);
                                }
                                // When an equal-length file already exists, nothing is copied and
                                // the row simply points at that file. It is not counted as copied.
                                if (!File.Exists(targetFile))
                                {
                                    MediaVault.CopyIn(sourceFileName, targetFile, false);
                                    filesCopied++;
                                }
                            }
                            else
                            {
                                filesMissing++;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("[Merge] File copy failed for '" + relativePath + "': " + ex.Message);
                            filesMissing++;
                        }
                    }
                    // Rows with a store path are re-pointed into this data root. Other rows keep
                    // their original FullPath. Values for columns outside the shared list never
                    // reach the INSERT.
                    string mergedPath = ((relativePath.Length > 0) ? Path.Combine(destination, relativePath) : fullPath);
                    clip["FullPath"] = mergedPath;
                    // Path is overwritten with the same location only when both schemas have it,
                    // so the two path columns agree after the merge.
                    if (!string.IsNullOrWhiteSpace(mergedPath) && columns.Contains("Path", StringComparer.OrdinalIgnoreCase))
                    {
                        clip["Path"] = mergedPath;
                    }
                    clip.TryGetValue("Session", out object? sessionValue);
                    string session = (sessionValue as string) ?? "";
                    clip.TryGetValue("Format", out object? formatValue);
                    string format = (formatValue as string) ?? "";
                    // A missing or NULL page number is treated as page 1.
                    int pageNumber = ((clip.TryGetValue("PageNumber", out object? pageValue) && pageValue != null) ? Convert.ToInt32(pageValue) : 1);
                    string groupKey = session + "\u0001" + format;
                    string pageKey = $"{groupKey}\u0001{pageNumber}";
                    // The first time a source page is seen, it takes the target's last page plus
                    // one and advances that counter. For example, if the target's session "A"/TXT
                    // ends at page 5, source pages 1, 1, 2 become 6, 6, 7. A session new to the
                    // target starts at page 1.
                    if (!pageMap.TryGetValue(pageKey, out var newPage))
                    {
                        int nextPage = ((lastPage.TryGetValue(groupKey, out var lastKnown) ? lastKnown : 0) + 1);
                        lastPage[groupKey] = nextPage;
                        newPage = (pageMap[pageKey] = nextPage);
                    }
                    clip["PageNumber"] = newPage;
                    using SqliteCommand insert = target.CreateCommand();
                    insert.Transaction = transaction;
                    insert.CommandText = $"INSERT INTO Clips ({columnList}) VALUES ({string.Join(", ", columns.Select((string c) => "$" + c))});";
                    foreach (string column in columns)
                    {
                        // Null cells and absent keys are bound as DBNull so SQLite stores NULL.
                        insert.Parameters.AddWithValue("$" + column, (clip.TryGetValue(column, out object? cell) && cell != null) ? cell : DBNull.Value);
                    }
                    insert.ExecuteNonQuery();
                    if (relativePath.Length > 0)
                    {
                        // Registering the path makes later source rows pointing at the same file
                        // count as duplicates within this same merge.
                        knownFiles.Add(relativePath);
                    }
                    imported++;
                }
                // An exception before this point disposes the transaction uncommitted, so no rows
                // are added. Files already copied into the store stay there.
                transaction.Commit();
                // Reloads the session list and drops the in-memory grid state, then rebuilds it,
                // so merged pages show without a restart.
                LoadSessionDropdown("TXT");
                CCCollection.Clear();
                _live.Clear();
                _recall.Clear();
                _grid.Clear();
                BuildContainers();
                RepaintGrid();
                // The missing-file line is added only when some files could not be copied.
                string summary = $"Merge complete.\n\n  Items imported: {imported}\n  Duplicates skipped: {duplicates}\n" + $"  Files copied: {filesCopied}";
                string withMissing;
                if (filesMissing > 0)
                {
                    string head = summary;
                    withMissing = $"{head}\n  Files not found in source: {filesMissing}";
                }
                else
                {
                    withMissing = summary;
                }
                string message = withMissing;
                Logger.Log("[Merge] " + message.Replace("\n", " "));
                KolateMessageBox.Show(message, "Merge Database", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                // The status strip shows the short form, without the missing-file count.
                StatusStrip.Text = $"Merge: {imported} imported, {duplicates} duplicates skipped, {filesCopied} files copied";
            }
            catch (Exception ex2)
            {
                Logger.Log("[Merge] ERROR: " + ex2.Message);
                KolateMessageBox.Show("Merge failed: " + ex2.Message, "Merge Database", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Saves a pointer to the folder that holds the whole data set. Existing data is not moved,
        /// and the new folder is used only after a restart.
        /// </summary>
        private void OnDatabaseLocation(object sender, RoutedEventArgs e)
        {
            try
            {
                string current = DataRoot.Path;
                using (System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = "Choose the folder that holds the COMPLETE Kolate data set (fenvetia.db, ClipboardStore, sheets, classifications, Exports). Use 'Make New Folder' to create one.",
                    UseDescriptionForTitle = true,
                    ShowNewFolderButton = true,
                    SelectedPath = (Directory.Exists(current) ? current : DataRoot.DefaultPath)
                })
                {
                    string chosen;
                    // Cancelling the dialog does not simply abort. It offers a reset to the
                    // default location, which is represented here by an empty string.
                    if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        chosen = (folderBrowserDialog.SelectedPath ?? "").Trim();
                    }
                    else
                    {
                        if (KolateMessageBox.Show("No folder chosen." + Environment.NewLine + Environment.NewLine + "Return the database location to the DEFAULT?" + Environment.NewLine + DataRoot.DefaultPath, "Database Location", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        {
                            return;
                        }
                        chosen = "";
                    }
                    // Picking the folder already in use changes nothing and skips the restart
                    // prompt.
                    if (string.Equals(chosen, current, StringComparison.OrdinalIgnoreCase))
                    {
                        StatusStrip.Text = "Database location unchanged.";
                        return;
                    }
                    if (chosen.Length > 0)
                    {
                        // The folder is created, or confirmed, and then checked, so a path that
                        // cannot exist stops the change before the pointer is saved.
                        Directory.CreateDirectory(chosen);
                        if (!Directory.Exists(chosen))
                        {
                            throw new IOException("The folder could not be created: " + chosen);
                        }
                    }
                    // An empty choice is passed as null, which the message below presents as the
                    // default path.
                    DataRoot.SetPointer(chosen.Length == 0 ? null : chosen);
                    if (KolateMessageBox.Show("Database location saved:" + Environment.NewLine + ((chosen.Length == 0) ? DataRoot.DefaultPath : chosen) + Environment.NewLine + Environment.NewLine + "Kolate must restart to use it. Move/copy your existing data folder there first if you want to carry the current database along." + Environment.NewLine + Environment.NewLine + "Restart Kolate now?", "Database Location", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    {
                        // The relaunch mirrors Production Mode: start a new instance when the
                        // executable path is known, then shut down either way.
                        string? fileName = Process.GetCurrentProcess().MainModule?.FileName;
                        if (!string.IsNullOrWhiteSpace(fileName))
                        {
                            using Process? process = Process.Start(new ProcessStartInfo(fileName)
                            {
                                UseShellExecute = true
                            });
                        }
                        Application.Current.Shutdown();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[DbLocation] failed: " + ex.Message);
                KolateMessageBox.Show("Database Location failed: " + ex.Message, "Database Location", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Keeps a single Data Collation window. An existing loaded one is restored from minimized
        /// and brought forward instead of opening a second.
        /// </summary>
        private void DataCollation_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FENVETIA.UI.DataCollation.DataCollationWindow? dataCollationWindow = Application.Current.Windows.OfType<FENVETIA.UI.DataCollation.DataCollationWindow>().FirstOrDefault();
                if (dataCollationWindow != null && dataCollationWindow.IsLoaded)
                {
                    if (dataCollationWindow.WindowState == WindowState.Minimized)
                    {
                        dataCollationWindow.WindowState = WindowState.Normal;
                    }
                    dataCollationWindow.Activate();
                    return;
                }
                // The window is modeless with this window as owner, so the main window stays
                // usable.
                dataCollationWindow = new FENVETIA.UI.DataCollation.DataCollationWindow
                {
                    Owner = this
                };
                dataCollationWindow.Show();
                Logger.Log("[Collation] Data Collation window opened");
            }
            catch (Exception ex)
            {
                Logger.Log($"[Collation] open failed: {ex}");
                KolateMessageBox.Show("Could not open Data Collation:\n\n" + ex.Message, "Kolate", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Calling this again does nothing once the timer exists. The timer polls every 500 ms on
        /// the UI thread because there is no edit event to react to.
        /// </summary>
        private void StartApplyIndicatorWatchdog()
        {
            if (_applyIndicatorTimer != null)
            {
                return;
            }
            _applyIndicatorTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500.0)
            };
            _applyIndicatorTimer.Tick += delegate
            {
                UpdateApplyIndicator();
            };
            _applyIndicatorTimer.Start();
        }

        /// <summary>
        /// Each preview type reports edits differently. A TextBox keeps its saved text in Tag, a
        /// RichTextBox keeps a bool dirty flag in Tag, and the HTML editor exposes IsDirty. Any
        /// other content is never treated as dirty.
        /// </summary>
        private void UpdateApplyIndicator()
        {
            try
            {
                if (ApplyBtn == null)
                {
                    return;
                }
                bool isDirty = false;
                object? content = _focusedContainer?.PreviewHost?.Content;
                if (content is TextBox textBox)
                {
                    // Ordinal comparison means any change, even in letter case, marks the text as
                    // dirty. For example, Tag "abc" against Text "Abc" lights the button.
                    isDirty = !string.Equals(textBox.Tag as string, textBox.Text, StringComparison.Ordinal);
                }
                else if (content is RichTextBox richTextBox)
                {
                    if (richTextBox.Tag is bool dirtyFlag)
                    {
                        isDirty = dirtyFlag;
                    }
                }
                else if (content is FENVETIA.UI.Preview.HtmlEditPreview htmlEditPreview)
                {
                    isDirty = htmlEditPreview.IsDirty;
                }
                if (isDirty)
                {
                    ApplyBtn.Background = Brushes.LimeGreen;
                    ApplyBtn.ToolTip = "Unsaved edits in the focused container — press Apply to save them";
                }
                else
                {
                    // ClearValue hands the background back to the style or default instead of
                    // setting a fixed colour.
                    ApplyBtn.ClearValue(Control.BackgroundProperty);
                    ApplyBtn.ToolTip = "Apply pending changes|Confirm edits and deletes";
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, and the timer keeps running, so the next tick tries
                // again.
                Logger.Log("[ApplyIndicator] " + ex.Message);
            }
        }
    }
}
