/*
 * Edits the instruments of one MIDI file: it reads the bytes through MediaVault, parses them with
 * MidiProgramEditor, and builds one row per melodic channel (a program combo plus On and Isolate
 * boxes) and one row per percussion note played on channel index 9 (a drum-sound combo plus an On
 * box). LoadDocument fills the keyed combo and checkbox dictionaries, and Apply_Click reads them
 * back. Apply rewrites channel programs, then remaps percussion notes, then saves the toggle sets
 * to the sidecar through MidiToggles. It writes the file, calls OnApplied and reloads only when at
 * least one program or drum sound changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FENVETIA.Core;
using FENVETIA.Core.Midi;
using FENVETIA.Core.Security;

namespace FENVETIA.UI.Dialogs
{
    /// <summary>
    /// Instrument + percussion editor for ONE file: every melodic channel gets its
    /// General-MIDI program, and every note actually played on channel 10 gets its
    /// drum sound from the GM standard map.
    /// </summary>
    public partial class MidiInstrumentsDialog : Window
    {
        /// <summary>
        /// Used both as the path of the MIDI bytes and as the key for the toggle sidecar.
        /// </summary>
        private readonly string _path;
        /// <summary>
        /// Null when the file could not be read or parsed; Apply_Click then does nothing. Its Data
        /// is replaced after each program edit.
        /// </summary>
        private MidiDocument _doc;
        /// <summary>
        /// Receives the rewritten file bytes after a successful write; it is not called when only
        /// toggles were saved.
        /// </summary>
        public Action<byte[]> OnApplied { get; set; }

        /// <summary>
        /// Keyed by zero-based channel number, never 9; a combo's selected index is the zero-based
        /// GM program number.
        /// </summary>
        private readonly Dictionary<int, ComboBox> _channelBoxes = new();
        /// <summary>
        /// Keyed by the percussion note number; a combo's index points into the GmPercussion key
        /// order.
        /// </summary>
        private readonly Dictionary<int, ComboBox> _percBoxes = new();
        // The Channels/Percussion "panel" toggles (audition/render switches) and the
        // channel isolate flags — NOT instrument data, so Apply always saves them to
        // the file's sidecar, even when no instrument changed.
        private readonly Dictionary<int, CheckBox> _chOn = new();
        private readonly Dictionary<int, CheckBox> _chIso = new();
        private readonly Dictionary<int, CheckBox> _percOn = new();

        /// <summary>
        /// Loads and builds the rows at once; displayName is only shown in the label.
        /// </summary>
        public MidiInstrumentsDialog(string midiPath, string displayName)
        {
            InitializeComponent();
            _path = midiPath;
            FileLabel.Text = "🎵 " + displayName;
            LoadDocument();
        }

        /// <summary>
        /// Runs again after every successful write, so every host and dictionary is cleared first;
        /// otherwise rows would be duplicated and Apply would read stale combos.
        /// </summary>
        private void LoadDocument()
        {
            ChannelsHost.Children.Clear();
            PercussionHost.Children.Clear();
            _channelBoxes.Clear();
            _percBoxes.Clear();
            _chOn.Clear();
            _chIso.Clear();
            _percOn.Clear();
            // Current toggle state from the file's sidecar.
            var offCh = Core.Config.MidiToggles.ChannelsOff(_path);
            var soloCh = Core.Config.MidiToggles.ChannelsSolo(_path);
            var offPerc = Core.Config.MidiToggles.PercussionOff(_path);

            byte[] bytes;
            // On a read failure Apply is disabled and no rows are built.
            try { bytes = MediaVault.ReadAllBytes(_path); }
            catch (Exception ex)
            {
                InfoLabel.Text = "The file could not be read: " + ex.Message;
                ApplyBtn.IsEnabled = false;
                return;
            }

            // Parse yields null for data that is not a Standard MIDI File.
            _doc = MidiProgramEditor.Parse(bytes);
            if (_doc == null)
            {
                InfoLabel.Text = "This file is not a readable Standard MIDI File - nothing to edit.";
                ApplyBtn.IsEnabled = false;
                return;
            }

            // Items are shown one-based, so index 0 displays as "1  name" and index 127 as "128
            // name".
            var programItems = MidiProgramEditor.GmInstruments
                .Select((name, i) => $"{i + 1}  {name}").ToList();
            // Zero-based channel 9 is MIDI channel 10, the percussion channel, so it gets the
            // separate note table instead of a program combo.
            var melodic = _doc.Channels.Values.Where(c => c.Channel != 9)
                               .OrderBy(c => c.Channel).ToList();

            if (melodic.Count == 0)
                ChannelsHost.Children.Add(new TextBlock { Text = "(no melodic channels found)", Foreground = System.Windows.Media.Brushes.Gray, Margin = new Thickness(4, 0, 0, 0) });

            foreach (var ch in melodic)
            {
                var row = new DockPanel { Margin = new Thickness(4, 2, 4, 2) };
                row.Children.Add(new TextBlock
                {
                    Text = $"Channel {ch.Channel + 1}",
                    Width = 90, VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = FontWeights.SemiBold
                });
                var onBox = new CheckBox
                {
                    Content = "On", IsChecked = !offCh.Contains(ch.Channel),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0),
                    ToolTip = "Switch this channel on/off for playback and rendering (default ON, non-destructive, remembered)"
                };
                var isoBox = new CheckBox
                {
                    Content = "Isolate", IsChecked = soloCh.Contains(ch.Channel),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0),
                    ToolTip = "Isolate a group: when any channel is isolated, ONLY isolated channels sound"
                };
                _chOn[ch.Channel] = onBox;
                _chIso[ch.Channel] = isoBox;
                DockPanel.SetDock(onBox, Dock.Right);
                DockPanel.SetDock(isoBox, Dock.Right);
                row.Children.Add(isoBox);
                row.Children.Add(onBox);
                var box = new ComboBox { ItemsSource = programItems, Height = 24 };
                // A Program of -1 means the channel has no Program Change; the combo then shows
                // index 0, program 1, the player default named in the tooltip.
                box.SelectedIndex = ch.Program >= 0 ? ch.Program : 0;
                box.ToolTip = ch.Program >= 0
                    ? $"Current program: {ch.Program + 1}. Changing it patches every Program Change event of this channel."
                    : "This channel has NO Program Change (players default to 1, Acoustic Grand Piano). " +
                      "Choosing one INSERTS the event at the start of its track.";
                _channelBoxes[ch.Channel] = box;
                row.Children.Add(box);
                ChannelsHost.Children.Add(row);
            }

            if (_doc.PercussionNotes.Count == 0)
            {
                PercHeader.Text = "Channel 10 — Percussion: not used in this file";
            }
            else
            {
                PercHeader.Text = "Channel 10 — Percussion (note → drum sound)";
                var percItems = MidiProgramEditor.GmPercussion
                    .Select(kv => $"{kv.Key}  {kv.Value}").ToList();
                // This key list is in the same order as percItems, so a combo index maps straight
                // to a note number; Apply_Click rebuilds the same list the same way.
                var percKeys = MidiProgramEditor.GmPercussion.Keys.ToList();
                foreach (var kv in _doc.PercussionNotes)
                {
                    int note = kv.Key;
                    var row = new DockPanel { Margin = new Thickness(4, 2, 4, 2) };
                    row.Children.Add(new TextBlock
                    {
                        Text = $"Note {note}  ({MidiProgramEditor.PercussionName(note)})  →",
                        Width = 230, VerticalAlignment = VerticalAlignment.Center
                    });
                    var onBox = new CheckBox
                    {
                        Content = "On", IsChecked = !offPerc.Contains(note),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 8, 0),
                        ToolTip = "Switch this drum sound on/off for playback and rendering (default ON, non-destructive, remembered)"
                    };
                    _percOn[note] = onBox;
                    DockPanel.SetDock(onBox, Dock.Right);
                    row.Children.Add(onBox);
                    var box = new ComboBox { ItemsSource = percItems, Height = 24 };
                    // A note missing from the GM percussion map shows no selection and is kept.
                    int idx = percKeys.IndexOf(note);
                    box.SelectedIndex = idx;
                    box.ToolTip = $"Used {kv.Value.Count} time(s). Choosing a different sound remaps every occurrence.";
                    _percBoxes[note] = box;
                    row.Children.Add(box);
                    PercussionHost.Children.Add(row);
                }
            }

            // Counts come from the parsed document, so after a reload they reflect the rewritten
            // file.
            InfoLabel.Text = $"Format {_doc.Format} • {_doc.TrackCount} track(s) • {melodic.Count} melodic channel(s) • " +
                             $"{_doc.PercussionNotes.Count} percussion sound(s). " +
                             "Program 1–128 selects the instrument; Channel 10 note numbers are drum sounds.";
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null) return;
            try
            {
                // Counts program edits; together with percChanged it decides whether the file is
                // written at all.
                int changed = 0;
                // Channel programs first (insertion at start if needed)...
                foreach (var (ch, box) in _channelBoxes.OrderBy(k => k.Key))
                {
                    int sel = box.SelectedIndex;
                    if (sel < 0) continue;
                    // A channel that is missing from the document or has no Program Change
                    // compares as -1.
                    int current = _doc.Channels.TryGetValue(ch, out var info) ? info.Program : -1;
                    if (sel == current) continue;
                    // SetProgram returns new bytes, which replace Data so the next channel's edit
                    // works on the already patched file.
                    _doc.Data = MidiProgramEditor.SetProgram(_doc, ch, sel);
                    changed++;
                }

                var gmKeys = MidiProgramEditor.GmPercussion.Keys.ToList();
                int percChanged = 0;
                foreach (var (from, box) in _percBoxes.OrderBy(k => k.Key))
                {
                    int toIdx = box.SelectedIndex;
                    // Guards against an empty selection (-1) and any index past the key list.
                    if (toIdx < 0 || toIdx >= gmKeys.Count) continue;
                    int to = gmKeys[toIdx];
                    // Example: for note 38, choosing the item whose key is 38 is skipped, while
                    // choosing key 40 remaps every 38 to 40.
                    if (to == from) continue;
                    // Its result is not assigned here; it works on _doc directly.
                    MidiProgramEditor.RemapPercussion(_doc, from, to);
                    percChanged++;
                }

                // The Channels/Percussion panel toggles are NOT instrument edits —
                // save them to the sidecar even when no instrument changed, so the
                // next playback/render always uses the latest panel state.
                var chOff = _chOn.Where(kv => !kv.Value.IsChecked.GetValueOrDefault()).Select(kv => kv.Key).ToList();
                var chSolo = _chIso.Where(kv => kv.Value.IsChecked.GetValueOrDefault()).Select(kv => kv.Key).ToList();
                var percOff = _percOn.Where(kv => !kv.Value.IsChecked.GetValueOrDefault()).Select(kv => kv.Key).ToList();
                // Saving happens after the edits, so an exception thrown by SetProgram or
                // RemapPercussion also leaves the toggles unsaved.
                Core.Config.MidiToggles.Save(_path, chOff, percOff, chSolo);

                // Toggles-only case: no file write, no OnApplied call and no reload.
                if (changed == 0 && percChanged == 0)
                {
                    StatusLabel.Text = "Toggles saved. No instrument changes to write.";
                    return;
                }

                // The file is written before the callback and the reload, so both see the new
                // bytes.
                MediaVault.WriteAllBytes(_path, _doc.Data);
                OnApplied?.Invoke(_doc.Data);
                StatusLabel.Text = $"Applied: {changed} instrument(s), {percChanged} percussion remap(s) written to the file; toggles saved.";
                FENVETIA.Core.Utils.Logger.Log($"[MidiInstruments] {_path}: {changed} program(s), {percChanged} remap(s)");
                // Re-parsing rebuilds the rows, because the program edits can shift event offsets
                // in the bytes.
                LoadDocument();     // reflect the new state (offsets changed)
            }
            catch (Exception ex)
            {
                // Any failure during the edits, the save or the write is logged and reported; the
                // dialog stays open.
                FENVETIA.Core.Utils.Logger.Log("[MidiInstruments] Apply failed: " + ex.Message);
                KolateMessageBox.Show("Apply failed: " + ex.Message, "MIDI Instruments", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
