/*
 * Runs the main window's chrome: it shows a floating auto-copy HUD whose session-active event
 * flashes the taskbar button and sets a red-dot overlay, cycles the left pane through preset
 * widths and a collapsed state with an animated column width, and shows toasts and a busy overlay
 * with optional progress. Window-size and window-state changes queue a fresh expansion of the
 * currently expanded container, so it runs after layout. The busy helpers hide WebView2-style
 * preview hosts and pump the dispatcher at Render priority so the overlay paints before blocking
 * work starts. Expander open or closed states go to ui_sections.json, window geometry is read from
 * one of two text files, and a guard handles a session name typed into the Session box that does
 * not exist yet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using Microsoft.Data.Sqlite;
using NAudio.Wave;
using FENVETIA.Core;
using FENVETIA.Core.Config;
using FENVETIA.Core.Models;
using FENVETIA.Core.Services;
using FENVETIA.Core.Utils;
using FENVETIA.UI;
using FENVETIA.UI.Containers;
using FENVETIA.UI.Controls;
using FENVETIA.UI.Dialogs;
using FENVETIA.UI.Helpers;
using FENVETIA.UI.Models;
using FENVETIA.UI.Preview;
using FENVETIA.UI.Services;
using Microsoft.Win32;

namespace FENVETIA.UI
{
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
/// <summary>
/// Keeps a single HUD: a new one is built when there is none or the old one is no longer loaded,
/// and otherwise the existing one is brought forward. Any exception is swallowed, so a failure here
/// leaves the main window unchanged.
/// </summary>
private void OnShowAutoCopyHud(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_autoCopyHud == null || !_autoCopyHud.IsLoaded)
                {
                    _autoCopyHud = new FENVETIA.UI.AutoCopy.AutoCopyHud
                    {
                        Owner = this,
                        Topmost = true
                    };

                    // The handler is attached only when a HUD is created, so reusing a HUD never
                    // stacks a second subscription. An active session flashes the taskbar three
                    // times and adds the red dot; an inactive one removes the dot.
                    _autoCopyHud.SessionActiveChanged += (_, active) =>
                {
                    if (active) { FlashTaskbarOnce(); SetTaskbarOverlay(true); }
                    else        { SetTaskbarOverlay(false); }
                };

var hud = _autoCopyHud;

// Target position (HUD bottom-right inside main window, with 80px lift)
double hudX = Math.Max(this.Left + this.ActualWidth - hud.Width - 20, 10);
double hudY = Math.Max(this.Top + this.ActualHeight - hud.Height - 80, 10);

hud.Left = hudX;
hud.Top  = hudY;
hud.Show();
                }
                else
                {
                    _autoCopyHud.Activate();
                }
            }
            catch { }
        
        }
        
        /// <summary>
        /// Sets or clears the small image drawn over the taskbar button. It does nothing when
        /// AppTaskbar is null, and any rendering error is swallowed.
        /// </summary>
        private void SetTaskbarOverlay(bool active)
        {
            try
            {
                if (AppTaskbar == null) return;
                if (active)
                {
                    var drawingVisual = new DrawingVisual();
                    using (DrawingContext dc = drawingVisual.RenderOpen())
                    {
                        // Draw a red dot
                        Pen pen = new Pen(Brushes.Transparent, 0);
                        dc.DrawEllipse(Brushes.Red, pen, new System.Windows.Point(8, 8), 8, 8);
                    }
                    
                    // At 96 DPI one unit is one pixel, so the radius-8 ellipse centred at (8,8)
                    // exactly fills the 16x16 bitmap.
                    RenderTargetBitmap bmp = new RenderTargetBitmap(16, 16, 96, 96, PixelFormats.Pbgra32);
                    bmp.Render(drawingVisual);
                    AppTaskbar.Overlay = bmp;
                }
                else
                {
                    AppTaskbar.Overlay = null;
                }
            }
            catch { }
        
        }
        
        /// <summary>
        /// Flashes the taskbar button three times through the Win32 FlashWindowEx call using this
        /// window's handle. A dwTimeout of 0 makes Windows use the default cursor blink rate.
        /// Errors are ignored.
        /// </summary>
        private void FlashTaskbarOnce()
        {
            try
            {
                var h = new WindowInteropHelper(this);
                FLASHWINFO fw = new FLASHWINFO
                {
                    cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)),
                    hwnd = h.Handle,
                    dwFlags = 2, // FLASHW_TRAY: flash only taskbar
                    uCount = 3,
                    dwTimeout = 0
                };
                FlashWindowEx(ref fw);
            }
            catch { }
        
        }

/// <summary>
/// Each click moves to the next state. For example, with three width factors there are four states:
/// 0, 1 and 2 use the default width times factor[0], [1] or [2], and state 3 is the collapsed
/// width. The next click wraps back to 0.
/// </summary>
private void BtnShrinkLeft_Click(object sender, RoutedEventArgs e)
{
    int totalStates = _widthFactors.Length + 1;
    _leftPaneCycleState = (_leftPaneCycleState + 1) % totalStates;
    
    bool isCollapsed = _leftPaneCycleState == _widthFactors.Length;
    double targetWidth = isCollapsed 
        ? _leftPaneCollapsedWidth 
        : _leftPaneDefaultWidth * _widthFactors[_leftPaneCycleState];
    
    // Visibility switches at once, before the width animation starts, so content is already hidden
    // while the column shrinks to the collapsed width.
    SetLeftPanelCollapsed(isCollapsed);
    
    // The cycle state is saved on every click, so the pane comes back at the same step next time.
    _ui.LeftPaneCycleState = _leftPaneCycleState;
    PersistenceService.Save(_ui);

    var animation = new DoubleAnimation
    {
        To = targetWidth,
        Duration = TimeSpan.FromMilliseconds(250),
        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
    };

    // Animates the AnimatedSidebarWidth dependency property rather than the column itself;
    // OnAnimatedSidebarWidthChanged copies each animated value into LeftPaneColumn.Width.
    this.BeginAnimation(AnimatedSidebarWidthProperty, animation);
}

private void SetLeftPanelCollapsed(bool collapsed)
{
    if (LblControlPanel != null)
    {
        LblControlPanel.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
    }

    if (BtnSaveCbProxy != null)
    {
        BtnSaveCbProxy.Visibility = collapsed ? Visibility.Visible : Visibility.Collapsed;
    }

    if (LeftPanelStack != null)
    {
        foreach (UIElement child in LeftPanelStack.Children)
        {
            if (child != LeftPanelHeader && child != BtnSaveCbProxy)
            {
                child.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            }
        }
    }
}

// key:contract — window-absolute; reads the actual rendered anchor each render tick (handles collapse).
private void UpdateToastAnchor()
{
    try
    {
        // A missing, hidden or zero-width command bar clears the anchor with Rect.Empty, which is
        // the centred fallback in ToastService.
        if (CommandBarGrid == null || !CommandBarGrid.IsVisible || CommandBarGrid.ActualWidth <= 0)
        {
            ToastService.CommandBarAnchor = System.Windows.Rect.Empty; // collapsed/hidden → centered fallback
            return;
        }
        // Converts the grid's top-left corner to screen coordinates, so the anchor follows the
        // window wherever it is. PointToScreen throws when the visual is not attached to a
        // presentation source; the catch clears the anchor in that case.
        var p = CommandBarGrid.PointToScreen(new System.Windows.Point(0, 0));
        ToastService.CommandBarAnchor = new System.Windows.Rect(p.X, p.Y, CommandBarGrid.ActualWidth, CommandBarGrid.ActualHeight);
    }
    catch { ToastService.CommandBarAnchor = Rect.Empty; }
}

/// <summary>
/// The anchor is refreshed right before every toast, so the toast sits over the command bar where
/// it is now. The popup fallback below runs only when ToastService.Show throws.
/// </summary>
private void ShowToast(string message)
{
    UpdateToastAnchor();   // key:contract — toast is window-absolute over the bottom action buttons
    try { FENVETIA.UI.Helpers.ToastService.Show(message, 5); return; } catch { }
    // fallback (should not happen): simple popup
    try
    {
        ToastTextBlock.Text = message;
        ToastPopup.IsOpen = true;

        var fadeAnimation = new DoubleAnimation
        {
            From = 1.0,
            To = 0.0,
            BeginTime = TimeSpan.FromSeconds(0),
            Duration = TimeSpan.FromSeconds(5)
        };
        // When the five-second fade ends, the popup closes and the text block's Opacity is set
        // back to 1.0; the next fallback toast's animation starts From 1.0 anyway.
        fadeAnimation.Completed += (s, e) =>
        {
            ToastPopup.IsOpen = false;
            ToastTextBlock.Opacity = 1.0;
        };
        ToastTextBlock.BeginAnimation(OpacityProperty, fadeAnimation);
    }
    catch { }
}

        /// <summary>
        /// Size changes only re-apply the expansion of the expanded container. The work is queued
        /// at Loaded priority so it runs after the layout pass that reflects the new size.
        /// </summary>
        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Logger.Log($"[MW] MainWindow_SizeChanged ENTRY: Old={e.PreviousSize} New={e.NewSize} State={this.WindowState}");
            
            // DEBUG: RULE 5 START
            Logger.Log("[MW] MainWindow_SizeChanged: RULE 5 CHECK - Main window size changed");
            
            // If there's an expanded container, re-apply expansion to maintain proper filling of adjusted MC/MAC
            if (_expandedContainer != null)
            {
                Logger.Log($"[MW] MainWindow_SizeChanged: Expanded container exists: {_expandedContainer.Format.Tag()}");
                Logger.Log($"[MW] MainWindow_SizeChanged: RULE 5 ENFORCEMENT - Re-applying expansion to fill adjusted MC");
                
                this.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    // Checked again inside the queued action because the expanded container can be
                    // cleared between queueing and running.
                    if (_expandedContainer != null)
                    {
                        Logger.Log($"[MW] MainWindow_SizeChanged: Re-applying expansion for {_expandedContainer.Format.Tag()}");
                        EnsureMeasuredAndApplyExpansion(_expandedContainer);
                        Logger.Log($"[MW] MainWindow_SizeChanged: RULE 5 ENFORCED - CCC resized to fill adjusted MC");
                    }
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            else
            {
                Logger.Log("[MW] MainWindow_SizeChanged: No expanded container, RULE 5 not applicable");
            }
            
            
            Logger.Log("[MW] MainWindow_SizeChanged EXIT");
        }

        /// <summary>
        /// Same as the size handler, but queued at ApplicationIdle priority. It therefore runs only
        /// once the dispatcher has nothing pending, after the maximize or restore layout has
        /// settled.
        /// </summary>
        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            Logger.Log($"[MW] MainWindow_StateChanged ENTRY: State={this.WindowState}");
            
            // DEBUG: RULE 5 START
            Logger.Log("[MW] MainWindow_StateChanged: RULE 5 CHECK - Window state changed");
            
            // If there's an expanded container, re-apply expansion to maintain proper filling of adjusted MC/MAC
            if (_expandedContainer != null)
            {
                Logger.Log($"[MW] MainWindow_StateChanged: Expanded container exists: {_expandedContainer.Format.Tag()}");
                Logger.Log($"[MW] MainWindow_StateChanged: RULE 5 ENFORCEMENT - Re-applying expansion for state={this.WindowState}");
                
                this.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    if (_expandedContainer != null)
                    {
                        Logger.Log($"[MW] MainWindow_StateChanged: Re-applying expansion for {_expandedContainer.Format.Tag()}");
                        EnsureMeasuredAndApplyExpansion(_expandedContainer);
                        Logger.Log($"[MW] MainWindow_StateChanged: RULE 5 ENFORCED - CCC adjusted for WindowState={this.WindowState}");
                    }
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
            else
            {
                Logger.Log("[MW] MainWindow_StateChanged: No expanded container, RULE 5 not applicable");
            }
            
            
            Logger.Log("[MW] MainWindow_StateChanged EXIT");
        }

        /// <summary>
        /// Reuses the first GuideWindow found among the application's open windows: it refreshes
        /// its contents and activates it. Otherwise a new guide is opened, owned by this window and
        /// not topmost.
        /// </summary>
        private void OpenUserGuide()
        {
            foreach (Window w in Application.Current.Windows)
                if (w is FENVETIA.UI.Onboarding.GuideWindow gw)
                {
                    // Already open: just refresh the page and focus it.
                    gw.ShowContents();
                    gw.Activate();
                    return;
                }

            new FENVETIA.UI.Onboarding.GuideWindow(_ui) { Owner = this, Topmost = false }.Show();
        }

        private void OpenUserGuide_Click(object sender, RoutedEventArgs e) => OpenUserGuide();

        // Busy overlay when heavy work is in progress
        private void ShowBusy(string message)
        {
            // The steps run in order: busy service, overlay text (a blank message becomes "Please
            // wait…"), command bar disabled, preview hosts hidden. The empty Invoke at Render
            // priority then lets queued layout and render work run, so all of this is on screen
            // before the caller blocks the UI thread.
            try
            {
                FENVETIA.UI.Helpers.BusyService.Show(message);
                if (BusyText != null) BusyText.Text = string.IsNullOrWhiteSpace(message) ? "Please wait…" : message;
                if (BusyOverlay != null) BusyOverlay.Visibility = Visibility.Visible;
                if (CommandBarPanel != null) CommandBarPanel.IsEnabled = false;
                HideAirspacePreviews(true);
                // Give layout one tick so the WebView swaps to the placeholder before heavy work starts
                this.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            }
            catch { }
        }

        /// <summary>
        /// Also hides the progress bar and its text, so ending a progress session with HideBusy
        /// leaves no stale bar for the next plain busy overlay.
        /// </summary>
        private void HideBusy()
        {
            try
            {
                FENVETIA.UI.Helpers.BusyService.Hide();
                if (BusyOverlay != null) BusyOverlay.Visibility = Visibility.Collapsed;
                if (CommandBarPanel != null) CommandBarPanel.IsEnabled = true;
                if (BusyProgress != null) BusyProgress.Visibility = Visibility.Collapsed;
                if (BusyProgressText != null) BusyProgressText.Visibility = Visibility.Collapsed;
                HideAirspacePreviews(false);
            }
            catch { }
        }

        /// <summary>
        /// WPF content cannot draw over HWND-hosted controls such as WebView2, so those hosts are
        /// hidden while the overlay is up. Hidden rather than Collapsed keeps their layout size, so
        /// containers do not reflow. Entries with no preview host or no content are skipped.
        /// </summary>
        private void HideAirspacePreviews(bool hide)
        {
            try
            {
                var vis = hide ? Visibility.Hidden : Visibility.Visible;
                foreach (var kid in CCCollection)
                {
                    var content = kid?.PreviewHost?.Content as System.Windows.UIElement;
                    if (content == null) continue;
                    // Only hide airspace hosts (WebView2/legacy HtmlEditPreview); keep XamlPresenter visible.
                    if (content is FENVETIA.UI.Preview.HtmlEditPreview || content is Microsoft.Web.WebView2.Wpf.WebView2 || content is DockPanel)
                    {
                        content.Visibility = vis;
                    }
                }
            }
            catch { }
        }

        // Progress-enabled busy helpers
        private void ShowBusyProgress(string message, int total)
        {
            try
            {
                // The total is clamped to at least 1, so a total of 0 becomes 1 and the percentage
                // in StepBusyProgress never divides by zero.
                _busyTotal = Math.Max(1, total);
                _busyDone = 0;
                FENVETIA.UI.Helpers.BusyService.Show(message ?? "Loading…");
                if (BusyText != null) BusyText.Text = message ?? "Loading…";
                if (BusyOverlay != null) BusyOverlay.Visibility = Visibility.Visible;
                if (CommandBarPanel != null) CommandBarPanel.IsEnabled = false;
                if (BusyProgress != null) { BusyProgress.Value = 0; BusyProgress.Visibility = Visibility.Visible; }
                if (BusyProgressText != null) { BusyProgressText.Text = $"0 of {_busyTotal}"; BusyProgressText.Visibility = Visibility.Visible; }
                HideAirspacePreviews(true);
                // Give layout one tick so WebView2 overlays hide/swap before heavy work
                this.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            }
            catch { }
        }

        /// <summary>
        /// Advances one step, capped at the total. For example, with a total of 4 the bar reads 25,
        /// 50, 75 and 100, and a fifth call stays at 100. A label, when given, replaces the "n of
        /// total" text.
        /// </summary>
        private void StepBusyProgress(string? label = null)
        {
            try
            {
                _busyDone = Math.Min(_busyTotal, _busyDone + 1);
                if (BusyProgress != null) BusyProgress.Value = (_busyDone * 100.0) / _busyTotal;
                if (BusyProgressText != null) BusyProgressText.Text = label ?? $"{_busyDone} of {_busyTotal}";
                // Yield so ProgressBar paints before the next heavy container is built
                this.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            }
            catch { }
        }

        // ── Remember which left-panel sections the user left open/closed (ui_sections.json) ─
        private static string SectionStatePath => System.IO.Path.Combine(FENVETIA.Core.Config.DataRoot.Path, "ui_sections.json");

        /// <summary>
        /// Builds a new map on every call from the six expander fields. The keys are the names
        /// written to and read from ui_sections.json, and both callers skip null entries.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, Expander> SectionMap() => new()
        {
            ["SecMetadata"] = SecMetadata, ["SecModifyEntry"] = SecModifyEntry, ["SecSaveNav"] = SecSaveNav,
            ["SecPageSlot"] = SecPageSlot, ["SecNumberFound"] = SecNumberFound, ["SecSearch"] = SecSearch,
        };

        /// <summary>
        /// Saved states are applied before the Expanded and Collapsed handlers are attached, so
        /// restoring does not trigger saves. Keys not in the map are ignored, sections absent from
        /// the file keep their XAML default, and a null deserialization result counts as an empty
        /// file. An exception logs and also skips attaching any handlers that were not attached
        /// yet.
        /// </summary>
        private void InitSectionStatePersistence()
        {
            try
            {
                var map = SectionMap();
                if (System.IO.File.Exists(SectionStatePath))
                {
                    var saved = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, bool>>(
                                    System.IO.File.ReadAllText(SectionStatePath))
                                ?? new System.Collections.Generic.Dictionary<string, bool>();
                    foreach (var kv in saved)
                        if (map.TryGetValue(kv.Key, out var ex) && ex != null) ex.IsExpanded = kv.Value;
                    FENVETIA.Core.Utils.Logger.Log($"[Sections] restored {saved.Count} state(s)");
                }
                foreach (var ex in map.Values)
                {
                    if (ex == null) continue;
                    ex.Expanded += (_, __) => SaveSectionStates();   // Expanded bubbles from the header toggle
                    ex.Collapsed += (_, __) => SaveSectionStates();
                }
            }
            catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[Sections] init failed: " + ex.Message); }
        }

        /// <summary>
        /// Rewrites the whole file with the current state of every non-null section on each toggle,
        /// so the file always holds the full set rather than only the changed entry.
        /// </summary>
        private void SaveSectionStates()
        {
            try
            {
                var state = SectionMap().Where(kv => kv.Value != null)
                            .ToDictionary(kv => kv.Key, kv => kv.Value.IsExpanded);
                System.IO.File.WriteAllText(SectionStatePath,
                    System.Text.Json.JsonSerializer.Serialize(state));
            }
            catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[Sections] save failed: " + ex.Message); }
        }

        // Toggle Button event handlers
        private void TooltipToggle_Checked(object sender, RoutedEventArgs e)
        {
            // The checked and unchecked handlers keep three things in step: the AssistanceEnabled
            // property, the button caption and the persisted _ui setting, which is saved
            // immediately.
            AssistanceEnabled = true;
            TooltipToggle.Content = "ToolT ON";
            _ui.AssistanceEnabled = true;
            PersistenceService.Save(_ui);
        }

        private void TooltipToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            AssistanceEnabled = false;
            TooltipToggle.Content = "ToolT OFF";
            _ui.AssistanceEnabled = false;
            PersistenceService.Save(_ui);
        }

        private void SetStatusText(string message)
        {
            StatusStrip.Text = message;
        }

        private static string GetPositionFilePath()
        {
            // Store in FENVETIA root folder so containers cannot cover it
            return System.IO.Path.Combine(GetFenvetiaRootFolder(), "FENVETIA_Position.txt");
        }

        /// <summary>
        /// Width and height are clamped first so the position step can fit the whole window. For
        /// example, on a 0,0 1920x1080 virtual screen, left=1800 with width=400 becomes left=1520,
        /// and width=2500 shrinks to 1920 before left is pulled back to 0. On an exception the
        /// values are returned as far as they were clamped.
        /// </summary>
        private static (double left, double top, double width, double height) ClampToVirtualDesktop(double left, double top, double width, double height)
        {
            try
            {
                // Multi-monitor safe: use virtual screen.
                double vl = SystemParameters.VirtualScreenLeft;
                double vt = SystemParameters.VirtualScreenTop;
                double vw = SystemParameters.VirtualScreenWidth;
                double vh = SystemParameters.VirtualScreenHeight;

                // Keep non-maximized window sizes within the desktop bounds
                if (width > vw) width = vw;
                if (height > vh) height = vh;

                // Clamp position so the window remains visible
                if (left < vl) left = vl;
                if (top < vt) top = vt;
                if (left + width > vl + vw) left = (vl + vw) - width;
                if (top + height > vt + vh) top = (vt + vh) - height;
            }
            catch { }
            return (left, top, width, height);
        }

        /// <summary>
        /// Returns true only with all four values set. On false the out values are unreliable,
        /// because Format B can write some of them before failing.
        /// </summary>
        private static bool TryParsePosition(string raw, out double top, out double left, out double width, out double height)
        {
            top = left = width = height = 0;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            string s = raw.Trim();

            // Format A: key=value lines (e.g., "Top=226\nLeft=7\nWidth=1927\nHeight=993")
            if (s.Contains("="))
            {
                double? tTop = null, tLeft = null, tW = null, tH = null;
                // Entries may be split by newlines, commas or semicolons. Keys are matched
                // case-insensitively, numbers use the invariant culture ('.' as the decimal
                // point), entries with bad numbers are skipped, and a repeated key overwrites the
                // earlier one.
                foreach (var part in s.Replace("\r", "").Split(new[] { '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = part.Split('=', 2);
                    if (kv.Length != 2) continue;
                    var key = kv[0].Trim();
                    var val = kv[1].Trim();
                    if (!double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) continue;
                    if (key.Equals("Top", StringComparison.OrdinalIgnoreCase)) tTop = d;
                    else if (key.Equals("Left", StringComparison.OrdinalIgnoreCase)) tLeft = d;
                    else if (key.Equals("Width", StringComparison.OrdinalIgnoreCase)) tW = d;
                    else if (key.Equals("Height", StringComparison.OrdinalIgnoreCase)) tH = d;
                }
                // If any of the four keys is missing, parsing falls through to Format B on the
                // same text.
                if (tTop.HasValue && tLeft.HasValue && tW.HasValue && tH.HasValue)
                {
                    top = tTop.Value; left = tLeft.Value; width = tW.Value; height = tH.Value;
                    return true;
                }
            }

            // Format B: four numbers separated by whitespace, commas, or semicolons: top left width height
            var parts2 = s.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Values are taken in the order top, left, width, height, and anything after the
            // fourth value is ignored. For example, "226 7 1927 993" gives top=226, left=7,
            // width=1927, height=993.
            if (parts2.Length >= 4 &&
                double.TryParse(parts2[0], NumberStyles.Float, CultureInfo.InvariantCulture, out top) &&
                double.TryParse(parts2[1], NumberStyles.Float, CultureInfo.InvariantCulture, out left) &&
                double.TryParse(parts2[2], NumberStyles.Float, CultureInfo.InvariantCulture, out width) &&
                double.TryParse(parts2[3], NumberStyles.Float, CultureInfo.InvariantCulture, out height))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// FENVETIA_Position.txt is tried first and UserAdjustment.txt second. A missing file, a parse
        /// failure or an exception in either one only moves on to the next source. Returning false
        /// leaves the default window placement.
        /// </summary>
        private bool TryRestoreWindowPositionFromTextFile()
        {
            // Try FENVETIA_Position.txt first
            try
            {
                string path = GetPositionFilePath();
                if (File.Exists(path))
                {
                    string content = File.ReadAllText(path);
                    // TryParsePosition returns top first, but ApplyWindowPosition takes left
                    // first, hence the reordered arguments.
                    if (TryParsePosition(content, out var t, out var l, out var w, out var h))
                    {
                        ApplyWindowPosition(l, t, w, h, "FENVETIA_Position.txt");
                        return true;
                    }

                    // Parsing failed — fall through to UserAdjustment.txt before giving up.
                    Logger.Log($"FENVETIA_Position.txt parse failed. Content='{content?.Replace("\n", " ")}'");
                }
                else
                {
                    Logger.Log($"FENVETIA_Position.txt not found. Path={path}");
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error reading FENVETIA_Position.txt: {ex.Message}");
            }

            // Fall back to UserAdjustment.txt
            try
            {
                string adjPath = GetUserAdjustmentFilePath();
                if (File.Exists(adjPath))
                {
                    // TryParseUserAdjustment already returns values in left, top order, matching
                    // ApplyWindowPosition directly.
                    if (TryParseUserAdjustment(adjPath, out var l, out var t, out var w, out var h))
                    {
                        ApplyWindowPosition(l, t, w, h, "UserAdjustment.txt");
                        return true;
                    }
                    Logger.Log($"UserAdjustment.txt parse failed. Path={adjPath}");
                }
                else
                {
                    Logger.Log($"UserAdjustment.txt not found. Path={adjPath}");
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error reading UserAdjustment.txt: {ex.Message}");
            }

            Logger.Log("No position file found → default window placement.");
            return false;
        }

        /// <summary>
        /// Looks next to the executing assembly. When Assembly.Location is empty, as in single-file
        /// deployments, it falls back to the app domain's base directory.
        /// </summary>
        private static string GetUserAdjustmentFilePath()
        {
            string exeDir = System.IO.Path.GetDirectoryName(
                System.Reflection.Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrEmpty(exeDir)) exeDir = AppDomain.CurrentDomain.BaseDirectory;
            return System.IO.Path.Combine(exeDir ?? ".", "UserAdjustment.txt");
        }

        /// <summary>
        /// Returns true when the text change was handled here (by this prompt or by its own
        /// re-entry) and false when the caller should continue normally. Typing freely is allowed
        /// during the naming phase, for an empty box, for the current session name compared
        /// case-insensitively, and for any name that already exists in the database.
        /// </summary>
        private bool GuardDirectSessionEntry()
        {
            if (_sessionGuardActive) return true;        // our prompt re-raises TextChanged; ignore it
            if (_freshAwaitingName) return false;        // naming phase of Start-a-New-Session: free typing
            string cur = (SessionBox.Text ?? "").Trim();
            if (cur.Length == 0) return false;           // empty box is allowed (no session yet)
            // The session to compare against is the deck session, then the last saved session,
            // then an empty string.
            string other = _deckSession ?? _ui?.LastSession ?? "";
            if (string.Equals(cur, other, StringComparison.OrdinalIgnoreCase)) return false; // unchanged
            if (SessionExistsInDb(cur)) return false;    // genuine existing session: silent switch, no dialog

            // Non-existent name typed DIRECTLY: YES = full Start-a-New-Session transition,
            // NO/cross = back to the other box text exactly as before.
            _sessionGuardActive = true;
            try
            {
                var ans = KolateMessageBox.Show(
                    $"'{cur}' is not an existing session" + Environment.NewLine +
                    $"(no entry has been saved under this name yet)." + Environment.NewLine + Environment.NewLine +
                    $"Start a NEW session with this name?" + Environment.NewLine + Environment.NewLine +
                    $"YES — the deck is cleared: the previous session's child containers are removed (its data stays safely in the database) and this name becomes the active session." + Environment.NewLine +
                    (string.IsNullOrWhiteSpace(other)
                        ? $"NO (or ×) — nothing changes and the Session box is emptied (no session is active yet)."
                        : $"NO (or ×) — the Session box goes back to '{other}'.") + Environment.NewLine + Environment.NewLine +
                    $"Tip: the controlled way to start sessions is Main Menu ▸ Tools ▸ Sessions ▸ New Session…",
                    "New session? — Kolate",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (ans == MessageBoxResult.Yes)
                {
                    Logger.Log($"[SessionGuard] Direct entry accepted → tidy transition to '{cur}'");
                    // Category, title, comments and importance are captured before
                    // BeginNewSessionDeck and written back afterwards, so a direct-entry new
                    // session keeps the metadata already typed. Only non-empty values are
                    // restored, and importance defaults to Normal.
                    var savedCat   = CategoryBox.Text ?? "";
                    var savedTitle = TitleBox.Text ?? "";
                    var savedComm  = CommentsBox.Text ?? "";
                    var savedImp   = (ImportanceBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";

                    BeginNewSessionDeck(cur);

                    if (savedCat.Length > 0)   CategoryBox.Text = savedCat;
                    if (savedTitle.Length > 0) { TitleBox.Text = savedTitle; SetBaseTitle(savedTitle); }
                    if (savedComm.Length > 0)  CommentsBox.Text = savedComm;
                    SetImportanceSelection(savedImp.Length > 0 ? savedImp : "Normal");
                    ValidateMetadataFields();
                }
                else
                {
                    // Session events are suppressed while the old text is put back, so restoring
                    // the name does not run the session-change handlers as if the user had typed
                    // it.
                    _suppressSessionEvents = true;
                    SessionBox.Text = other;
                    _suppressSessionEvents = false;
                    StatusStrip.Text = string.IsNullOrWhiteSpace(other) ? "Session unchanged." : $"Session unchanged: {other}";
                    Logger.Log($"[SessionGuard] Direct entry reverted to '{other}'");
                }
                return true;   // always prompted for an unsaved name
            }
            finally { _sessionGuardActive = false; }
        }

        /// <summary>
        /// Property-changed callback for AnimatedSidebarWidth. It runs on every animation frame and
        /// copies the new value into the left column's pixel width.
        /// </summary>
        private static void OnAnimatedSidebarWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MainWindow window)
            {
                window.LeftPaneColumn.Width = new GridLength((double)e.NewValue);
            }
        }
    }
}
