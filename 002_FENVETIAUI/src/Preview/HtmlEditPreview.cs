using Microsoft.Web.WebView2.Core;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;

namespace FENVETIA.UI.Preview
{
    public sealed class HtmlEditPreview : DockPanel
    {
        private readonly WebView2 _web;
        private readonly TextBox _editor;
        private readonly System.Windows.Controls.Primitives.ToggleButton _editToggle;
        private readonly TextBlock _hint;
        private readonly bool _isExpanded;

        private string _savedFragment;
        private bool _suppressDirty;
        private bool _webReady;
        private bool _initStarted;
        private string? _pendingFragment;

        public bool IsDirty { get; private set; }
        public event Action? DirtyChanged;
        public event Action? BodyClicked; // the page body was clicked
        /// <summary>Current position's formatting — drives Toolbox button state
        /// (Bold lights up when the cursor is in bold, FontName/Size show the
        /// real values). Fires on every selectionchange; comes from the page's
        /// own queryCommandState/getComputedStyle.</summary>
        public event Action<SelectionState>? SelectionStateChanged;
        public bool IsReady => _webReady;

        public HtmlEditPreview(string rawCfHtml, bool isExpanded)
        {
            _isExpanded = isExpanded;
            LastChildFill = true;

            _savedFragment = ExtractFragment(rawCfHtml ?? "");

            // ── top bar: Edit-HTML TOGGLE (default off = WYSIWYG) + status hint ──
            var bar = new DockPanel
            {
                Margin = new Thickness(0, 0, 0, 2),
                MinHeight = 28,
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xEF, 0xF2, 0xF6)),
            };
            DockPanel.SetDock(bar, Dock.Top);

            _editToggle = new System.Windows.Controls.Primitives.ToggleButton
            {
                Content = "✏  Edit HTML source",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(10, 3, 10, 3),
                ToolTip = "Switch between the editable rendered page and the HTML source editor.\n" +
                          "Edit either view, then press Apply to save it back to this clip.",
            };
            _editToggle.Checked   += (_, __) => { UpdateToggleVisual(); EnterEditMode(); };
            _editToggle.Unchecked += (_, __) => { UpdateToggleVisual(); LeaveEditMode(); };
            DockPanel.SetDock(_editToggle, Dock.Left);
            bar.Children.Add(_editToggle);
            UpdateToggleVisual();

            _hint = new TextBlock
            {
                Text = "",
                FontSize = 10,
                Foreground = System.Windows.Media.Brushes.Gray,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            bar.Children.Add(_hint);
            Children.Add(bar);

            // ── the two stacked views ──
            _web = new WebView2
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                DefaultBackgroundColor = System.Drawing.Color.White,
            };
            // WebView2 renders in a native HWND layer that ignores WPF clipping,
            // so HwndClipper keeps it inside the rounded-corner clip.
            Helpers.HwndClipper.Attach(_web);

            _editor = new TextBox
            {
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = isExpanded ? 13 : 11,
                AcceptsReturn = true,
                AcceptsTab = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                BorderThickness = new Thickness(0),
                Visibility = Visibility.Collapsed,   // source editor is opt-in now
            };
            _editor.TextChanged += (_, __) =>
            {
                if (_suppressDirty) return;
                // Dirty means "differs from the last saved text". Editing back to the saved
                // content clears it again.
                bool d = !string.Equals(_editor.Text ?? "", _savedFragment, StringComparison.Ordinal);
                // DirtyChanged fires only on a real transition, not on every keystroke.
                if (d != IsDirty) { IsDirty = d; DirtyChanged?.Invoke(); }
                _hint.Text = IsDirty ? "unsaved changes — press Apply to save" : "";
            };

            var body = new Grid();
            body.Children.Add(_web);     // rendered page (on top by default)
            body.Children.Add(_editor);  // HTML source (hidden until toggled)
            Children.Add(body);

            // The initial load must not count as an edit.
            _suppressDirty = true;
            _editor.Text = _savedFragment;
            _suppressDirty = false;

            // Init WebView2 as soon as the panel is loaded — and render either
            // way: _pendingFragment bridges the gap until the init completes.
            Loaded += async (_, __) => await InitWebAsync();
            // Before init completes this only parks the fragment in _pendingFragment.
            RenderFragment(_savedFragment);
        }

        private async Task InitWebAsync()
        {
            // Loaded can fire more than once, for example after re-parenting. The guard keeps init
            // to one attempt at a time.
            if (_initStarted) return;
            _initStarted = true;
            try
            {
                await _web.EnsureCoreWebView2Async();
                _web.CoreWebView2.WebMessageReceived += OnWebMessage;
                try
                {
                    // The rendered page always uses the light colour scheme.
                    _web.CoreWebView2.Profile.PreferredColorScheme =
                        CoreWebView2PreferredColorScheme.Light;
                }
                catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[HtmlEdit] colour-scheme: " + ex.Message); }
                _webReady = true;
                FENVETIA.Core.Utils.Logger.Log("[HtmlEdit] WebView2 ready (WYSIWYG)");
                // Only the most recent render request is kept while waiting; earlier ones are
                // replaced.
                if (_pendingFragment != null)
                {
                    var f = _pendingFragment;
                    _pendingFragment = null;
                    RenderFragment(f);
                }
            }
            catch (Exception ex)
            {
                // Clearing the flag lets the next Loaded retry the init after a failure.
                _initStarted = false;
                FENVETIA.Core.Utils.Logger.Log("[HtmlEdit] WebView2 init failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Page clicks land here — the WebView2's own HWND swallows mouse
        /// events, so the normal MouseDown handler never fires. The page posts
        /// 'C' for a body click, 'S:' for the selection state and 'H:' with
        /// the edited body HTML.
        /// </summary>
        private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string msg;
            try { msg = e.TryGetWebMessageAsString(); }
            catch { return; }
            if (string.IsNullOrEmpty(msg)) return;

            if (msg == "C")
            {
                try { BodyClicked?.Invoke(); } catch { }
                return;
            }

            if (msg.StartsWith("S:", StringComparison.Ordinal))
            {
                var parts = msg.Substring(2).Split('|');
                // Shorter messages are ignored rather than producing a partial state.
                if (parts.Length >= 6)
                {
                    var state = new SelectionState
                    {
                        Bold = parts[0] == "1",
                        Italic = parts[1] == "1",
                        Underline = parts[2] == "1",
                        Strike = parts[3] == "1",
                        FontName = parts[4],
                        FontSizePx = double.TryParse(parts[5], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double px) ? px : 0,
                    };
                    // Subscriber exceptions are swallowed so they never propagate back into the
                    // WebView2 message event.
                    try { SelectionStateChanged?.Invoke(state); } catch { }
                }
                return;
            }

            if (msg.StartsWith("H:", StringComparison.Ordinal))
            {
                var html = msg.Substring(2);
                // The source editor holds the authoritative text for Apply. Assigning only on
                // change skips redundant TextChanged runs; when it does change, dirty tracking
                // follows through the TextChanged handler.
                if (!string.Equals(_editor.Text ?? "", html, StringComparison.Ordinal))
                    _editor.Text = html;
            }
        }

        // Edit mode is OPT-IN (the toggle): default = the page editable right in
        // place (contenteditable), with the HTML source a click away.
        private void EnterEditMode()
        {
            _web.Visibility = Visibility.Collapsed;
            _editor.Visibility = Visibility.Visible;
            _editor.Focus();
            _hint.Text = IsDirty ? "unsaved changes — press Apply to save" : "editing HTML source";
            // Scroll the whole preview back to the top once the layout has settled.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Background priority runs this after the pending layout pass, so the offset is
                // not undone by it.
                FindAncestorScrollViewer(this)?.ScrollToVerticalOffset(0);
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        // ── format-button state ────────────────────────────────────────────
        // The page itself knows the formatting under the caret:
        // queryCommandState() for bold/italic/underline/strike,
        // getComputedStyle() for the font family/size.
        // Page → host as "S:b|i|u|s|font|size" on every selectionchange.
        public sealed class SelectionState
        {
            public bool Bold, Italic, Underline, Strike;
            public string FontName = "";
            public double FontSizePx;
        }

        private void UpdateToggleVisual()
        {
            bool on = _editToggle.IsChecked == true;
            _editToggle.Content = on ? "◀  Back to rendered page" : "✏  Edit HTML source";
            _editToggle.Background = on
                ? new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xE8, 0xA3, 0x3D))
                : SystemColors.ControlBrush;
            _editToggle.Foreground = on ? System.Windows.Media.Brushes.Black : SystemColors.ControlTextBrush;
        }

        private static ScrollViewer? FindAncestorScrollViewer(DependencyObject d)
        {
            // The search starts at the parent, so this panel itself is never returned.
            while (d != null)
            {
                d = VisualTreeHelper.GetParent(d);
                if (d is ScrollViewer sv) return sv;
            }
            return null;
        }

        // Back to the rendered page: commit the source edits into it.
        private void LeaveEditMode()
        {
            // Source edits reach the page only here, by rebuilding it from the editor text.
            RenderFragment(_editor.Text ?? "");
            _editor.Visibility = Visibility.Collapsed;
            _web.Visibility = Visibility.Visible;
            _hint.Text = IsDirty ? "unsaved changes — press Apply to save" : "";
        }

        private void RenderFragment(string fragment)
        {
            if (!_webReady) { _pendingFragment = fragment; return; }
            try
            {
                // contenteditable = the page IS the editor in WYSIWYG mode.
                // Only the page's own script (carrying this render's nonce) may run;
                // scripts and inline handlers inside the clip content are not executed.
                var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
                var html =
$@"<!doctype html><html><head>
<meta charset='utf-8'>
<meta http-equiv='Content-Security-Policy' content=""script-src 'nonce-{nonce}'"">
<meta name='color-scheme' content='light'>
<style>
  :root      {{color-scheme:light}}
  html,body  {{height:100%;margin:0;background:#fff !important}}
  body       {{overflow:auto;padding:4px;outline:none;color:#111;
              font-family:'Segoe UI',Arial,sans-serif;
              font-size:{(_isExpanded ? "14px" : "12px")};}}
  img,video,object {{max-width:100%}}
</style>
<script nonce='{nonce}'>
document.addEventListener('DOMContentLoaded',function(){{
  var b=document.body;
  b.addEventListener('input',function(){{ try{{ window.chrome.webview.postMessage('H:'+b.innerHTML); }}catch(e){{}} }});
  b.addEventListener('mousedown',function(){{ try{{ window.chrome.webview.postMessage('C'); }}catch(e){{}} }});
  document.addEventListener('selectionchange',function(){{
    try{{
      var q=function(c){{ try{{ return document.queryCommandState(c)?1:0; }}catch(e){{ return 0; }} }};
      var sel=window.getSelection(); var fn='', fs='';
      if(sel && sel.anchorNode){{
        var el=sel.anchorNode.nodeType===3 ? sel.anchorNode.parentElement : sel.anchorNode;
        if(el){{ var cs=getComputedStyle(el); fn=(cs.fontFamily||'').split(',')[0].replace(/[""']/g,'').trim(); fs=parseFloat(cs.fontSize)||''; }}
      }}
      window.chrome.webview.postMessage('S:'+q('bold')+'|'+q('italic')+'|'+q('underline')+'|'+q('strikeThrough')+'|'+fn+'|'+fs);
    }}catch(e){{}}
  }});
}});
</script>
</head><body contenteditable=""true"" spellcheck=""false"">{fragment}</body></html>";
                // Navigating replaces the whole document, so the page's selection and undo history
                // start over.
                _web.NavigateToString(html);
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("[HtmlEdit] render: " + ex.Message);
            }
        }

        /// <summary>JS string literal (single quotes, escaped) for command values.</summary>
        internal static string JsStr(string s) =>
            "'" + (s ?? "").Replace("\\", "\\\\").Replace("'", "\\'").Replace("\n", " ").Replace("\r", " ") + "'";

        /// <summary>Run a script in the editable page — the toolbox path for
        /// native WYSIWYG formatting via execCommand.</summary>
        public async void Exec(string js)
        {
            // Calls made before init are dropped, not queued. Being async void, failures are
            // logged here because callers cannot await them.
            if (!_webReady || _web.CoreWebView2 == null) return;
            try { await _web.CoreWebView2.ExecuteScriptAsync(js); }
            catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[HtmlEdit] exec: " + ex.Message); }
        }

        public void ExecCommand(string cmd, string? value = null) =>
            Exec(value == null
                ? $"document.execCommand({JsStr(cmd)},false,null);"
                : $"document.execCommand({JsStr(cmd)},false,{JsStr(value)});");

        public void Undo() => ExecCommand("undo");
        public void Redo() => ExecCommand("redo");

        /// <summary>Family name as-is, applied via execCommand('fontName').</summary>
        public void SetFontName(string family) => ExecCommand("fontName", family);

        /// <summary>execCommand('fontSize') only accepts the legacy values 1-7,
        /// so apply the dummy value 7 and rewrite every <font size="7"> with
        /// the real px value.</summary>
        public void SetFontSizePx(double px)
        {
            // Invariant culture keeps the decimal point a '.' for CSS. 12 gives "12", 10.5 gives
            // "10.5" and 13.333 gives "13.33".
            string v = px.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            Exec($"document.execCommand('fontSize',false,'7');" +
                 $"var fs=document.querySelectorAll('font[size=\"7\"]');" +
                 $"for(var k=0;k<fs.length;k++){{var f=fs[k];f.removeAttribute('size');f.style.fontSize='{v}px';}}" +
                 $"try{{window.chrome.webview.postMessage('H:'+document.body.innerHTML);}}catch(e){{}}");
        }

        /// <summary>cssColour like "rgb(255,0,0)"; highlight → hiliteColor.</summary>
        public void SetColour(string cssColour, bool highlight) =>
            ExecCommand(highlight ? "hiliteColor" : "foreColor", cssColour);

        /// <summary>Hand keyboard focus to the page (after a toolbox click).</summary>
        public void FocusPage()
        {
            // WPF focus goes to the WebView2 host first; the script then moves focus inside the
            // page to the body.
            try { _web.Focus(); } catch { }
            Exec("document.body.focus();");
        }

        public async Task<string> EvalAsync(string js)
        {
            if (!_webReady || _web.CoreWebView2 == null) return "";
            try
            {
                var raw = await _web.CoreWebView2.ExecuteScriptAsync(js); // JSON-encoded result
                // ExecuteScriptAsync gives "null" for undefined or null results. Numbers and
                // booleans come back as their raw JSON text, for example 3 or true.
                if (string.IsNullOrEmpty(raw) || raw == "null") return "";
                // Returned strings come back as JSON strings; decode those.
                if (raw.Length >= 2 && raw[0] == '"')
                    return System.Text.Json.JsonSerializer.Deserialize<string>(raw) ?? "";
                return raw;
            }
            catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[HtmlEdit] eval: " + ex.Message); return ""; }
        }

        // ── Word-style Find (window.find = real selection + scroll-into-view) ──
        public async Task<bool> FindAsync(string text, bool matchCase, bool wholeWord, bool wrap, bool backwards)
        {
            if (string.IsNullOrEmpty(text)) return false;
            // window.find takes (text, caseSensitive, backwards, wrapAround, wholeWord,
            // searchInFrames, showDialog). This differs from this method's parameter order.
            var js = $"window.find({JsStr(text)},{(matchCase ? "true" : "false")},{(backwards ? "true" : "false")}," +
                     $"{(wrap ? "true" : "false")},{(wholeWord ? "true" : "false")},false,false)";
            // EvalAsync passes booleans through as raw JSON, so a hit comes back as the text
            // "true".
            return await EvalAsync(js) == "true";
        }

        public Task<string> GetSelectionTextAsync() => EvalAsync("window.getSelection().toString()");

        /// <summary>
        /// This goes through the page's own editing command instead of writing the HTML directly.
        /// </summary>
        public void ReplaceSelection(string text) => ExecCommand("insertText", text);

        /// <summary>
        /// Puts the caret at the very start of the body, so a following find begins from the top.
        /// </summary>
        public void CollapseToStart() =>
            Exec("var r=document.createRange();r.setStart(document.body,0);r.collapse(true);var s=window.getSelection();s.removeAllRanges();s.addRange(r);");

        public Task<string> GetInnerTextAsync() => EvalAsync("document.body.innerText");

        // ── GoTo by block (innermost non-empty paragraph/heading/etc.) ──
        public async Task<int> CountBlocksAsync()
        {
            var r = await EvalAsync(BlocksJs + ".length");
            // BlocksJs always yields at least one element, and an unreadable result also falls
            // back to 1. The count is therefore never below 1.
            return int.TryParse(r, out int c) ? Math.Max(1, c) : 1;
        }

        public void GoToBlock(int n)
        {
            // n is 1-based and clamped to the list. With 5 blocks, n=0 selects the first block and
            // n=9 selects the last (index 4).
            Exec($"(function(){{var a={BlocksJs};var i=Math.max(0,Math.min(a.length-1,{n - 1}));var el=a[i];" +
                 "el.scrollIntoView({block:'center'});var r=document.createRange();r.selectNodeContents(el);" +
                 "var s=window.getSelection();s.removeAllRanges();s.addRange(r);})();");
        }

        /// <summary>
        /// Only innermost blocks count: an element with non-blank text and no matching descendant.
        /// The body is used when none qualify, so the list is never empty.
        /// </summary>
        const string BlocksJs =
            "(function(){var sel='p,div,li,h1,h2,h3,h4,h5,h6,tr,pre,blockquote';" +
            "var q=document.body.querySelectorAll(sel);var a=[];" +
            "for(var i=0;i<q.length;i++){var el=q[i];" +
            "if(el.textContent.trim().length>0&&!el.querySelector(sel))a.push(el);}" +
            "if(a.length===0)a.push(document.body);return a;})()";

        // ── Print the rendered clip.
        // CoreWebView2.ShowPrintUI opens the print dialog; window.print() is
        // the fallback when the page isn't ready.
        public void Print()
        {
            try
            {
                if (_webReady && _web.CoreWebView2 != null)
                {
                    _web.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
                    return;
                }
            }
            catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[HtmlEdit] print: " + ex.Message); }
            // Exec returns without running anything while the page isn't ready. This line only
            // takes effect when ShowPrintUI threw.
            Exec("window.print();");
        }

        // ── Apply: rebuild the CF_HTML envelope from the (possibly edited) fragment.
        // The source editor's text is kept in sync with in-place page edits.

        public string GetEditedCfHtml() => BuildCfHtml(_editor.Text ?? "");

        /// <summary>Mark the current content as saved (after Apply).</summary>
        public void MarkSaved()
        {
            _savedFragment = _editor.Text ?? "";
            if (IsDirty) { IsDirty = false; DirtyChanged?.Invoke(); }
            _hint.Text = "";
            // While the source view is showing, the page is rebuilt on leaving it instead.
            if (_editToggle.IsChecked != true)
                RenderFragment(_savedFragment);   // re-render from source so WYSIWYG is correct
        }

        private static string ExtractFragment(string html)
        {
            var s = html.IndexOf("<html", StringComparison.OrdinalIgnoreCase); // real HTML markup, not .NET HTML-format envelope text
            var e = html.LastIndexOf("</html>", StringComparison.OrdinalIgnoreCase);
            // The 7 is the length of "</html>", so the closing tag is kept. The fragment markers win
            // over a full document when both are present.
            if (s >= 0 && e > s && html.IndexOf("<!--StartFragment-->", StringComparison.OrdinalIgnoreCase) < 0)
                return html.Substring(s, e - s + 7);

            var i = html.IndexOf("<!--StartFragment-->", StringComparison.OrdinalIgnoreCase); // .NET HTML-format-specific markers
            var j = html.LastIndexOf("<!--EndFragment-->", StringComparison.OrdinalIgnoreCase);
            if (i >= 0 && j > i) { i += "<!--StartFragment-->".Length; return html.Substring(i, j - i); }

            var k = html.IndexOf('<');
            // A string starting with '<' (k == 0) or holding no '<' at all (k == -1) is returned
            // unchanged. Otherwise any leading text, such as envelope header lines, is dropped.
            return k > 0 ? html.Substring(k) : html;
        }

        public static string BuildCfHtml(string fragment)
        {
            string Fix(int v) => v.ToString("D10");
            // Every offset field is written as exactly ten digits, so this placeholder header has
            // the same byte length as the final one. That lets the offsets be computed before
            // their values are known. The header is 105 bytes and pre is 34, so StartHTML=105 and
            // StartFragment=139.
            string header = "Version:0.9\r\nStartHTML:0000000000\r\nEndHTML:0000000000\r\nStartFragment:0000000000\r\nEndFragment:0000000000\r\n";
            string pre = "<html><body>\r\n<!--StartFragment-->";
            string post = "<!--EndFragment-->\r\n</body></html>";

            var enc = System.Text.Encoding.UTF8;
            // Offsets are UTF-8 byte counts, not char counts. A fragment "é" is 1 char but 2
            // bytes, giving EndFragment=141 and EndHTML=141+34=175.
            int startHtml = enc.GetByteCount(header);
            int startFrag = startHtml + enc.GetByteCount(pre);
            int endFrag = startFrag + enc.GetByteCount(fragment);
            int endHtml = endFrag + enc.GetByteCount(post);

            header = "Version:0.9\r\nStartHTML:" + Fix(startHtml) + "\r\nEndHTML:" + Fix(endHtml) +
                     "\r\nStartFragment:" + Fix(startFrag) + "\r\nEndFragment:" + Fix(endFrag) + "\r\n";
            return header + pre + fragment + post;
        }
    }
}
