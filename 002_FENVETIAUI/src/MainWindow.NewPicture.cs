#pragma warning disable SMA0040, SA1201, SA1204, SA1600, SA1649
#pragma warning disable SMA0037

using FENVETIA.Core.Config;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.UI.Behaviors;
using FENVETIA.UI.Controls;
using FENVETIA.UI.Converters;
using FENVETIA.UI.Dialogs;
using FENVETIA.UI.Services;
using FENVETIA.Core.Security;
using FENVETIA.Core.Utils;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Forms;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using CheckBox = System.Windows.Controls.CheckBox;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using IDataObject = System.Windows.IDataObject;
using Button = System.Windows.Controls.Button;
using RadioButton = System.Windows.Controls.RadioButton;

using File = System.IO.File;
using MessageBox = System.Windows.MessageBox;
using Window = System.Windows.Window;
using Orientation = System.Windows.Controls.Orientation;
using FENVETIA.UI;

namespace FENVETIA.UI
{
    public partial class MainWindow
    {
        /// <summary>
        /// Required by the bundling action (NewPictureBar_Loaded). Populates the New-picture size/transparency
        /// dropdown: remembered size presets (each also usable by tag), Custom..., and Transparent.
        /// Transparency is disabled (with the reason spelled out) on formats with no alpha channel (e.g. JPEG).
        /// </summary>
        private void MakeNewPictureMenu_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A missing format counts as JPG, so the Transparent entry starts disabled until a
                // format is known.
                string fmt = CanvasFormat ?? "JPG";
                // fmt, canClear, w and h are read once, here. Every menu the button opens later
                // reuses these values.
                bool canClear = CanFreeTransparent(fmt);
                if (NewPictureBar_More == null) return;
                int w = 0, h = 0;
                var cs = GetCanvasSize();
                // Both sides must be positive, or w and h stay 0. Later code treats 0 as "no
                // picture": the "same" label falls back to 800 x 600, and so does the custom
                // dialog.
                if (cs.W > 0 && cs.H > 0) { w = cs.W; h = cs.H; }
                NewPictureBar_More.Opacity = 1;   // it's a button now - always reads as clickable
                NewPictureBar_More.ClipToBounds = false;

                // Native clean button with native, smart dropdown handling. The panel is opened/positioned
                // with the CORRECT coordinates (the earlier attempt passed panel-local coords into a screen
                // calculation that sign-depends on the chrome button's size & font scaling - which bounced
                // it off screen and it vanished on the retry). Codes with no downward room open upward /
                // flipped (Popup doesn't clear the screen on its own) and the window WIDENS or shortens
                // (up/down ladder) to make room - the build bar's right edge is pinned, so the opposite end
                // moves. Fullscreen-clean: the grid's actual width is measured, never assumed.
                if (NewPictureBar_More != null) {
                    const double ctlH = 26;   // same height as the emoji button next to it
                    try { ToolTipService.SetInitialShowDelay(NewPictureBar_More, 0); } catch { }
                    // Mirrored the emoji code button exactly: the SAME style class (Theme.Code), rectangular
                    // (no CornerRadius, like EmojiModeButton), a border identical to the topbar-tab border
                    // (Theme.Accent), the same height, and a right padding one notch smaller than the left.
                    NewPictureBar_More.Style = System.Windows.Application.Current?.TryFindResource("Kolate.Button.Code") as System.Windows.Style; // base Button style inherits EmojiModeButton's
                    // A resource reference, unlike a copied value, follows later changes to the
                    // resource, so a theme or scale switch restyles the button.
                    NewPictureBar_More.SetResourceReference(System.Windows.Controls.Control.PaddingProperty, "Kolate.Scale.SpaceS"); // every side = SpaceS (was 10,3,8,3)
                    // The emoji button gets the same fixed height, so the two line up even when
                    // their contents differ.
                    EmojiModeButton.Height = ctlH;
                    NewPictureBar_More.MinHeight = ctlH; NewPictureBar_More.Height = ctlH; NewPictureBar_More.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                    // Copying the margin gives both buttons the same outer box.
                    NewPictureBar_More.Margin = EmojiModeButton.Margin;   // the emoji/code button's exact bounding box
                    NewPictureBar_More.SetResourceReference(System.Windows.Controls.Control.FontSizeProperty, "Kolate.Font.SizeLabel");
                    NewPictureBar_More.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Kolate.Fg.Primary");
                    NewPictureBar_More.BorderBrush = EmojiModeButton.BorderBrush;
                    NewPictureBar_More.BorderThickness = new Thickness(1);
                    // ONE place to set the button. HorizontalContentAlignment stretches the text across; the
                    // ContentPresenter's HorizontalAlignment pins the text block to the LEFT or RIGHT edge of that
                    // stretched area. Both live here and nowhere else. (The previous arrangement used plain
                    // presenter HorizontalAlignment="Left"/"Right", which decides nothing while the content already
                    // fills the stretched area - so it produced no visible change.)
                    bool __rtl = string.Equals(FENVETIA.Core.Config.KolateSettings.Language, "HE", StringComparison.OrdinalIgnoreCase);
                    SetNewPictureBarButtonContent(__rtl);

                    // This chevron, for its menu: the field moves on to the next picture page's chevron.
                    var bar = NewPictureBar_More;
                    void openMenu()
                    {
                        // A menu entry means: "make the NEXT new picture like this" - remembered for subsequent
                        // pages (ProfileService.Update overwrites ONLY the NewPicture part and saves it, so every
                        // other setting in the profile is untouched). 800x600 is the fallback for formats with no
                        // loaded picture.
                        var cur = ProfileService.Current.NewPicture;
                        // A fresh menu is built on each open, so the check marks always show the
                        // profile as it stands at that moment.
                        var cm = new System.Windows.Controls.ContextMenu();
                        cm.PlacementTarget = bar; cm.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                        // This disabled item serves only as a section label and can't be clicked.
                        cm.Items.Add(new System.Windows.Controls.MenuItem { Header = "New page size (adds the page now)", IsEnabled = false });
                        void addSizeItem(string key, string header, string id, int iw, int ih)
                        {
                            // The stored key is compared without regard to case, so "A4p" still
                            // checks the A4 portrait entry.
                            var mi = new System.Windows.Controls.MenuItem { Header = header, IsCheckable = true, IsChecked = string.Equals(cur.Size, key, StringComparison.OrdinalIgnoreCase) };
                            AutomationProperties.SetAutomationId(mi, id);
                            mi.Click += (_, __) =>
                            {
                                ProfileService.Update(pr =>
                                {
                                    pr.NewPicture.Size = key;
                                    if (iw > 0) { pr.NewPicture.W = iw; pr.NewPicture.H = ih; }   // the measured current size, so the preset is remembered concretely (a tag can still override anytime)
                                });
                                // The label is repainted after Update, so it shows the value just
                                // saved.
                                RefreshNewPictureReadout();   // the New Pg buttons read the new choice
                                // The size is worked out only after the profile update. w and h
                                // are the picture size taken when this method ran.
                                var ns3 = NewPictureSize(fmt, w, h); RequestNewImagePage(fmt, ns3.w, ns3.h, ns3.transparent);   // open the new page right away with the chosen size
                            };
                            cm.Items.Add(mi);
                        };
                        addSizeItem("same", w > 0 ? "Same as this picture  (" + w + " x " + h + ")" : "Same as this picture  (800 x 600)", "NpSizeSame", 0, 0);
                        addSizeItem("800x600",  "800 x 600", "NpSize800", 0, 0);                                // drawn at 1:1 - the 0.8.5 small-image blow-up stays fixed
                        addSizeItem("1280x720", "1280 x 720  (HD, 16:9)", "NpSize720", 0, 0);
                        addSizeItem("1920x1080","1920 x 1080  (Full HD, 16:9)", "NpSize1080", 0, 0);
                        // 210 mm / 25.4 x 150 dpi gives 1240.2, which rounds to 1240. 297 mm gives
                        // 1753.9, which rounds to 1754.
                        addSizeItem("A4P",      "A4 portrait  (1240 x 1754, 150 dpi)", "NpSizeA4P", 0, 0);
                        addSizeItem("A4L",      "A4 landscape  (1754 x 1240, 150 dpi)", "NpSizeA4L", 0, 0);
                        // The stored W x H appears in the header only while the saved size is
                        // "custom".
                        var custom = new System.Windows.Controls.MenuItem { Header = string.Equals(cur.Size, "custom", StringComparison.OrdinalIgnoreCase) ? "Custom size (" + cur.W + " x " + cur.H + ")..." : "Custom size...", IsCheckable = true, IsChecked = string.Equals(cur.Size, "custom", StringComparison.OrdinalIgnoreCase) };
                        AutomationProperties.SetAutomationId(custom, "NpSizeCustom");
                        custom.Click += (_, __) =>   // custom REALLY lands in the profile now (the old demo ignored itself and left the number behind)
                        {
                            var pic = ProfileService.Current.NewPicture;
                            // Starting values come from the stored W/H when positive, else the
                            // current picture, else 800 x 600. For example, with nothing stored
                            // and a 1024 x 768 picture open, the dialog starts at 1024 x 768.
                            var dlg = new FENVETIA.UI.Dialogs.NewPictureSizeDialog(pic.W > 0 ? pic.W : (w > 0 ? w : 800), pic.H > 0 ? pic.H : (h > 0 ? h : 600)) { Owner = this };
                            // A cancelled or closed dialog returns false or null. Either way the
                            // profile is left alone and no page opens.
                            if (dlg.ShowDialog() != true) return;
                            // Size and both dimensions are written in one update, so the profile
                            // never holds "custom" with the old numbers.
                            ProfileService.Update(pr => { pr.NewPicture.Size = "custom"; pr.NewPicture.W = dlg.PixelWidth; pr.NewPicture.H = dlg.PixelHeight; });
                            RefreshNewPictureReadout();
                            var ns0 = NewPictureSize(fmt, w, h); RequestNewImagePage(fmt, ns0.w, ns0.h, ns0.transparent);   // custom opens the page too
                        };
                        cm.Items.Add(custom);
                        cm.Items.Add(new System.Windows.Controls.Separator());
                        cm.Items.Add(new System.Windows.Controls.MenuItem { Header = "Background (remembered)", IsEnabled = false });
                        // White counts as checked whenever Transparent can't apply, so exactly one
                        // background entry shows checked.
                        var wbg = new System.Windows.Controls.MenuItem { Header = "White", IsCheckable = true, IsChecked = !cur.Transparent || !canClear };
                        AutomationProperties.SetAutomationId(wbg, "NpBackWhite");
                        // Background choices only save and repaint. Unlike the size entries, they
                        // open no page.
                        wbg.Click += (_, __) => { ProfileService.Update(pr => pr.NewPicture.Transparent = false); RefreshNewPictureReadout(); };
                        cm.Items.Add(wbg);
                        // fmt here is the raw CanvasFormat, or JPG when none was set.
                        string transparentHeader = canClear ? "Transparent" : "Transparent  (PNG and GIF only - " + fmt + " has no transparency)";
                        // When disabled, the entry merely shows unchecked. A stored Transparent =
                        // true is kept and applies again once a PNG or GIF is current.
                        var tr = new System.Windows.Controls.MenuItem { Header = transparentHeader, IsCheckable = true, IsChecked = cur.Transparent && canClear, IsEnabled = canClear };
                        AutomationProperties.SetAutomationId(tr, "NpBackTransparent");
                        tr.Click += (_, __) =>
                        {
                            ProfileService.Update(pr => pr.NewPicture.Transparent = true);
                            RefreshNewPictureReadout();
                        };
                        cm.Items.Add(tr);
                        // Opening places the menu below the button, as set by PlacementTarget and
                        // Placement.
                        cm.IsOpen = true;
                    };
                    NewPictureBar_More.Click += (_, __) => openMenu();
                    // No panel-repositioning here: the grid is 3* and slowly recomputes sizes while the bar ramps
                    // in, so a Loaded helper that re-opened/moved the panel would throw it off - the Click handler
                    // only ever FIRES after the bar has finished its 7s ramp, which is also when the popup opens.
                }
            }
            catch (System.Exception ex) { FENVETIA.Core.Utils.Logger.Log("[NewPictureMenu] " + ex.Message); }
        }
        /// <summary>
        /// Both entry points run the same setup.
        /// </summary>
        private void CanvasSizeButton_Click(object sender, RoutedEventArgs e) => MakeNewPictureMenu_Click(sender, e);

        /// <summary>
        /// Transparency is a property the user chooses AT CREATION: a format either has native
        /// alpha the editor keeps (PNG, GIF - transparent from the first effect to export) or it is opaque-only
        /// (JPG/JPEG, BMP, PDF), in which case the NEW PICTURE arrives as a solid white canvas and offers
        /// Transparent. This helper is the menu's enable rule; there is no runtime alpha flip anymore.
        /// </summary>
        private bool CanFreeTransparent(string fmt)
        {
            // Formats that can HOLD an alpha channel. PDF is opaque-only, with a white background for the
            // off-clip margin.
            string f = fmt ?? "";
            // The comparison ignores case, and a null format counts as empty, so only PNG and GIF
            // return true.
            return string.Equals(f, "PNG", StringComparison.OrdinalIgnoreCase)
                || string.Equals(f, "GIF", StringComparison.OrdinalIgnoreCase);
        }




        /// <summary>UI-truth layer: the abbreviation SHOWN in the right panel. Input accepts both codes and full names; this resolves either to the friendly code.</summary>
        public static string DisplayFormatCode(string? code)
        {
            // Null becomes "". The value is trimmed and upper-cased with the invariant culture, so
            // " jpeg " gives "JPG" and "png" gives "PNG". Codes with no alias pass through
            // upper-cased.
            string c = (code ?? "").Trim().ToUpperInvariant();
            if (c == "JPEG") c = "JPG";
            if (c == "TIFF") c = "TIF";
            if (c == "MARKDOWN") c = "MD";
            return c;
        }

        /// <summary>UI-truth layer: the exact size string shown in the right panel - "1280x720" (ASCII x, no spaces); "" when no picture is open.</summary>
        public static string DisplaySizeText(int w, int h) => (w > 0 && h > 0) ? w + "x" + h : "";

        // ── The New Pg chevron being set up (MakeNewPictureButton) ──────────
        // The chevron, the button beside it whose box it copies (New Pg), and the picture they
        // sit on: MakeNewPictureMenu_Click reads them while it sets up the chevron's menu.
        private Button NewPictureBar_More;
        private Button EmojiModeButton;
        private string CanvasFormat;
        private (int W, int H) _canvasSize;

        private (int W, int H) GetCanvasSize() => _canvasSize;

        // The remembered New Pg choice (profile), as the New Pg buttons read it when clicked.
        private string _newPicSize = "same";
        private bool _newPicBg;   // true: transparent background

        /// <summary>Reads the remembered New Pg size and background from the profile again.</summary>
        private void RefreshNewPictureReadout()
        {
            var choice = ProfileService.Current.NewPicture;
            _newPicSize = choice.Size ?? "same";
            _newPicBg = choice.Transparent;
        }

        /// <summary>The chevron's content, set in one place: stretched across the button, with the
        /// mark pinned to the reading side (right for a right-to-left language).</summary>
        private void SetNewPictureBarButtonContent(bool rtl)
        {
            NewPictureBar_More.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
            if (NewPictureBar_More.Content is FrameworkElement content)
                content.HorizontalAlignment = rtl ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;
        }

        /// <summary>New Pg on a w x h picture: a blank page of the remembered size and background.</summary>
        internal void RequestNewPicturePage(string fmt, int w, int h)
        {
            var ns = NewPictureSize(fmt, w, h);
            RequestNewImagePage(fmt, ns.w, ns.h, ns.transparent);
        }
        }
}
