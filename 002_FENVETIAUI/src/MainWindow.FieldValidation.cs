/*
 * Manages the capture form's metadata fields, the category list, the field histories, edits to
 * stored pictures and the titles derived from copied text. Category changes, applied fixes and
 * date picks all re-run ValidateMetadataFields. It stores the validator's result in
 * _lastValidationResult and then refreshes the field icons, the Save button and the field borders,
 * in that order. ApplyFixesButton_Click reads that stored result back to overwrite the boxes. A
 * picture edit flows from OpenImageEditor through OriginalStore.KeepOriginal into StoreImageBytes,
 * which writes the vault file, refreshes its hash and repaints the open container for that format.
 * PlainTextForTitle decodes a payload to text and DeriveTitleFromPlainText picks its first
 * meaningful line as a title.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Globalization;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;
using NAudio.Wave;
using Microsoft.Web.WebView2.Wpf;
using FENVETIA.Core.Validation;
using FENVETIA.Core.Utils;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.Core.Storage;
using FENVETIA.Core.Capture;
using FENVETIA.Core.Security;
using FENVETIA.Core.Services;
using FENVETIA.UI.Services;
using FENVETIA.UI.Models;
using FENVETIA.UI.Containers;
using ValidationResult = FENVETIA.Core.Validation.ValidationResult;

namespace FENVETIA.UI
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Picks the pixel size for a new picture from the profile's NewPicture setting and returns
        /// it with a transparency flag and a short label. A preset name maps to fixed dimensions.
        /// For example, "custom" with W=5000 and H=20 gives (4000, 20), while W=10 falls through to
        /// the native size. Non-positive native dimensions fall back to 800 x 600.
        /// </summary>
        private static (int w, int h, bool transparent, string note) NewPictureSize(string fmt, int w, int h)
        {
            var nw = ProfileService.Current.NewPicture;
            // Transparency is honoured only for PNG and GIF, even when the profile asks for it on
            // other formats.
            bool transparent = nw.Transparent && (fmt == "PNG" || fmt == "GIF");
            // A null Size counts as "same", and matching ignores case, so "A4P" selects the A4
            // portrait preset.
            switch ((nw.Size ?? "same").ToLowerInvariant())
            {
                case "800x600": return (800, 600, transparent, "800 x 600");
                case "1280x720": return (1280, 720, transparent, "HD");
                case "1920x1080": return (1920, 1080, transparent, "Full HD");
                case "a4p": return (1240, 1754, transparent, "A4 portrait, 150 dpi");
                case "a4l": return (1754, 1240, transparent, "A4 landscape, 150 dpi");
                case "custom":
                    // A custom size is used only when both sides are at least 16, and each side is
                    // capped at 4000. A smaller value drops through to the native-size branch
                    // below.
                    if (nw.W >= 16 && nw.H >= 16)
                        return (Math.Min(nw.W, 4000), Math.Min(nw.H, 4000), transparent, "custom size");
                    break;
            }
            // "same" (and any fallback): native resolution, no upscaling.
            if (w <= 0 || h <= 0) return (800, 600, transparent, "same as this picture");
            return (w, h, transparent, "same as this picture");
        }

        /// <summary>A horizontal row carrying an icon and a label.</summary>
        private static UIElement MakeIconText(string glyph, string text)
        {
            // The glyph uses the Segoe MDL2 Assets icon font, and a 5-pixel left margin separates
            // it from the label.
            return new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Text = glyph, FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = text, Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }
                }
            };
        }

        /// <summary>Opens a picture entry in the image editor and, on Save, stores the result as fresh
        /// bytes and refreshes its preview. The original picture is kept so it can be restored.</summary>
        private void OpenImageEditor(string file, string fmt)
        {
            // Any failure while loading, editing or storing is logged and shown as an error toast,
            // so the dialog never throws to the caller.
            try
            {
                // A missing vault file stops the edit with a warning before any bytes are read.
                if (!File.Exists(file)) { Notify.Warning("The picture's file is no longer in the store.", "Edit picture"); return; }
                // The file is read through MediaVault, not directly, and decoded into frames. A
                // GIF can yield several frames.
                var frames = FENVETIA.UI.Imaging.ImageCodec.Load(MediaVault.ReadAllBytes(file), fmt);
                // The shelf title travels into the editor.
                string imageTitle = "picture";
                // A failed database lookup is swallowed and leaves the default "picture". A blank
                // stored title then falls back to the file name without its extension.
                try { imageTitle = _recDb.GetClipByFullPath(file)?.Title ?? imageTitle; } catch { }
                if (string.IsNullOrWhiteSpace(imageTitle)) imageTitle = Path.GetFileNameWithoutExtension(file);
                Logger.Log($"[ImageEdit] open {fmt} {file} ({frames.Count} frame(s), {frames[0].Image.Width}x{frames[0].Image.Height})");
                // HasOriginal tells the editor whether a kept original exists, so it can offer
                // Restore. The title passes through StripPagePrefix first.
                var win = new Dialogs.ImageEditorWindow(StripPagePrefix(imageTitle), fmt, frames, FENVETIA.UI.Imaging.OriginalStore.HasOriginal(file)) { Owner = this };
                // Closing the dialog without confirming changes nothing on disk.
                if (win.ShowDialog() != true) { Logger.Log("[ImageEdit] closed without saving"); return; }
                // Restore returns before KeepOriginal runs, so restoring never replaces the kept
                // original with the edited bytes.
                if (win.RestoreRequested) { RestoreOriginalImage(file, fmt); return; }
                // A confirmed dialog with no saved bytes is treated as nothing to store.
                if (win.SavedBytes == null) return;
                // The untouched original is kept; Restore original brings it back.
                FENVETIA.UI.Imaging.OriginalStore.KeepOriginal(file);
                StoreImageBytes(file, fmt, win.SavedBytes);
                // The saved bytes are decoded again only to report their size, plus the frame
                // count when the format is GIF.
                var info = FENVETIA.UI.Imaging.ImageCodec.Load(win.SavedBytes, fmt);
                string note = $"{info[0].Image.Width} x {info[0].Image.Height}";
                Notify.Success("Picture saved - " + note + (fmt == "GIF" ? $", {info.Count} frame(s)" : "") + ". The original is kept (Restore original).", "Edit picture");
            }
            catch (Exception ex)
            {
                Logger.Log("[ImageEdit] failed: " + ex.Message);
                Notify.Error("The picture could not be edited: " + ex.Message, "Edit picture");
            }
        }

        /// <summary>
        /// Writes the kept original back over the vault file through StoreImageBytes, so the hash
        /// and preview refresh exactly as on a save. The kept copy itself is left in place.
        /// </summary>
        private void RestoreOriginalImage(string file, string fmt)
        {
            try
            {
                var original = FENVETIA.UI.Imaging.OriginalStore.ReadOriginal(file);
                // With no kept original, nothing is written and only a warning is shown.
                if (original == null) { Notify.Warning("No original is kept for this picture.", "Restore original"); return; }
                StoreImageBytes(file, fmt, original);
                Notify.Success("The original picture is back.", "Restore original");
            }
            catch (Exception ex)
            {
                Logger.Log("[ImageEdit] restore failed: " + ex.Message);
                Notify.Error("The original could not be restored: " + ex.Message, "Restore original");
            }
        }

        /// <summary>Writes edited bytes under the picture's existing entry, refreshes its hash and
        /// the preview of the open container for that format.</summary>
        private void StoreImageBytes(string file, string fmt, byte[] bytes)
        {
            // The file is written first. A later hash or preview failure is only logged and does
            // not undo the write.
            MediaVault.WriteAllBytes(file, bytes);
            int rows = 0;
            // The row count from the hash update goes only to the log. A failure leaves it at 0.
            try { rows = _recDb.UpdateHashByFullPath(file, bytes); }
            catch (Exception hex) { Logger.Log("[ImageEdit] hash update failed: " + hex.Message); }
            Logger.Log($"[ImageEdit] stored {bytes.Length} bytes -> {file} (rows={rows})");
            // refresh the preview + txtFile on the open container
            try
            {
                // The preview is refreshed only when a live container for this format is open.
                // Otherwise only the file and hash change.
                if (_live.TryGetValue(fmt, out var c))
                {
                    // The payload is rebuilt from the new bytes, with the file extension stripped
                    // of its dot, so the container's current payload matches what is now on disk.
                    var payload = new ClipboardPayload(bytes, System.IO.Path.GetExtension(file).TrimStart('.'), fmt, "", "", file);
                    c.SetCurrentPayload(payload);
                    c.SetCurrentFile(file);
                    // The payload and file are set before ShowPreview, so the container's state
                    // and the preview it shows both come from the new bytes.
                    c.ShowPreview(MakePreview(payload));
                }
            }
            catch (Exception rex) { Logger.Log("[ImageEdit] preview refresh failed: " + rex.Message); }
        }

        /// <summary>Brings the category dropdown back in step with the database - run after any
        /// + / − so the list shows what is really stored, fixed set and user-added alike.</summary>
        private void PopulateCategoryDropdown()
        {
            try
            {
                // Without a validator there is no category source, and the dropdown keeps whatever
                // it shows.
                if (_metadataValidator == null)
                    return;

                var categories = _metadataValidator.GetAllCategories();
                // A null or empty category list leaves the current items untouched instead of
                // clearing the dropdown.
                if (categories != null && categories.Count > 0)
                {
                    // The items are cleared and refilled in sorted order, so categories removed
                    // from the database disappear and new ones appear in place.
                    CategoryBox.Items.Clear();
                    foreach (var category in categories.OrderBy(c => c)) // alphabetical order
                    {
                        CategoryBox.Items.Add(category);
                    }

                    if (CategoryReminder != null)
                    {
                        // The typed text is saved before ItemsSource is swapped and put back
                        // afterwards, so a partly typed category in the reminder box survives the
                        // refresh.
                        string keepTypedHint = CategoryReminder.Text ?? "";
                        CategoryReminder.ItemsSource = categories.OrderBy(c => c).ToList();
                        CategoryReminder.Text = keepTypedHint;
                    }

                    Logger.Log($"Category dropdown populated with {categories.Count} categories");
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to populate category dropdown: {ex.Message}");
            }
        }

        /// <summary>+ : add the typed category to the database (live — no file to edit). Shows what
        /// actually happened: added, re-activated, canonicalized, or refused with the reason.</summary>
        private void AddCategoryButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A missing validator or repository gives a toast, and the database is never
                // touched.
                var repo = _metadataValidator?.CategoryRepository;
                if (repo == null) { ShowToast("Category database is unavailable."); return; }

                // The name is trimmed. A blank box is refused before the repository is called.
                string typed = CategoryBox.Text?.Trim() ?? string.Empty;
                if (typed.Length == 0)
                { ShowToast("Type a category name in the box, then press +."); return; }

                // The repository decides the outcome and returns the canonical label that the box
                // should show.
                var r = repo.AddCategory(typed);
                switch (r.Outcome)
                {
                    case CategoryAddOutcome.Added:
                    case CategoryAddOutcome.Reactivated:
                        // Only Added and Reactivated change the stored list, so only they reload
                        // the dropdown before the box takes the canonical label.
                        PopulateCategoryDropdown();
                        CategoryBox.Text = r.CanonicalLabel;
                        ShowToast("Category '" + r.CanonicalLabel + "' added.");
                        break;
                    case CategoryAddOutcome.AlreadyExists:
                        CategoryBox.Text = r.CanonicalLabel;
                        ShowToast("'" + r.CanonicalLabel + "' already exists.");
                        break;
                    case CategoryAddOutcome.MappedToSynonym:
                        CategoryBox.Text = r.CanonicalLabel;
                        // MappedToSynonym means the typed name maps to an existing label with
                        // another spelling; the box takes the stored label.
                        ShowToast($"'{typed}' is recorded as '{r.CanonicalLabel}'.");
                        break;
                    default:
                        // Any other outcome shows the repository's message, or a generic one when
                        // that message is blank.
                        ShowToast(string.IsNullOrWhiteSpace(r.Message) ? "Category name is not valid." : r.Message);
                        break;
                }
                // Validation re-runs after every outcome, because most branches rewrite
                // CategoryBox.Text.
                ValidateMetadataFields();
            }
            catch (Exception ex)
            {
                Logger.Log("AddCategoryButton_Click error: " + ex.Message);
                ShowToast("Could not add category (see log).");
            }
        }

        /// <summary>− : remove/deactivate the typed category from the database (live — no file to edit).
        /// In-use categories are refused by design so existing sessions never break.</summary>
        private void RemoveCategoryButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var repo = _metadataValidator?.CategoryRepository;
                if (repo == null) { ShowToast("Category database is unavailable."); return; }

                string typed = CategoryBox.Text?.Trim() ?? string.Empty;
                if (typed.Length == 0)
                { ShowToast("Type or select the category to remove, then press −."); return; }

                // The typed text is passed as is, and the repository reports whether it was
                // removed, in use, protected or unknown.
                var r = repo.DeactivateCategory(typed);
                switch (r.Outcome)
                {
                    case CategoryDeleteOutcome.Deactivated:
                        PopulateCategoryDropdown();
                        // After a successful removal the box is cleared, so it does not keep a
                        // category that is no longer valid.
                        CategoryBox.Text = string.Empty;
                        ShowToast("Category '" + typed + "' removed.");
                        break;
                    // An in-use or core category leaves both the database and the box unchanged.
                    // The toast gives the reason.
                    case CategoryDeleteOutcome.InUse:
                        ShowToast($"'{typed}' is in use by saved entries — removal refused so sessions never break.");
                        break;
                    case CategoryDeleteOutcome.CoreProtected:
                        ShowToast($"'{typed}' is a core category and cannot be removed.");
                        break;
                    case CategoryDeleteOutcome.NotFound:
                        ShowToast($"'{typed}' is not in the category list.");
                        break;
                    default:
                        ShowToast(string.IsNullOrWhiteSpace(r.Message) ? "Could not remove category." : r.Message);
                        break;
                }
                // Re-validating after any outcome updates the category icon and border against the
                // current list.
                ValidateMetadataFields();
            }
            catch (Exception ex)
            {
                Logger.Log("RemoveCategoryButton_Click error: " + ex.Message);
                ShowToast("Could not remove category (see log).");
            }
        }

        /// <summary>
        /// Applies validation auto-fixes to metadata fields.
        /// </summary>
        private void ApplyFixesButton_Click(object sender, RoutedEventArgs e)
        {
            // Fixes come only from the last stored validation result, so nothing happens until
            // ValidateMetadataFields has run at least once.
            if (_lastValidationResult == null || _metadataValidator == null)
                return;

            string normalizedSession = _lastValidationResult.NormalizedSession;
            string normalizedTitle = _lastValidationResult.NormalizedTitle;
            string canonicalCategory = _lastValidationResult.CanonicalCategory;

            // Each normalized value overwrites its box only when non-empty. Fields without a fix
            // keep the user's text.
            if (!string.IsNullOrEmpty(normalizedSession))
            {
                SessionBox.Text = normalizedSession;
            }

            if (!string.IsNullOrEmpty(normalizedTitle))
            {
                TitleBox.Text = normalizedTitle;
            }

            if (!string.IsNullOrEmpty(canonicalCategory))
            {
                CategoryBox.Text = canonicalCategory;
            }

            Logger.Log("Validation: Applied auto-fixes to metadata fields");
            // Validation runs again so the icons, Save state and borders reflect the fixed values.
            ValidateMetadataFields();
        }

        /// <summary>
        /// Live validation of Session, Category, and Title fields.
        /// </summary>
        private void ValidateMetadataFields()
        {
            // Without a validator, every icon, border and Save state keeps its last value.
            if (_metadataValidator == null) return;

            // All four boxes are trimmed, and null text becomes empty before validation.
            string session = SessionBox.Text?.Trim() ?? "";
            string category = CategoryBox.Text?.Trim() ?? "";
            string title = TitleBox.Text?.Trim() ?? "";
            string summary = CommentsBox.Text?.Trim() ?? "";

            // The validator takes its arguments in the order session, title, category, summary,
            // which differs from the order in which the boxes are read.
            _lastValidationResult = _metadataValidator.Validate(session, title, category, summary);

            // The icons and panel update first, then the Save button, then the borders. The last
            // two read the boxes directly rather than the result.
            UpdateValidationUI(_lastValidationResult);
            UpdateSaveButtonState(_lastValidationResult);
            UpdateFieldBorders();
        }


        /// <summary>
        /// Enables or disables the Save button based on validation status.
        /// </summary>
        private void UpdateSaveButtonState(ValidationResult result)
        {
            // The checks run in a fixed order, and each failure overwrites reason. With an empty
            // session and an empty title, the tooltip reads "Title is required". Only the last
            // failing rule is reported.
            bool canSave = true;
            string reason = "";

            // Session is required
            string session = SessionBox.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(session))
            {
                canSave = false;
                reason = "Session is required";
            }
            else if (!Regex.IsMatch(session, @"^\d{4}-\d{2}-\d{2}"))
            {
                canSave = false;
                reason = "Session must start with date (YYYY-MM-DD)";
            }

            // Category is required and must be valid
            string category = CategoryBox.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(category))
            {
                canSave = false;
                reason = "Category is required";
            }
            else if (_metadataValidator != null && !_metadataValidator.GetAllCategories().Contains(category))
            {
                canSave = false;
                reason = $"'{category}' is not a valid category";
            }

            // Title is required
            string title = TitleBox.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(title))
            {
                canSave = false;
                reason = "Title is required";
            }

            // The button is checked for null before use. A disabled button is also dimmed to half
            // opacity, and its tooltip gives the reason.
            if (SaveButton != null)
            {
                SaveButton.IsEnabled = canSave;
                SaveButton.ToolTip = canSave ? "Save clipboard item to database" : $"Cannot save: {reason}";
                SaveButton.Opacity = canSave ? 1.0 : 0.5;
            }

            Logger.Log($"Save button state: {(canSave ? "ENABLED" : "DISABLED")} - {reason}");
        }

        /// <summary>
        /// Updates validation UI icons and action panel based on result.
        /// </summary>
        private void UpdateValidationUI(ValidationResult result)
        {

            // Hide all icons and action panel first
            SessionValidationIcon.Visibility = Visibility.Collapsed;
            // Every indicator is hidden first, so icons left from an earlier result vanish when a
            // field no longer has messages.
            CategoryValidationIcon.Visibility = Visibility.Collapsed;
            TitleValidationIcon.Visibility = Visibility.Collapsed;
            SummaryValidationIcon.Visibility = Visibility.Collapsed;
            ValidationActionsPanel.Visibility = Visibility.Collapsed;
            TagPreviewText.Visibility = Visibility.Collapsed;

            // A null result leaves all indicators hidden.
            if (result == null)
                return;

            bool hasWarnings = result.HasWarnings;
            bool hasErrors = result.HasErrors;
            bool hasAutoFixes = result.WasAutoFixed;

            // Show Session validation icon only for this field's messages
            var sessionMessages = result.GetMessagesForField("Session");
            // Each icon takes its glyph and colour from the field's first message only. The
            // tooltip lists every message for that field, one per line.
            if (sessionMessages.Any())
            {
                var firstMessage = sessionMessages.First();
                SessionValidationIcon.Text = GetIconForSeverity(firstMessage.Severity);
                SessionValidationIcon.Foreground = GetColorForSeverity(firstMessage.Severity);
                string sessionTooltip = string.Join("\n", sessionMessages.Select(m => m.Message));
                SessionValidationIcon.ToolTip = sessionTooltip;
                SessionValidationIcon.Visibility = Visibility.Visible;
                Logger.Log($"Validation UI: Session tooltip = '{sessionTooltip}'");
            }

            // Show Category validation icon only for this field's messages
            var categoryMessages = result.GetMessagesForField("Category");
            // The category icon follows the same rule: the first message sets the look and all
            // messages form the tooltip.
            if (categoryMessages.Any())
            {
                var firstMessage = categoryMessages.First();
                CategoryValidationIcon.Text = GetIconForSeverity(firstMessage.Severity);
                CategoryValidationIcon.Foreground = GetColorForSeverity(firstMessage.Severity);
                string categoryTooltip = string.Join("\n", categoryMessages.Select(m => m.Message));
                CategoryValidationIcon.ToolTip = categoryTooltip;
                CategoryValidationIcon.Visibility = Visibility.Visible;
                Logger.Log($"Validation UI: Category tooltip = '{categoryTooltip}'");
            }

            // Show Title validation icon only for this field's messages
            var titleMessages = result.GetMessagesForField("Title");
            // The title icon follows the same rule as the session and category icons.
            if (titleMessages.Any())
            {
                var firstMessage = titleMessages.First();
                TitleValidationIcon.Text = GetIconForSeverity(firstMessage.Severity);
                TitleValidationIcon.Foreground = GetColorForSeverity(firstMessage.Severity);
                string titleTooltip = string.Join("\n", titleMessages.Select(m => m.Message));
                TitleValidationIcon.ToolTip = titleTooltip;
                TitleValidationIcon.Visibility = Visibility.Visible;
                Logger.Log($"Validation UI: Title tooltip = '{titleTooltip}'");
            }

            // Show Summary validation only for this field's messages
            var summaryMessages = result.GetMessagesForField("Summary");
            // The summary icon follows the same rule, but its tooltip is not logged.
            if (summaryMessages.Any())
            {
                var firstMessage = summaryMessages.First();
                SummaryValidationIcon.Text = GetIconForSeverity(firstMessage.Severity);
                SummaryValidationIcon.Foreground = GetColorForSeverity(firstMessage.Severity);
                SummaryValidationIcon.ToolTip = string.Join("\n", summaryMessages.Select(m => m.Message));
                SummaryValidationIcon.Visibility = Visibility.Visible;
            }

            // Show tag preview if tags extracted
            if (result.TagsJson != null && result.TagsJson.Count > 0)
            {
                // Tags are shown only when the result extracted at least one group.
                int totalTags = result.TagsJson.Sum(kvp => kvp.Value.Count);
                var visibleTags = new List<string>();
                foreach (var kvp in result.TagsJson)
                {
                    foreach (var v in kvp.Value)
                    {
                        // Values under the "_hashtags" key are shown as "#value", and every other
                        // key as "key:value".
                        visibleTags.Add(kvp.Key == "_hashtags" ? "#" + v : $"{kvp.Key}:{v}");
                    }
                }
                TagPreviewText.Text = "Tags extracted: " + string.Join(", ", visibleTags);
                TagPreviewText.Visibility = Visibility.Visible;
            }

            // Show action panel if there are warnings or auto-fixes
            if (hasAutoFixes || hasWarnings)
            {
                ValidationActionsPanel.Visibility = Visibility.Visible;
                if (hasAutoFixes)
                {
                    ApplyFixesButton.Visibility = Visibility.Visible;
                    ValidationSummaryText.Text = result.GetSummaryText();
                }
                else
                {
                    ApplyFixesButton.Visibility = Visibility.Collapsed;
                    ValidationSummaryText.Text = result.GetSummaryText();
                }
            }
        }

        /// <summary>
        /// Maps validation severity to a symbol icon.
        /// </summary>
        private string GetIconForSeverity(ValidationSeverity severity)
        {
            // Fixed shares the check mark with Success. Any other severity gets a neutral bullet.
            return severity switch
            {
                ValidationSeverity.Success => "✓",
                ValidationSeverity.Fixed => "✓", // Fixed uses same success icon as Success
                ValidationSeverity.Warning => "⚠",
                ValidationSeverity.Error => "✗",
                _ => "•"
            };
        }

        /// <summary>
        /// Maps validation severity to color brush.
        /// </summary>
        private Brush GetColorForSeverity(ValidationSeverity severity)
        {
            // The colours follow the icon mapping. Fixed is green like Success, and any other
            // severity is gray.
            return severity switch
            {
                ValidationSeverity.Success => Brushes.Green,
                ValidationSeverity.Fixed => Brushes.Green, // Fixed uses same success color as Success
                ValidationSeverity.Warning => Brushes.Orange,
                ValidationSeverity.Error => Brushes.Red,
                _ => Brushes.Gray
            };
        }

        /// <summary>
        /// Session date picker button click handler - opens inline calendar popup
        /// </summary>
        private void SessionDatePickerButton_Click(object sender, RoutedEventArgs e)
        {
            // Reset to today's date
            SessionDatePicker.SelectedDate = DateTime.Today;
            // Each opening resets the calendar to today, so the highlighted date does not carry
            // over from the last pick.
            SessionDatePickerPopup.IsOpen = true;
        }

        /// <summary>
        /// Update border colors based on validation status
        /// </summary>
        private void UpdateFieldBorders()
        {
            // Session border color
            string session = SessionBox.Text?.Trim() ?? "";
            // The session border turns green when the text starts with the date pattern, gray when
            // empty and red otherwise.
            bool sessionValid = !string.IsNullOrEmpty(session) && Regex.IsMatch(session, @"^\d{4}-\d{2}-\d{2}");
            SessionBox.BorderBrush = sessionValid ? Brushes.Green :
                                     string.IsNullOrEmpty(session) ? Brushes.Gray : Brushes.Red;
            // The thickness is set on every call, so the coloured border stays visible whatever
            // the template's default.
            SessionBox.BorderThickness = new Thickness(2);

            // Category border color
            string category = CategoryBox.Text?.Trim() ?? "";
            // The category border is green only when the text is a listed category. With no
            // validator, non-empty text shows red.
            bool categoryValid = !string.IsNullOrEmpty(category) && _metadataValidator?.GetAllCategories().Contains(category) == true;
            CategoryBox.BorderBrush = categoryValid ? Brushes.Green :
                                      string.IsNullOrEmpty(category) ? Brushes.Gray : Brushes.Red;
            CategoryBox.BorderThickness = new Thickness(2);

            // Title border color
            string title = TitleBox.Text?.Trim() ?? "";
            // The title has no format rule, so any non-empty text shows green.
            bool titleValid = !string.IsNullOrEmpty(title);
            TitleBox.BorderBrush = titleValid ? Brushes.Green :
                                   string.IsNullOrEmpty(title) ? Brushes.Gray : Brushes.Red;
            TitleBox.BorderThickness = new Thickness(2);
        }

        /// <summary>
        /// Calendar date selected - insert date into Session field and close popup
        /// </summary>
        private void SessionDatePicker_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            // The handler acts only when a date is selected, so clearing the selection changes
            // nothing.
            if (SessionDatePicker.SelectedDate.HasValue)
            {
                var chosenDate = SessionDatePicker.SelectedDate.Value;
                // The date is formatted as yyyy-MM-dd, the same shape that UpdateSaveButtonState
                // and UpdateFieldBorders check for.
                string selectedDateStr = chosenDate.ToString("yyyy-MM-dd");
                string currentSessionText = SessionBox.Text?.Trim() ?? "";

                // Replace or prepend date part, preserving everything after
                if (string.IsNullOrEmpty(currentSessionText) || !Regex.IsMatch(currentSessionText, @"^\d{4}-\d{2}-\d{2}"))
                {
                    // Text without a leading date is replaced outright by the date and a " • "
                    // separator, so an earlier undated name is dropped.
                    SessionBox.Text = selectedDateStr + " • ";
                }
                else
                {
                    // Keep the rest of the session name after the date
                    SessionBox.Text = Regex.Replace(currentSessionText, @"^\d{4}-\d{2}-\d{2}", selectedDateStr);
                }

                // Close the popup
                SessionDatePickerPopup.IsOpen = false;

                // Focus back on Session field
                SessionBox.Focus();

                // Place the caret at the end of the text
                var editableTextBox = (TextBox)SessionBox.Template.FindName("PART_EditableTextBox", SessionBox);
                // The caret is moved through the template's PART_EditableTextBox. If the template
                // has no such part, the caret step is skipped.
                if (editableTextBox != null)
                {
                    editableTextBox.CaretIndex = SessionBox.Text.Length; // Position at end
                }

                Logger.Log($"Session date picker: Inserted date {selectedDateStr}");
                // Changing the text here does not validate by itself, so validation is called
                // explicitly.
                ValidateMetadataFields();
            }
        }

        /// <summary>
        /// Load histories from persistent storage (single file)
        /// </summary>
        private void LoadHistories()
        {
            // On first run the on-screen and persisted lists are seeded with one default each.
            // Comment history is not seeded.
            if (_ui.SessionHistory.Count == 0)
            {
                SessionHistory.Add("Session-1");
                CategoryHistory.Add("General-001");
                TitleHistory.Add("Untitled-001");
                _ui.SessionHistory.Add("Session-1");
                _ui.CategoryHistory.Add("General-001");
                _ui.TitleHistory.Add("Untitled-001");
            }
            else
            {
                // On later runs each observable list is cleared and refilled from the persisted
                // one, so both start in the same order.
                SessionHistory.Clear();
                foreach (var s in _ui.SessionHistory) SessionHistory.Add(s);

                CategoryHistory.Clear();
                foreach (var c in _ui.CategoryHistory) CategoryHistory.Add(c);

                TitleHistory.Clear();
                foreach (var t in _ui.TitleHistory) TitleHistory.Add(t);

                CommentHistory.Clear();
                foreach (var cm in _ui.CommentHistory) CommentHistory.Add(cm);
            }
        }

        /// <summary>
        /// Add a value to a history collection and persist it
        /// </summary>
        private void AddToHistory(string value, ObservableCollection<string> collection, List<string> persistList, int maxCount)
        {
            // Blank values are ignored, and others are trimmed before being stored.
            if (string.IsNullOrWhiteSpace(value))
                return;

            value = value.Trim();
            // The collection is compared by reference, so only the window's own TitleHistory
            // instance gets title protection.
            bool isTitleHistory = collection == TitleHistory;
            string savedTitleText = isTitleHistory ? TitleBox.Text : null;
            // The earlier suppression flag is saved and restored in finally, so a nested call
            // cannot leave tracking switched on or off.
            bool previousSuppress = _suppressBaseTitleTracking;
            if (isTitleHistory)
            {
                // Only pressing "Do Task" may advance the user's Title. Keep image-suffix
                // tracking completely passive for every history mutation, including manual
                // edits and other MainWindow services that also use AddToHistory().
                _suppressBaseTitleTracking = true;
            }
            try
            {
                // remove if exists, insert at index 0 to put the most recent on top
                collection.Remove(value);
                // Removing before inserting keeps each value once and moves it to the top. With
                // [A, B, C], adding B gives [B, A, C], and adding D with a maximum of 3 gives [D,
                // B, A].
                persistList.Remove(value);

                collection.Insert(0, value);
                persistList.Insert(0, value);

                // trim to max history
                while (collection.Count > maxCount)
                    collection.RemoveAt(collection.Count - 1);
                // Both lists are trimmed separately from the end, so if they ever differ in length
                // each is capped at maxCount on its own.
                while (persistList.Count > maxCount)
                    persistList.RemoveAt(persistList.Count - 1);
            }
            finally
            {
                if (isTitleHistory)
                {
                    // If changing the list rewrote the title box's text, the text saved before the
                    // change is put back.
                    if (savedTitleText != null && TitleBox.Text != savedTitleText)
                        TitleBox.Text = savedTitleText;
                    _suppressBaseTitleTracking = previousSuppress;
                }
            }
        }

        /// <summary>
        /// Cuts to at most len characters. s must not be null.
        /// </summary>
        private static string Truncate(string s, int len) => s.Length > len ? s.Substring(0, len) : s;

        // Plain text of a record, decoded once per format.
        private static string PlainTextForTitle(string fmt, byte[] bytes)
        {
            // Decoding failures are caught, and the raw bytes are read again as text so a title
            // can still be derived.
            try
            {
                // Windows-PAYLOAD decoding, not display cleaning: RTF renders line breaks and bullets
                // as characters ('\r','•'), which ContentText deliberately keeps - titles must not.
                if (fmt == "RTF")
                { var d = new System.Windows.Documents.FlowDocument(); var r = new System.Windows.Documents.TextRange(d.ContentStart, d.ContentEnd);
                  // RTF is parsed by a WPF FlowDocument, and only the resulting text is cleaned.
                  using var ms = new MemoryStream(bytes); r.Load(ms, System.Windows.DataFormats.Rtf); return FENVETIA.Core.Utils.ContentText.Clean(r.Text ?? ""); }
                // HTML text is extracted by ContentText.FromHtml, and everything else is read as
                // UTF-8.
                if (fmt == "HTML") return FENVETIA.Core.Utils.ContentText.FromHtml(bytes);
                return FENVETIA.Core.Utils.ContentText.Clean(System.Text.Encoding.UTF8.GetString(bytes));
            }
            catch { return fmt == "RTF"
                    ? FENVETIA.Core.Utils.ContentText.Clean(StripRtfToText(System.Text.Encoding.Latin1.GetString(bytes)))
                    : FENVETIA.Core.Utils.ContentText.Clean(System.Text.Encoding.UTF8.GetString(bytes)); }
        }

        /// <summary>Save-time title: the FIRST meaningful line of the text, trimmed and
        /// sentence-shortened — so the title tracks what the user is actually copying.</summary>
        private string ExtractTitleFromText(string text) => DeriveTitleFromPlainText(text);

        /// <summary>
        /// Returns the first line that holds a letter once blank, generated, separator and
        /// marker-only lines are skipped, or "" when none qualifies.
        /// </summary>
        private static string DeriveTitleFromPlainText(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Non-breaking, figure and narrow spaces plus tab, form feed and vertical tab become
            // plain spaces. The byte-order mark and zero-width space are removed.
            text = text.Replace('\u00A0', ' ').Replace('\u2007', ' ').Replace('\u202F', ' ')
                       .Replace('\t', ' ').Replace('\f', ' ').Replace('\v', ' ')
                       .Replace("\uFEFF", "").Replace("\u200B", "");
            foreach (var raw in text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None))
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;
                // A leading re-title notice is a generated label, not user content.
                if (line.StartsWith("NEW PAGE RE-TITLE REQUIRED", StringComparison.OrdinalIgnoreCase)) continue;
                // Lines of pure separators or with no letter at all are skipped before marker
                // stripping.
                if (IsSeparatorOnly(line) || !HasLetter(line)) continue;
                // Strip structural markers WITHOUT consuming the heading text itself.
                var candidate = StripLeadingMarker(line).Trim();
                // A line that was only a marker, such as "- 1." alone, has nothing left and is
                // skipped.
                if (candidate.Length == 0 || !HasLetter(candidate)) continue;
                // A line over 150 characters is cut at its first period when that falls within
                // 150. With a period at 40, the first 40 characters remain. Otherwise it is
                // hard-cut at 150.
                if (candidate.Length > 150)
                {
                    int period = candidate.IndexOf('.');
                    candidate = period > 0 && period <= 150 ? candidate.Substring(0, period) : candidate.Substring(0, 150);
                }
                // Trailing spaces, periods, commas, semicolons, colons and dashes are trimmed, so
                // a cut mid-sentence does not end in punctuation.
                candidate = candidate.TrimEnd(' ', '.', ',', ';', ':', '-', '–', '—');
                candidate = CleanTitleForFilename(candidate); // any title destined for a filename
                // If the filename cleaning empties the candidate, the loop moves on to the next
                // line.
                if (candidate.Length > 0) return candidate;
            }
            return "";
        }
        /// <summary>
        /// Any Unicode letter counts, so titles in non-Latin scripts are accepted.
        /// </summary>
        private static bool HasLetter(string s) { foreach (var c in s) if (char.IsLetter(c)) return true; return false; }

        /// <summary>True when the line is structural content that must never become a
        /// title or heading: nothing but separators, dashes, bullets or symbols.</summary>
        private static bool IsSeparatorOnly(string line)
        {
            // A line counts as a separator only when every character is structural and at least 3
            // are not spaces. "---" qualifies, while "--" and "a---" do not.
            int significant = 0;
            foreach (char c in line)
            {
                bool structural = c == '-' || c == '=' || c == '*' || c == '_' || c == '#' ||
                                  c == '~' || c == '–' || c == '—' || c == ' ';
                if (!structural) return false;
                if (c != ' ') significant++;
            }
            return significant >= 3;
        }

        /// <summary>Removes leading list/quote bullets and numbering without touching ordinary text.</summary>
        private static string StripLeadingMarker(string line)
        {
            // Leading bullets, quotes and dashes are stripped repeatedly, with the spaces after
            // them. For example, "> - 1. Intro" becomes "1. Intro", then "Intro".
            while (line.Length > 0 && (line[0] == '-' || line[0] == '*' || line[0] == '>' ||
                   line[0] == '#' || line[0] == '•' || line[0] == '–' || line[0] == '—'))
                line = line.Substring(1).TrimStart();
            // Numbering is removed only for 1 to 3 digits followed by "." or ")" and whitespace,
            // so "3.5 kg" and a four-digit number are left intact.
            var numbered = System.Text.RegularExpressions.Regex.Match(line, @"^\d{1,3}[\.\)]\s+");
            if (numbered.Success) line = line.Substring(numbered.Length);
            return line;
        }
    }
}
