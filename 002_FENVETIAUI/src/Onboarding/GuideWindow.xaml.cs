/*
 * Shows a short first-run summary page in a WebView2 control created in code, and offers a button
 * that opens a separate full HTML guide in the default browser. The summary HTML is built once in
 * the constructor. The control is then added to the WebHost panel and initialised asynchronously
 * on Loaded, after which the HTML is loaded as a string. The _initStarted and _webReady flags stop
 * initialisation from overlapping and stop ShowContents from scripting a control that is not
 * ready. Closing the window sets QuickTourSeen on the shared UIState but does not save it here.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using FENVETIA.UI.Models;
using FENVETIA.Core.Utils;

namespace FENVETIA.UI.Onboarding
{
    // A compact FIRST-RUN summary of Kolate, hosted in a modern Chromium (WebView2) view. The
    // full illustrated walkthrough (13 parts) is not shown here - it lives in Kolate_Guide.html
    // and is launched in the user's web browser from the "Open Full Guide" button.
    public partial class GuideWindow : Window
    {
        private readonly UIState _ui;
        private readonly Microsoft.Web.WebView2.Wpf.WebView2 _web;
        private readonly string _html;
        /// <summary>
        /// _initStarted blocks a second concurrent initialisation. _webReady becomes true only
        /// after EnsureCoreWebView2Async has succeeded.
        /// </summary>
        private bool _initStarted, _webReady;

        public GuideWindow(UIState ui)
        {
            InitializeComponent();
            _ui = ui;
            // Built before the control exists, so the HTML is ready as soon as InitWebAsync
            // navigates.
            _html = BuildSummaryHtml();

            _web = new Microsoft.Web.WebView2.Wpf.WebView2
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                DefaultBackgroundColor = System.Drawing.Color.White,
            };
            // The control joins the visual tree here, but its browser core is created only after
            // Loaded.
            WebHost.Children.Add(_web);

            // Any failure inside InitWebAsync is caught there, so nothing escapes this async
            // lambda.
            Loaded += async (_, __) => await InitWebAsync();
            // Every close, including the title-bar button, sets the flag. Only the in-memory
            // UIState changes here.
            Closed += (_, __) => { try { _ui.QuickTourSeen = true; } catch { } };
        }

        /// <summary>Bring the summary into view (used by F1).</summary>
        public void ShowContents()
        {
            try { Activate(); } catch { }
            // Before the core is ready this only activates the window. The scroll script's task is
            // discarded, not awaited.
            if (_webReady && _web.CoreWebView2 != null)
                _ = _web.CoreWebView2.ExecuteScriptAsync("window.scrollTo(0,0);");
        }

        private void BtnContents_Click(object sender, RoutedEventArgs e)        => ShowContents();
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
        private void BtnFullGuide_Click(object sender, RoutedEventArgs e) => OpenFullGuide();

        /// <summary>
        /// Launch the complete illustrated guide (Onboarding/Kolate_Guide.html) in the default
        /// browser; falls back to a guide placed beside the exe if present.
        /// </summary>
        private void OpenFullGuide()
        {
            try
            {
                string baseDir = AppContext.BaseDirectory;
                // For example, with the exe in <base>, the first candidate is
                // <base>\Onboarding\Kolate_Guide.html and the fallback is
                // <base>\Kolate_Guide.html.
                string guide   = Path.Combine(baseDir, "Onboarding", "Kolate_Guide.html");
                if (!File.Exists(guide))
                    guide = Path.Combine(baseDir, "Kolate_Guide.html");              // legacy layout
                // UseShellExecute lets the shell open the .html with the default browser rather
                // than trying to run it as a program. When neither file exists, guide still holds
                // the fallback path, so the message reports that path.
                if (File.Exists(guide))
                    Process.Start(new ProcessStartInfo(guide) { UseShellExecute = true });
                else
                    KolateMessageBox.Show(this,
                        "The full guide file was not found next to the application.\n\n" +
                        "Expected at:\n" + guide,
                        "Kolate Guide", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Errors are logged and shown rather than rethrown, so a click on the button
                // cannot take down the window.
                Logger.Log("[Guide] open full guide failed: " + ex.Message);
                KolateMessageBox.Show(this, "Could not open the full guide: " + ex.Message,
                    "Kolate Guide", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async Task InitWebAsync()
        {
            // If initialisation is already running or done, a repeated call returns at once.
            if (_initStarted) return;
            _initStarted = true;
            try
            {
                // Creates the browser core. A missing or failing WebView2 runtime throws here and
                // lands in the catch below.
                await _web.EnsureCoreWebView2Async();

                // Modern clean UI - native light theme to match the guide.
                try { _web.CoreWebView2.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Light; } catch { }

                // Marked ready once the core exists, before navigation starts.
                _webReady = true;
                // Loads the in-memory HTML directly, with no temporary file on disk.
                _web.NavigateToString(_html);
                Logger.Log("[Guide] summary shown");
            }
            catch (Exception ex)
            {
                // Cleared so a later Loaded can retry. _webReady stays false, so the host stays
                // blank and ShowContents only activates the window.
                _initStarted = false;
                Logger.Log("[Guide] WebView2 init failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A self-contained page with inline CSS, no scripts and no external images or stylesheets.
        /// It needs no network access to render.
        /// </summary>
        private static string BuildSummaryHtml() => @"<!DOCTYPE html><html lang=""en""><head><meta charset=""utf-8"">
<style>
body{font-family:'Segoe UI',Arial,sans-serif;margin:0;color:#1c2330;background:#fff}
.wrap{max-width:760px;margin:0 auto;padding:26px 24px 46px}
h1{color:#1F4E79;font-size:24px;margin:0 0 4px}
.sub{color:#5b6675;font-size:13px;margin:0 0 18px}
.cta{background:#eaf3ff;border:1px solid #cfe0f5;border-left:4px solid #1F4E79;border-radius:8px;
     padding:14px 16px;margin:14px 0 20px}
.cta b{color:#1F4E79}
h2{font-size:15px;color:#2F3B52;margin:22px 0 6px}
ol{margin:6px 0 0;padding-left:22px}
li{margin:3px 0}
code{background:#eef2f7;border:1px solid #d7dfea;border-radius:4px;padding:0 4px}
</style></head><body><div class=""wrap"">
<h1>Kolate — Visual Clipboard &amp; Information Workspace</h1>
<p class=""sub"">Kolate 2.0.0 &middot; quick summary &middot; press F1 anytime</p>
<p>Kolate keeps a permanent, organised, searchable store of everything you copy — text,
rich text, HTML, images, PDF, SVG, sound (WAV/MP3), MIDI, links and file collections —
and recalls any of it back to the clipboard exactly as it was.</p>
<div class=""cta"">
<b>&#128214; The complete illustrated guide is a separate document.</b><br>
Press <b>&#128214; Open Full Guide</b> at the top of this window to open all 13 parts (with
screenshots) in your web browser. The same file also powers <code>clipguide.example</code>.
</div>
<h2>New in Kolate 2</h2>
<ol>
<li>Light and Dark themes (View &rsaquo; Theme) and a notification bell with this session&rsquo;s history</li>
<li>Command Palette (<code>Ctrl+K</code>) and a Keyboard Shortcuts sheet (Help menu)</li>
<li>Title &amp; summary choices right after Save CB, and a clear notice when a save is skipped</li>
<li>Full Image / GIF editor, New Pg blank pictures, SVG editor and Export to PNG</li>
<li>Modern TXT / RTF / HTML toolbars, Find &amp; Replace, spell check and My dictionary</li>
<li>My Profile — export and import your settings, recent colours and printers</li>
<li>WAV page zones and Sound Studio upgrades (background rendering, Undo, keys)</li>
<li>Statistics and Data Collation (replaces Lab Analysis) for your data</li>
<li>Licence-based activation and Start Fresh with a full backup</li>
<li>Full encryption with a passphrase — the database <i>and</i> every stored file (Tools &rsaquo; Protection)</li>
</ol>
<h2>Your data is protected</h2>
<p>Everything stays on your computer; nothing is uploaded. Switch on a passphrase
(Tools &rsaquo; Protection &rsaquo; Protect the store) and your whole store is encrypted with AES-256.
Keep the passphrase and the recovery key safe. The full guide explains it in plain words in
&sect;11.11 and gives a step-by-step beginner&rsquo;s guide to good security habits in &sect;11.12.</p>
<h2>What&rsquo;s in the full guide</h2>
<ol>
<li>Getting Started — round trip, first run, privacy, activation, what&rsquo;s new</li>
<li>The Main Window &amp; everyday capture — themes, notifications, Command Palette</li>
<li>Sessions, Pages &amp; the Store — database tools, Start Fresh, My Profile</li>
<li>Working with each format — TXT / RTF / HTML editors, Image &amp; GIF editor, PDF, SVG editor, spell check, printing</li>
<li>Classification, Generate-Page &amp; Search</li>
<li>URL collections</li>
<li>Sound (WAV/MP3) &amp; the Sound Studio (parts 7A&ndash;7D)</li>
<li>MIDI</li>
<li>The Inspectors</li>
<li>Power tools — Manage Logs, Print, Multi-Copy, Ext Functions</li>
<li>Security &amp; administration — encryption, how your data is protected, good security habits, and carrying your work safely on a USB stick</li>
<li>Data — Data Plotter, Statistics and Data Collation</li>
<li>Reference — shortcuts, menu map, colour legend, glossary</li>
</ol>
</div></body></html>";

    }
}
