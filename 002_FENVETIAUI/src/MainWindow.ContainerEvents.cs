using System;
using FENVETIA.UI.Containers;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FENVETIA.Core;
using FENVETIA.UI.Controls;
using FENVETIA.UI.Models;
using FENVETIA.Core.Config;
using FENVETIA.Core.Services;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Helpers;
using FENVETIA.UI.Services;

namespace FENVETIA.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Commits the title on Enter, then returns focus to the container being retitled. Other
        /// keys pass through untouched.
        /// </summary>
        private void Retitle_TitleKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Key.Enter and Key.Return are the same value in WPF, so this is a single check.
            if (e.Key != System.Windows.Input.Key.Enter && e.Key != System.Windows.Input.Key.Return)
                return;
            // Marked handled so the Enter goes no further than this handler.
            e.Handled = true;

            // Detach the handler before committing so it fires only once.
            TitleReminder.PreviewKeyDown -= Retitle_TitleKeyDown;

            try
            {
                EntriesConfirm_Click(EntriesConfirm, new RoutedEventArgs());
                Logger.Log("[NewPg] Return -> UPDATE PAGE committed");
            }
            catch (Exception ex)
            {
                // WHY Log + continue: a commit failure must not stop the focus hand-back below.
                Logger.Log($"[NewPg] UPDATE PAGE failed: {ex.Message}");
            }

            // Hand focus back to the container that was being edited, with its preview
            // text selected, once the commit has settled.
            var fc = _pendingRetitleContainer;
            // Background priority lets the layout and input work queued by the commit run first.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // With no pending container nothing is refocused. A failure here is swallowed so
                // it does not surface from the dispatcher.
                try { fc?.FocusPreviewTextSelectAll(); } catch { }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        // First real edit in the lane clears any validation tint so the user can see we've
        // reacted to their input.
        private void Retitle_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                // Detached first, so the tint is cleared on the first change only.
                TitleReminder.TextChanged -= Retitle_TextChanged;
                // ClearValue (not a hard colour) so the theme's own background comes back.
                CurrentEntryCard?.ClearValue(System.Windows.Controls.Border.BackgroundProperty);
                TitleReminder.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
            } catch { }
        }

        /// <summary>
        /// Stages the stored item under a readable name in a temp folder, then puts it on the
        /// clipboard according to CopyKind: file, zip, appendrow or appendcollection.
        /// </summary>
        private void AttachCopyFromFile(FENVETIA.UI.Containers.FormatContainer.RecallRequestEventArgs e, string fmt, string fullPath)
        {
            Logger.Log($"[MW.Attach] ENTRY kind='{e.CopyKind}' fmt={fmt} page={e.PageNumber} file={fullPath}");
            try
            {
                // Don't hand out the stored file itself - copy it into a staging folder under
                // a readable name. MediaVault.CopyOut writes the plain content of the stored
                // file, so nothing placed on the clipboard is in its stored form.
                string extDot = Path.GetExtension(fullPath);
                // Gives names like "yyyyMMdd_HHmmss_PNG_Page 3.png". Two copies in the same second
                // get the same name, which is why CopyOut overwrites.
                string stagedName = $"{DateTime.Now:yyyyMMdd_HHmmss}_{fmt}_Page {e.PageNumber}{extDot}";
                // fmt and the extension become part of a file name, so any character Windows
                // rejects there becomes '_'.
                foreach (char c in Path.GetInvalidFileNameChars()) stagedName = stagedName.Replace(c, '_');

                string dir  = FENVETIA.Core.Security.MediaVault.WorkDir(Path.Combine(Path.GetTempPath(), "FENVETIA_Clipboard"), "FENVETIA_Clipboard");
                Directory.CreateDirectory(dir);
                string stagedFile = Path.Combine(dir, stagedName);
                FENVETIA.Core.Security.MediaVault.CopyOut(fullPath, stagedFile, overwrite: true);

                // A null or unknown kind matches no branch. The file is still staged, but the
                // clipboard and status strip are left unchanged.
                var kind = (e.CopyKind ?? "").ToLowerInvariant();
                var paths = new System.Collections.Specialized.StringCollection();
                if (kind == "file")
                {
                    paths.Add(stagedFile);
                }
                else if (kind == "zip")
                {
                    // Zip the staged copy so the archive holds the same content as the file option.
                    var zipPath = Path.Combine(dir, Path.GetFileNameWithoutExtension(stagedName) + ".zip");
                    // ZipArchiveMode.Create opens the file as new and throws if it already exists.
                    // That happens when the same item is zipped twice within one second.
                    if (File.Exists(zipPath)) File.Delete(zipPath);
                    // The archive is only complete once disposed, so the zip must be closed before
                    // its path goes on the clipboard.
                    using (var zip = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create))
                    {
                        var entry = zip.CreateEntry(Path.GetFileName(stagedFile), System.IO.Compression.CompressionLevel.Optimal);
                        using var dst = entry.Open();
                        using var src = File.OpenRead(stagedFile);
                        src.CopyTo(dst);
                    }
                    paths.Add(zipPath);
                    Logger.Log($"[MW.Attach] zip created: {zipPath} exists={File.Exists(zipPath)} size={(File.Exists(zipPath) ? new FileInfo(zipPath).Length : 0)}");
                }
                // appendrow adds the item's text to the clipboard text as a new row;
                // appendcollection adds the file to the clipboard's file collection.
                else if (kind == "appendrow")
                {
                    // Binary formats have no text rows, so they are appended to the file
                    // collection instead.
                    bool isBinary = fmt is "PNG" or "BMP" or "GIF" or "PDF" or "WAV" or "MP3" or "SVG" or "JPEG" or "MIDI";
                    // fmt must match one of these upper-case names exactly; any other format is
                    // read as text.
                    if (isBinary)
                    {
                        var v1 = new System.Collections.Specialized.StringCollection();
                        // If reading the current list fails, the failure is ignored and the list
                        // holds only this file. Empty entries are dropped.
                        try { foreach (var p in System.Windows.Clipboard.GetFileDropList()) if (!string.IsNullOrEmpty(p)) v1.Add(p); } catch { }
                        v1.Add(stagedFile);
                        ClipboardSafe.TrySetFileDropList(v1);
                        StatusStrip.Text = $"{fmt} is not text - appended as a file collection instead ({v1.Count} file(s))";
                        return;
                    }

                    string existing = "";
                    try { existing = Clipboard.GetText(); } catch { }
                    // Read through MediaVault so the plain text is appended, not the stored form.
                    string tag = FENVETIA.Core.Security.MediaVault.ReadAllText(fullPath);
                    // Keep existing content untouched; the tag lands on its own trailing row.
                    string newContent = string.IsNullOrEmpty(existing) ? tag : existing.TrimEnd('\r', '\n') + "\r\n\r\n" + tag;
                    if (ClipboardSafe.TrySetText(newContent))
                        StatusStrip.Text = $"Appended {fmt} page {e.PageNumber} to the clipboard as a new row";
                    else
                        StatusStrip.Text = "Append (row): clipboard busy - try again";
                    return; // handled; skip the generic SetFileDropList below
                }
                else if (kind == "appendcollection")
                {
                    // READ the current file collection, ADD this item, WRITE the whole
                    // collection back.
                    var coll = new System.Collections.Specialized.StringCollection();
                    try { foreach (var p in System.Windows.Clipboard.GetFileDropList()) if (!string.IsNullOrEmpty(p)) coll.Add(p); } catch { }
                    // The staged file is added last, so it follows the files already in the
                    // collection.
                    coll.Add(stagedFile);
                    if (ClipboardSafe.TrySetFileDropList(coll))
                        StatusStrip.Text = $"Appended {fmt} page {e.PageNumber} to the clipboard file collection ({coll.Count} file(s))";
                    else
                        StatusStrip.Text = "Append (collection): clipboard busy - try again";
                    return;
                }
                // Only the file and zip kinds reach here; the append kinds have already returned.
                if (paths.Count > 0)
                {
                    var cbOk = FENVETIA.UI.Helpers.ClipboardSafe.TrySetFileDropList(paths);
                    if (cbOk)
                        StatusStrip.Text = $"Copied {fmt} page {e.PageNumber} to the clipboard as {(kind == "zip" ? "a zip" : "a file")}: {System.IO.Path.GetFileName(paths[0])}";
                    else
                        StatusStrip.Text = $"{fmt} copy: clipboard busy - try again";
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[MW.AttachCopyFromFile] {e.CopyKind} failed: {ex.Message}");
                StatusStrip.Text = $"Attach failed: {ex.Message}";
            }
        }
        private void CC_StatusMessageRequested(object sender, string message)
        {
            // Status messages go to the status strip, a TextBox, so the text stays
            // selectable for the user.
            StatusStrip.Text = message;
        }

        private void CreateSampleContainer(string name, ClipboardFormat format, string gridInfo)
        {
            // A name already present is a no-op, and the first container keeps the slot.
            if (_live.ContainsKey(name)) return;

            var cc = new FormatContainer();
            // Random.Shared.Next(5, 15) yields 5 to 14, because the upper bound is exclusive.
            cc.Initialise(name, System.Random.Shared.Next(5, 15), format);

            // gridInfo needs a second space-separated token with three ':' parts. Example: "grid
            // 3:4:12" gives SetGridInfo("3", "4", "12"); anything shorter leaves the grid info
            // unset.
            var parts = gridInfo.Split(' ');
            if (parts.Length >= 2)
            {
                var dims = parts[1].Split(':');
                if (dims.Length >= 3) cc.SetGridInfo(dims[0], dims[1], dims[2]);
            }

            cc.NavigationRequested += CC_NavigationRequested;

            // Registered in _live so a repeat call with this name returns early.
            _live[name] = cc;
            CCCollection.Add(cc);
        }

        private void CC_NavigationRequested(object sender, RoutedEventArgs e)
        {
            // Moves the focus visuals to the container that asked for navigation.
            if (sender is FormatContainer cc)
            {
                // Only one container carries the focus visuals: the previous one is cleared before
                // the new one is set.
                if (_focusedContainer != null) _focusedContainer.SetFocus(false);
                _focusedContainer = cc;
                cc.SetFocus(true);
                StatusStrip.Text = $"Navigation in {cc.Format} container, index {cc.Index}";
            }
        }

        private void AttachFocusHandlers(FormatContainer cc)
        {
            Logger.Log($"[AttachFocusHandlers] ENTRY: Attaching handlers to container {cc.Format}");

            // PreviewMouseLeftButtonDown on the root - fires for clicks ANYWHERE in the container.
            // Source = the control that was clicked, OriginalSource = the innermost element
            // in the visual tree.
            // CRITICAL: Don't mark as handled - let the click reach the PreviewHost Border
            cc.AddHandler(System.Windows.UIElement.PreviewMouseLeftButtonDownEvent,
                new System.Windows.Input.MouseButtonEventHandler((System.Object s, System.Windows.Input.MouseButtonEventArgs e) =>
                {
                    // Log every entry with its source type so the log shows which element
                    // receives each click.
                    var srcType = e.Source?.GetType().Name ?? "null";
                    var origType = e.OriginalSource?.GetType().Name ?? "null";
                    var handled = e.Handled;
                    Logger.Log($"[FocusIt] ═══ ENTRY ═══ routed={e.RoutedEvent?.Name} fmt={cc.Format} idx={cc.Index} src={srcType} orig={origType} handledBefore={handled}");

                    // Check if the click is within the PreviewHost (the box itself)
                    var originalSource = (e.OriginalSource as System.Windows.DependencyObject);
                    bool isWithinPreviewHost = false;

                    // Walk up the visual tree from the click point to see if we reach PreviewHost
                    var current = originalSource;
                    int depth = 0;
                    // The 30-step cap bounds the walk on deep trees.
                    while (current != null && depth < 30)
                    {
                        depth++;
                        // Check if the content presenter or the element is part of the PreviewHost chain
                        if (current is System.Windows.Controls.ContentPresenter cp && cp.Name == "PreviewHost")
                        {
                            isWithinPreviewHost = true;
                            Logger.Log($"[FocusIt] Click is within PreviewHost content area");
                            break;
                        }
                        else if (current == cc.PreviewHost)
                        {
                            isWithinPreviewHost = true;
                            Logger.Log($"[FocusIt] Click is within PreviewHost");
                            break;
                        }

                        try
                        {
                            // GetParent throws for elements that are not visuals, such as text
                            // content elements, hence the logical-parent fallback.
                            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
                        }
                        catch
                        {
                            // Non-visual element - try logical parent instead
                            var element = current as System.Windows.FrameworkElement;
                            if (element != null)
                                current = element.Parent;
                            else
                                break;
                        }
                    }

                    // Always focus this container (but don't interfere with the actual click event)
                    if (_focusedContainer != cc)
                    {
                        Logger.Log($"[FocusIt] → Focusing container {cc.Format} (isWithinPreviewHost={isWithinPreviewHost})");
                        // Refocuses only when the container changes, so repeated clicks inside the
                        // focused one do not redo it. The status line still updates on every
                        // click.
                        FocusContainerOnly(cc);
                    }

                    StatusStrip.Text = $"Focused on {cc.Format} format - {cc.Count} items";
                    // MUST NOT mark as handled - let native controls like grids and editors receive the click
                    e.Handled = false;
                    Logger.Log($"[FocusIt] ═══ EXIT ═══ fmt={cc.Format} idx={cc.Index} handledAfter={e.Handled}");
                }), false);  // handledEventsToo = false
            Logger.Log($"[AttachFocusHandlers] EXIT: Handlers attached to container {cc.Format}");
        }

        // ========================================================
        // Gives every per-format category box (Tag "CCC" or a type name containing "Ccc")
        // a minimum width so its header renders in full: an equal share of the host width
        // for four boxes, less the 3 × 8px gutters between them, floored at 212px.
        private void EnsureCccHeadersFullyVisible()
        {
            try
            {
                System.Windows.FrameworkElement scope =
                    FindName("CccHost") as System.Windows.FrameworkElement ??
                    Content as System.Windows.FrameworkElement;
                if (scope == null) return;

                double viewport = scope.ActualWidth;
                // ActualWidth is 0 before the first layout pass, so widths wait until the host has
                // been measured.
                if (double.IsNaN(viewport) || viewport <= 0) return;

                const int SlotCount = 4;
                const double Margin = 8.0;
                const double MinWidth = 72.0 + 140.0; // conservative baseline for header items

                // Example: a 1000px host gives (1000 − 24) / 4 = 244px per box. An 800px host
                // gives 194px, which is raised to the 212px floor.
                double MinWidthPx = Math.Max(
                    (viewport - (SlotCount - 1) * Margin) / SlotCount,
                    MinWidth);

                // BFS the visual tree for category boxes
                var queue = new System.Collections.Generic.Queue<System.Windows.DependencyObject>();
                queue.Enqueue(scope);

                while (queue.Count > 0)
                {
                    var cur = queue.Dequeue();
                    int childN = System.Windows.Media.VisualTreeHelper.GetChildrenCount(cur);
                    for (int i = 0; i < childN; i++)
                    {
                        var child = System.Windows.Media.VisualTreeHelper.GetChild(cur, i);
                        // Every child is queued before the match test, so boxes nested inside
                        // non-matching elements, or inside other boxes, are still found.
                        queue.Enqueue(child);

                        if (!(child is System.Windows.FrameworkElement fe)) continue;

                        var tag = fe.Tag?.ToString() ?? "";
                        var type = fe.GetType().Name ?? "";
                        bool isCcc = tag.Equals("CCC", StringComparison.OrdinalIgnoreCase)
                                     || type.IndexOf("Ccc", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (!isCcc) continue;

                        fe.MinWidth = MinWidthPx;
                        fe.Margin = new System.Windows.Thickness(2);
                    }
                }
            }
            catch { }
        }

        private void LogToggle_Checked(object sender, RoutedEventArgs e)
        {
            Logger.Enabled = true;
            LogToggle.Content = "LOGGING\nACTIVE";
            // Bold danger-coloured text so the active toggle is unmistakable.
            LogToggle.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Kt.Danger.Fg");
            LogToggle.FontWeight = System.Windows.FontWeights.Bold;
            _ui.LoggingEnabled = true;
            // Saved on every flip, so the stored UI state always carries the current logging
            // setting.
            PersistenceService.Save(_ui);
            LogEvents.Add("Logging activated");
        }

        private void LogToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            Logger.Enabled = false;
            LogToggle.Content = "LOGGING\nOFF";
            // Reset to theme-default text. WHY ClearValue (not a hard color):
            // the OFF state should defer to whatever the user's theme says, so flipping
            // Light ↔ Dark keeps the toggle reading as neutral.
            LogToggle.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
            LogToggle.FontWeight = System.Windows.FontWeights.Normal;
            _ui.LoggingEnabled = false;
            PersistenceService.Save(_ui);
            LogEvents.Add("Logging deactivated");
        }

        // Opens the Manage Logs dialog, then keeps the toggle in step with the logger and
        // saves the UI state. A failure is logged (when logging is on) and shown as a toast.
        private void DeleteLogBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new FENVETIA.UI.Dialogs.ManageLogsWindow(_ui)
                {
                    Owner = this
                };
                dlg.ShowDialog();

                // Keep the toggle honest if logging was switched off inside the dialog.
                if (Logger.Enabled != LogToggle.IsChecked.GetValueOrDefault())
                    LogToggle.IsChecked = Logger.Enabled;
                PersistenceService.Save(_ui);
            }
            catch (Exception ex)
            {
                if (Logger.Enabled)
                    Logger.Log($"[ManageLogs] open failed: {ex.Message}");
                ShowToast($"Manage Logs failed: {ex.Message}");
            }
        }

        // State of the legacy Delete Log dialog, shared with its helpers.
        private TextBox descBox = null!;
        private int choice;
        private Window dlg = null!;
        private Button clearBtn = null!;
        private Button copyBtn = null!;
        private ComboBox savedCombo = null!;
        private System.Collections.Generic.List<string> savedPaths = null!;

        /// <summary>
        /// Builds the Delete Log dialog in code. The chosen action runs only after the dialog
        /// closes, with logging switched off while the old file is handled.
        /// </summary>
        private void LegacyDeleteLogFlow(object sender, RoutedEventArgs e)
        {
            try
            {
                var logPath = Logger.LogPath;
                var fenvetiaDbDir = System.IO.Path.GetDirectoryName(logPath)!;
                var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                bool logExists = File.Exists(logPath);

                Style? btnStyle = TryFindResource("Btn3D") as Style;
                var dialogPanel = new StackPanel
                {
                    Margin = new Thickness(14), MinWidth = 470
                };

                dialogPanel.Children.Add(new TextBlock
                {
                    Text = "Delete the current log file?\nChoose what happens to its contents first:",
                    FontWeight = FontWeights.Bold,
                    TextWrapping = TextWrapping.Wrap
                });
                dialogPanel.Children.Add(new TextBlock
                {
                    Text = "Give a one line description of this saved Log file.",
                    Margin = new Thickness(0, 2, 0, 8),
                    TextWrapping = TextWrapping.Wrap
                });

                // Full-width description below the prompts so the long file name is always readable.
                var descPanel = new System.Windows.Controls.DockPanel
                {
                    Margin = new Thickness(0, 0, 0, 8)
                };
                descPanel.Children.Add(new TextBlock
                {
                    Text = "Description :",
                    FontWeight = FontWeights.Bold,
                    FontSize = 15,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                });
                descBox = new TextBox
                {
                    Height = 24,
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                descPanel.Children.Add(descBox);
                dialogPanel.Children.Add(descPanel);

                var zipBox = new CheckBox
                {
                    Content = "Zip (compress) the log before saving to the data store / copying as a file",
                    IsChecked = true,
                    Margin = new Thickness(0, 0, 0, 10),
                    ToolTip = "Saves into the data store are ALWAYS zipped; this choice applies to the copy-to-clipboard file."
                };
                dialogPanel.Children.Add(zipBox);

                // Reset so that closing with Cancel or the window's close button leaves 0 and the
                // log is kept.
                choice = 0;
                dlg = null!;

                void AddChoice(string text, int id, bool enabled)
                {
                    var btn = new Button
                    {
                        Content = text,
                        Tag = id,
                        IsEnabled = enabled,
                        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                        Margin = new Thickness(0, 0, 0, 5),
                        Padding = new Thickness(10, 6, 10, 6),
                    };
                    if (btnStyle != null) btn.Style = btnStyle;
                    // Close the dialog with the choice set.
                    btn.Click += (_, _) => { choice = id; dlg?.Close(); };
                    dialogPanel.Children.Add(btn);
                }

                // All four choices are disabled when no log file exists, so the dialog can only be
                // cancelled or closed.
                AddChoice("1)  Save into the data store as  CIMAdb_" + ts + "<_description>.zip  (always zipped)", 1, logExists);
                AddChoice("2)  Copy to clipboard AS A FILE ( CIMAdb_Log_" + ts + "<_description>.log / .zip ), then delete", 2, logExists);
                AddChoice("3)  Copy the log TEXT to the clipboard, then delete", 3, logExists);
                AddChoice("4)  Delete without saving", 4, logExists);

                var cancelBtnBase = new Button
                {
                    Content = "Cancel",
                    IsCancel = true,
                    Margin = new Thickness(0, 10, 0, 10),
                    Padding = new Thickness(10, 6, 10, 6)
                };
                var cancelBtn = cancelBtnBase;
                if (btnStyle != null) cancelBtn.Style = btnStyle;
                dialogPanel.Children.Add(cancelBtn);

                // ---- Saved-logs listing + Copy ----
                dialogPanel.Children.Add(new TextBlock
                {
                    Text = "Names of previous Logs saved to the data store folder. Latest on top",
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 4, 0, 4),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                });

                var listPanel = new System.Windows.Controls.DockPanel();

                // Dock Clear + Copy to the right FIRST so the combo fills the rest of the width.
                clearBtn = new Button
                {
                    Content = "Clear",
                    MinWidth = 56,
                    Margin = new Thickness(4, 0, 0, 0),
                    Padding = new Thickness(8, 4, 8, 4),
                    ToolTip = "Delete ALL the saved log files listed here (the active log is untouched)"
                };
                copyBtn = new Button
                {
                    Content = "Copy",
                    MinWidth = 56,
                    Margin = new Thickness(6, 0, 0, 0),
                    Padding = new Thickness(8, 4, 8, 4),
                    ToolTip = "Copy the selected saved log to the clipboard as a FILE"
                };
                if (btnStyle != null)
                {
                    clearBtn.Style = btnStyle;
                    copyBtn.Style = btnStyle;
                }
                System.Windows.Controls.DockPanel.SetDock(clearBtn, System.Windows.Controls.Dock.Right);
                System.Windows.Controls.DockPanel.SetDock(copyBtn, System.Windows.Controls.Dock.Right);

                savedCombo = new ComboBox
                {
                    Height = 24,
                    VerticalContentAlignment = VerticalAlignment.Center
                };

                // Added before copyBtn, so Clear docks at the far right with Copy to its left.
                // savedCombo is added last and fills what remains.
                listPanel.Children.Add(clearBtn);
                listPanel.Children.Add(copyBtn);
                listPanel.Children.Add(savedCombo);
                dialogPanel.Children.Add(listPanel);

                savedPaths = new System.Collections.Generic.List<string>();
                // Fills savedCombo and savedPaths, so it must run after both are created.
                LoadSavedLogs();

                copyBtn.Click += CopySaved_Click;
                clearBtn.Click += ClearSaved_Click;
                // ----------------
                dlg = new Window
                {
                    Title = "Delete Log — FENVETIA",
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    Content = dialogPanel
                };
                dlg.ShowDialog();

                // Choice 0 = Cancel - nothing done, log untouched.
                if (choice == 0) return;
                if (!logExists) return;

                bool zip = zipBox.IsChecked == true;
                string descRaw = GetDescriptionSuffix();
                // wasEnabled is restored after the switch. If a case throws, the catch below turns
                // logging on instead.
                bool wasEnabled = Logger.Enabled;
                Logger.Enabled = false; // the log file is about to be deleted anyway

                switch (choice)
                {
                    case 1: // Save into data store = zipped
                        // ts was taken when the dialog opened, so the saved name matches the one
                        // shown in the choice labels.
                        string storeZip = System.IO.Path.Combine(fenvetiaDbDir, "CIMAdb_" + ts + descRaw + ".zip");
                        WriteZip(logPath, storeZip);
                        File.Delete(logPath);
                        StatusStrip.Text = "Log zipped as " + System.IO.Path.GetFileName(storeZip) + " — fresh log started.";
                        break;
                    case 2: // Clipboard as a FILE
                        string clipFile = zip
                            ? System.IO.Path.Combine(fenvetiaDbDir, "CIMAdb_Log_" + ts + descRaw + ".zip")
                            : System.IO.Path.Combine(fenvetiaDbDir, "CIMAdb_Log_" + ts + descRaw + ".log");
                        if (zip) WriteZip(logPath, clipFile);
                        else File.Copy(logPath, clipFile, true);

                        var fileCol = new System.Collections.Specialized.StringCollection();
                        fileCol.Add(clipFile);
                        // This is the plain clipboard call, not the guarded helper. A busy
                        // clipboard throws into the catch before the log is deleted.
                        System.Windows.Clipboard.SetFileDropList(fileCol);
                        // The log is deleted only after the clipboard holds the copy, so a failure
                        // above leaves it in place.
                        File.Delete(logPath);
                        StatusStrip.Text = "Log copied to clipboard as file " + System.IO.Path.GetFileName(clipFile) + " — fresh log started.";
                        break;
                    case 3: // Clipboard as TEXT
                        // The text is read and placed on the clipboard before the delete, so it is
                        // not lost if the clipboard call throws.
                        System.Windows.Clipboard.SetText(File.ReadAllText(logPath));
                        File.Delete(logPath);
                        StatusStrip.Text = "Log text copied to clipboard — fresh log started.";
                        break;
                    case 4: // Delete only
                        File.Delete(logPath);
                        StatusStrip.Text = "Log deleted — fresh log started.";
                        break;
                }

                // Un-suspend logging now that the old file is handled (or not handled).
                Logger.Enabled = wasEnabled;
                // Logger.Log() no-ops when Enabled=false; the audit trail MUST survive the
                // very delete it records, and the description is VERBATIM so the trail
                // matches the exact saved-log filename.
                Logger.Log($"[DeleteLog] Fresh log started (option {choice}); previous log handled at {ts}{descRaw}.");
                // Shows whichever status message the chosen case set.
                ShowToast(StatusStrip.Text);
            }
            catch (Exception ex)
            {
                // Re-enabling first is what makes this line land even if the throw came
                // between the 'Enabled = false' and its restore.
                try { Logger.Enabled = true; } catch { }
                Logger.Log($"[DeleteLog] ERROR: {ex.Message}");
                ShowToast($"Delete Log failed: {ex.Message}");
            }
        }

        // ---- Helpers of the legacy Delete Log dialog ----

        // The saved logs (CIMAdb_*.log / .zip beside the live log), latest on top.
        private void LoadSavedLogs()
        {
            string dir = System.IO.Path.GetDirectoryName(Logger.LogPath)!;
            savedPaths.Clear();
            if (Directory.Exists(dir))
                savedPaths.AddRange(Directory.GetFiles(dir, "CIMAdb_*.*")
                    .Where(f => (f.EndsWith(".log", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                                && !string.Equals(f, Logger.LogPath, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(File.GetLastWriteTimeUtc));
            savedCombo.ItemsSource = savedPaths.Select(f => System.IO.Path.GetFileName(f)).ToList();
            if (savedPaths.Count > 0) savedCombo.SelectedIndex = 0;
            copyBtn.IsEnabled = clearBtn.IsEnabled = savedPaths.Count > 0;
        }

        private void CopySaved_Click(object sender, RoutedEventArgs e)
        {
            if (savedCombo.SelectedIndex < 0) return;
            var files = new System.Collections.Specialized.StringCollection { savedPaths[savedCombo.SelectedIndex] };
            System.Windows.Clipboard.SetFileDropList(files);
            StatusStrip.Text = "Saved log copied to the clipboard as a file.";
        }

        private void ClearSaved_Click(object sender, RoutedEventArgs e)
        {
            if (KolateMessageBox.Show(dlg, $"Delete all {savedPaths.Count} saved log file(s)? The active log is untouched.",
                    "Clear saved logs", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            foreach (var f in savedPaths)
            {
                try { File.Delete(f); } catch (Exception ex) { Logger.Log("[DeleteLog] clear failed for " + f + ": " + ex.Message); }
            }
            LoadSavedLogs();
        }

        // The description, reduced to a filename-safe "_suffix" ("" when blank).
        private string GetDescriptionSuffix()
        {
            string d = (descBox.Text ?? "").Trim();
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) d = d.Replace(c, '_');
            d = System.Text.RegularExpressions.Regex.Replace(d, @"[\s_]+", "_").Trim('_');
            return d.Length == 0 ? "" : "_" + d;
        }

        // The log zipped as a single fenvetia.log entry.
        private static void WriteZip(string logPath, string zipPath)
        {
            using var zip = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create);
            System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(zip, logPath, "fenvetia.log", System.IO.Compression.CompressionLevel.Optimal);
        }

        /// <summary>
        /// Rewrites stored paths that start with the legacy AppData root so they point at
        /// the current data root instead.</summary>
        private static void RebaseLegacyStorePaths(Microsoft.Data.Sqlite.SqliteConnection cx)
        {
            try
            {
                // The trailing separator stops a sibling folder whose name merely starts the same
                // way from matching the prefix.
                string oldRoot = Path.Combine(AppPaths.AppData, "FENVETIA") + Path.DirectorySeparatorChar;
                // Trimming and then adding exactly one separator gives the same prefix whether the
                // configured root ends in a slash or not.
                string newRoot = DataRoot.Path.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                if (string.Equals(oldRoot, newRoot, StringComparison.OrdinalIgnoreCase)) return;
                int n = 0;
                // WHY substr/length rather than REPLACE(): REPLACE has no case-insensitive
                // form inside the engine, and legacy roots were written with arbitrary case.
                foreach (var col in new[] { "FullPath", "Path" })
                {
                    using var cmd = cx.CreateCommand();
                    cmd.CommandText =
                        $"UPDATE Clips SET {col} = $new || substr({col}, length($old) + 1) " +
                        $"WHERE {col} IS NOT NULL AND substr({col}, 1, length($old)) = $old COLLATE NOCASE;";
                    cmd.Parameters.AddWithValue("$old", oldRoot);
                    cmd.Parameters.AddWithValue("$new", newRoot);
                    // n totals the rows changed across both columns, so one row can be counted
                    // twice.
                    n += cmd.ExecuteNonQuery();
                }
                Logger.Log($"[PathRebase] Rebased {n} stored path value(s): '{oldRoot}' -> '{newRoot}'");
            }
            catch (Exception ex) { Logger.Log("[PathRebase] ERROR: " + ex.Message); }
        }

        /// <summary>
        /// Rebases stored paths written under any other root: everything after the fixed
        /// "\ClipboardStore\" segment is kept and placed under this machine's ClipboardStore
        /// folder. Paths without the segment, or already under the current folder, are left
        /// alone.</summary>
        private static void RebaseForeignRootPaths(Microsoft.Data.Sqlite.SqliteConnection cx)
        {
            try
            {
                string newRoot = System.IO.Path.Combine(FENVETIA.Core.Config.DataRoot.Path, "ClipboardStore") + System.IO.Path.DirectorySeparatorChar;
                // Backslashes only, so a stored path written with forward slashes never matches
                // and is left as it is.
                const string marker = "\\ClipboardStore\\";
                foreach (var col in new[] { "FullPath", "Path" })
                {
                    // Fixes are gathered first and written after the reader is disposed, so no
                    // UPDATE runs while the SELECT is still stepping through Clips.
                    var fixes = new System.Collections.Generic.List<(long Id, string P)>();
                    using (var sel = cx.CreateCommand())
                    {
                        sel.CommandText = $"SELECT Id, {col} FROM Clips WHERE {col} IS NOT NULL AND {col} <> '';";
                        using var r = sel.ExecuteReader();
                        while (r.Read())
                        {
                            long id = r.GetInt64(0);
                            string p = r.GetString(1);
                            int i = p.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                            if (i < 0) continue;                       // not ours to rebase
                            // Compares the path up to and including the marker with the current
                            // ClipboardStore folder. A match means the value is already rebased,
                            // so running this again changes nothing.
                            if (p.Substring(0, i + marker.Length).Equals(newRoot, StringComparison.OrdinalIgnoreCase)) continue; // already correct
                            // Keeps everything after the first marker. Example:
                            // "D:\Old\ClipboardStore\img\a.png" with newRoot
                            // "E:\Data\ClipboardStore\" becomes
                            // "E:\Data\ClipboardStore\img\a.png".
                            fixes.Add((id, newRoot + p.Substring(i + marker.Length)));
                        }
                    }
                    foreach (var (id, p) in fixes)
                    {
                        using var up = cx.CreateCommand();
                        up.CommandText = $"UPDATE Clips SET {col} = $p WHERE Id = $id;";
                        up.Parameters.AddWithValue("$p", p);
                        up.Parameters.AddWithValue("$id", id);
                        up.ExecuteNonQuery();
                    }
                    if (fixes.Count > 0) Logger.Log($"[PortableDb] Rebased {fixes.Count} foreign {col} value(s) onto '{newRoot}'");
                }
            }
            catch (Exception ex) { Logger.Log("[PortableDb] ERROR: " + ex.Message); }
        }

    }
}
