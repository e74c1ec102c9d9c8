/*
 * Handles audio and MIDI clips in the main window. For WAV or MP3 captures, the code finds or
 * installs an AudioPreview in a capture container and adds the clip to that preview's tile group.
 * The clip comes from the known original path, then the clipboard, then _currentClipPath. Each
 * attempt uses _pendingAudioLabel as the tile label and then clears it. For a recalled .mid, the
 * code builds a panel that opens the file in the system player, reads and writes its
 * classification through MidiMeta, and passes the chosen classification and scope to
 * GenerateMidiPage. RefreshUrlNavUI re-reads the URL container's count and session list after URL
 * session changes.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using FENVETIA.Core;
using FENVETIA.Core.Capture;
using FENVETIA.Core.Config;
using FENVETIA.Core.Security;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Containers;
using FENVETIA.UI.Preview;
using Microsoft.Data.Sqlite;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using NAudio.Wave;
using WinForms = System.Windows.Forms;

namespace FENVETIA.UI
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// cc is dynamic, so every member access on it is bound at run time, and a missing member
        /// throws only when that line runs.
        /// </summary>
        private void EnsureAudioPreviewAndInject(dynamic? cc, string formatName, object? previewInstance, string? originalPathIfAny)
        {
            
            // Compares the lower-cased extension, so "Song.MP3" passes and a path with no
            // extension yields "" and fails.
            static bool IsAudioExt(string path)
            {
                var ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
                return ext == ".wav" || ext == ".mp3";
            }
            
            // The format name is compared ignoring case, so "wav" is accepted; any other format
            // returns before cc is touched.
            if (!(formatName.Equals("WAV", StringComparison.OrdinalIgnoreCase) ||
                  formatName.Equals("MP3", StringComparison.OrdinalIgnoreCase)))
                return;

            // 1) Resolve the AudioPreview instance we will use
            FENVETIA.UI.Preview.AudioPreview apill = null;

            // If cc is null the null-conditionals give null; if cc has no PreviewHost the run-time
            // binder throws, and the empty catch leaves apill null so the fallback below is used.
            try
            {
                var host = cc?.PreviewHost;
                var content = host?.Content;
                apill = content as FENVETIA.UI.Preview.AudioPreview;
            }
            catch { }

            if (apill is null)
            {
                // A fresh AudioPreview is shown in cc and seeded from _recDb with at most
                // WaveGridDefaults.MaxTiles recent clips before the current clip is added.
                if (previewInstance is FENVETIA.UI.Preview.AudioPreview direct)
                {
                    // New preview: put in pill grid
                    cc?.ShowPreview(direct);
                    // Bringing the container to front is cosmetic, so its failure is swallowed and
                    // injection still proceeds.
                    try { this.MoveCCToFront(cc); } catch { }
                    apill = direct;

                    // Seed the preview with recent clips from the recall DB
                    apill.GroupControl.LoadRecentFromRecallDb(_recDb, FENVETIA.UI.Config.WaveGridDefaults.MaxTiles);
                }
                else
                {
                    // A non-audio preview element is shown as-is and gets no tiles.
                    if (previewInstance is UIElement e)
                    {
                        // Passthrough preview: inline in formats
                        cc.ShowPreview(e);
                        try { this.MoveCCToFront(cc); } catch { }
                    }
                    // Also reached when previewInstance is null or not a UIElement, in which case
                    // nothing is shown at all.
                    return; // nothing else to inject
                }
            }
            else
            {
                // Preview already in pill grid
                try { this.MoveCCToFront(cc); } catch { }
            }

            // 2) Inject into the AudioGroupPreview inside that pill
            try
            {
                var gp = apill.GroupControl;

                // Label precedence is the pending label, then the original file name without
                // extension (for example "C:\clips\song.mp3" gives "song"), then
                // TimestampLabel().
                gp.PendingLabelForNextAdd =
                    _pendingAudioLabel
                    ?? (!string.IsNullOrWhiteSpace(originalPathIfAny) ? Path.GetFileNameWithoutExtension(originalPathIfAny) : null)
                    ?? TimestampLabel();

                // Prefer: we know the file path (post-save), so load from disk
                if (!string.IsNullOrWhiteSpace(originalPathIfAny) && File.Exists(originalPathIfAny) && IsAudioExt(originalPathIfAny))
                {
                    // This branch needs a non-blank path that exists on disk and ends in .wav or
                    // .mp3; otherwise the clipboard is tried next.
                    gp.TryAddFromFile(originalPathIfAny);
                    StatusStrip.Text = "Audio loaded (original path) into tiles.";
                }
                else if (gp.TryAddFromClipboard())
                {
                    // Reached only when TryAddFromClipboard reports success.
                    StatusStrip.Text = "Audio loaded from clipboard into tiles.";
                   
                }
                else
                {
                    // Last fallback: the current clip path. If it is empty or missing, nothing is
                    // added and the status text is left as it was.
                    var saved = _currentClipPath;
                    if (!string.IsNullOrEmpty(saved) && File.Exists(saved))
                    {
                        gp.TryAddFromFile(saved);
                        StatusStrip.Text = "Audio loaded from saved path into tiles.";
                    }
                }
                // Done pending label consumption after any add above (clipboard/file/path)
                _pendingAudioLabel = null;

                // A layout failure here is swallowed so it does not report the audio as failed to
                // inject.
                try
                {
                    // Ensure layout actually updates
                    cc.UpdateLayout();

                    // Force a deferred layout pass so visual states flip immediately
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Runs later at Render priority, after the tile just added has been
                        // realised; CCItems may be null, in which case only cc is updated.
                        CCItems?.UpdateLayout();
                        cc.UpdateLayout();
                    }), System.Windows.Threading.DispatcherPriority.Render);
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Any exception from the tile group lands here; the status still says the audio
                // was saved, because only the tile step failed.
                Logger.Log($"Audio tile injection failed: {ex.Message}");
                StatusStrip.Text = "Audio saved, but tile injection failed.";
            }
        }
        // Refresh the URL Nav banner count and the
        // Session dropdown after a URL session save/delete.
        private void RefreshUrlNavUI()
        {
            // If no live container is registered under "URL", only the session dropdown is
            // reloaded; any exception is logged with the method name.
            try
            {
                if (_live.TryGetValue("URL", out var c)) c.RefreshCount();
                LoadSessionDropdown("URL");
            }
            catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("RefreshUrlNavUI: " + ex.Message); }
        }

        /// <summary>The last-resort label of a new audio tile: the time it was added.</summary>
        private static string TimestampLabel() => DateTime.Now.ToString("yyyyMMdd_HHmmss");

        // ── MIDI view ──────────────────────────────
        // Opening a recalled .mid shows an identification view with a player
        // launcher, a classification picker and a self-contained page generator.

        /// <summary>Classification of a .mid, as stored in the MIDI metadata.</summary>
        private static string MidiClassOf(string midiPath)
            => FENVETIA.Core.Config.MidiMeta.GetClass(midiPath);
           
        /// <summary>
        /// A null class is stored as an empty string, which is how "no classification" is kept.
        /// </summary>
        private static void SetMidiClass(string midiPath, string cls)
            => FENVETIA.Core.Config.MidiMeta.Set(midiPath, cls ?? "", null);

        /// <summary>
        /// Builds the panel from scratch on each call; the handlers below capture path and p, so
        /// each panel acts only on its own file.
        /// </summary>
        private FrameworkElement BuildMidiView(ClipboardPayload p)
        {
            var panel = new StackPanel { Margin = new Thickness(10) };

            // A null FilePath becomes "", which disables the lookups and writes below that need a
            // path.
            string path = p.FilePath ?? "";
            // For example "C:\m\tune.mid" is shown as "tune.mid"; an empty path is shown as
            // "(MIDI)".
            string fileName = string.IsNullOrWhiteSpace(path) ? "(MIDI)" : Path.GetFileName(path);

            panel.Children.Add(new TextBlock
            {
                Text = $"🎵  {fileName}",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 4)
            });
            // N0 adds group separators, so 12345 bytes shows as "12,345" in an English culture;
            // null Bytes shows 0.
            panel.Children.Add(new TextBlock
            {
                Text = $"MIDI file — {p.Bytes?.Length ?? 0:N0} bytes",
                Foreground = Brushes.Gray,
                Margin = new Thickness(0, 0, 0, 10)
            });

            // Controls row: play in default player + classification dropdown
            // (create new) + generate page.
            var row = new StackPanel { Orientation = Orientation.Horizontal };

            var playButton = new Button
            {
                Content = "▶ Play (default player)",
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "Open this MIDI file in the system's default MIDI player"
            };
            playButton.Click += (_, __) =>
            {
                try
                {
                    // Prefer the file on disk; otherwise resolve a preview file
                    // from the payload bytes.
                    string target = !string.IsNullOrWhiteSpace(path) && File.Exists(path)
                        ? path
                        : ResolvePreviewFile(path, p.Bytes, ".mid");
                    // When ResolvePreviewFile returns null, nothing is launched; otherwise shell
                    // execution lets Windows open the path with its associated MIDI player.
                    if (target != null)
                        Process.Start(new ProcessStartInfo(MediaVault.PlainPath(target)) { UseShellExecute = true });
                }
                catch (Exception ex) { Logger.Log($"[MIDI] Play failed: {ex.Message}"); }
            };
            row.Children.Add(playButton);

            row.Children.Add(new TextBlock
            {
                Text = "Classification:",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 4, 0),
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(58, 107, 58))
            });

            var classBox = new ComboBox
            {
                Width = 100,
                BorderBrush = Brushes.LimeGreen,
                BorderThickness = new Thickness(1.5),
                ItemsSource = FENVETIA.Core.Config.UrlClassifications.Items,
                ToolTip = "Classification of this MIDI (create names with 'New')"
            };
            // An empty path skips the metadata lookup and leaves the class empty.
            string currentClass = string.IsNullOrWhiteSpace(path) ? "" : MidiClassOf(path);
            // The selection is set before SelectionChanged is wired, so this initial value is not
            // written back to the metadata.
            classBox.SelectedItem = string.IsNullOrWhiteSpace(currentClass)
                ? "NONE"
                : FENVETIA.Core.Config.UrlClassifications.Add(currentClass);

            // Each user change is saved at once; "NONE" in any letter case is stored as an empty
            // class, and without a path nothing is stored.
            classBox.SelectionChanged += (_, __) =>
            {
                if (string.IsNullOrWhiteSpace(path)) return;
                string cls = classBox.SelectedItem as string ?? "";
                SetMidiClass(path, string.Equals(cls, "NONE", StringComparison.OrdinalIgnoreCase) ? "" : cls);
            };
            row.Children.Add(classBox);

            var newButton = new Button
            {
                Content = "New",
                Padding = new Thickness(8, 5, 8, 5),
                Margin = new Thickness(4, 0, 8, 0),
                ToolTip = "Create a new classification name"
            };
            newButton.Click += (_, __) =>
            {
                // InputBox gives an empty string on cancel, and whitespace is trimmed, so both
                // cancel and a blank name return without changes.
                string name = (Microsoft.VisualBasic.Interaction.InputBox("Name of the new classification:",
                    "New Classification", "") ?? "").Trim();
                if (name.Length == 0) return;
                // Selecting the new name raises SelectionChanged, so the name is saved as this
                // file's class right away when the file has a path.
                classBox.SelectedItem = FENVETIA.Core.Config.UrlClassifications.Add(name);
            };
            row.Children.Add(newButton);

            // The checkbox can only be ticked in RegisteredMode; otherwise it stays disabled with
            // a tooltip explaining why.
            var scopeAll = new CheckBox
            {
                Content = "All sessions",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                IsEnabled = RegisteredMode,
                ToolTip = RegisteredMode
                    ? "Generate from every session (unticked = current session only)"
                    : "All-sessions export is available in registered Kolate only"
            };
            row.Children.Add(scopeAll);

            var generateButton = new Button
            {
                Content = "Generate page",
                Padding = new Thickness(10, 5, 10, 5),
                FontWeight = FontWeights.Bold,
                ToolTip = "Create a self-contained page (MIDI files copied beside it) for the selected classification"
            };
            generateButton.Click += (_, __) =>
            {
                string cls = classBox.SelectedItem as string ?? "";
                // Scope 2 is chosen only when the box is ticked and RegisteredMode is still true
                // at click time; every other case gives scope 1.
                int scope = scopeAll.IsChecked == true && RegisteredMode ? 2 : 1;
                // The class is read from the box at click time, so a later change of selection is
                // used without rebuilding the panel.
                GenerateMidiPage(cls, scope, path, new List<string>(), false);
            };
            row.Children.Add(generateButton);

            panel.Children.Add(row);

            panel.Children.Add(new TextBlock
            {
                Text = "Recall places the .mid on the clipboard as a file-drop. " +
                       "Generated pages open each MIDI with the system's default player " +
                       "(browsers cannot play .mid inline).",
                Foreground = Brushes.Gray,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0)
            });

            // Building the panel writes nothing; metadata is changed only through the
            // classification box and New button handlers.
            return panel;
        }
    }
}
