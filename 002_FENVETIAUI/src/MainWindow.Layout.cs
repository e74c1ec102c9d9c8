/*
 * Restores, clamps and saves the window's bounds, and handles small toolbar toggles: stay-on-top,
 * toast duration, tooltip assistance, theme and URL open mode, each toggle written to `_ui` and
 * saved at once. Edits stored SVGs in place. The editor dialog reads the file through
 * `MediaVault`, freezes the first original with `OriginalStore` before any overwrite, and writes
 * back through `StoreImageBytes`. A PNG export becomes a new entry by injecting a payload into
 * `CaptureClipboardAsync`. Pre-creates an empty URL page, with its file, sidecar and DB row, and
 * binds `_currentClipPath`/`_currentClipId` to it. `CompactTileSheets` clears that binding after
 * re-flowing pages, and a `_compacting` flag blocks it from re-entering itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FENVETIA.Core;
using FENVETIA.Core.Capture;
using FENVETIA.Core.Config;
using FENVETIA.Core.Models;
using FENVETIA.Core.Services;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Containers;
using FENVETIA.UI.Helpers;
using FENVETIA.UI.Imaging;
using FENVETIA.UI.Models;
using FENVETIA.UI.Preview;
using FENVETIA.UI.Services;
using NAudio.Wave;

namespace FENVETIA.UI;

public partial class MainWindow
{
    // ==========================================================================
    // Window position (UserAdjustment.txt / FENVETIA_Position.txt)
    // ==========================================================================

    /// <summary>
    /// Reads "Left,Top" from the first and "Width,Height" from the second non-blank line.
    /// Values may be separated by commas, semicolons, spaces or tabs.
    /// </summary>
    private static bool TryParseUserAdjustment(string filePath, out double left, out double top, out double width, out double height)
    {
        // Out parameters must be set on every path, so a false result always leaves all four
        // values at 0.
        left = top = width = height = 0;
        try
        {
            // Blank lines are dropped first, so "\n100,200\n\n800 600" still yields two lines; any
            // lines after the second are ignored.
            var lines = File.ReadAllLines(filePath).Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
            if (lines.Length < 2)
            {
                Logger.Log($"UserAdjustment.txt: Expected 2 lines, found {lines.Length}");
                return false;
            }

            // RemoveEmptyEntries collapses runs of separators, so "100, 200" and "100;200" both
            // split into exactly ["100","200"].
            char[] separators = { ',', ';', ' ', '\t' };

            // Only the first two tokens are used; a third token on the line is silently ignored.
            var position = lines[0].Split(separators, StringSplitOptions.RemoveEmptyEntries);
            if (position.Length < 2)
            {
                Logger.Log("UserAdjustment.txt Line 1: Expected 'Left,Top', got '" + lines[0] + "'");
                return false;
            }
            if (!ParseValue(position[0], "Left", out left)) return false;
            if (!ParseValue(position[1], "Top", out top)) return false;

            var size = lines[1].Split(separators, StringSplitOptions.RemoveEmptyEntries);
            if (size.Length < 2)
            {
                Logger.Log("UserAdjustment.txt Line 2: Expected 'Width,Height', got '" + lines[1] + "'");
                return false;
            }
            if (!ParseValue(size[0], "Width", out width)) return false;
            if (!ParseValue(size[1], "Height", out height)) return false;

            // Only the size is checked here; Left and Top may be zero or negative, and on-screen
            // placement is left to the clamping step when the values are applied.
            if (width <= 0 || height <= 0)
            {
                Logger.Log($"UserAdjustment.txt: Invalid size ({width}x{height}), must be positive");
                return false;
            }

            Logger.Log($"UserAdjustment.txt parsed: Left={left}, Top={top}, Width={width}, Height={height}");
            return true;
        }
        catch (Exception ex)
        {
            // Read errors such as a missing file or denied access end here, so a bad file never
            // throws to the caller, only returns false.
            Logger.Log("UserAdjustment.txt parse exception: " + ex.Message);
            return false;
        }

        // Local helper: invariant culture means a dot is always the decimal point, and
        // NumberStyles.Float accepts a sign, an exponent and surrounding whitespace, but not
        // thousands separators.
        static bool ParseValue(string text, string name, out double value)
        {
            if (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return true;
            Logger.Log("UserAdjustment.txt: Failed to parse " + name + " value '" + text + "'");
            return false;
        }
    }

    private void ApplyWindowPosition(double left, double top, double width, double height, string source)
    {
        // Manual startup location is required, or WPF would ignore Left/Top and place the window
        // itself.
        WindowStartupLocation = WindowStartupLocation.Manual;
        // The clamped rectangle, not the requested one, is what gets applied; the items come back
        // in the same Left, Top, Width, Height order.
        var clamped = ClampToVirtualDesktop(left, top, width, height);
        Left   = clamped.Item1;
        Top    = clamped.Item2;
        Width  = clamped.Item3;
        Height = clamped.Item4;
        // Exact double comparison: any adjustment at all by the clamp logs Clamped=True, while the
        // log still shows the requested values.
        bool wasClamped = clamped.Item1 != left || clamped.Item2 != top
                       || clamped.Item3 != width || clamped.Item4 != height;
        Logger.Log($"Restored window from {source}: Left={left}, Top={top}, Width={width}, Height={height}, Clamped={wasClamped}");
    }

    private void SaveWindowPositionToTextFile()
    {
        try
        {
            string path = GetPositionFilePath();
            // When maximized or minimized, RestoreBounds holds the normal-state rectangle, so the
            // window reopens at the size it would return to rather than the full-screen or
            // minimized bounds.
            Rect bounds = WindowState == WindowState.Normal
                ? new Rect(Left, Top, Width, Height)
                : RestoreBounds;
            var inv = CultureInfo.InvariantCulture;
            // Writes key=value lines with invariant culture and "\n" endings, e.g.
            // "Top=120\nLeft=80\nWidth=1024\nHeight=768\n".
            string text = $"Top={bounds.Top.ToString(inv)}\n" +
                          $"Left={bounds.Left.ToString(inv)}\n" +
                          $"Width={bounds.Width.ToString(inv)}\n" +
                          $"Height={bounds.Height.ToString(inv)}\n";
            // Replaces the whole file each time; any failure is only logged, so closing or saving
            // never throws from here.
            File.WriteAllText(path, text);
            Logger.Log($"Saved window position to FENVETIA_Position.txt: Top={bounds.Top}, Left={bounds.Left}, Width={bounds.Width}, Height={bounds.Height} (Path={path})");
        }
        catch (Exception ex)
        {
            Logger.Log("Failed to save window position to FENVETIA_Position.txt: " + ex.Message);
        }
    }

    private void StayOnTop_Checked(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool; comparing with true maps both false and null to
        // not-topmost.
        Topmost = StayOnTopButton.IsChecked == true;
    }

    private void ToastDurationBtn_Click(object sender, RoutedEventArgs e)
    {
        // The current setting is offered as the default text in the prompt.
        int cur = Helpers.ToastService.UserMinSeconds;
        string input = Microsoft.VisualBasic.Interaction.InputBox(
            "Minimum toast duration in seconds (1-30).\n" +
            "Every toast will stay at least this long:",
            "Toast Duration", cur.ToString());
        // Cancel returns an empty string, which fails TryParse; values outside 1..30 inclusive,
        // such as "45" or "abc", are ignored without a message.
        if (int.TryParse(input.Trim(), out int val) && val >= 1 && val <= 30)
        {
            Helpers.ToastService.UserMinSeconds = val;
            // The confirmation toast itself stays for the newly chosen number of seconds.
            Helpers.ToastService.Show(
                $"Toasts will now stay at least {val} second(s).", val);
        }
    }

    // ==========================================================================
    // Assistance Mode toggle
    // ==========================================================================

    public bool AssistanceEnabled
    {
        get => _assistanceEnabled;
        // Setting the property re-applies the tooltip state to the whole visual tree immediately.
        set { _assistanceEnabled = value; UpdateAssistanceVisibility(); }
    }

    private void UpdateAssistanceVisibility()
    {
        // Only elements currently in the visual tree are reached; elements added later keep their
        // default tooltip state until the property is set again.
        foreach (var element in FindVisualChildren<FrameworkElement>(this))
        {
            if (element.ToolTip is not null)
            {
                // The tooltip stays assigned and is only disabled, so re-enabling shows it again
                // without rebuilding it.
                ToolTipService.SetIsEnabled(element, AssistanceEnabled);
            }
        }
    }

    // ==========================================================================
    // Statistics Dashboard
    // ==========================================================================

    private void Statistics_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The field may be null after a close or if the window was created elsewhere, so any
            // StatisticsWindow already open in the application is reused instead of opening a
            // second one.
            if (_statsWindow == null)
                _statsWindow = Application.Current.Windows
                    .OfType<FENVETIA.UI.Statistics.StatisticsWindow>().FirstOrDefault();
            // A window that is not loaded is treated as gone, and a fresh one is created below.
            if (_statsWindow != null && _statsWindow.IsLoaded)
            {
                if (_statsWindow.WindowState == WindowState.Minimized)
                    _statsWindow.WindowState = WindowState.Normal;
                _statsWindow.Activate();
                return;
            }

            // Owning the window keeps it above the main window and closes it together with the
            // main window.
            _statsWindow = new FENVETIA.UI.Statistics.StatisticsWindow { Owner = this };
            // Clearing the field on close makes the next click create a fresh window instead of
            // activating a closed one.
            _statsWindow.Closed += (s, _) => _statsWindow = null;
            _statsWindow.Show();
            FENVETIA.Core.Utils.Logger.Log("[Stats] Statistics window opened");
        }
        catch (Exception ex)
        {
            FENVETIA.Core.Utils.Logger.Log("[Stats] open failed: " + ex.Message);
            KolateMessageBox.Show("Could not open Statistics:\n\n" + ex.Message,
                "Kolate", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Exposes the private BuildCfHtml to other classes in the assembly without changing its
    /// behaviour.
    /// </summary>
    internal static string CfHtml(string fragment)
    {
        return BuildCfHtml(fragment);
    }

    internal bool SaveIntoKolate(System.Windows.DataObject data, string what)
    {
        // A disabled or missing Save button means nothing is saved and nothing is put on the
        // clipboard; the warning tells the user to pick a session and a title first.
        if (SaveButton == null || !SaveButton.IsEnabled)
        {
            Notify.Warning(
                "The " + what + " could not be saved: Save CB is not ready. " +
                "Choose a session and a title in Kolate first, then try again.",
                "Save into Kolate");
            return false;
        }
        // The clipboard can be briefly busy; retry a few times so a one-off
        // contention doesn't drop the content.
        bool set = false;
        // Up to 10 attempts with a 60 ms sleep after each failure, so the UI thread waits at most
        // about 600 ms; passing true keeps the data on the clipboard after this process exits.
        for (int i = 0; i < 10 && !set; i++)
        {
            try { Clipboard.SetDataObject(data, true); set = true; }
            catch { Thread.Sleep(60); }
        }
        if (!set)
        {
            Notify.Warning(
                "The clipboard is busy (another program is using it). Please try again.",
                "Save into Kolate");
            return false;
        }
        Logger.Log("[SaveIntoKolate] " + what + ": clipboard set, pressing Save CB");
        // Order matters: the clipboard is set first, then the Save button's normal click handler
        // runs and picks that content up.
        SaveButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        return true;
    }


    // ==========================================================================
    // SVG source-code editor (the [Edit] button in the SVG pane)
    // ==========================================================================

    /// <summary>The stored .svg, but ONLY if it really is a file in
    /// Kolate's own picture store. The [Edit SVG] button offers to OVERWRITE this
    /// file, so a clipboard payload pointing anywhere else (any .svg the user
    /// previews, or a candidate path elsewhere on disk) must never resolve here.</summary>
    private static string ResolveSvgFile(ClipboardPayload? p)
    {
        try
        {
            // A null payload or path becomes an empty string and ends in "", the single "no
            // editable file" value that callers test by length.
            var fixedPath = DataRoot.FixPath(p?.FilePath ?? "");
            if (string.IsNullOrWhiteSpace(fixedPath) || !File.Exists(fixedPath)) return "";
            // The extension check ignores case, so "picture.SVG" is accepted.
            if (!string.Equals(Path.GetExtension(fixedPath), ".svg",
                               StringComparison.OrdinalIgnoreCase)) return "";
            // Last gate: a file that exists and is an .svg is still rejected unless it lies in the
            // program's own picture store.
            if (!ClipboardSafe.IsPathInOwnStore(fixedPath)) return "";
            return fixedPath;
        }
        catch { return ""; }
    }

    /// <summary>The [Edit SVG] + [Restore original] buttons, built only when the preview is showing a stored .svg AND that file is
    /// really stored in Kolate's own store (see <see cref="ResolveSvgFile"/>).</summary>
    private FrameworkElement? MakeSvgEditButtons(ClipboardPayload? p)
    {
        string file = ResolveSvgFile(p);
        // No strip at all is built for non-SVG previews or for files outside the store.
        if (file.Length == 0) return null;

        var strip = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 0, 0) };
        // The Btn3D style is optional; if the resource is missing, the buttons keep the default
        // style.
        var btnStyle = Application.Current?.TryFindResource("Btn3D") as Style;

        var edit = new Button { Content = MakeIconText("\uE70F", "Edit"), Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(2, 0, 2, 0),
            ToolTip = "Edit this SVG|Select, move, resize, line, rectangle, ellipse, pen, text, colours, source view, export to PNG|Saving overwrites the entry - the first original is always kept" };
        if (btnStyle != null) edit.Style = btnStyle;
        // The resolved path is captured now, so the editor opens the file that was checked when
        // the preview was built.
        edit.Click += async (_, __) => await OpenSvgEditorAsync(file);
        // Fixed automation ids let UI automation find these dynamically built buttons.
        System.Windows.Automation.AutomationProperties.SetAutomationId(edit, "SvgEditButton");
        strip.Children.Add(edit);

        // The first, pre-edit SVG is kept whenever the file is rewritten, so
        // an edit is ALWAYS reversible.
        if (OriginalStore.HasOriginal(file))
        {
            var restore = new Button { Content = MakeIconText("\uE7A7", "Original"),
                Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(2, 0, 2, 0),
                ToolTip = "Restore the original SVG (as it was first saved)" };
            if (btnStyle != null) restore.Style = btnStyle;
            restore.Click += (_, __) =>
            {
                // Only an explicit Yes restores; closing the box or answering No leaves the edited
                // file as it is.
                if (KolateMessageBox.Show(this,
                        "Put the ORIGINAL picture back?\n\n" +
                        "Every edit made to this entry is replaced by the picture as it was first saved.",
                        "Restore original", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    RestoreOriginalSvg(file);
            };
            System.Windows.Automation.AutomationProperties.SetAutomationId(restore, "SvgRestoreButton");
            strip.Children.Add(restore);
        }
        return strip;
    }

    private async Task OpenSvgEditorAsync(string file)
    {
        try
        {
            // The file may have been removed since the buttons were built, so it is checked again
            // before reading.
            if (!File.Exists(file)) { Notify.Warning("The picture's file is no longer in the store.", "Edit SVG"); return; }

            // The vault opens it.
            string svg = ReadSvgText(FENVETIA.Core.Security.MediaVault.ReadAllBytes(file));
            // The entry's title names the SVG dialog.
            string clipName = "picture";
            // A failed or empty title lookup keeps "picture"; a blank title then falls back to the
            // file name stem, e.g. "…\abc.svg" gives "abc".
            try { clipName = _recDb.GetClipByFullPath(file)?.Title ?? clipName; } catch { }
            if (string.IsNullOrWhiteSpace(clipName)) clipName = Path.GetFileNameWithoutExtension(file);
            Logger.Log($"[SvgEdit] open {file} ({svg.Length} chars)");

            // The third argument tells the dialog whether an original is already kept, so it can
            // offer a restore.
            var w = new FENVETIA.UI.Dialogs.SvgEditorWindow(StripPagePrefix(clipName), svg,
                OriginalStore.HasOriginal(file))
            {
                Owner = this,
                // Export to PNG: always a NEW entry, so the picture isn't overwritten
                ExportToEntry = SavePngAsNewEntryAsync
            };
            // ShowDialog returns a nullable bool; anything other than true counts as a cancel and
            // leaves the file untouched.
            if (w.ShowDialog() != true) { Logger.Log("[SvgEdit] closed without saving"); return; }
            // A restore request wins over saved text, even if both are set.
            if (w.RestoreRequested) { RestoreOriginalSvg(file); return; }
            if (w.SavedText == null) return;

            // The very first working copy of this entry is frozen — every edit can
            // be undone straight back to it.
            OriginalStore.KeepOriginal(file);
            // KeepOriginal has already run by this point, so the frozen copy holds the pre-edit
            // bytes; the text is encoded as UTF-8 without a byte-order mark.
            byte[] bytes = new UTF8Encoding(false).GetBytes(w.SavedText);
            // Overwrite the stored file and re-register it.
            StoreImageBytes(file, "SVG", bytes);
            Notify.Success("SVG saved. The original is kept (Restore original).", "Edit SVG");
        }
        catch (Exception ex)
        {
            Logger.Log("[SvgEdit] failed: " + ex.Message);
            Notify.Error("The SVG could not be edited: " + ex.Message, "Edit SVG");
        }
        await Task.CompletedTask;
    }

    private void RestoreOriginalSvg(string file)
    {
        try
        {
            // A null result means no original was ever frozen for this file.
            byte[] original = OriginalStore.ReadOriginal(file);
            if (original == null) { Notify.Warning("No original is kept for this SVG.", "Restore original"); return; }
            // The original bytes go back through the same StoreImageBytes path as an edit, so the
            // entry is re-registered in the same way.
            StoreImageBytes(file, "SVG", original);
            Notify.Success("The original SVG is back.", "Restore original");
        }
        catch (Exception ex)
        {
            Logger.Log("[SvgEdit] restore failed: " + ex.Message);
            Notify.Error("The original could not be restored: " + ex.Message, "Restore original");
        }
    }

    /// <summary>The SVG source as text: UTF-8 unless a byte-order mark says otherwise.</summary>
    private static string ReadSvgText(byte[] bytes)
    {
        using var ms = new MemoryStream(bytes);
        // With byte-order-mark detection on, a UTF-16 or UTF-8 BOM selects the decoding and is
        // stripped; without a BOM the bytes are read as UTF-8.
        using var sr = new StreamReader(ms, new UTF8Encoding(false), true);
        return sr.ReadToEnd();
    }

    private async Task<bool> SavePngAsNewEntryAsync(byte[] png, string title)
    {
        try
        {
            // Builds a PNG clipboard payload carrying only the bytes and the title; the remaining
            // text fields are empty.
            var payload = new ClipboardPayload(png, "png", "PNG", title, "", "");
            // Success is judged by whether the PNG entry count grows across the save, because the
            // capture path does not return a result here.
            int before = 0;
            // Could a PNG entry actually be saved? Count the PNG entries before and after the ordinary save path.
            try { before = _recDb.GetRecent("PNG", 100000).Count; } catch { }
            // The injected payload goes through the normal user-initiated capture path, so the new
            // entry is stored like any saved clip.
            await CaptureClipboardAsync(userInitiated: true, injected: payload);
            // If the second count fails, after stays equal to before and the export reports
            // failure.
            int after = before;
            try { after = _recDb.GetRecent("PNG", 100000).Count; } catch { }
            Logger.Log($"[SvgEdit] PNG entry: {before} -> {after}");
            return after > before;
        }
        catch (Exception ex)
        {
            Logger.Log("[SvgEdit] PNG entry failed: " + ex.Message);
            Notify.Error("The PNG could not be saved as a new entry: " + ex.Message, "Export to PNG");
            return false;
        }
    }

    // ==========================================================================
    // Theme (Dark / Light)
    // ==========================================================================

    private void ThemeLight_Click(object sender, RoutedEventArgs e) => SetTheme("Light");
    private void ThemeDark_Click(object sender, RoutedEventArgs e) => SetTheme("Dark");

    private void SetTheme(string theme)
    {
        ThemeService.Apply(theme);
        _ui.Theme = ThemeService.Current; // persist the new theme immediately
        // A failed save is ignored; the theme still applies for this run.
        try { PersistenceService.Save(_ui); } catch { }
        SyncThemeMenu();
        StatusStrip.Text = $"Theme: {ThemeService.Current}";
    }

    private void SyncThemeMenu()
    {
        // Null checks let this run when the menu items are absent; a theme name other than Light
        // or Dark leaves both unchecked.
        if (ThemeLightMenu != null) ThemeLightMenu.IsChecked = ThemeService.Current == "Light";
        if (ThemeDarkMenu  != null) ThemeDarkMenu.IsChecked  = ThemeService.Current == "Dark";
    }

    // ==========================================================================
    // URL format -- create empty page when "New" pressed while URL is the active format
    // ==========================================================================

    /// <summary>
    /// Create the new page file and DB row IMMEDIATELY, so the status bar shows the page number
    /// and the tile canvas opens empty.  Also sets _currentClipPath so the very first tile
    /// save appends to this file rather than creating yet another one.
    /// </summary>
    private void CreateAndBindEmptyUrlPage(string newSessionName)
    {
        try
        {
            // A blank session name creates nothing.
            if (string.IsNullOrWhiteSpace(newSessionName)) return;
            const string fx = "URL";
            int page;

            // Pressing New again for the same session, ignoring case, reuses the pending number:
            // if the highest page is 4, both presses get page 5, not 5 and then 6.
            if (_pendingNewPageNumber.HasValue
                && !string.IsNullOrWhiteSpace(_pendingNewSessionName)
                && string.Equals(newSessionName, _pendingNewSessionName, StringComparison.OrdinalIgnoreCase))
            {
                page = _pendingNewPageNumber.Value;
            }
            else
            {
                // Otherwise the next page follows the session's highest URL page, and it is
                // remembered for repeat presses.
                page = _recDb.GetMaxPageNumber(newSessionName, fx) + 1;
                _pendingNewPageNumber  = page;
                _pendingNewSessionName = newSessionName;
            }

            // The store folder <DataRoot>/ClipboardStore/txt is created on demand.
            string cache = Path.Combine(Path.Combine(DataRoot.Path, "ClipboardStore"), "txt");
            if (!Directory.Exists(cache)) Directory.CreateDirectory(cache);

            // Unique stem per page (random suffix), so two pages prepared in the
            // same tick never share a file.
            string stem   = "urlsheet_" + Guid.NewGuid().ToString("N");
            // The DB Path field holds only the file name, while FullPath holds the full location.
            string dat    = stem + ".txt";
            string datPath = Path.Combine(cache, dat);

            // Write the file EMPTY but with exactly URLS_PER_PAGE tab slots.
            int slots = FenvetiaLimits.EffectiveUrlsPerPage;
            // Capacity is an estimate of about 16 characters per slot line; the builder grows if
            // needed.
            var sheet = new System.Text.StringBuilder(slots * 16);
            // Each slot is one line such as "Tile 1\t::EMPTY::\r\n", so a 3-slot page has three
            // lines numbered 1 to 3.
            for (int i = 0; i < slots; i++)
                sheet.Append("Tile ").Append(i + 1).Append('\t').Append("::EMPTY::").Append("\r\n");
            // The sheet is written through MediaVault, and it is read back the same way for
            // hashing below.
            FENVETIA.Core.Security.MediaVault.WriteAllText(datPath, sheet.ToString(), System.Text.Encoding.UTF8);

            // Write the JSON sidecar (title / category / comments) NOW, before the DB record.
            string metaPath = Path.Combine(cache, stem + ".meta.json");
            // The sidecar has the keys title, category, comments and an empty folderWeights
            // object, taken from the current input boxes.
            string meta = Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                title = (TitleBox.Text ?? "").Trim(),
                category = (CategoryBox.Text ?? "").Trim(),
                comments = (CommentsBox.Text ?? "").Trim(),
                folderWeights = new Dictionary<string, double>()
            }, Newtonsoft.Json.Formatting.Indented);
            FENVETIA.Core.Security.MediaVault.WriteAllText(metaPath, meta, Encoding.UTF8);

            // Compute hash and register it in the DB immediately
            var b  = FENVETIA.Core.Security.MediaVault.ReadAllBytes(datPath);
            byte[] h;
            // The SHA-1 is computed over the bytes read back through the vault, the same bytes
            // later passed to OnClipboardSaved.
            using (var sha1 = System.Security.Cryptography.SHA1.Create()) h = sha1.ComputeHash(b);

            string cat   = (CategoryBox.Text  ?? "").Trim();
            string title = (TitleBox.Text     ?? "").Trim();
            string comm  = (CommentsBox.Text  ?? "").Trim();

            // ItemCount 0 and IsPageComplete false mark the page as empty, and MaxItems matches
            // the number of slot lines written.
            var rec = new FENVETIA.Core.Storage.Sqlite.ClipRecord
            {
                Session   = newSessionName,
                Category  = cat,
                Title     = title,
                Summary   = comm,
                Importance= ImportanceBox.Text,
                Format    = fx,
                Ext       = "txt",
                Path      = dat,
                FullPath  = datPath,
                Hash      = h,
                CreatedAt = DateTime.UtcNow,
                PageNumber= page,
                ItemCount = 0,
                MaxItems  = slots,
                IsPageComplete = false
            };
            // Binding the new row's id and path makes the first tile save append to this file
            // instead of creating another page.
            _currentClipId   = _recDb.InsertClip(rec);
            _currentClipPath = datPath;

            Logger.Log($"MainWindow: Pre-created empty URL page → Session='{newSessionName}', Page={page}, File={dat}");

            // Re-present so the status bar shows the correct page and item count and
            // the URL container resets to the empty page.
            OnClipboardSaved(ClipboardFormat.URL, dat, b);
            // Example: with 12 slots and page 5 the status reads "… → Page 5 (0/12)".
            StatusStrip.Text = $"Prepared NEW page: Session '{newSessionName}' → Page {page} (0/{slots}). " +
                                $"Padlock will turn ON at first save.";
        }
        catch (Exception ex)
        {
            Logger.Log("MainWindow: CreateAndBindEmptyUrlPage error - " + ex.Message);
            StatusStrip.Text = "Could not prepare page: " + ex.Message;
        }
    }

    // ==========================================================================
    // ♬ Playing indicator -- shows the playing AUDIO tile numbers in the Comments box,
    // so the user can see audio playback state from anywhere in the UI.  Only writes
    // while audio plays and the comments box isn't focused.
    // ==========================================================================

    private void UpdatePlayingIndicator()
    {
        try
        {
            // The indicator reads a single shared engine instance.
            var eng = Audio.AudioEngineService.I;
            string txt = "";
            // A paused engine counts as not playing, so the indicator is removed on pause.
            if (eng.IsPlaying && !eng.IsPaused)
            {
                var parts = new List<string>();
                foreach (var id in eng.LoadedTileIds)
                {
                    // IDs that don't match PlayIdRx are skipped; a match whose two groups capture
                    // 2 and 7 becomes "♬(2,7)", and entries are joined with two spaces.
                    var m = PlayIdRx.Match(id ?? "");
                    if (m.Success) parts.Add($"♬({int.Parse(m.Groups[1].Value)},{int.Parse(m.Groups[2].Value)})");
                }
                txt = string.Join("  ", parts);
            }
            if (txt.Length > 0)
            {
                // While the box has keyboard focus nothing is changed, and the user's text is not
                // saved over.
                if (CommentsDisplay == null || CommentsDisplay.IsKeyboardFocused) return;   // don't fight the user
                // The user's text is saved only when the indicator first appears, so later updates
                // don't replace the saved copy with indicator text.
                if (!_playIndActive) { _playIndSaved = CommentsDisplay.Text ?? ""; _playIndActive = true; }
                if (CommentsDisplay.Text != txt) CommentsDisplay.Text = txt;
            }
            else if (_playIndActive)
            {
                _playIndActive = false;
                if (CommentsDisplay != null && !CommentsDisplay.IsKeyboardFocused)
                {
                    var cur = CommentsDisplay.Text ?? "";
                    // The saved text is put back only if the box still shows indicator text;
                    // anything typed or set since then is kept.
                    if (cur.StartsWith("♬(", StringComparison.Ordinal))
                        CommentsDisplay.Text = _playIndSaved;
                }
            }
        }
        catch { }
    }

    // ==========================================================================
    // URL open-mode toggle & close-on-switch
    // ==========================================================================

    private void OpenModeToggle_Checked(object sender, RoutedEventArgs e)
    {
        // Each toggle updates the stored settings and the navigation service together, then saves
        // at once.
        _ui.UrlUseEmbedded = true;
        UrlNavigationService.UseEmbedded = true;
        OpenModeToggle.Content = "OPEN: Embedded";
        PersistenceService.Save(_ui);
    }

    private void OpenModeToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        _ui.UrlUseEmbedded = false;
        UrlNavigationService.UseEmbedded = false;
        OpenModeToggle.Content = "OPEN: External";
        PersistenceService.Save(_ui);
    }

    private void CloseOnSwitchCheck_Changed(object sender, RoutedEventArgs e)
    {
        // A null IsChecked is treated as unchecked.
        _ui.UrlCloseOnSwitch = CloseOnSwitchCheck.IsChecked == true;
        UrlNavigationService.CloseOnSwitch = _ui.UrlCloseOnSwitch;
        PersistenceService.Save(_ui);
    }
    /// <summary>
    /// Wire the pane's direct URL-inspector ops to the MainWindow DB seam,
    /// leaving any op that is already set.
    /// </summary>
    private void WireUrlInspectorOps(UrlGroupPreview pane)
    {
        // Each ??= fills only a delegate the pane doesn't already have, so earlier wiring is never
        // replaced.
        pane.UpdateSheetTitleInDb ??= (path, newTitle) => _recDb.UpdateClipTitleByFullPath(path, newTitle);
        pane.GetSheetDbTitle      ??= path           => _recDb.GetClipByFullPath(path)?.Title ?? "";
        pane.SetSheetPageNumberInDb ??= (path, page) => _recDb.UpdateClipPageNumberByFullPath(path, page);
        // Re-flows the session's URL pages; returns the number of removed pages, or -1 on failure.
        pane.RunUrlCompaction ??= () =>
        {
            try
            {
                // The session comes from the pane's backing file; no file or no session gives -1
                // without compacting.
                var session = _recDb.GetSessionForPath(pane.BackingFilePath ?? "");
                if (string.IsNullOrWhiteSpace(session)) return -1;
                var cap = FenvetiaLimits.GetMaxItemsForFormat("URL");
                var cr = SheetCompactor.Compact(_recDb, session, "URL", cap);
                Logger.Log($"[Inspector] URL sync compaction: moved={cr.MovedTiles} " +
                           $"changed={cr.ChangedPages} removed={cr.RemovedPages} err={cr.Error ?? "none"}");
                // Any reported error returns -1, even if some pages were already removed.
                return cr.Error == null ? cr.RemovedPages : -1;
            }
            catch (Exception ex)
            {
                Logger.Log("[Inspector] URL sync compaction FAILED: " + ex.Message);
                return -1;
            }
        };
    }
    private void QueueSheetCompaction(string formatTag)
    {
        // Background priority defers the re-flow until higher-priority dispatcher work, such as
        // input and rendering, has run.
        Dispatcher.BeginInvoke(new Action(() => CompactTileSheets(formatTag)),
                               System.Windows.Threading.DispatcherPriority.Background);
    }
    private void CompactTileSheets(string formatTag)
    {
        // A nested call during the rebuild returns at once; the finally below always clears the
        // flag.
        if (_compacting) return;          // re-entrancy guard (rebuild can re-steer)
        _compacting = true;
        try
        {
            var sessionName = (SessionBox.Text ?? "").Trim();
            // With no session selected there is nothing to compact, and the finally still resets
            // the guard.
            if (sessionName.Length == 0) return;
            int dataRows = FenvetiaLimits.GetMaxItemsForFormat(formatTag);
            var res = SheetCompactor.Compact(_recDb, sessionName, formatTag, dataRows);
            Logger.Log($"[SheetCompactor] {formatTag}: moved={res.MovedTiles} changed={res.ChangedPages} " +
                       $"removed={res.RemovedPages} err={res.Error ?? "none"}");
            // On an error the status shows the reason and the containers are not rebuilt.
            if (res.Error != null) { StatusStrip.Text = formatTag + " page re-flow skipped: " + res.Error; return; }
            if (res.ChangedPages > 0 || res.RemovedPages > 0)
            {
                ShowBusy("Re-flowing pages… please wait");
                try
                {
                    // Pages may have been moved or removed, so the current clip binding and recall
                    // list are cleared before rebuilding, which keeps later saves away from a
                    // stale file or id.
                    _currentClipPath = string.Empty;
                    _currentClipId = -1;
                    _recall.Clear();
                    BuildContainers();
                }
                finally { HideBusy(); }
                // Example: 2 changed pages and 1 removed page give "URL: tiles pulled up (2
                // page(s) updated, 1 empty page(s) removed)".
                StatusStrip.Text = $"{formatTag}: tiles pulled up ({res.ChangedPages} page(s) updated" +
                                   (res.RemovedPages > 0 ? $", {res.RemovedPages} empty page(s) removed)" : ")");
            }
        }
        catch (Exception ex) { Logger.Log("[SheetCompactor] " + formatTag + " driver FAILED: " + ex.Message); }
        finally { _compacting = false; }
    }
    // ==========================================================================
    // 1-D Inspector -- opens the inspector for the expanded format.
    // ==========================================================================

    private void OneDInspectorBtn_Click(object sender, RoutedEventArgs e)
    {
        // With no expanded container the tag is empty and the user is asked to maximize a format.
        var tag = _expandedContainer?.Format.Tag() ?? "";
        if (string.IsNullOrWhiteSpace(tag))
        {
            if (StatusStrip != null)
                StatusStrip.Text = "1-D Inspector: maximize a format first (TXT, RTF, HTML, ...).";
            return;
        }

        // WAV, MIDI and URL use the inspector built into their own pane control; every other
        // format goes to OpenPageInspector.
        if (tag == "WAV" || tag == "MIDI" || tag == "URL")
        {
            var content = _expandedContainer?.PreviewHost?.Content;
            // A WAV pane may be an AudioPreview wrapping a group control or an AudioGroupPreview
            // itself; both forms are accepted.
            var grp = (content as AudioPreview)?.GroupControl ?? content as AudioGroupPreview;
            if (tag == "WAV") { if (grp != null) { grp.OpenInspector(); return; } }
            else if (tag == "MIDI") { if (content is MidiGroupPreview mg) { mg.OpenInspector(); return; } }
            else if (tag == "URL") { if (content is UrlGroupPreview ug) { ug.OpenInspector(); return; } }
            // If the matching pane isn't hosted, these three formats stop here with a status hint
            // instead of falling back to the page inspector.
            if (StatusStrip != null) StatusStrip.Text = tag + ": open/maximize its pane first.";
            return;
        }
        OpenPageInspector(tag);
    }

}
