using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using FENVETIA.Core.Utils;

namespace FENVETIA.UI.Services;

/// <summary>
/// Spell check with anything added. The built-in checker offers no way
/// to teach it a new word, so this gives the interactive controls that
/// option, editor-wide.
///
/// The design is two deliberately simple pieces:
///
///   • A word list that lives in the user's profile folder as a plain
///     text file (UTF-16 LE, one word per line). Words can be added
///     and removed.
///
///   • A hook that registers that file on each control's SpellCheck and
///     re-runs the check whenever the list changes, plus a context menu
///     on each attached control. WPF already paints the squiggles and
///     computes suggestions; registering the dictionary is all it takes
///     for added words to stop being flagged.
/// </summary>
public static class SpellingService
{
    /// <summary>
    /// Guards _words and _boxes.
    /// </summary>
    private static readonly object _gate = new();

    /// <summary>
    /// Null until first needed, then loaded lazily.
    /// </summary>
    private static List<string> _words;

    /// <summary>Fires after the list changes, so attached controls can refresh their squiggles.</summary>
    public static event Action Changed;

    public static string Folder => Path.Combine(ProfileService.Folder, "Spelling");

    /// <summary>The live custom dictionary.</summary>
    public static string FilePath => Path.Combine(Folder, "custom_en-GB.lex");

    public static IReadOnlyList<string> Words()
    {
        // Hands out a copy, so callers can enumerate it while the list changes.
        lock (_gate)
            return (_words ??= Load()).ToList();
    }

    private static List<string> Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new();
            // Blank and "#" lines are skipped, and exact duplicates are dropped. "Colour" and
            // "colour" both survive. Save writes back only the words, so "#" lines vanish on the
            // next change.
            return File.ReadAllLines(FilePath)
                       .Select(l => l.Trim())
                       .Where(l => l.Length > 0 && !l.StartsWith("#"))
                       .Distinct(StringComparer.Ordinal)
                       .OrderBy(w => w, StringComparer.OrdinalIgnoreCase)
                       .ToList();
        }
        catch (Exception ex)
        {
            Logger.Log($"[Spelling] dictionary unreadable: {ex.Message}");
            return new();
        }
    }

    /// <summary>Trim and reject anything that is not a single word.</summary>
    public static string Clean(string word)
    {
        // For example, "“colour”," becomes "colour". "two words", anything over 64 characters and
        // null all become "", which Change rejects.
        var w = (word ?? "").Trim().Trim('.', ',', ';', ':', '!', '?', '"', '“', '”', '(', ')', '[', ']');
        return w.Any(char.IsWhiteSpace) || w.Length > 64 ? "" : w;
    }

    public static bool Add(string word) => Change(Clean(word), add: true);
    public static bool Remove(string word) => Change(Clean(word), add: false);

    private static bool Change(string w, bool add)
    {
        if (w.Length == 0)
            return false;
        lock (_gate)
        {
            _words ??= Load();
            bool has = _words.Contains(w, StringComparer.Ordinal);
            // Adding a word already present, or removing one that is absent, changes nothing. It
            // returns false with no save, refresh or event.
            if (add == has)
                return false;
            if (add) _words.Add(w);
            else     _words.RemoveAll(x => string.Equals(x, w, StringComparison.Ordinal));
            // Keeps the same case-insensitive order that Load produces.
            _words.Sort(StringComparer.OrdinalIgnoreCase);
            // On a failed save this returns false, and controls are neither refreshed nor
            // notified.
            if (!Save(_words))
                return false;
        }
        // Runs outside the lock so control refreshes and event handlers never hold _gate.
        Logger.Log($"[Spelling] {(add ? "added" : "removed")} '{w}'");
        RefreshAll();
        // A throwing handler cannot turn a saved change into a failure. Handlers after it in the
        // list are skipped.
        try { Changed?.Invoke(); } catch { }
        return true;
    }

    private static bool Save(List<string> words)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var tmp = FilePath + ".tmp";
            // Little-endian with a byte-order mark, matching the UTF-16 LE format. Writing to a
            // temp file first means a failed write leaves the existing dictionary untouched.
            File.WriteAllLines(tmp, words, new System.Text.UnicodeEncoding(false, true));
            // File.Replace needs an existing destination, so the first save moves the file into
            // place instead.
            if (File.Exists(FilePath))
                File.Replace(tmp, FilePath, null);
            else
                File.Move(tmp, FilePath);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Log("[Spelling] save failed: " + ex.Message);
            return false;
        }
    }

    // ---------------- attaching controls ----------------

    private static readonly List<WeakReference<TextBoxBase>> _boxes = new();
    private static readonly ConditionalWeakTable<TextBoxBase, object> _hooked = new();

    /// <summary>
    /// Give a TextBox / RichTextBox our dictionary and its own menu.
    /// Safe to call more than once.
    /// </summary>
    public static void Attach(TextBoxBase box)
    {
        try
        {
            Register(box);
            lock (_gate)
            {
                // Dead references are pruned first. The box is matched by reference so repeated
                // calls keep one entry.
                _boxes.RemoveAll(w => !w.TryGetTarget(out _));
                if (!_boxes.Any(w => w.TryGetTarget(out var b) && b == box))
                    _boxes.Add(new WeakReference<TextBoxBase>(box));
            }
            // The weak table records the hook without keeping the control alive, so the menu and
            // handler are added once per control.
            if (!_hooked.TryGetValue(box, out _))
            {
                _hooked.Add(box, new object());
                // Replaces any menu the control already had. The handler only rebuilds a
                // ContextMenu it finds here.
                box.ContextMenu = new ContextMenu();
                box.ContextMenuOpening += OnMenuOpening;
            }
        }
        catch (Exception ex)
        {
            Logger.Log("[Spelling] attach failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Register our dictionary on the control, dropping any earlier
    /// registration of it first and creating the file if it is missing.
    /// </summary>
    private static void Register(TextBoxBase box)
    {
        var dicts = SpellCheck.GetCustomDictionaries(box);
        var uri = new Uri(FilePath);
        // Walk backwards so RemoveAt does not skip entries. Refresh calls Register on every
        // change, so without this removal the same Uri would pile up once per change.
        for (int i = dicts.Count - 1; i >= 0; i--)
            if (dicts[i] is Uri u && u == uri)
                dicts.RemoveAt(i);
        if (!File.Exists(FilePath))
            lock (_gate) Save(_words ?? (_words = Load()));
        dicts.Add(uri);
    }

    /// <summary>
    /// Re-check every attached control. Switching checking off and back
    /// on makes WPF re-read the dictionaries; everything typed is kept,
    /// only the squiggles are redrawn.
    /// </summary>
    private static void RefreshAll()
    {
        List<TextBoxBase> live;
        lock (_gate)
        {
            _boxes.RemoveAll(w => !w.TryGetTarget(out _));
            live = _boxes.Select(w => w.TryGetTarget(out var b) ? b : null)
                         .Where(b => b != null).Cast<TextBoxBase>().ToList();
        }
        foreach (var b in live)
        {
            try
            {
                // Controls can live on different dispatcher threads. BeginInvoke queues the
                // refresh, so it happens after Change returns.
                if (b.Dispatcher.CheckAccess())
                    Refresh(b);
                else
                    b.Dispatcher.BeginInvoke(new Action(() => Refresh(b)));
            }
            catch { }
        }
    }

    private static void Refresh(TextBoxBase b)
    {
        Register(b);
        // Controls with checking off get the dictionary registered but stay off.
        if (SpellCheck.GetIsEnabled(b))
        {
            SpellCheck.SetIsEnabled(b, false);
            SpellCheck.SetIsEnabled(b, true);
        }
    }

    // ---------------- the context menu ----------------

    /// <summary>
    /// Rebuilt on every open. Nothing here is cached between opens, and
    /// the old items are cleared first so repeated opens never stack
    /// duplicates.
    /// </summary>
    private static void OnMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not TextBoxBase box || box.ContextMenu is not ContextMenu menu)
            return;
        menu.Items.Clear();

        SpellingError err = null;
        Action<string> replace = null;
        string word = "";
        try
        {
            var pt = new Point(e.CursorLeft, e.CursorTop);
            if (box is TextBox tb)
            {
                int idx = tb.GetCharacterIndexFromPoint(pt, true);
                // With snapping on, -1 means no character near the click, so the caret position is
                // used instead.
                if (idx < 0) idx = tb.CaretIndex;
                err = SpellCheck.GetIsEnabled(tb) ? tb.GetSpellingError(idx) : null;
                if (err != null)
                {
                    int start = tb.GetSpellingErrorStart(idx), len = tb.GetSpellingErrorLength(idx);
                    if (start >= 0 && len > 0)
                    {
                        word = tb.Text.Substring(start, len);
                        // start and len are captured from this open. For example, start 4 with
                        // "colour" leaves the caret at 10.
                        replace = s => { tb.Select(start, len); tb.SelectedText = s; tb.CaretIndex = start + s.Length; };
                    }
                }
            }
            else if (box is RichTextBox rtb)
            {
                var ptr = rtb.GetPositionFromPoint(pt, true) ?? rtb.CaretPosition;
                err = SpellCheck.GetIsEnabled(rtb) ? rtb.GetSpellingError(ptr) : null;
                var range = err != null ? rtb.GetSpellingErrorRange(ptr) : null;
                if (range != null)
                {
                    word = range.Text;
                    replace = s => range.Text = s;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Log("[Spelling] menu: " + ex.Message);
            err = null;
        }

        if (err != null && word.Length > 0)
        {
            int n = 0;
            foreach (var s in err.Suggestions)
            {
                // Shows at most six suggestions.
                if (++n > 6)
                    break;
                string sug = s;
                var it = new MenuItem { Header = sug, FontWeight = FontWeights.SemiBold };
                it.Click += (_, _) => { try { replace?.Invoke(sug); } catch { } };
                menu.Items.Add(it);
            }
            if (n == 0)
                menu.Items.Add(new MenuItem { Header = "(no suggestions)", IsEnabled = false });

            menu.Items.Add(new Separator());

            // Copied so each click handler keeps the word from this open.
            string w = word;
            var add = new MenuItem { Header = $"Add “{w}” to my dictionary" };
            AutomationProperties.SetAutomationId(add, "SpellAddWord");
            add.Click += (_, _) => { if (Add(w)) Notify.Success($"“{w}” was added to your dictionary.", "Spelling"); };
            menu.Items.Add(add);
            var ign = new MenuItem { Header = $"Ignore “{w}” on this page" };
            // Ignoring does not touch the dictionary file.
            ign.Click += (_, _) => { try { err.IgnoreAll(); } catch { } };
            menu.Items.Add(ign);
            menu.Items.Add(new Separator());
        }

        menu.Items.Add(new MenuItem { Header = "Cu_t",        Command = ApplicationCommands.Cut,       CommandTarget = box });
        menu.Items.Add(new MenuItem { Header = "_Copy",       Command = ApplicationCommands.Copy,      CommandTarget = box });
        menu.Items.Add(new MenuItem { Header = "_Paste",      Command = ApplicationCommands.Paste,     CommandTarget = box });
        menu.Items.Add(new MenuItem { Header = "Select _all", Command = ApplicationCommands.SelectAll, CommandTarget = box });
        menu.Items.Add(new Separator());
        var dict = new MenuItem { Header = "My dictionary…" };
        dict.Click += (_, _) => ShowDictionary(Window.GetWindow(box));
        menu.Items.Add(dict);
    }

    /// <summary>Shows the window that lists the user's added words.</summary>
    public static void ShowDictionary(Window owner)
    {
        try
        {
            var w = new FENVETIA.UI.Dialogs.MyDictionaryWindow();
            // WPF rejects an owner window that has not been shown.
            if (owner != null && owner.IsLoaded)
                w.Owner = owner;
            w.ShowDialog();
        }
        catch (Exception ex)
        {
            Logger.Log("[Spelling] dictionary window: " + ex.Message);
        }
    }

    /// <summary>Drop the in-memory copy so the next read hits the disk.</summary>
    internal static void ResetCache()
    {
        // The next Words or Change call reloads from disk.
        lock (_gate)
            _words = null;
    }
}
