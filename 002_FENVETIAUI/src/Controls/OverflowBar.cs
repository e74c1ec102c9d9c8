/*
 * Lays commands out on one horizontal line and moves any that do not fit behind a trailing "»"
 * button whose click opens a ContextMenu of them. MeasureOverride reports a width no larger than
 * the parent allows minus ReserveWidth. ArrangeOverride places children left to right, parks the
 * ones that do not fit off-screen and records them in _overflowed. ShowMenu reads _overflowed from
 * the last arrange pass and turns each recorded child into menu entries through EntriesFor. A
 * child can supply its own entries through the attached MenuFactory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Separator = System.Windows.Controls.Separator;

namespace FENVETIA.UI.Controls;

/// <summary>Overflow-tolerant toolbar row: a horizontal strip whose children go on one
/// line and, once they no longer fit, spill into a trailing "»" OverflowButton that
/// opens a ContextMenu of the hidden commands.</summary>
public sealed class OverflowBar : Panel
{
    /// <summary>
    /// Added to InternalChildren in the constructor and kept last by Add; Items leaves it out, so
    /// it is never counted as a command or put into the menu.
    /// </summary>
    private readonly Button _more;

    /// <summary>Deferred menu content: an element with a factory supplies its own
    /// overflow-menu entries instead of the default ones.</summary>
    public static readonly DependencyProperty MenuFactoryProperty =
        DependencyProperty.RegisterAttached("MenuFactory", typeof(System.Func<IEnumerable<object>>),
            typeof(OverflowBar), new PropertyMetadata(null));

    /// <summary>
    /// Attached label that LabelOf tries first, and that the ComboBox/TextBox placeholder entry
    /// uses before the ToolTip.
    /// </summary>
    public static readonly DependencyProperty MenuLabelProperty =
        DependencyProperty.RegisterAttached("MenuLabel", typeof(string),
            typeof(OverflowBar), new PropertyMetadata(null));

    public static void SetMenuFactory(UIElement e, System.Func<IEnumerable<object>> f)
        => e.SetValue(MenuFactoryProperty, f);
    public static System.Func<IEnumerable<object>> GetMenuFactory(UIElement e)
        => (System.Func<IEnumerable<object>>)e.GetValue(MenuFactoryProperty);
    public static void SetMenuLabel(UIElement e, string s) => e.SetValue(MenuLabelProperty, s);
    public static string GetMenuLabel(UIElement e) => (string)e.GetValue(MenuLabelProperty);

    /// <summary>Width held back from a finite available width so the overflow
    /// button keeps room.</summary>
    public double ReserveWidth { get; set; } = 150;

    /// <summary>
    /// Cleared and refilled on every ArrangeOverride, so it reflects only the latest layout;
    /// IsOverflowed and ShowMenu both read it.
    /// </summary>
    private readonly HashSet<UIElement> _overflowed = new();

    public OverflowBar()
    {
        ClipToBounds = true;
        _more = new Button
        {
            Content = "»", ToolTip = "More commands (the row is too narrow to show them all)",
            Height = 24, MinWidth = 26, Padding = new Thickness(6, 0, 6, 0),
            Margin = new Thickness(2, 0, 0, 0), FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Takes the application's "Btn3D" style when that resource exists; otherwise the button
        // keeps the default look.
        if (Application.Current?.TryFindResource("Btn3D") is Style s3) _more.Style = s3;
        System.Windows.Automation.AutomationProperties.SetAutomationId(_more, "ToolbarOverflow");
        System.Windows.Automation.AutomationProperties.SetName(_more, "More commands");
        _more.Click += (_, __) => ShowMenu();
        InternalChildren.Add(_more);
    }

    /// <summary>Exposes the bar to automation as a ToolBar.</summary>
    protected override AutomationPeer OnCreateAutomationPeer()
        => new BarPeer(this);

    private sealed class BarPeer : FrameworkElementAutomationPeer
    {
        public BarPeer(OverflowBar owner) : base(owner) { }
        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.ToolBar;
        protected override string GetClassNameCore() => nameof(OverflowBar);
    }

    /// <summary>Append before the overflow button.</summary>
    public T Add<T>(T element) where T : UIElement
    {
        // Inserting at the button's index keeps "»" as the last child; if the button is not found
        // (-1), the element is appended.
        var at = InternalChildren.IndexOf(_more);
        if (at >= 0) InternalChildren.Insert(at, element); else InternalChildren.Add(element);
        return element;
    }

    /// <summary>1px vertical rule (theme line) separating two command groups.</summary>
    public Border AddDivider()
    {
        // The "divider" tag is how ArrangeOverride and EntriesFor recognise this border as a group
        // rule.
        var d = new Border { Width = 1, Margin = new Thickness(3, 4, 5, 4), Tag = "divider" };
        d.SetResourceReference(Border.BackgroundProperty, "Kt.Border");
        return Add(d);
    }

    /// <summary>True when the last Arrange pushed the element into the overflow.</summary>
    public bool IsOverflowed(UIElement e) => _overflowed.Contains(e);

    private IEnumerable<UIElement> Items => InternalChildren.Cast<UIElement>().Where(c => c != _more);

    protected override Size MeasureOverride(Size available)
    {
        double full = 0, h = 0;
        foreach (UIElement c in InternalChildren)
        {
            // Infinite width makes DesiredSize the natural width of each child. The button is
            // measured here too, because its size is read below and in ArrangeOverride.
            c.Measure(new Size(double.PositiveInfinity, available.Height));
            if (c == _more) continue;
            full += c.DesiredSize.Width; h = Math.Max(h, c.DesiredSize.Height);
        }

        h = Math.Max(h, _more.DesiredSize.Height);
        // Measure off the live parent-provided width when there is one, keeping
        // ReserveWidth back for the overflow button.
        double cap = double.IsInfinity(available.Width)
            ? full  // unbounded -> show every command
            : Math.Max(0, available.Width - ReserveWidth);

        // When the commands do not fit, the bar still asks for at least button width + 40 unless
        // all commands are narrower. Example: available 100, ReserveWidth 150 gives cap 0; full
        // 600 and button 26 give max(0, min(600, 66)) = 66.
        if (full > cap) full = Math.Max(cap, Math.Min(full, _more.DesiredSize.Width + 40));

        return new Size(full, h);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var items = Items.ToList();
        // The 0.5 tolerance keeps layout rounding from triggering the overflow button when the
        // items fit exactly.
        bool overflow = items.Sum(c => c.DesiredSize.Width) > final.Width + 0.5;
        double btnW = overflow ? Math.Max(_more.DesiredSize.Width, 28) : 0;
        // Items must end before the button. Example: final width 300 and a 26-wide button give
        // btnW 28 (the minimum), so limit is 272.
        double limit = final.Width - btnW;
        _overflowed.Clear();

        double x = 0;
        // Latches once one item fails to fit, so every later item overflows too, even a narrow
        // one. This keeps the visible items a prefix of the row and the menu in row order.
        bool spilled = false;
        // Zero-size rect far outside the panel; with ClipToBounds set, parked children are not
        // drawn.
        var hidden = new Rect(-20000, -20000, 0, 0);
        for (int k = 0; k < items.Count; k++)
        {
            UIElement c = items[k];
            double w = c.DesiredSize.Width;

            if (!spilled && x + w <= limit + 0.5)
            {
                c.Arrange(new Rect(x, (final.Height - c.DesiredSize.Height) / 2, w, c.DesiredSize.Height));
                x += w;
            }
            else
            {
                spilled = true;
                _overflowed.Add(c);
                c.Arrange(hidden);
            }
        }

        // a divider whose trailing items all spilled would otherwise hang next to the » button
        if (items.LastOrDefault(c => !_overflowed.Contains(c)) is Border tail &&
            tail.Tag as string == "divider")
        {
            // The hidden divider also ends up in the menu as a Separator, which ShowMenu drops if
            // it comes first.
            _overflowed.Add(tail);
            tail.Arrange(hidden);
        }

        // The button is shown only if something actually spilled; otherwise it is parked like any
        // hidden child.
        _more.Arrange(overflow && _overflowed.Count > 0
            ? new Rect(final.Width - btnW, (final.Height - _more.DesiredSize.Height) / 2,
                       btnW, _more.DesiredSize.Height)
            : hidden);

        return final;
    }

    private void ShowMenu()
    {
        var menu = new ContextMenu { PlacementTarget = _more, Placement = PlacementMode.Bottom };
        // Starts true so a Separator at the very top of the menu is skipped.
        bool lastWasSep = true;
        foreach (UIElement c in Items)
        {
            if (!_overflowed.Contains(c)) continue;
            foreach (object item in EntriesFor(c))
            {
                bool isSep = item is Separator;
                if (isSep && lastWasSep) continue;     // never two rules in a row
                menu.Items.Add(item);
                lastWasSep = isSep;
            }
        }

        while (menu.Items.Count > 0 && menu.Items[^1] is Separator) menu.Items.RemoveAt(menu.Items.Count - 1);
        // No menu opens when every overflowed child produced no entries, for example when all of
        // them are collapsed.
        if (menu.Items.Count == 0) return;
        menu.IsOpen = true;
    }

    private static IEnumerable<object> EntriesFor(UIElement c)
    {
        // Collapsed children contribute nothing, including nested children of a Panel group.
        if (c.Visibility == Visibility.Collapsed) yield break;

        // Elements with a menu factory supply their own entries.
        if (GetMenuFactory(c) is { } factory)
        {
            // Factory entries are passed through as they are; ShowMenu still removes repeated and
            // trailing separators among them.
            foreach (object e in factory()) yield return e;
            yield break;
        }

        if (c is Border { Tag: "divider" }) { yield return new Separator(); yield break; }

        // RadioButton is a ToggleButton but not a Button or Panel, so it matches no branch and
        // gets no entry; CheckBox has its own branch below.
        if (c is ToggleButton t && t is not CheckBox && t is not RadioButton)
        {
            var mi = new System.Windows.Controls.MenuItem
            {
                Header = LabelOf(t), IsCheckable = true, IsChecked = t.IsChecked == true, IsEnabled = t.IsEnabled,
                Icon = IconOf(t)
            };
            // Flips IsChecked first, then raises Click on the toolbar button so its Click handlers
            // see the new state; the menu item's check mark is only a snapshot taken when the menu
            // opened.
            mi.Click += (_, __) => { t.IsChecked = !(t.IsChecked == true); t.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, t)); };
            yield return mi;
        }
        else if (c is CheckBox cb)
        {
            var mi = new System.Windows.Controls.MenuItem
                     { Header = LabelOf(cb), IsCheckable = true, IsChecked = cb.IsChecked == true, IsEnabled = cb.IsEnabled };
            // The CheckBox state is flipped without raising Click, unlike the ToggleButton branch.
            mi.Click += (_, __) => cb.IsChecked = !(cb.IsChecked == true);
            yield return mi;
        }
        else if (c is Button b)
        {
            var mi = new System.Windows.Controls.MenuItem { Header = LabelOf(b), IsEnabled = b.IsEnabled, Icon = IconOf(b) };
            // Raises Click on the original button, so its Click handlers run as if it had been
            // pressed.
            mi.Click += (_, __) => b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, b));
            yield return mi;
        }
        else if (c is Panel p)
        {
            // Expand a Panel GROUP (e.g. buttons + a text readout) into its members.
            yield return new Separator();
            // Recurses into each member, so nested groups expand as well; their surrounding
            // separators are collapsed by ShowMenu's no-two-in-a-row rule.
            foreach (UIElement child in p.Children)
            foreach (object e in EntriesFor(child)) yield return e;
            yield return new Separator();
        }
        else if (c is ComboBox or TextBox)
        {
            // No sensible flyout UI for arbitrary pickers -> point the user at widening.
            string lbl = GetMenuLabel(c) ?? (c as FrameworkElement)?.ToolTip as string ?? "this box";

            // Disabled entry that only names the control, because its value cannot be edited from
            // the menu.
            var mi = new System.Windows.Controls.MenuItem { Header = "(widen the container to use: " + lbl + ")", IsEnabled = false };
            yield return mi;
        }
    }

    private static string LabelOf(FrameworkElement e)
    {
        // Label sources in priority order: MenuLabel, automation name, string Content (with "▾"
        // removed), ToolTip text, then "Command".
        string? model = GetMenuLabel(e);
        if (!string.IsNullOrWhiteSpace(model)) return model!;
        string an = System.Windows.Automation.AutomationProperties.GetName(e);
        if (!string.IsNullOrWhiteSpace(an)) return an;
        if (e is ContentControl cc && cc.Content is string s && s.Trim().Length > 0)
            return s.Replace("▾", "").Trim();
        // Keeps the text before the first '(' or line break. Example: "Save all (Ctrl+Shift+S)"
        // becomes "Save all".
        if (e.ToolTip is string tip) return tip.Split('(', '\n')[0].Trim();
        return "Command";
    }

    /// <summary>Small glyph for the flyout item. Null when the button carries no glyph.</summary>
    private static object IconOf(FrameworkElement e)
    {
        // A null or empty glyph gives no icon; otherwise the glyph is drawn at size 13 in the
        // "Segoe MDL2 Assets" font.
        string glyph = IconAssist.GetGlyph(e) ?? "";
        if (glyph.Length == 0) return null;
        return new TextBlock
        {
            Text = glyph, FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 13
        };
    }
}
