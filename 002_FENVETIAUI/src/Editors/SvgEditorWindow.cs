using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FENVETIA.Core.Utils;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;

namespace FENVETIA.UI.Dialogs
{
    /// <summary>
    /// The SVG editor: Editors\SvgEditor.html (beside the program) in a WebView2, given the SVG
    /// text. Save reads the edited text back into SavedText; Restore original sets
    /// RestoreRequested; both close with a true result. Export to PNG draws the SVG in the page and
    /// hands the PNG to ExportToEntry, which saves it as a new entry.
    /// </summary>
    public sealed class SvgEditorWindow : Window
    {
        private readonly WebView2 _web = new WebView2();
        private readonly string _name;
        private readonly string _svg;
        private bool _initStarted;

        public Func<byte[], string, Task<bool>> ExportToEntry { get; set; }
        public string SavedText { get; private set; }
        public bool RestoreRequested { get; private set; }

        public SvgEditorWindow(string title, string svg, bool hasOriginal)
        {
            Title = "Edit SVG - " + title;
            Width = 1100;
            Height = 760;
            DialogKit.Theme(this);
            _name = title;
            _svg = svg;

            var export = DialogKit.Button("Export to PNG");
            export.ToolTip = "Save the drawing as a NEW PNG entry; this SVG stays as it is";
            export.Click += async (_, _) => await RunAsync(() => _web.ExecuteScriptAsync("exportPng()"));
            var save = DialogKit.Button("Save", primary: true);
            save.Click += async (_, _) => await RunAsync(async () =>
            {
                // ExecuteScriptAsync answers with the result as JSON: here a JSON string.
                SavedText = JsonConvert.DeserializeObject<string>(await _web.ExecuteScriptAsync("getSvg()"));
                DialogResult = true;
            });
            var cancel = DialogKit.Button("Cancel");
            cancel.IsCancel = true;
            var buttons = DialogKit.Row(export, save, cancel);
            buttons.Margin = new Thickness(10, 6, 10, 10);
            if (hasOriginal)
            {
                var restore = DialogKit.Button("Restore original");
                restore.ToolTip = "Put the SVG back as it was first saved";
                restore.Click += (_, _) => { RestoreRequested = true; DialogResult = true; };
                buttons.Children.Insert(0, restore);
            }

            var root = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);
            root.Children.Add(_web);
            Content = root;
            Loaded += async (_, _) => await InitWebAsync();
        }

        private async Task InitWebAsync()
        {
            // Loaded can fire more than once; the page is set up once.
            if (_initStarted) return;
            _initStarted = true;
            try
            {
                string page = Path.Combine(AppContext.BaseDirectory, "Editors", "SvgEditor.html");
                await _web.EnsureCoreWebView2Async();
                _web.CoreWebView2.WebMessageReceived += OnWebMessage;
                _web.CoreWebView2.NavigationCompleted += async (_, e) =>
                {
                    if (e.IsSuccess) await RunAsync(() => _web.ExecuteScriptAsync("load(" + JsonConvert.SerializeObject(_svg) + ")"));
                    else KolateMessageBox.Show(this, "The SVG editor page could not be opened:\n" + page, "Edit SVG", MessageBoxButton.OK, MessageBoxImage.Warning);
                };
                _web.CoreWebView2.Navigate(new Uri(page).AbsoluteUri);
                Logger.Log("[SvgEdit] editor page " + page);
            }
            catch (Exception ex)
            {
                Logger.Log("[SvgEdit] WebView2 init failed: " + ex.Message);
                KolateMessageBox.Show(this, "The SVG editor could not start: " + ex.Message, "Edit SVG", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // exportPng() answers here: "PNG:" and the PNG as base64, or "PNGERR:" and why not.
        private async void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string msg;
            try { msg = e.TryGetWebMessageAsString(); }
            catch { return; }
            if (msg.StartsWith("PNGERR:", StringComparison.Ordinal))
                KolateMessageBox.Show(this, "The PNG could not be made: " + msg.Substring(7), "Export to PNG");
            else if (msg.StartsWith("PNG:", StringComparison.Ordinal))
                await RunAsync(async () =>
                {
                    bool saved = ExportToEntry != null && await ExportToEntry(Convert.FromBase64String(msg.Substring(4)), _name);
                    KolateMessageBox.Show(this, saved ? "The PNG is saved as a new entry." : "The PNG was not saved as a new entry.", "Export to PNG");
                });
        }

        private async Task RunAsync(Func<Task> act)
        {
            try { await act(); }
            catch (Exception ex)
            {
                Logger.Log("[SvgEdit] " + ex.Message);
                KolateMessageBox.Show(this, "That did not work: " + ex.Message, "Edit SVG", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
