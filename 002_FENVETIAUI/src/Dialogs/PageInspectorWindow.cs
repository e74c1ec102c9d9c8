using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace FENVETIA.UI.Dialogs
{
    /// <summary>
    /// The 1-D Inspector: the pages of one session and format as a single list, one row per page
    /// file. A page can get a new title or page number, pages can be added (and, where the caller
    /// supports it, inserted, created or deleted), and the collection's title, category and
    /// summary can be set. Every change goes through the caller's delegates, which also keep the
    /// undo / redo history; the list is read again through load after each change.
    /// </summary>
    public sealed class PageInspectorWindow : Window
    {
        /// <summary>One page row: its page number, file and title.</summary>
        public sealed class PageRef
        {
            public int Page { get; init; }
            public string FullPath { get; init; } = "";
            public string Title { get; init; } = "";
            public string FileName => Path.GetFileName(FullPath);
        }

        /// <summary>An edit of one text field: the old Value and the NewText.</summary>
        public sealed class FieldEdit
        {
            public string Fmt { get; init; } = "";
            public string Session { get; init; } = "";
            /// <summary>"title", "cat" or "sum".</summary>
            public string FieldName { get; init; } = "";
            public string Value { get; init; } = "";
            public string NewText { get; init; } = "";
            /// <summary>True when the text is a whole number (a numeric label, not a title).</summary>
            public bool IntFmt { get; init; }
        }

        /// <summary>What is on a page. A value below 0 is unknown and not shown.</summary>
        public sealed class PageContent
        {
            public PageContent(int lines, int words, int characters, int items)
            {
                Lines = lines; Words = words; Characters = characters; Items = items;
            }

            public int Lines { get; }
            public int Words { get; }
            public int Characters { get; }
            public int Items { get; }
            public int NextEmptyPage { get; set; }
        }

        private readonly string _fmt;
        private readonly string _session;
        private readonly Func<List<(long Id, int Page, string FullPath, string Title)>> _load;
        private readonly Func<string, string, bool> _addPage;
        private readonly Func<PageRef, bool> _insertPageAfter;
        private readonly Action<PageRef, FieldEdit> _setTitle;
        private readonly Action<PageRef, int> _setPage;
        private readonly Action<PageRef, PageRef> _swapPages;
        private readonly Action<PageRef, string, FieldEdit> _setCollectionMeta;
        private readonly Func<bool> _createNextSheet;
        private readonly Func<PageRef, bool> _deleteEmptyPage;
        private readonly Func<PageRef, PageContent> _getPageContent;
        private readonly Action<List<PageRef>> _persistCollectionOrder;
        private readonly Action _undo, _redo;

        private readonly ListView _list = new ListView();
        private readonly TextBlock _details = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        private readonly TextBox _pageTitle = new TextBox { Width = 220 };
        private readonly TextBox _pageNumber = new TextBox { Width = 50 };
        private readonly TextBox _collTitle = new TextBox { Width = 160 };
        private readonly TextBox _collCat = new TextBox { Width = 120 };
        private readonly TextBox _collSum = new TextBox { Width = 220 };
        // The collection values last applied, the "old value" of the next edit.
        private readonly Dictionary<string, string> _collValues = new() { ["title"] = "", ["cat"] = "", ["sum"] = "" };
        private List<PageRef> _pages = new();

        public PageInspectorWindow(string fmt,
            Func<List<(long Id, int Page, string FullPath, string Title)>> load,
            Func<string, string, bool> addPage,
            Func<PageRef, bool> insertPageAfter,
            Action<PageRef, FieldEdit> setTitle,
            Action<PageRef, int> setPage,
            Action<PageRef, PageRef> swapPages,
            Action<PageRef, string, FieldEdit> setCollectionMeta,
            Func<bool> createNextSheet,
            Func<PageRef, bool> deleteEmptyPage,
            Func<PageRef, PageContent> getPageContent,
            Action<List<PageRef>> persistCollectionOrder,
            Action undoAction,
            Action redoAction,
            string session = "")
        {
            _fmt = fmt ?? "";
            _session = session ?? "";
            _load = load ?? throw new ArgumentNullException(nameof(load));
            _addPage = addPage; _insertPageAfter = insertPageAfter; _setTitle = setTitle; _setPage = setPage; _swapPages = swapPages;
            _setCollectionMeta = setCollectionMeta; _createNextSheet = createNextSheet; _deleteEmptyPage = deleteEmptyPage;
            _getPageContent = getPageContent; _persistCollectionOrder = persistCollectionOrder;
            _undo = undoAction; _redo = redoAction;

            Title = "1-D Inspector - " + _fmt + (_session.Length > 0 ? " - " + _session : "");
            Width = 760;
            Height = 560;
            DialogKit.Theme(this);

            var view = new GridView();
            view.Columns.Add(new GridViewColumn { Header = "Page", DisplayMemberBinding = new Binding(nameof(PageRef.Page)), Width = 60 });
            view.Columns.Add(new GridViewColumn { Header = "File", DisplayMemberBinding = new Binding(nameof(PageRef.FileName)), Width = 620 });
            _list.View = view;
            _list.SelectionChanged += (_, _) => ShowDetails();

            var coll = Bar(new TextBlock { Text = "Collection  title", VerticalAlignment = VerticalAlignment.Center }, _collTitle,
                new TextBlock { Text = "category", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) }, _collCat,
                new TextBlock { Text = "summary", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) }, _collSum,
                Act("Apply", ApplyCollection));
            var page = Bar(new TextBlock { Text = "Selected page  title", VerticalAlignment = VerticalAlignment.Center }, _pageTitle,
                Act("Set title", SetPageTitle),
                new TextBlock { Text = "page no.", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) }, _pageNumber,
                Act("Move", MovePage), Act("Up", () => Swap(-1)), Act("Down", () => Swap(1)));
            var tools = Bar(Act("Add page", () => Run(() => _addPage(_session, _fmt)), _addPage != null),
                Act("Insert after", () => Run(() => Selected is PageRef p && _insertPageAfter(p)), _insertPageAfter != null),
                Act("Next sheet", () => Run(() => _createNextSheet()), _createNextSheet != null),
                Act("Delete empty page", () => Run(() => Selected is PageRef p && _deleteEmptyPage(p)), _deleteEmptyPage != null),
                Act("Undo", () => Run(() => { _undo?.Invoke(); return true; })),
                Act("Redo", () => Run(() => { _redo?.Invoke(); return true; })));

            var close = DialogKit.Button("Close");
            close.IsCancel = true;
            var panel = new DockPanel { Margin = new Thickness(12) };
            foreach (var top in new FrameworkElement[] { coll, page, tools }) { DockPanel.SetDock(top, Dock.Top); panel.Children.Add(top); }
            var bottom = new StackPanel();
            bottom.Children.Add(_details);
            bottom.Children.Add(DialogKit.Row(close));
            DockPanel.SetDock(bottom, Dock.Bottom);
            panel.Children.Add(bottom);
            panel.Children.Add(_list);
            Content = panel;

            Reload();
        }

        private PageRef Selected => _list.SelectedItem as PageRef;

        private static StackPanel Bar(params UIElement[] items)
        {
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            foreach (var i in items)
            {
                if (i is TextBox t) { t.Margin = new Thickness(6, 0, 0, 0); t.VerticalContentAlignment = VerticalAlignment.Center; }
                bar.Children.Add(i);
            }
            return bar;
        }

        private static Button Act(string text, Action run, bool enabled = true)
        {
            var b = DialogKit.Button(text);
            b.MinWidth = 0;
            b.IsEnabled = enabled;
            b.Click += (_, _) => run();
            return b;
        }

        /// <summary>Runs one change and reads the pages again; the selection stays on the same page file.</summary>
        private void Run(Func<bool> change)
        {
            try
            {
                if (!change()) _details.Text = "Nothing was changed.";
            }
            catch (Exception ex) { _details.Text = "Failed: " + ex.Message; }
            Reload();
        }

        private void Reload()
        {
            string keep = Selected?.FullPath;
            _pages = _load().Select(p => new PageRef { Page = p.Page, FullPath = p.FullPath, Title = p.Title }).ToList();
            _list.ItemsSource = _pages;
            _list.SelectedItem = _pages.FirstOrDefault(p => p.FullPath == keep) ?? _pages.FirstOrDefault();
        }

        private void ShowDetails()
        {
            var p = Selected;
            _pageNumber.Text = p?.Page.ToString() ?? "";
            if (p == null || _getPageContent == null) return;
            try
            {
                var c = _getPageContent(p);
                var parts = new List<string>();
                if (c.Lines >= 0) parts.Add(c.Lines + " line(s)");
                if (c.Words >= 0) parts.Add(c.Words + " word(s)");
                if (c.Characters >= 0) parts.Add(c.Characters + " character(s)");
                if (c.Items >= 0) parts.Add(c.Items + " item(s)");
                if (c.NextEmptyPage > 0) parts.Add("next empty page " + c.NextEmptyPage);
                _details.Text = "Page " + p.Page + (parts.Count > 0 ? ": " + string.Join(", ", parts) : "");
            }
            catch (Exception ex) { _details.Text = "Page " + p.Page + ": " + ex.Message; }
        }

        private void SetPageTitle()
        {
            if (Selected is not PageRef p || _setTitle == null) return;
            string text = _pageTitle.Text ?? "";
            var edit = new FieldEdit
            {
                Fmt = _fmt, Session = _session, FieldName = "title",
                Value = p.Title, NewText = text,
                IntFmt = text.Length > 0 && text.All(char.IsDigit)
            };
            Run(() => { _setTitle(p, edit); return true; });
        }

        private void MovePage()
        {
            if (Selected is not PageRef p || _setPage == null) return;
            if (!int.TryParse(_pageNumber.Text, out int target) || target < 1) { _details.Text = "Enter a page number from 1 up."; return; }
            Run(() => { _setPage(p, target); return true; });
        }

        /// <summary>Swaps the selected page's number with its neighbour's, then hands the new order on.</summary>
        private void Swap(int step)
        {
            int i = _list.SelectedIndex, j = i + step;
            if (i < 0 || j < 0 || j >= _pages.Count || _swapPages == null) return;
            PageRef a = _pages[i], b = _pages[j];
            Run(() =>
            {
                _swapPages(a, b);
                var order = _pages.ToList();
                order[i] = b; order[j] = a;
                _persistCollectionOrder?.Invoke(order);
                return true;
            });
        }

        private void ApplyCollection()
        {
            if (_setCollectionMeta == null) return;
            var first = Selected ?? _pages.FirstOrDefault();
            Run(() =>
            {
                foreach (var (field, box) in new[] { ("title", _collTitle), ("cat", _collCat), ("sum", _collSum) })
                {
                    string text = box.Text ?? "";
                    if (text == _collValues[field]) continue;
                    _setCollectionMeta(first, _collTitle.Text ?? "", new FieldEdit
                    {
                        Fmt = _fmt, Session = _session, FieldName = field, Value = _collValues[field], NewText = text,
                        IntFmt = text.Length > 0 && text.All(char.IsDigit)
                    });
                    _collValues[field] = text;
                }
                return true;
            });
        }
    }
}
