using System;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FENVETIA.Core;
using FENVETIA.Core.Capture;
using FENVETIA.Core.Config;
using FENVETIA.Core.Models;
using FENVETIA.Core.Security;
using FENVETIA.Core.Services;
using FENVETIA.Core.Storage;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Containers;
using FENVETIA.UI.Controls;
using FENVETIA.UI.Dialogs;
using FENVETIA.UI.Helpers;
using FENVETIA.UI.Models;
using FENVETIA.UI.Preview;
using FENVETIA.UI.Services;

namespace FENVETIA.UI
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        // ---- Commit-on-leave control mode ---------------
        // The user's edits on a clip's preview must not be lost when they
        // move to another clip. Off = silently drop; AutoApply = save to
        // the CURRENT clip first; Ask = prompt each time.
        private enum CommitOnLeaveMode { Off, AutoApply, Ask }

        private static string CommitOnLeavePrefPath()
            => Path.Combine(FENVETIA.Core.Config.DataRoot.Path, "commit_on_leave.txt");

        /// <summary>
        /// A missing file or text that doesn't parse keeps the current mode. Read errors are
        /// logged, and the combo is still synced so it shows the mode in memory.
        /// </summary>
        private void LoadCommitOnLeavePref()
        {
            try
            {
                string p = CommitOnLeavePrefPath();
                if (File.Exists(p) &&
                    Enum.TryParse<CommitOnLeaveMode>(File.ReadAllText(p).Trim(), out var m))
                    _commitOnLeaveMode = m;
            }
            catch (Exception ex) { Logger.Log("[CommitOnLeave] load: " + ex.Message); }
            SyncCommitOnLeaveCombo();
        }

        private void SaveCommitOnLeavePref()
        {
            // This writes the enum name, for example "AutoApply", which the load step parses back
            // after Trim.
            try { File.WriteAllText(CommitOnLeavePrefPath(), _commitOnLeaveMode.ToString()); }
            catch (Exception ex) { Logger.Log("[CommitOnLeave] save: " + ex.Message); }
        }

        private void SyncCommitOnLeaveCombo()
        {
            if (CommitOnLeaveModeCombo == null) return;
            // Setting SelectedIndex raises SelectionChanged. The flag makes the handler return
            // early, so syncing the combo never re-saves the preference. The finally block clears
            // the flag even if the setter throws.
            _suppressCommitCombo = true;
            try { CommitOnLeaveModeCombo.SelectedIndex = (int)_commitOnLeaveMode; }
            finally { _suppressCommitCombo = false; }
        }

        private void CommitOnLeaveModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressCommitCombo || CommitOnLeaveModeCombo == null) return;
            // SelectedIndex is -1 when nothing is selected, and the clamp turns that into 0, which
            // is Off. The combo's items must stay in the enum's declaration order.
            _commitOnLeaveMode = (CommitOnLeaveMode)Math.Max(0, CommitOnLeaveModeCombo.SelectedIndex);
            SaveCommitOnLeavePref();
            StatusStrip.Text = $"On leaving a page with edits: {_commitOnLeaveMode}";
        }

        /// <summary>True when the container's preview pane differs from the
        /// clip on disk in a FIXABLE way (text/JSON/URL editors). Image
        /// annotations are shown in their own Annotate window, so the
        /// user's dismissal of that window is an OK - not "unsaved edits".</summary>
        private static bool IsPaneEditableDirty(object? pane)
        {
            // TextBox = plain text/JSON/URL. RichTextBox =
            // RTF editor. Both mark themselves dirty by tagging the current
            // string (TextBox) or the special true/false (RichTextBox) on
            // the FrameworkElement.Tag; unchanged content keeps the tag
            // intact so the commit-on-leave handler can skip the per-page
            // Apply + replay entirely.
            if (pane is TextBox tb)
                return !string.Equals(tb.Tag as string, tb.Text ?? string.Empty, StringComparison.Ordinal);
            // A RichTextBox counts as dirty only when its Tag is a boxed true. A null Tag, or any
            // Tag that is not a bool, reads as clean.
            if (pane is RichTextBox rtb)
                return rtb.Tag is bool dirty && dirty;
            return pane is HtmlEditPreview html && html.IsDirty;
        }

        /// <summary>
        /// A preview pane with uncommitted edits is about to be abandoned
        /// (Show Next/Prev, right-click slot switch, page switch, or a
        /// forced Show All). Per the control mode: silently drop, save
        /// first, or ask. Without this the edits simply vanished.
        /// </summary>
        private void Cc_PageLeaving(object? sender, PageLeaveEventArgs e)
        {
            // Any exception is logged and the leave goes ahead unless Cancel was already set.
            try
            {
                var cc = sender as FormatContainer;
                object? pane = cc?.PreviewHost?.Content;
                bool dirty = IsPaneEditableDirty(pane);
                Logger.Log($"[CommitOnLeave] ENTRY fmt={cc?.Format.Tag() ?? "?"} pane={pane?.GetType().Name ?? "null"} dirty={dirty} mode={_commitOnLeaveMode}");
                // A null sender or an empty preview host gives a null pane, which reads as not
                // dirty.
                if (!dirty) return;   // view-only or unchanged: nothing to lose

                // Make THIS container the Apply target before touching it.
                if (cc != null) _focusedContainer = cc;

                switch (_commitOnLeaveMode)
                {
                    case CommitOnLeaveMode.AutoApply:
                        ApplyEditsToClip(this, new RoutedEventArgs());
                        // Apply resets the pane's dirty baseline after any completed disk write,
                        // including the 0-rows case. A pane that is still dirty therefore means
                        // the write never happened.
                        bool still = IsPaneEditableDirty(pane);
                        Logger.Log($"[CommitOnLeave] AutoApply saved - stillDirty={still}");
                        // Toast failures are swallowed so they cannot affect the Cancel decision.
                        try { FENVETIA.UI.Helpers.ToastService.Show(still ? "Could not save this page - staying so nothing is lost" : "Changes saved to this page", 3); } catch { }
                        if (still) e.Cancel = true;   // do not lose the work
                        break;
                    case CommitOnLeaveMode.Ask:
                        // Cancel stays on the page. Save stays only if the write did not clear the
                        // dirty state. Any other choice leaves and drops the edits.
                        var choice = UnsavedChangesDialog.Ask(this);
                        if (choice == UnsavedChangesChoice.Cancel) e.Cancel = true;
                        else if (choice == UnsavedChangesChoice.Save)
                        {
                            ApplyEditsToClip(this, new RoutedEventArgs());
                            if (IsPaneEditableDirty(pane)) e.Cancel = true;
                        }
                        break;
                    // Off: fall through - edits silently dropped.
                }
            }
            catch (Exception ex) { Logger.Log("[CommitOnLeave] " + ex.Message); }
        }

        private void ApplyEditsToClip(object sender, RoutedEventArgs e)
        {
            Logger.Log($"[ApplyBtn] ENTRY: FocusedContainer={_focusedContainer?.Format.Tag() ?? "none"}");
            FlashButton(ApplyBtn, null, null);
            
            // Check if there's a focused container with content to apply
            if (_focusedContainer == null)
            {
                Logger.Log("[ApplyBtn] EXIT: No container focused");
                StatusStrip.Text = "Apply: No container selected";
                return;
            }
            
            var currentPayload = _focusedContainer.CurrentPayload;
            Logger.Log($"[ApplyBtn] CurrentPayload exists={currentPayload != null}");
            if (currentPayload == null)
            {
                Logger.Log("[ApplyBtn] EXIT: No payload to apply");
                StatusStrip.Text = "Apply: No content to save";
                return;
            }
            
            Logger.Log($"[ApplyBtn] Payload: Format={currentPayload.Extension}, Size={currentPayload.Bytes?.Length ?? 0} bytes");
            
            try
            {
                // ---- TRUTH FIRST: derive the REAL editable pane UNDER the
                // container, not what CanEdit/RTF-tag claim. A URL preview
                // loaded the .fenvetia envelope into a text box - wrote envelope
                // JSON over the URL file. We write ONLY a pane confirmed to
                // match the FILE's format; anything else is refused. (A URL
                // GROUP is not editable at all - its rows are saveable clips,
                // not a loose URL - so it is routed to SaveAllNow.)
                var ctrl = _focusedContainer.PreviewHost?.Content;
                string fmt = _focusedContainer.Format.Tag();
                string curPath = _focusedContainer.CurrentFile ?? "";
                Logger.Log($"[ApplyBtn] fmt={fmt}, pane={ctrl?.GetType().Name ?? "null"}, file={curPath}");

                // A URL group is saved through its own rows. No database update or dirty-baseline
                // reset happens on this path.
                if (ctrl is UrlGroupPreview group)
                {
                    group.SaveAllNow();
                    Lamp.Background = Brushes.Green;
                    StatusStrip.Text = "Applied: URL sheet saved";
                    Logger.Log("[ApplyBtn] SUCCESS: URL sheet saved via SaveAllNow");
                    return;
                }

                byte[]? newBytes = null;
                // Each editor is accepted only together with its matching format tag ("TXT",
                // "RTF", "HTML", compared exactly). Any other pairing leaves newBytes null and is
                // refused below.
                if (ctrl is TextBox tb && fmt == "TXT")
                    newBytes = Encoding.UTF8.GetBytes(tb.Text ?? "");
                else if (ctrl is RichTextBox rb && fmt == "RTF")
                {
                    // EVERY RTF pane is a RichTextBox. The "edited" result is
                    // REDUCED to plain text (control words/formatting dropped),
                    // so saving a page that was only VIEWED+APPLIED clobbered
                    // the real .rtf (symptom: "RTF Distribution Kit" wrote '8'
                    // bytes). Save ONLY when the doc is dirty; otherwise the
                    // clip is untouched (original envelope already on disk).
                    bool editedDirty = rb.Tag is bool d0 && d0;
                    // Re-serialising turns the document into new RTF bytes, so a clean pane reuses
                    // the payload bytes. If those bytes are empty, the pane is re-serialised even
                    // when clean.
                    if (!editedDirty && currentPayload.Bytes is { Length: > 0 })
                    {
                        newBytes = currentPayload.Bytes;
                        Logger.Log($"[ApplyBtn] RTF unchanged - preserving original {newBytes.Length} bytes (no re-serialise)");
                    }
                    else
                    {
                        var range = new System.Windows.Documents.TextRange(rb.Document.ContentStart, rb.Document.ContentEnd);
                        using var s = new MemoryStream();
                        range.Save(s, System.Windows.DataFormats.Rtf);
                        newBytes = s.ToArray();
                    }
                }
                else if (ctrl is HtmlEditPreview html && fmt == "HTML")
                    newBytes = Encoding.UTF8.GetBytes(html.GetEditedCfHtml());

                if (newBytes == null)
                {
                    StatusStrip.Text = $"Apply: no editable content in the {fmt} preview";
                    Logger.Log($"[ApplyBtn] EXIT: pane not editable for {fmt}");
                    return;
                }

                // ---- Disk-first: re-home the save by hash if the tracked
                // file is gone (stale container after a filesystem move).
                if (string.IsNullOrWhiteSpace(curPath) || !File.Exists(curPath))
                {
                    // The path stored on the payload is the second source. The content-hash lookup
                    // below is the third.
                    curPath = currentPayload.FilePath ?? "";
                    Logger.Log($"[ApplyBtn] Fallback to payload.FilePath='{curPath}'");
                }
                if (string.IsNullOrWhiteSpace(curPath) || !File.Exists(curPath))
                {
                    // The hash is taken from the cached payload, which holds the content as it was
                    // before this edit, so it matches the Hash blob that the row still carries.
                    // The fallback runs only when those bytes are non-empty.
                    if (currentPayload.Bytes is { Length: > 0 })
                    {
                        byte[] h;
                        using (var shaBefore = SHA1.Create())
                            h = shaBefore.ComputeHash(currentPayload.Bytes);
                        using var con = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={GetDbPath()}");
                        // Open with the key like every other database
                        // read - a plain open threw "file is not a database" over the
                        // ciphertext and blocked the hash fallback.
                        Db.OpenKeyed(con);
                        // Check whether more than one row shares
                        // this content hash before trusting the fallback.
                        using (var chk = con.CreateCommand())
                        {
                            chk.CommandText = "SELECT COUNT(*) FROM Clips WHERE UPPER(Format)=UPPER($f) AND Hash=$h;";
                            chk.Parameters.AddWithValue("$f", fmt);
                            chk.Parameters.AddWithValue("$h", h);
                            // A null scalar is treated as a count of 0.
                            var dupCount = Convert.ToInt64(chk.ExecuteScalar() ?? 0L);
                            // A count of 0 or 1 goes on. With 0, the lookup below returns nothing
                            // and the "could not be located" exit handles it. Two or more matching
                            // rows stop here before any file is chosen.
                            if (dupCount > 1)
                            {
                                // NEVER guess the file: dedupe is off, so two
                                // clips CAN hold byte-identical content, and a
                                // guessed Apply would rewrite + rename the wrong
                                // one and corrupt its DB rows. Refuse.
                                StatusStrip.Text = $"Apply: {dupCount} pages share this content - cannot tell which file to write. Navigate away and back to this page, then Apply.";
                                Lamp.Background = Brushes.Red;
                                Logger.Log($"[ApplyBtn] EXIT: hash fallback AMBIGUOUS ({dupCount} rows) - refused to guess");
                                return;
                            }
                        }
                        using var cmdHash = con.CreateCommand();
                        // Only one row can match here. The newest-first ordering still picks a
                        // single row.
                        cmdHash.CommandText = "SELECT FullPath FROM Clips WHERE UPPER(Format)=UPPER($f) AND Hash=$h ORDER BY CreatedAt DESC LIMIT 1;";
                        cmdHash.Parameters.AddWithValue("$f", fmt);
                        cmdHash.Parameters.AddWithValue("$h", h);
                        // A NULL or non-string result becomes "" and fails the existence check
                        // below.
                        curPath = cmdHash.ExecuteScalar() as string ?? "";
                        Logger.Log($"[ApplyBtn] Fallback DB lookup by hash -> '{curPath}'");
                    }
                }
                if (string.IsNullOrWhiteSpace(curPath) || !File.Exists(curPath))
                {
                    StatusStrip.Text = "Apply: the clip's file could not be located";
                    Logger.Log($"[ApplyBtn] EXIT: file missing '{curPath}'");
                    Lamp.Background = Brushes.Red;
                    return;
                }

                // Point the container at the resolved file.
                _focusedContainer.SetCurrentFile(curPath);

                // The disk write comes before the database update. If the UPDATE then throws, the
                // new bytes stay on disk, the catch reports failure and the pane stays dirty.
                MediaVault.WriteAllBytes(curPath, newBytes);
                Logger.Log($"[ApplyBtn] Wrote {newBytes.Length} bytes to {curPath}");

                // The bytes on disk are now THIS clip's saved content; the
                // UPDATE below re-keys the row's hash BY PATH.
                byte[] newHash;
                // The row is re-keyed with the hash of the bytes just written. The log shows the
                // first 8 hex characters, which is 4 bytes of the 20-byte SHA-1.
                using (var shaAfter = SHA1.Create())
                    newHash = shaAfter.ComputeHash(newBytes);
                Logger.Log($"[ApplyBtn] content sha={Convert.ToHexString(newHash)[..8]} ({newBytes.Length} bytes)");

                // Update DB metadata. ONE statement covers everything the
                // preview actually edits - the hash AND empty-only metadata
                // (the old path never wrote metadata back).
                string session = SessionBox.Text?.Trim() ?? "";
                string category = CategoryBox.Text?.Trim() ?? "";
                string title = TitleBox.Text?.Trim() ?? "";
                string summary = CommentsBox.Text?.Trim() ?? "";
                string importance = ImportanceBox.Text?.Trim() ?? "";
                string dbPath = GetDbPath();
                int rows;
                using (var con = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath}"))
                {
                    // Open with the key (plain open threw on the
                    // encrypted file and the UPDATE silently affected 0 rows).
                    Db.OpenKeyed(con);
                    using var cmdUpdate = con.CreateCommand();
                    // A non-empty, trimmed box overwrites its column. An empty box leaves the
                    // stored value as it is, so Apply can never blank a field. The row is matched
                    // on the exact FullPath string, so a path written in another form updates 0
                    // rows.
                    cmdUpdate.CommandText = @"UPDATE Clips SET
                        Hash = $h,
                        LastModifiedUtc = $m,
                        Session    = CASE WHEN $s  <> '' THEN $s  ELSE Session    END,
                        Category   = CASE WHEN $c  <> '' THEN $c  ELSE Category   END,
                        Title      = CASE WHEN $t  <> '' THEN $t  ELSE Title      END,
                        Summary    = CASE WHEN $su <> '' THEN $su ELSE Summary    END,
                        Importance = CASE WHEN $i  <> '' THEN $i  ELSE Importance END
                        WHERE FullPath = $p;";
                    cmdUpdate.Parameters.AddWithValue("$h", newHash);
                    // ISO-8601 UTC so SQLite datetime()/julianday parse it and
                    // the rebuild + ListBy* ordering get a real timestamp.
                    cmdUpdate.Parameters.AddWithValue("$m", DateTime.UtcNow.ToString("o"));
                    cmdUpdate.Parameters.AddWithValue("$s", session);
                    cmdUpdate.Parameters.AddWithValue("$c", category);
                    cmdUpdate.Parameters.AddWithValue("$t", title);
                    cmdUpdate.Parameters.AddWithValue("$su", summary);
                    cmdUpdate.Parameters.AddWithValue("$i", importance);
                    cmdUpdate.Parameters.AddWithValue("$p", curPath);
                    rows = cmdUpdate.ExecuteNonQuery();
                    Logger.Log($"[ApplyBtn] DB update (hash+metadata), rows={rows}");
                }

                if (rows <= 0)
                {
                    // No matching DB record - the file was saved to disk
                    // but the DB row couldn't be updated (path moved /
                    // duplicate hash / different extension). Be TRUTHFUL
                    // about that; never claim "Applied" when nothing was
                    // recorded.
                    // Resync the pane's dirty-baseline: the disk write succeeded
                    // (only the row attribution failed), so an unchanged pane
                    // should NOT prompt "you edited this" on next Show Next.
                    if (ctrl is TextBox tbD)      tbD.Tag = tbD.Text;
                    else if (ctrl is RichTextBox rbD)  rbD.Tag = false;
                    else if (ctrl is HtmlEditPreview hpD) hpD.MarkSaved();
                    UpdateApplyIndicator();

                    StatusStrip.Text = "Apply: file saved, but no matching database row was updated";
                    Lamp.Background = Brushes.Orange;
                    Logger.Log($"[ApplyBtn] WARN: 0 rows updated for '{curPath}'");
                    return;
                }

                // The pane is now confirmed to hold THIS saved content -
                // keep the container's cached payload coherent so a later
                // Apply can never resurrect a stale envelope.
                var savedPayload = new ClipboardPayload(
                    newBytes,
                    currentPayload.Extension,
                    currentPayload.FormatTag,
                    currentPayload.Title,
                    currentPayload.Summary,
                    curPath);
                // The new payload copies the old metadata fields but carries the written bytes and
                // the resolved path. The page number stays the same.
                _focusedContainer.SetCurrentPayload(savedPayload, _focusedContainer.CurrentPageNumber);

                // Commit pane "saved" state for whichever editor this is,
                // so a follow-up Apply in the same session isn't gated on
                // stale dirty state. Plain TextBox tracks state via Tag;
                // RichTextBox via Tag too; HtmlEditPreview via MarkSaved.
                if (ctrl is TextBox tb2)
                {
                    tb2.Tag = tb2.Text;
                }
                else if (ctrl is RichTextBox rb2)
                {
                    rb2.Tag = false;
                }
                else if (ctrl is HtmlEditPreview html2)
                {
                    html2.MarkSaved();
                }
                UpdateApplyIndicator();

                // Show success: update the container dropdown and flash
                // the current entry.
                RefreshContainerDropdown();
                FlashCurrentEntry();
                StatusStrip.Text = $"Applied: {fmt} content + metadata saved ({newBytes.Length:N0} bytes)";
                Lamp.Background = Brushes.Green;
                Logger.Log("[ApplyBtn] SUCCESS: Changes applied");
            }
            catch (Exception ex)
            {
                // Any failure along the way, including the write itself, ends in the red state.
                // The pane's dirty baseline is not reset.
                Logger.Log($"[ApplyBtn] ERROR: {ex.Message}");
                StatusStrip.Text = $"Apply failed: {ex.Message}";
                Lamp.Background = Brushes.Red;
            }
            
            // Only reached when the try block falls through or throws. The early returns skip this
            // log line.
            Logger.Log("[ApplyBtn] EXIT");
        }

        private void UpdateGridFromDatabaseView()
        {
            StatusStrip.Text = _archiveSetOffset == 0
                ? "Newest set (stub)"
                : $"Archive set {_archiveSetOffset} (stub)";
        }


        /// <summary>
        /// When the combo holds no usable page, the page comes from the grid index. For example,
        /// index 0 gives page 1.
        /// </summary>
        private int GetCurrentPage1Based()
            => PageCombo.SelectedItem is int p && p >= 1 ? p : _ui.GridPageIndex + 1;

        /// <summary>
        /// A slot outside 0-35 falls back to the first free slot, or to 0 when none are free.
        /// </summary>
        private int GetCurrentSlot0Based()
            => SlotCombo.SelectedItem is int s && s >= 0 && s < 36
                ? s
                : (_gridShortcutManager.FreeSlots.Count > 0 ? _gridShortcutManager.FreeSlots[0] : 0);

        private void SyncPsaCombosToViewPage()
        {
            int page1 = _ui.GridPageIndex + 1;
            _gridShortcutManager.RefreshForPage(page1);
            PageCombo.SelectedItem = page1;
            if (SlotCombo.Items.Count > 0) SlotCombo.SelectedIndex = 0; // first FREE slot
        }

        private void PageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PageCombo.SelectedItem is not int p) return;
            int newIdx = p - 1;
            // Setting the combo to the page already shown raises this handler too, as
            // SyncPsaCombosToViewPage does. The guard makes that a no-op.
            if (_ui.GridPageIndex != newIdx)
            {
                _ui.GridPageIndex = newIdx;
                OnPropertyChanged(nameof(GridPageLabel));
                UpdateGridPage();
                _gridShortcutManager.RefreshForPage(p);
                if (SlotCombo.Items.Count > 0) SlotCombo.SelectedIndex = 0; // first FREE slot
            }
        }



        private void LoadGridMappingsFromDb()
        {
            try
            {
                Logger.Log("LoadGridMappingsFromDb: Starting grid mapping load");

                var allShortcuts = _gridShortcutManager.GetAllShortcuts();
                
                // Log each loaded shortcut for verification
                foreach (var shortcut in allShortcuts)
                {
                    Logger.Log($"LoadGridMappingsFromDb: Found shortcut - Page={shortcut.Page}, Slot={shortcut.Slot}, Format={shortcut.FormatTag}");
                    
                    // Calculate absolute slot position
                    int absoluteSlot = (shortcut.Page - 1 - _ui.GridPageIndex) * 36 + shortcut.Slot;
                    
                    // Configure button for this shortcut
                    if (absoluteSlot >= 0 && absoluteSlot < _gridButtons.Count)
                    {
                        var button = _gridButtons[absoluteSlot];
                        
                        // Configure button based on shortcut
                        button.Format = shortcut.FormatTag;
                        button.ClickCount = 1;   // loaded shortcuts are bookmarked
                        button.Background = ColourForFmt(shortcut.FormatTag);
                        
                        // Set up assigned data for PSA behavior
                        button.AssignedTitle = shortcut.Title;
                        button.AssignedSummary = shortcut.Summary;
                        button.AssignedDate = shortcut.SavedAt;
                        button.IsAssigned = true;
                        
                        // Set tooltip
                        button.Tag = $"{shortcut.FormatTag} {shortcut.Page:D2}/{button.Label} → {shortcut.Title}";
                        
                        Logger.Log($"LoadGridMappingsFromDb: Configured button at absolute index {absoluteSlot}");
                    }
                }
                
                Logger.Log($"LoadGridMappingsFromDb: Completed loading {allShortcuts.Count} shortcuts");
            }
            catch (Exception ex)
            {
                // On failure, buttons already configured keep their shortcut state.
                Logger.Log($"LoadGridMappingsFromDb: Error - {ex.Message}");
            }
        }

        private void AdvanceSuggestion(int curPage, int curSlot)
        {
            curSlot++;
            // The slot wraps at the number of faces. For example, with 36 faces, slot 35 advances
            // to 0.
            if (curSlot >= _gridFaces.Length)
            {
                curSlot = 0;
                curPage++;
            }

            // If the Slot dropdown is populated, pick the next item
            if (SlotCombo.Items.Count > 0)
            {
                // If the combo holds fewer items than the target slot, the first item is selected
                // instead.
                int idx = curSlot < SlotCombo.Items.Count ? curSlot : 0;
                SlotCombo.SelectedIndex = idx;
            }
        }

        private void BuildGrid()
        {
            // Both collections are cleared together so that button index i stays the same as child
            // index i.
            GridHost.Children.Clear();
            _gridButtons.Clear();

            // Fill the UniformGrid with the 36 grid buttons.
            for (int i = 0; i < 36; i++)
            {
                var button = new GridButton
                {
                    SlotIndex = i,
                    ClickCount = _ui.GridClickCounts.TryGetValue(i.ToString(), out var count) ? count : 1,
                    Format = "TXT", // Default
                    Tag = $"Grid slot {i} | Format: TXT | Click count: 1"
                };

                button.GridClicked += GridButton_Clicked;
                _gridButtons.Add(button);
                GridHost.Children.Add(button);
            }

            // Order matters here. UpdateGridColours rewrites every button's Format and Tag, so the
            // shortcut load must come after it or the fixed faces would overwrite the loaded
            // shortcuts.
            UpdateGridColours();
            OnPropertyChanged(nameof(GridPageLabel));
            
            // Load grid mappings from database to restore PSA state
            LoadGridMappingsFromDb();
            
            BuildColourLegend();

            Logger.Log("BuildGrid: Grid built with enhanced slot labels");
        }

        private void UpdateGridColours()
        {
            // This runs on every call and overwrites any Format or Tag that a loaded shortcut set.
            // Indexes past 35 get TXT.
            for (int i = 0; i < _gridButtons.Count; i++)
            {
                var button = _gridButtons[i];

                // Each anchor keeps its FIXED format face: 0-11 Text,
                // 12-23 Sheets, 24-35 Media.
                button.Format = i < 12 ? "TXT" : i < 24 ? "HTML" : i < 36 ? "PNG" : "TXT";
                
                // Update tooltip to reflect current state
                button.Tag = $"Grid {button.Label} | Format: {button.Format} | Click count: {button.ClickCount}";
            }
        }

        // LEFT CLICK - Load and Apply (PSA Behavior Implementation)
        private void GridButton_Clicked(object? sender, RoutedEventArgs e)
        {
            if (sender is not GridButton slot) return;

            // The position in _gridButtons is used rather than SlotIndex. A button not in the list
            // is ignored.
            int slotIndex = _gridButtons.IndexOf(slot);
            if (slotIndex < 0) return;

            int page1 = _ui.GridPageIndex + 1;
            string face = slot.Format; // the point's format face - colour is the user's assignment

            // PSA (point-source activation): the click resolves THIS
            // page+slot's shortcut in the PageMap - a recorded on/off bulb,
            // never a fixed ring position.
            long? clipId =
                _gridShortcutManager.Resolve(page1, slotIndex, face);
            // Slots 0-9 map to digits and 10-35 map to A-Z. For example, slot 10 gives 'A' and
            // slot 35 gives 'Z'.
            char letter = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[slotIndex % 36];
            if (clipId is not null)
            {
                string msg = $"PSA recall: Page {page1:D2} / Slot {letter} ({face}) → clip #{clipId.Value}";
                Logger.Log($"[PSA] {msg}");
                StatusStrip.Text = msg;
                RecallClipById(clipId.Value, slot);
                // The click is counted only after the recall call returns.
                _gridShortcutManager.IncrementClick(page1, slotIndex, face);
                // The Recently Clicked queue (RecentClicksCmb) keeps the click, at most 100.
                SessionQueue.Add(new QueueEntry
                {
                    Page = page1, Slot = slotIndex, ClipId = clipId, Format = face ?? "",
                    Display = $"{DateTime.Now:HH:mm} - {face} Page {page1:D2}/{letter}"
                });
                if (SessionQueue.Count > 100) SessionQueue.RemoveAt(0);
            }
            else
            {
                string msg = $"PSA: Page {page1:D2} / Slot {letter} is empty — nothing to recall.";
                Logger.Log($"[PSA] {msg}");
                StatusStrip.Text = msg;
            }
        }

        // ---- Colour legend ---------------------------------------------
        // One small coloured square + code per format, in build order.
        // Pairs with the container chrome colour so the user can always
        // match a swatch to a row.
        private void BuildColourLegend()
        {
            // The legend host may not exist yet, and in that case nothing is built.
            if (LegendHost == null) return;
            LegendHost.Children.Clear();
            // The array order sets the legend's display order. "FILES" is mapped to the
            // FILECOLLECTION key when clicked.
            var formats = new (string code, Brush colour)[]
            {
                ("TXT", Brushes.Green), ("RTF", Brushes.Blue), ("HTML", Brushes.Red),
                ("PNG", Brushes.Yellow), ("BMP", Brushes.Orange), ("JPEG", Brushes.Purple),
                ("WAV", Brushes.Violet), ("MIDI", Brushes.Teal), ("PDF", Brushes.Cyan),
                ("SVG", Brushes.DeepPink), ("GIF", Brushes.Lime), ("URL", Brushes.Black),
                ("FILES", Brushes.Brown)
            };
            foreach (var (code, colour) in formats)
            {
                var item = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    // A Panel with no Background has no input hit area -
                    // clicks fell through to the toolbar behind. Transparent
                    // makes the whole swatch+text the click target.
                    Cursor = Cursors.Hand,
                    Background = Brushes.Transparent,
                    ToolTip = "Show " + code + ": bring its container to the front row and list its pages"
                };
                string fmtLocal = code; // capture for the closure
                item.MouseLeftButtonUp += (_, _) => OnLegendColourClicked(fmtLocal);
                item.Children.Add(new Border
                {
                    Width = 11, Height = 11,
                    Background = colour, BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(0.5), CornerRadius = new CornerRadius(2),
                    Margin = new Thickness(0, 0, 3, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
                var label = new TextBlock
                {
                    Text = code, FontSize = 10,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // A resource reference, unlike a fixed brush, follows theme changes to "Kt.TextFg"
                // at runtime.
                label.SetResourceReference(TextBlock.ForegroundProperty, "Kt.TextFg");
                item.Children.Add(label);
                LegendHost.Children.Add(item);
            }
        }


        // ---- Colour legend ↔ live container + page map -----------------
        private void OnLegendColourClicked(string fmt)
        {
            try
            {
                // The legend shows the short code, but live containers are keyed as
                // FILECOLLECTION.
                string key = fmt == "FILES" ? "FILECOLLECTION" : fmt;
                if (_live.TryGetValue(key, out var cc) && cc != null)
                {
                    MoveCCToFront(cc);
                    cc.SetExpanded(true);
                    _focusedContainer = cc;     // Apply target follows the click

                    Logger.Log($"[PSA] Legend '{fmt}' clicked → {key} container brought to front row");
                    StatusStrip.Text = $"{key}: brought to the front row.";
                }
                else
                {
                    Logger.Log($"[PSA] Legend '{fmt}' clicked → no {key} container on the deck");
                    StatusStrip.Text = $"{key}: nothing on the deck for this format yet.";
                }

                // The page dropdown is refreshed even when no container exists for the format.
                PopulateLegendPageCombo(key); // keep the dropdown in step
            }
            catch (Exception ex) { Logger.Log($"[PSA] Legend click ({fmt}) error: {ex.Message}"); }
        }
    }
}
