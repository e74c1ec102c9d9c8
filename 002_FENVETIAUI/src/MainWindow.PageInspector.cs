using FENVETIA.Core.Capture;
using FENVETIA.Core.Config;
using FENVETIA.Core.Services;
using FENVETIA.Core.Storage;
using FENVETIA.Core.Storage.Sqlite;
using WinForms = System.Windows.Forms;
using FENVETIA.Core.Utils;  // For Logger class
using FENVETIA.Core.Models; // For StoredClip class
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using FENVETIA.UI.Containers;
using FENVETIA.UI.Dialogs;
using FENVETIA.UI.Preview;
using SWC = System.Windows.Controls;
using SWD = System.Windows.Documents;
using SWM = System.Windows.Media;
using Newtonsoft.Json;
using FENVETIA.UI.Services;
// MIDI and Audio sheet processing (reusing existing components)

namespace FENVETIA.UI
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        // Open / raise the 1-D Inspector for the given format ("MIDI"/"WAV"/"MP3").
        private void OpenPageInspector(string fmt)
        {
            try
            {
                // A blank or whitespace session opens nothing and only sets the status text.
                string session = SessionBox?.Text?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(session))
                {
                    if (StatusStrip != null) StatusStrip.Text = "1-D Inspector: choose a session first.";
                    return;
                }

                // These stacks belong to this Inspector instance only. Every edit pushes one entry
                // and clears redo, so a new edit drops anything that was undone.
                var undo1d = new Stack<(Action undo, Action redo)>();
                var redo1d = new Stack<(Action undo, Action redo)>();

                var win = new PageInspectorWindow(
                    fmt: fmt,
                    load: () =>
                    {
                        // Session + format are fixed for this Inspector instance
                        var pages = _recDb.GetPagesForSession(session, fmt);
                        // Pages with no number sort as 0, ahead of page 1.
                        pages.Sort((a, b) => (a.PageNumber ?? 0).CompareTo(b.PageNumber ?? 0));
                        // Pages without a FullPath are dropped, and the ! below relies on this
                        // filter.
                        return pages
                            .Where(p => !string.IsNullOrWhiteSpace(p.FullPath))
                            .Select(p => (p.Id, p.PageNumber ?? 0, p.FullPath!, p.Title ?? ""))
                            .ToList();
                    },
                    addPage: (session_, fmt_) => CreatePageJson(session_, fmt_) != null,
                    insertPageAfter: null,
                    setTitle: (off, d) =>
                    {
                        // Only non-IntFmt title edits are applied. IntFmt edits change nothing and
                        // push no undo entry.
                        if (!d.IntFmt)
                        {
                            string oldVal = d.Value;
                            // An unchanged value returns early, so it adds no undo entry.
                            if (oldVal == d.NewText) return;
                            void Set(string val)
                            {
                                // This format check is case-sensitive. Every other format's title
                                // is its row's title.
                                if (d.Fmt == "MIDI") UpdateNoteSheetTitleInDb(off.FullPath, val);
                                else _recDb.UpdateClipTitleByFullPath(off.FullPath, val);
                            }
                            Set(d.NewText);
                            undo1d.Push((() => Set(oldVal), () => Set(d.NewText)));
                            redo1d.Clear();
                        }
                    },
                    setPage: (off, target) =>
                    {
                        int oldPage = off.Page;
                        if (oldPage == target) return;
                        // Every format's page number is its row's page number.
                        void Set(int p) => _recDb.UpdateClipPageNumberByFullPath(off.FullPath, p);
                        // The write happens first. The undo entry captures oldPage and target so
                        // the pair can replay in either direction.
                        Set(target);
                        undo1d.Push((() => Set(oldPage), () => Set(target)));
                        redo1d.Clear();
                    },
                    // An Up/Down exchanges two page numbers as one undo step.
                    swapPages: (a, b) =>
                    {
                        void Set(int pa, int pb)
                        {
                            _recDb.UpdateClipPageNumberByFullPath(a.FullPath, pa);
                            _recDb.UpdateClipPageNumberByFullPath(b.FullPath, pb);
                        }
                        Set(b.Page, a.Page);
                        undo1d.Push((() => Set(a.Page, b.Page), () => Set(b.Page, a.Page)));
                        redo1d.Clear();
                    },
                    setCollectionMeta: (off, title, d) =>
                    {
                        string oldVal = d.Value;
                        if (oldVal == d.NewText) return;
                        void Set(string val)
                        {
                            if (string.Equals(d.Fmt, "MIDI", StringComparison.OrdinalIgnoreCase))
                            {
                                // A MIDI collection title is keyed by the bare session, while WAV
                                // uses the "WAV::" prefix that GetCollectionMeta reads.
                                if (d.FieldName == "title") MidiMeta.SetCollectionTitle(d.Session, val);
                                if (d.FieldName == "sum") UpdateMidiCollectionMetadata(null, null, val);
                            }
                            else if (d.Fmt == "WAV")
                            {
                                if (d.FieldName == "title") MidiMeta.SetCollectionTitle("WAV::" + d.Session, val);
                                else if (d.FieldName == "cat") UpdateMidiCollectionMetadata("WAV", val, null);
                                else if (d.FieldName == "sum") UpdateMidiCollectionMetadata("WAV", null, val);
                            }
                        }
                        Set(d.NewText);
                        undo1d.Push((() => Set(oldVal), () => Set(d.NewText)));
                        redo1d.Clear();
                    },
                    createNextSheet: null,
                    deleteEmptyPage: null,
                    getPageContent: (off) =>
                    {
                        // The -1 values are placeholders. NextEmptyPage carries the ItemCount of
                        // the row whose page equals off.Page, or 0 when no row matches. The
                        // database is re-queried on every call.
                        return new PageInspectorWindow.PageContent(-1, -1, -1, -1)
                        {
                            NextEmptyPage = _recDb.GetPagesForSession(session, fmt)
                                .Where(p => p.PageNumber == off.Page)
                                .Select(p => (p.ItemCount ?? 0))
                                .FirstOrDefault()
                        };
                    },
                    persistCollectionOrder: ordered => { },
                    undoAction: () => Apply1DUndo(undo1d, redo1d),
                    redoAction: () => Apply1DRedo(undo1d, redo1d),
                    session: session);

                win.Owner = this;
                // ShowDialog blocks until the Inspector closes, so the undo stacks are discarded
                // with it.
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                // Failures surface only in the status strip.
                if (StatusStrip != null) StatusStrip.Text = "1-D Inspector error: " + ex.Message;
            }
        }

        /// <summary>
        /// Adds an empty page at the end of the session for the Inspector: an audio sheet with its
        /// Clips row, numbered after the highest page. MIDI pages are made of the MIDI clips
        /// themselves and have no page file, so any other format gets null, as does a failure.
        /// </summary>
        private string? CreatePageJson(string session, string fmt)
        {
            if (!string.Equals(fmt, "WAV", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(fmt, "MP3", StringComparison.OrdinalIgnoreCase))
                return null;
            try
            {
                var pages = _recDb.GetPagesForSession(session, fmt);
                int nextPage = pages.Count > 0 ? pages.Max(p => p.PageNumber ?? 0) + 1 : 1;
                var last = pages.LastOrDefault();

                var sheet = new AudioSheetManager().CreateNew();
                sheet.Title = last?.Title ?? "";
                sheet.Category = last?.Category ?? "";
                sheet.Save();

                long newId = _recDb.InsertClip(new ClipRecord
                {
                    Session = session, Category = last?.Category ?? "", Title = last?.Title ?? "",
                    Summary = last?.Summary ?? "", TagsJson = "{}", Importance = last?.Importance ?? "",
                    Format = fmt.ToUpperInvariant(), Ext = ".json", Path = System.IO.Path.GetFileName(sheet.FullPath), Hash = Array.Empty<byte>(),
                    CreatedAt = DateTime.UtcNow, FullPath = sheet.FullPath, PageNumber = nextPage,
                    ItemCount = 0, IsPageComplete = false, MaxItems = last?.MaxItems ?? FenvetiaLimits.EffectiveAudioPerPage
                });
                Logger.Log($"[Inspector] addPage: {fmt} page {nextPage} created (ClipId={newId})");
                return sheet.FullPath;
            }
            catch (Exception ex) { Logger.Log($"[Inspector] addPage failed: {ex.Message}"); return null; }
        }

        /// <summary>A MIDI page title edited in the Inspector is the title of the MIDI clip's row.</summary>
        private void UpdateNoteSheetTitleInDb(string fullPath, string title)
        {
            if (!_recDb.UpdateClipTitleByFullPath(fullPath, title))
                Logger.Log($"[Inspector] title not stored for '{System.IO.Path.GetFileName(fullPath)}'");
        }

        /// <summary>
        /// Writes the collection's category and summary onto every row of the current session in
        /// the format (null = MIDI; WAV includes MP3). A null or empty value keeps what is stored.
        /// Returns whether any row changed.
        /// </summary>
        private bool UpdateMidiCollectionMetadata(string? fmt, string? category, string? summary)
        {
            try
            {
                var sess = SessionBox.Text?.Trim() ?? "";
                if (sess.Length == 0) return false;
                using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={GetDbPath()}");
                FENVETIA.Core.Storage.Db.OpenKeyed(conn);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE Clips SET Category = CASE WHEN $c = '' THEN Category ELSE $c END, " +
                                  "Summary  = CASE WHEN $s = '' THEN Summary  ELSE $s END " +
                                  "WHERE (Format = $f OR Format = $f2) AND Session = $sess;";
                bool audio = string.Equals(fmt, "WAV", StringComparison.OrdinalIgnoreCase);
                cmd.Parameters.AddWithValue("$f", audio ? "WAV" : "MIDI");
                cmd.Parameters.AddWithValue("$f2", audio ? "MP3" : "MIDI");
                cmd.Parameters.AddWithValue("$c", category ?? "");
                cmd.Parameters.AddWithValue("$s", summary ?? "");
                cmd.Parameters.AddWithValue("$sess", sess);
                var rows = cmd.ExecuteNonQuery();
                Logger.Log($"[Collection] {(audio ? "WAV" : "MIDI")} metadata -> {rows} row(s)");
                return rows > 0;
            }
            catch (Exception ex)
            {
                Logger.Log("[Collection] metadata failed: " + ex.Message);
                return false;
            }
        }

        // One Inspector step back or forward: the step runs and moves to the other stack.
        private static void Apply1DUndo(Stack<(Action undo, Action redo)> undo, Stack<(Action undo, Action redo)> redo)
        {
            if (undo.Count == 0) return;
            var step = undo.Pop();
            step.undo();
            redo.Push(step);
        }

        private static void Apply1DRedo(Stack<(Action undo, Action redo)> undo, Stack<(Action undo, Action redo)> redo)
        {
            if (redo.Count == 0) return;
            var step = redo.Pop();
            step.redo();
            undo.Push(step);
        }
        /// <summary>
        /// Rebuilds the audio grid from a saved sheet's JSON. The grid is always cleared first, and
        /// tiles are re-added in sheet order.
        /// </summary>
        private void LoadAudioTilesFromPayload(FormatContainer container, ClipboardPayload payload)
        {
            try
            {
                Logger.Log("[MW.LoadAudioTilesFromPayload] ENTRY: Loading audio tiles from payload");
                
                // Get the AudioPreview control from the container
                var audioPreview = container?.PreviewHost?.Content as AudioPreview;
                // Returns without changes, but the finally block still resets the hydration flag.
                if (audioPreview == null)
                {
                    Logger.Log("[MW.LoadAudioTilesFromPayload] ERROR: Could not find AudioPreview");
                    return;
                }
                
                if (audioPreview.Group == null)
                {
                    Logger.Log("[MW.LoadAudioTilesFromPayload] ERROR: AudioGroupPreview is null");
                    return;
                }
                
                // Deserialize the AudioSheet from the payload
                var json = System.Text.Encoding.UTF8.GetString(payload.Bytes);
                var audioSheet = Newtonsoft.Json.JsonConvert.DeserializeObject<FENVETIA.Core.Models.AudioSheet>(json);
                
                // An empty or unparsable sheet still binds the path and clears the grid. The
                // bridge delegates below are wired only after a tile with an existing file is
                // reached.
                if (audioSheet == null || audioSheet.Tiles == null || audioSheet.Tiles.Count == 0)
                {
                    Logger.Log("[MW.LoadAudioTilesFromPayload] No tiles found in AudioSheet");
                    audioPreview.Group.CurrentSheetPath = payload.FilePath;
                    audioPreview.Group.ClearAllTiles();
                    audioPreview.Group.RefreshClassCount();
                    return;
                }

                Logger.Log($"[MW.LoadAudioTilesFromPayload] Parsed AudioSheet with {audioSheet.Tiles.Count} tiles");

                // DATA-BIND: bind the grid to this sheet FIRST so its
                // page number is resolved BEFORE any paste/add below.
                // Previously this was set AFTER ClearAllTiles + the per-tile
                // add loop, so ContainerAudioPage.AddFromControl re-derived a
                // paste number from the PREVIOUS clip (page N+1) - reopening
                // page 1 staged its pastes to page 2 and it looked like a
                // hydration failure. Tiles are identical (files + header
                // intact); only the displayed page number was ever wrong.
                audioPreview.Group.CurrentSheetPath = payload.FilePath;
                try
                {
                    var sheetRec = _recDb.GetClipByFullPath(payload.FilePath ?? "");
                    // A missing row or a failed lookup both show page 0.
                    audioPreview.Group.CurrentPageNumber = sheetRec?.PageNumber ?? 0;
                }
                catch { audioPreview.Group.CurrentPageNumber = 0; }
                Logger.Log($"[PAGESYNC] WAV-SHEET-BIND: grid now displays '{System.IO.Path.GetFileName(payload.FilePath ?? "")}' (page {audioPreview.Group.CurrentPageNumber})");

                // CRITICAL: Clear existing tiles FIRST - this is a FRESH LOAD from payload
                audioPreview.Group.ClearAllTiles();
                Logger.Log($"[MW.LoadAudioTilesFromPayload] Cleared existing tiles");

                // Now add tiles from the payload
                int loadedCount = 0;
                // Every delegate below is assigned with ??=, so it is wired only on the first pass
                // that reaches it and then kept for later loads into the same Group. None of them
                // capture this payload; each takes its path as an argument or reads SessionBox
                // when it is called.
                foreach (var tileState in audioSheet.Tiles)
                {
                    // Tiles with a blank path are skipped and not counted.
                    if (string.IsNullOrWhiteSpace(tileState.Path))
                    {
                        Logger.Log($"[MW.LoadAudioTilesFromPayload] Skipped tile with no path");
                        continue;
                    }
                    // Cross-folder rebind: DB holds a stale
                    // ...\Archives\5 \5\... path after the 5-folder move.
                    tileState.Path = DataRoot.FixPath(tileState.Path);
                    
                    // Check if the file still exists
                    if (!System.IO.File.Exists(tileState.Path))
                    {
                        Logger.Log($"[MW.LoadAudioTilesFromPayload] Skipped tile (file not found): {tileState.Path}");
                        continue;
                    }

                    // Permanent DB-row removal when a tile leaves
                    // the sheet in the ORIGINAL .json - resolves the row by
                    // the file's OWN full path (the disk file is already
                    // deleted by the time this runs).
                    audioPreview.Group.DeleteByPath ??= (path) =>
                    {
                        try
                        {
                            // The extension is lower-cased, so ".JSON" counts as a sheet. Any
                            // non-json path returns true without touching the database.
                            var ext = System.IO.Path.GetExtension(path)?.TrimStart('.').ToLowerInvariant() ?? "";
                            if (ext != "json") return true; // audio file: untracked; leaving is normal
                            var rec = _recDb.GetClipByFullPath(path);
                            // A sheet with no row reports failure rather than success.
                            if (rec == null) return false;
                            // This opens its own keyed connection and deletes by Id instead of
                            // going through _recDb.
                            using var conn = new SqliteConnection($"Data Source={GetDbPath()}");
                            FENVETIA.Core.Storage.Db.OpenKeyed(conn);
                            using var cmd = conn.CreateCommand();
                            cmd.CommandText = "DELETE FROM Clips WHERE Id = $id;";
                            cmd.Parameters.AddWithValue("$id", rec.Id);
                            return cmd.ExecuteNonQuery() > 0;
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("[WavDelete] " + ex.Message);
                            return false;
                        }
                    };
                    // Wire sheet-structure-changed so add/remove (incl. title
                    // drops) compact + renumber the strand immediately.
                    audioPreview.Group.SheetStructureChanged ??= () => QueueSheetCompaction("WAV");

                    // Per-SHEET metadata bridge (JSON sheets are
                    // the WAV equivalent of MIDI pages) so the H1-H4
                    // Fill-Last / paste / seal machinery behaves
                    // identically for both formats.
                    audioPreview.Group.GetSheetInfo ??= (sheetPath) =>
                    {
                        var rec = _recDb.GetClipByFullPath(sheetPath);
                        // A missing row yields page 0 with an empty session and category.
                        return (rec?.PageNumber ?? 0, rec?.Session ?? "", rec?.Category ?? "");
                    };
                    audioPreview.Group.GetSessionSheetPaths ??= (sheetPath) =>
                    {
                        var sess = _recDb.GetSessionForPath(sheetPath);
                        // A path with no session gives an empty list, not null.
                        if (string.IsNullOrWhiteSpace(sess)) return new List<string>();
                        return _recDb.GetPagesForSession(sess, "WAV")
                            .Select(pg => pg.FullPath ?? "")
                            .Where(fp => !string.IsNullOrWhiteSpace(fp))
                            .ToList();
                    };
                    audioPreview.Group.UpdateSheetTitleInDb ??=
                        (path, newTitle) => _recDb.UpdateClipTitleByFullPath(path, newTitle);
                    // Header title loads from the DB sheet row.
                    audioPreview.Group.GetSheetDbTitle ??= (path) =>
                        _recDb.GetClipByFullPath(path)?.Title ?? "";
                    // Renumbering targets the DB sheet row.
                    audioPreview.Group.SetSheetPageNumberInDb ??=
                        (path, page) => _recDb.UpdateClipPageNumberByFullPath(path, page);

                    // SEAL's empty-page delete - remove the
                    // sheet's DB row (and its .json file if still on disk)
                    // so the Inspector list drops the blank page. Without
                    // this, only the on-screen tile cleared and SEAL never
                    // disappeared anything.
                    audioPreview.Group.DeleteEmptyPageOp ??= (sheetPath) =>
                    {
                        try
                        {
                            var rec = _recDb.GetClipByFullPath(sheetPath);
                            // Returns true even when no row exists. The file is still deleted if
                            // it is on disk.
                            if (rec != null && rec.Id > 0)
                            {
                                _recDb.DeleteClipById(rec.Id);
                                Logger.Log($"[SEAL] DB row {rec.Id} removed for '{System.IO.Path.GetFileName(sheetPath)}'.");
                            }
                            else
                            {
                                Logger.Log($"[SEAL] no DB row for '{System.IO.Path.GetFileName(sheetPath)}' - file only.");
                            }
                            if (System.IO.File.Exists(sheetPath))
                                System.IO.File.Delete(sheetPath);
                            return true;
                        }
                        catch (Exception ex)
                        {
                            Logger.Log($"[SEAL] DeleteEmptyPageOp failed for '{sheetPath}': {ex.Message}");
                            return false;
                        }
                    };
                    audioPreview.Group.CompactPageNumbersOp ??=
                        () => QueueSheetCompaction("WAV");
                    audioPreview.Group.CreateNextSheetForSession ??= (templatePath) =>
                    {
                        try
                        {
                            var tplRec = _recDb.GetClipByFullPath(templatePath);
                            if (tplRec == null) { Logger.Log("[Inspector] CreateNextSheet: template row not found"); return null; }

                            var pages = _recDb.GetPagesForSession(tplRec.Session ?? "", "WAV");
                            // Page numbers continue from the highest existing one, and gaps are
                            // not reused. For pages 1, 2 and 5 the new page is 6. A session with
                            // no pages starts at 1, and a null page number counts as 0.
                            int nextPage = pages.Count > 0 ? pages.Max(p => p.PageNumber ?? 0) + 1 : 1;

                            var mgr = new AudioSheetManager();
                            var newSheet = mgr.CreateNew();
                            newSheet.Title = tplRec.Title;
                            newSheet.Category = tplRec.Category;
                            newSheet.Save();

                            var rec = new ClipRecord
                            {
                                Session = tplRec.Session ?? "", Category = tplRec.Category ?? "", Title = tplRec.Title ?? "",
                                Summary = tplRec.Summary ?? "", TagsJson = "{}", Importance = tplRec.Importance ?? "",
                                Format = "WAV", Ext = ".json", Path = System.IO.Path.GetFileName(newSheet.FullPath), Hash = Array.Empty<byte>(),
                                CreatedAt = DateTime.UtcNow, FullPath = newSheet.FullPath, PageNumber = nextPage,
                                ItemCount = 0, IsPageComplete = false, MaxItems = tplRec.MaxItems ?? 12
                            };
                            long newId = _recDb.InsertClip(rec);
                            Logger.Log($"[Inspector] CreateNextSheet: page {nextPage} created (ClipId={newId}, '{System.IO.Path.GetFileName(newSheet.FullPath)}')");
                            return newSheet.FullPath;
                        }
                        catch (Exception ex) { Logger.Log($"[Inspector] CreateNextSheet failed: {ex.Message}"); return null; }
                    };

                    // Collection metadata bridge (global WAV/MP3).
                    // Title rides the MIDI-style MidiMeta registry
                    // ("WAV::<session>"); category/summary propagate to
                    // EVERY WAV/MP3 clip row in the session (cross-format,
                    // same deal as the MIDI screens).
                    audioPreview.Group.GetCollectionMeta ??= () =>
                    {
                        // The session is read from SessionBox each time this runs, not from the
                        // sheet being loaded. The anchor is the newest WAV or MP3 row of that
                        // session, matched ignoring case, taken from at most 10000 recent rows per
                        // format.
                        var sess = SessionBox.Text?.Trim() ?? "";
                        var anchor = _recDb.GetRecent("WAV", 10000).Concat(_recDb.GetRecent("MP3", 10000))
                            .OrderByDescending(r => r.CreatedAt)
                            .FirstOrDefault(r => string.Equals(r.Session ?? "", sess, StringComparison.OrdinalIgnoreCase));
                        return (FENVETIA.Core.Config.MidiMeta.GetCollectionTitle("WAV::" + sess),
                                anchor?.Category ?? "", anchor?.Summary ?? "");
                    };
                    audioPreview.Group.UpdateCollectionMeta ??= (t, c, s) =>
                    {
                        try
                        {
                            var sess = SessionBox.Text?.Trim() ?? "";
                            // With no session there are no writes and the result is false.
                            if (sess.Length == 0) return false;
                            // empty title = revert to default, same rule as MIDI
                            if (!string.IsNullOrWhiteSpace(t))
                                FENVETIA.Core.Config.MidiMeta.SetCollectionTitle("WAV::" + sess, t);
                            // Returns false when no WAV or MP3 row matched, even if the title was
                            // already written above.
                            return UpdateMidiCollectionMetadata("WAV", c, s);
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("[AudioCollection] failed: " + ex.Message);
                            return false;
                        }
                    };

                    // Set collection header with session ID
                    audioPreview.Group.LoadCollectionHeader();
                    
                    // Add tile from file, transferring the state
                    audioPreview.Group.PendingLabelForNextAdd = tileState.Label;
                    // Both values are reassigned for every tile right before its add, so one
                    // tile's label and state do not carry over to the next.
                    audioPreview.Group.PendingStateForNextAdd = tileState;
                    
                    var success = audioPreview.Group.TryAddFromFile(tileState.Path);
                    // A failed add is logged and skipped, so loadedCount can be lower than the
                    // tile count.
                    if (success)
                    {
                        loadedCount++;
                        Logger.Log($"[MW.LoadAudioTilesFromPayload] Loaded tile {loadedCount}: '{tileState.Label}' -> {System.IO.Path.GetFileName(tileState.Path)}");
                    }
                    else
                    {
                        Logger.Log($"[MW.LoadAudioTilesFromPayload] Failed to load tile: {tileState.Path}");
                    }
                }

                Logger.Log($"[MW.LoadAudioTilesFromPayload] EXIT: Successfully loaded {loadedCount} of {audioSheet.Tiles.Count} tiles");
                audioPreview.Group.RefreshClassCount();
            }
            catch (Exception ex)
            {
                Logger.Log($"[MW.LoadAudioTilesFromPayload] ERROR: {ex.Message}");
                Logger.Log($"[MW.LoadAudioTilesFromPayload] Stack: {ex.StackTrace}");
            }
            finally
            {
                // Reset flag for next startup
                if (container != null) container.SkipAudioTileHydration = false;
                // The finally block runs on every exit, including the early returns and caught
                // exceptions, so the flag is always reset.
                Logger.Log("[MW.LoadAudioTilesFromPayload] Reset SkipAudioTileHydration=false for next startup");
            }
        }
    }
}
