using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FENVETIA.Core.Utils;

namespace FENVETIA.UI.Helpers;

/// <summary>
/// Asks the operator whether to delete only the ticked items or the whole page,
/// so a whole page is never wiped through a mis-read Yes/No MessageBox.
/// Deleting the whole page additionally requires an explicit confirmation tick.
///
/// Ask() never deletes anything - it only returns the operator's choice.
/// </summary>
public static class DeleteScopeDialog
{
    /// <summary>
    /// A null host gives an unowned dialog. The result is Cancel unless Delete passes its checks,
    /// and closing with Cancel, Esc or the title bar also yields Cancel.
    /// </summary>
    public static DeleteScope Ask(System.Windows.DependencyObject host,
                                  int selectedCount, int totalCount, string itemNoun)
    {
        bool any = selectedCount > 0;

        var title = new TextBlock
        {
            Text = "What should I delete?", FontWeight = System.Windows.FontWeights.Bold,
            FontSize = 14, Margin = new System.Windows.Thickness(0, 0, 0, 10)
        };

        // "Ticked" is pre-selected when something is ticked. With nothing ticked
        // it is disabled and no option is pre-selected.
        var selRb = new RadioButton
        {
            Content = any
                ? $"Delete only the ticked {itemNoun}(s)  —  {selectedCount} ticked (same as each tile's own Delete)"
                : $"Delete only the ticked {itemNoun}(s)  —  none ticked yet",
            IsChecked = any,
            IsEnabled = any,
            Margin = new System.Windows.Thickness(0, 0, 0, 6)
        };

        // Never pre-checked, so the whole-page scope is always an explicit choice.
        var allRb = new RadioButton
        {
            Content = $"Delete THIS specific page only  —  the {totalCount} {itemNoun}(s) shown on this page (other pages are NOT touched)",
            Margin = new System.Windows.Thickness(0, 0, 0, 6)
        };

        // The second acknowledgement that lets a whole page go. Kept disabled until
        // the second option is chosen so it is never a checkbox left pre-ticked for
        // a scope the operator has not even asked for.
        var confirmChk = new CheckBox
        {
            Content = "Yes, I'm sure — delete this page",
            Margin = new System.Windows.Thickness(18, 0, 0, 6),
            IsEnabled = false
        };

        // Enter presses Delete but still runs the same checks. Esc, via IsCancel, closes with
        // Cancel.
        var okBtn = new Button { Content = "Delete", Width = 150, Margin = new System.Windows.Thickness(0, 0, 8, 0), IsDefault = true };
        var cancelBtn = new Button { Content = "Cancel", Width = 90, IsCancel = true };

        // Keeps the Delete button's label in step with the chosen option.
        void Refresh()
        {
            if (selRb.IsChecked == true) okBtn.Content = $"Delete {selectedCount} ticked";
            else if (allRb.IsChecked == true) okBtn.Content = $"Delete this page ({totalCount})";
            else okBtn.Content = "Delete";
        }
        // Both radio buttons share one parent panel, so WPF groups them: choosing one unchecks the
        // other.
        selRb.Checked += (_, __) => Refresh();
        allRb.Checked += (_, __) => { confirmChk.IsEnabled = true; Refresh(); };
        // Leaving the whole-page option clears and disables the confirmation, so a tick cannot
        // carry over to a later switch back.
        allRb.Unchecked += (_, __) => { confirmChk.IsEnabled = false; confirmChk.IsChecked = false; Refresh(); };
        // Sets the initial label before the dialog is shown, e.g. "Delete 3 ticked" when three
        // items are ticked.
        Refresh();

        var note = new TextBlock
        {
            Text = "Deleted items and their stored files are removed from the database, and the remaining tiles renumber to close the gap. This cannot be undone.",
            Foreground = System.Windows.Media.Brushes.Gray,
            TextWrapping = TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 6, 0, 10)
        };

        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                       HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        buttons.Children.Add(okBtn);
        buttons.Children.Add(cancelBtn);

        // Children appear on screen in this order. The confirmation sits directly under the
        // whole-page option, indented by its 18 px left margin.
        var root = new StackPanel { Margin = new System.Windows.Thickness(16) };
        root.Children.Add(title);
        root.Children.Add(selRb);
        root.Children.Add(allRb);
        root.Children.Add(confirmChk);
        root.Children.Add(note);
        root.Children.Add(buttons);

        var dlg = new Window
        {
            Title = "Delete " + itemNoun,
            Owner = host == null ? null : System.Windows.Window.GetWindow(host),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            MinWidth = 420,
            Content = root
        };

        var result = DeleteScope.Cancel;
        okBtn.Click += (_, __) =>
        {
            if (allRb.IsChecked == true)
            {
                if (confirmChk.IsChecked != true)
                {
                    // No whole-page deletion without the confirmation tick, but the
                    // refusal must give feedback: say what is missing, keep the
                    // chosen option, and leave the dialog open for a retry.
                    Logger.Log("[DeleteScopeDialog] Delete pressed for WHOLE PAGE without the 'Yes, I'm sure' tick — guidance shown, dialog stays open");
                    Services.Notify.Info(
                        "Tick \"Yes, I'm sure — delete this page\" first.",
                        "Delete " + itemNoun);
                    // Returning without setting DialogResult keeps the dialog open with the
                    // current choice intact.
                    return;
                }
                result = DeleteScope.WholePage;
            }
            else if (selRb.IsChecked == true)
            {
                result = DeleteScope.Selected;
            }
            else
            {
                // Same feedback principle when no option is chosen.
                Logger.Log("[DeleteScopeDialog] Delete pressed with no option chosen — guidance shown, dialog stays open");
                Services.Notify.Info(
                    "Choose an option first: tick some tiles for \"ticked\", or pick \"Delete THIS specific page only\".",
                    "Delete " + itemNoun);
                return;
            }
            // Setting DialogResult closes the modal dialog and ends ShowDialog.
            dlg.DialogResult = true;
        };

        // The bool from ShowDialog is ignored; the captured result carries the choice.
        dlg.ShowDialog();
        Logger.Log($"[DeleteScopeDialog] Closed with result={result} (selected={selectedCount}, total={totalCount}, noun={itemNoun})");
        return result;
    }
}
