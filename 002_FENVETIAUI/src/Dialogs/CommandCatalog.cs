using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;

namespace FENVETIA.UI.Dialogs
{
    /// <summary>
    /// The commands of a window for the command palette: every enabled, visible leaf item of the
    /// window's menus, named by its menu path ("File › New Session"). Running an entry clicks the
    /// menu item itself, so the palette does exactly what the menu does (a checkable item
    /// toggles).
    /// </summary>
    public static class CommandCatalog
    {
        public sealed class Entry
        {
            public string Name { get; init; } = "";
            public string Gesture { get; init; } = "";
            internal MenuItem Item { get; init; }

            /// <summary>Clicks the menu item through its automation peer, as a user click would.</summary>
            public void Run()
            {
                var peer = UIElementAutomationPeer.CreatePeerForElement(Item);
                if (peer?.GetPattern(PatternInterface.Invoke) is IInvokeProvider invoke) invoke.Invoke();
                else if (peer?.GetPattern(PatternInterface.Toggle) is IToggleProvider toggle) toggle.Toggle();
                else Item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, Item));
            }

            public override string ToString() => Name;
        }

        public static List<Entry> Collect(Window window)
        {
            var list = new List<Entry>();
            if (window != null) Walk(window, list);
            return list;
        }

        private static void Walk(DependencyObject node, List<Entry> list)
        {
            if (node is Menu menu)
            {
                foreach (var item in menu.Items) if (item is MenuItem mi) AddItems(mi, "", list);
                return;
            }
            foreach (var child in LogicalTreeHelper.GetChildren(node))
                if (child is DependencyObject d) Walk(d, list);
        }

        private static void AddItems(MenuItem mi, string path, List<Entry> list)
        {
            if (mi.Visibility != Visibility.Visible) return;
            string header = HeaderText(mi.Header);
            string name = path.Length == 0 ? header : path + " › " + header;
            if (mi.HasItems)
            {
                foreach (var sub in mi.Items) if (sub is MenuItem smi) AddItems(smi, name, list);
                return;
            }
            if (!mi.IsEnabled || header.Length == 0) return;
            list.Add(new Entry { Name = name, Gesture = mi.InputGestureText ?? "", Item = mi });
        }

        /// <summary>The header as plain text, without the access-key underscore.</summary>
        private static string HeaderText(object header)
        {
            string s = header switch
            {
                string t => t,
                TextBlock tb => tb.Text,
                AccessText at => at.Text,
                null => "",
                _ => header.ToString()
            };
            return s.Replace("__", "\u0001").Replace("_", "").Replace("\u0001", "_").Trim();
        }
    }
}
