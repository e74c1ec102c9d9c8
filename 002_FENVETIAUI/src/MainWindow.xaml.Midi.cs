using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using FENVETIA.Core.Config;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.UI.Helpers;

namespace FENVETIA.UI
{
    public partial class MainWindow
    {
        // ===== MIDI media page generation =====

        /// <summary>
        /// Build a standalone, self-contained HTML page for one MIDI classification:
        /// Copies each file's content into &lt;dst&gt;/media/ (named by the library's
        /// display name) and writes an index.html with an HTML5 &lt;audio&gt; player per file
        /// so it can be uploaded as-is to any host.
        ///
        /// scope: 0 = current page only, 1 = all files of the anchor file's session,
        /// 2 = all MIDIs everywhere (whole library).
        /// The current page is given by currentPagePaths.
        /// </summary>
        private void GenerateMidiPage(string classification, int scope,
            string anchorPath, List<string> currentPagePaths, bool preview = false)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(classification) || string.Equals(classification, "NONE", StringComparison.OrdinalIgnoreCase))
                {
                    Services.Notify.Info("Select a classification first (NONE cannot be generated).", "Generate page");
                    return;
                }

                bool allSessions = scope == 2;
                string anchorSession = string.IsNullOrWhiteSpace(anchorPath) ? "" : _recDb.GetSessionForPath(anchorPath);
                HashSet<string> pageSet = scope == 0
                    ? new HashSet<string>(currentPagePaths.Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase)
                    : null;

                var rows = new List<(string Title, string Path)>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Only the first 10000 records returned are considered.
                foreach (var r in _recDb.GetRecent("MIDI", 10000))
                {
                    string p = r.FullPath ?? "";
                    if (string.IsNullOrWhiteSpace(p) || !File.Exists(p)) continue;
                    // Both sides go through GetFullPath, so different spellings of the same path
                    // still match the page.
                    if (pageSet != null && !pageSet.Contains(Path.GetFullPath(p))) continue;
                    // The session filter applies only to scope 1. If the anchor has no session,
                    // scope 1 takes every session.
                    if (!allSessions && pageSet == null && !string.IsNullOrWhiteSpace(anchorSession))
                    {
                        if (!string.Equals(r.Session ?? "", anchorSession, StringComparison.OrdinalIgnoreCase)) continue;
                    }
                    // Case-insensitive compare, matching the app's classification comparers.
                    if (!string.Equals(MidiClassOf(p), classification, StringComparison.OrdinalIgnoreCase)) continue;
                    // The first occurrence of a path wins; later duplicates, compared
                    // case-insensitively, are dropped.
                    if (!seen.Add(p)) continue;
                    string display = MidiMeta.GetName(p);
                    // Title preference is the record's title, then the library display name, then
                    // the file name.
                    string title = !string.IsNullOrWhiteSpace(r.Title) ? r.Title : (!string.IsNullOrWhiteSpace(display) ? display : Path.GetFileName(p));
                    rows.Add((title, p));
                }
                if (rows.Count == 0)
                {
                    Services.Notify.Info($"No MIDI files carry the classification '{classification}' " +
                        (allSessions ? "in any session yet." : scope == 0 ? "on this page yet." : "on any page of this session yet."), "Generate page");
                    return;
                }

                // All exports live in their own folder so nothing scatters over the disk.
                string safeClass = string.Concat(classification.Split(Path.GetInvalidFileNameChars())).Replace(' ', '_');
                string exportsRoot = Core.Security.MediaVault.WorkDir(Path.Combine(Core.Config.DataRoot.Path, "Exports"), "Exports");
                string dstDir = Path.Combine(exportsRoot, $"{(preview ? "Preview_" : "")}Midi_{safeClass}_{DateTime.Now:yyyyMMdd_HHmmss}");
                string mediaDir = Path.Combine(dstDir, "media");
                Directory.CreateDirectory(mediaDir);

                // Shared, reused WAV renders so repeated generations never re-render
                // the same file.
                string cacheDir = Core.Security.MediaVault.WorkDir(Path.Combine(Core.Config.DataRoot.Path, "Exports", "_wavcache"), "_wavcache");
                Directory.CreateDirectory(cacheDir);

                // Apply the ONE authoritative order. Nothing downstream re-sorts these
                // pairs — the library order, page row order and HTML order are all this
                // same enumeration (the cache key includes the ordinal, so it is updated
                // in the same pass).
                rows = Core.Config.ClassArrangement.Apply("MIDI", classification, rows, r => r.Path);

                // Render every file into mediaDir, plus an HTML5 <audio> row per
                // file with the live per-channel MIDI-test toggles applied.
                var work = new List<(string Title, string SrcPath, string DstName, string PreviewWav)>();
                var pageRows = new List<(string Href, string Preview, string Title)>();
                string outPath = Path.Combine(dstDir, "index.html");

                GenerationProgress.Run("Generate MIDI page", progress =>
                {
                    // PHASE 1: resolve each row (copy source, build its link title, work out its
                    // cached-render path), in the order the page is written in.
                    progress.SetPhase("Preparing MIDI files");
                    progress.SetTotal(rows.Count);
                    int n = 0;
                    foreach (var (title, src) in rows)
                    {
                        progress.Step(title);
                        n++;

                        string display = MidiMeta.GetName(src);
                        if (string.IsNullOrWhiteSpace(display)) display = Path.GetFileName(src);
                        string fileBase = string.Concat(display.Split(Path.GetInvalidFileNameChars()));
                        // The 1-based, zero-padded ordinal keeps names unique when two files share
                        // a display name, and keeps media/ sorted in page order. The 7th file
                        // becomes "007_<name>"; past 999 it simply widens.
                        string dstName = $"{n:000}_{fileBase}";

                        // Stream through MediaVault so vault-held files are exported too.
                        Core.Security.MediaVault.CopyOut(src, Path.Combine(mediaDir, dstName), overwrite: true);

                        // Title = song information first (exactly what the controls
                        // header displays), file name only as the fallback.
                        string linkTitle = string.Join("_", title.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
                        // The slice is safe because EndsWith guarantees at least four characters.
                        if (linkTitle.EndsWith(".mid", StringComparison.OrdinalIgnoreCase)) linkTitle = linkTitle[..^4];
                        // An all-whitespace title leaves nothing after the split, so the raw title
                        // is used.
                        if (string.IsNullOrWhiteSpace(linkTitle)) linkTitle = title;

                        // The cache key includes which channels are audible (enable map +
                        // per-channel mute toggles), so any toggle change re-renders.
                        string previewWav = "";
                        // If anything here throws, previewWav stays empty. Phase 2 then skips the
                        // row and the page shows it without a preview.
                        try
                        {
                            var fi = new FileInfo(src);
                            var doc = Core.Midi.MidiProgramEditor.Parse(Core.Security.MediaVault.ReadAllBytes(src));
                            var (chMap, muted) = doc == null
                                ? (new HashSet<int>(), new HashSet<int>())
                                : Core.Config.MidiToggles.Effective(src, doc.Channels.Keys);
                            // Both sets are sorted so the same channels always give the same key.
                            // Muted channels add 1000, so muting a channel gives a different key
                            // from enabling it. Example: enabled {0,1}, none muted gives 16338;
                            // also muting 1 gives 16338*31+1001 = 507479. Overflow just wraps,
                            // which keeps the key stable.
                            int hash = 17;
                            foreach (int c in chMap.OrderBy(x => x)) hash = hash * 31 + c;
                            foreach (int c in muted.OrderBy(x => x)) hash = hash * 31 + c + 1000;
                            // Length and UTC write time are in the key, so an edited source
                            // re-renders instead of reusing a stale WAV.
                            previewWav = Path.Combine(cacheDir, $"{Path.GetFileNameWithoutExtension(dstName)}_{fi.Length}_{fi.LastWriteTimeUtc.Ticks}_{hash}.wav");
                        }
                        catch (Exception ex) { Core.Utils.Logger.Log($"[MIDI] cache key failed for {src}: {ex.Message}"); }

                        work.Add((linkTitle, src, dstName, previewWav));
                    }

                    // PHASE 2: render only the wavs that are not cached yet, concurrently.
                    var need = work.Where(w => w.PreviewWav.Length > 0 && !File.Exists(w.PreviewWav)).ToList();
                    progress.SetPhase($"Rendering audio ({need.Count} new of {work.Count} - cached ones are free)");
                    progress.SetTotal(need.Count);
                    System.Threading.Tasks.Parallel.ForEach(need,
                        new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
                        w =>
                        {
                            // per worker: own parser/synth/fs, result committed atomically.
                            try
                            {
                                var bytes = Core.Security.MediaVault.ReadAllBytes(w.SrcPath);
                                var doc = Core.Midi.MidiProgramEditor.Parse(bytes);
                                var (chMap, muted) = doc == null
                                    ? (new HashSet<int>(), new HashSet<int>())
                                    : Core.Config.MidiToggles.Effective(w.SrcPath, doc.Channels.Keys);
                                var timeline = Core.Midi.MidiProgramEditor.Analyze(bytes, chMap, muted);
                                // A file that gives no timeline gets no cached WAV, so its row has
                                // no preview link.
                                if (timeline == null) return;
                                // Each attempt renders to its own uniquely named temp file, so
                                // parallel workers or overlapping generations never write into the
                                // same partial file, and the cache path only ever receives a
                                // finished render.
                                var tmpWav = w.PreviewWav + "." + Guid.NewGuid().ToString("N") + ".tmp";
                                var outWav = Audio.MidiRenderer.Render(timeline, tmpWav);
                                if (outWav != null)
                                {
                                    // Overwrite lets a concurrent render of the same key win
                                    // harmlessly; if the move fails, the temp file is deleted so
                                    // it is not left beside the cache.
                                    try { File.Move(outWav, w.PreviewWav, overwrite: true); }
                                    catch { try { File.Delete(outWav); } catch { } }
                                }
                            }
                            catch (Exception ex)
                            {
                                Core.Utils.Logger.Log($"[MIDI] page render failed for {w.SrcPath}: {ex.Message}");
                            }
                            finally
                            {
                                // Stepping in finally keeps the progress count complete even when
                                // a render fails or returns early.
                                progress.Step(Path.GetFileName(w.DstName));
                            }
                        });

                    // PHASE 3: assemble the page rows in the original order, copying each
                    // finished cached render into media/ alongside its source copy.
                    progress.SetPhase("Assembling page");
                    progress.SetTotal(work.Count);
                    foreach (var (title, src, dstName, previewWav) in work)
                    {
                        progress.Step(title);
                        string previewHref = "";
                        if (previewWav.Length > 0 && File.Exists(previewWav))
                        {
                            // The preview takes the copy's name with a .wav extension, e.g.
                            // "003_x.mid" becomes "003_x.wav".
                            var dstPreview = Path.Combine(mediaDir, Path.ChangeExtension(dstName, ".wav"));
                            File.Copy(previewWav, dstPreview, overwrite: true);
                            previewHref = "media/" + Path.GetFileName(dstPreview);
                        }
                        pageRows.Add(("media/" + dstName, previewHref, title));
                    }

                    progress.SetPhase("Writing page file");
                    File.WriteAllText(outPath, BuildMidiClassifiedHtml(classification, pageRows), System.Text.Encoding.UTF8);
                });
                Core.Utils.Logger.Log($"[MIDI] Generated page: {outPath} ({pageRows.Count} files, allSessions={allSessions})");
                StatusStrip.Text = $"Generated {pageRows.Count} MIDI file(s) → {outPath}";
                // The page opens in the default handler before the zip is made.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(outPath) { UseShellExecute = true });

                // The preview keeps its output folder as it is;
                // a real generation zips it.
                if (!preview)
                    FENVETIA.UI.Helpers.GeneratedZips.ZipExport("MIDI", classification, dstDir);
            }
            catch (Exception ex)
            {
                Core.Utils.Logger.Log($"[MIDI] Generate failed: {ex.Message}");
                KolateMessageBox.Show($"Generate page failed: {ex.Message}", "Generate page", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
