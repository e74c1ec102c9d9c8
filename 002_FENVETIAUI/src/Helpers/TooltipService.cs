/*
 * Shows hints in a status-bar TextBlock: Init loads a tab-separated table mapping element Name to
 * text and hooks mouse enter/leave on every FrameworkElement; entering a listed element writes its
 * text, and leaving any element clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FENVETIA.UI.Helpers
{
    public static class TooltipService
    {
        private static Dictionary<string, string>? _map;
        private static TextBlock? _status;

        public static void Init(Window win, TextBlock statusBar)
        {
            _status = statusBar;
            string tsv = "Resources\\tooltips.tsv";
            if (System.IO.File.Exists(tsv))
            {
                // Only lines containing a tab count; both parts are trimmed, and for a repeated
                // name the last line's text wins.
                _map = System.IO.File.ReadAllLines(tsv)
                    .Where(l => l.Contains('\t')).Select(l => l.Split('\t'))
                    .GroupBy(a => a[0].Trim()).ToDictionary(g => g.Key, g => g.Last()[1].Trim());
            }
            // Passing true also delivers events that are already marked handled.
            EventManager.RegisterClassHandler(typeof(FrameworkElement), UIElement.MouseEnterEvent, new MouseEventHandler(OnEnter), true);
            EventManager.RegisterClassHandler(typeof(FrameworkElement), UIElement.MouseLeaveEvent, new MouseEventHandler(OnLeave), true);
        }

        private static void OnEnter(object s, MouseEventArgs e)
        {
            if (_map == null || _status == null) return;
            if (e.OriginalSource is FrameworkElement fe && _map.TryGetValue(fe.Name, out var tip))
                _status.Text = tip;
        }
        private static void OnLeave(object s, MouseEventArgs e)
        {
            if (_status != null) _status.Text = "";
        }
    }
}
