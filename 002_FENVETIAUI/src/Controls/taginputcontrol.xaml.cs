/*
 * A WPF user control that edits a tag string, held in the Tags dependency property, through a text
 * box, a row of removable chips and a suggestion popup. Changes made from inside the control go
 * through SetTagsInternal, which writes Tags, re-validates and raises TagsChanged. Writes from
 * outside, such as a binding or the host, reach validation through OnTagsChanged instead.
 * Validation parses the string into ParsedTag items that drive the chips, the tag count and the
 * status and border display, and it does nothing until Initialize supplies a validator. Typed text
 * is sent to the auto-complete service after a short delay, optionally narrowed to one vocabulary.
 * Enter, Tab, a double click or losing focus turns the input or the chosen suggestion into tags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Threading.Tasks;
using FENVETIA.Core.Services;
using FENVETIA.Core.Validation;
using FENVETIA.Core.Tagging;
using FENVETIA.Core.Utils;

namespace FENVETIA.UI.Controls
{
    /// <summary>
    /// Advanced tag input with vocabulary support, auto-completion, and validation
    /// </summary>
    public partial class TagInputControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Null until Initialize runs. While it is null, ValidateCurrentTags and
        /// GetValidationResult return without doing anything.
        /// </summary>
        private TaggedMetadataValidator _validator;
        /// <summary>
        /// Null until Initialize runs; ShowSuggestions keeps the popup closed while it is null.
        /// </summary>
        private TagAutoCompleteService _autoCompleteService;
        /// <summary>
        /// Set only for the duration of SetTagsInternal. It makes OnTagsChanged and
        /// TagInputBox_TextChanged skip their work, so an internal write is validated once, by
        /// SetTagsInternal itself.
        /// </summary>
        private bool _isUpdatingTags = false;
        /// <summary>
        /// Vocabulary name chosen in VocabularyCombo; null means the catch-all entry, and no prefix
        /// is added to the query.
        /// </summary>
        private string _selectedVocabulary = null;
        /// <summary>
        /// Result of the last successful validation. It is the source for the chips, TagCount,
        /// HasValidationErrors and the placeholder, and it is cleared if validation throws.
        /// </summary>
        private List<ParsedTag> _parsedTags = new List<ParsedTag>();
        /// <summary>
        /// Last list returned by the auto-complete service and the ItemsSource of SuggestionsList.
        /// SelectNextSuggestion uses its count as the upper bound.
        /// </summary>
        private List<TagSuggestion> _currentSuggestions = new List<TagSuggestion>();
        private string _currentInput = "";

        /// <summary>
        /// The tag string the control edits. Internal writes always store it trimmed, with tokens
        /// joined by single spaces.
        /// </summary>
        public static readonly DependencyProperty TagsProperty =
            DependencyProperty.Register(nameof(Tags), typeof(string), typeof(TagInputControl),
                new PropertyMetadata("", OnTagsChanged));

        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(TagInputControl),
                new PropertyMetadata(false, OnIsReadOnlyChanged));

        public static readonly DependencyProperty StrictModeProperty =
            DependencyProperty.Register(nameof(StrictMode), typeof(bool), typeof(TagInputControl),
                new PropertyMetadata(false, OnStrictModeChanged));

        public static readonly DependencyProperty AutoCreateTagsProperty =
            DependencyProperty.Register(nameof(AutoCreateTags), typeof(bool), typeof(TagInputControl),
                new PropertyMetadata(true));

        /// <summary>
        /// Read only when ShowSuggestions builds a query, so a new value takes effect on the next
        /// lookup. When it is null, the content fields of the query are left null.
        /// </summary>
        public static readonly DependencyProperty ContextProperty =
            DependencyProperty.Register(nameof(Context), typeof(CompletionContext), typeof(TagInputControl),
                new PropertyMetadata(null, OnContextChanged));

        public string Tags
        {
            get => (string)GetValue(TagsProperty);
            set => SetValue(TagsProperty, value);
        }

        public bool IsReadOnly
        {
            get => (bool)GetValue(IsReadOnlyProperty);
            set => SetValue(IsReadOnlyProperty, value);
        }

        public bool StrictMode
        {
            get => (bool)GetValue(StrictModeProperty);
            set => SetValue(StrictModeProperty, value);
        }

        public bool AutoCreateTags
        {
            get => (bool)GetValue(AutoCreateTagsProperty);
            set => SetValue(AutoCreateTagsProperty, value);
        }

        public CompletionContext Context
        {
            get => (CompletionContext)GetValue(ContextProperty);
            set => SetValue(ContextProperty, value);
        }

        public event EventHandler<string> TagsChanged;
        public event EventHandler<TagValidationEventArgs> ValidationChanged;
        public event EventHandler ManageTagsRequested;

        public string CurrentInput
        {
            get => _currentInput;
            set
            {
                if (_currentInput != value)
                {
                    _currentInput = value;
                    OnPropertyChanged(nameof(CurrentInput));
                }
            }
        }

        /// <summary>
        /// Computed from _parsedTags each time it is read; no PropertyChanged is raised for it, so
        /// it reflects the last call to ValidateCurrentTags.
        /// </summary>
        public bool HasValidationErrors
        {
            get => _parsedTags.Any(t => !t.IsValid);
        }

        /// <summary>
        /// Counts only tokens that parsed as valid. For example, three parsed tags with one invalid
        /// give 2.
        /// </summary>
        public int TagCount
        {
            get => _parsedTags.Count(t => t.IsValid);
        }

        public TagInputControl()
        {
            InitializeComponent();
            // Points XAML bindings in the control's own markup at this instance, so CurrentInput
            // and the other members bind directly.
            DataContext = this;
            
            // Handle loaded event for focus
            Loaded += TagInputControl_Loaded;
            
            // Initialize UI state
            UpdatePlaceholderVisibility();
        }

        /// <summary>
        /// Initialize with validation and auto-completion services
        /// </summary>
        public void Initialize(TaggedMetadataValidator validator, TagAutoCompleteService autoCompleteService)
        {
            // The services are stored before validating, because ValidateCurrentTags returns early
            // while _validator is null. Tags set before this call are parsed into chips only here.
            _validator = validator;
            _autoCompleteService = autoCompleteService;
            
            // Load vocabularies for dropdown
            LoadVocabularies();
            
            // Validate current tags
            ValidateCurrentTags();
            
            Logger.Log("[TagInputControl] Initialized with tag services");
        }

        /// <summary>
        /// Set focus to the input box
        /// </summary>
        public void FocusInput()
        {
            // Focuses TagInputBox.
            TagInputBox.Focus();
        }

        /// <summary>
        /// Add a tag programmatically
        /// </summary>
        public void AddTag(string tag)
        {
            // Whitespace-only input is ignored. The comparison is exact and case-sensitive, and
            // IsReadOnly is not checked. A tag containing a space is stored as given, but
            // GetTagList later splits it into separate tokens.
            if (string.IsNullOrWhiteSpace(tag)) return;
            
            var currentTags = GetTagList();
            if (!currentTags.Contains(tag))
            {
                currentTags.Add(tag);
                SetTagsInternal(string.Join(" ", currentTags));
            }
        }

        /// <summary>
        /// Remove a tag
        /// </summary>
        public void RemoveTag(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag)) return;
            
            // List.Remove drops only the first exact match, so "x y x" minus "x" becomes "y x".
            // Comma or semicolon separators in the old string come back as spaces.
            var currentTags = GetTagList();
            if (currentTags.Remove(tag))
            {
                SetTagsInternal(string.Join(" ", currentTags));
            }
        }

        /// <summary>
        /// Clear all tags
        /// </summary>
        public void ClearTags()
        {
            // Goes through SetTagsInternal, so validation runs on the empty string and TagsChanged
            // fires with "".
            SetTagsInternal("");
        }

        /// <summary>
        /// Get current validation state
        /// </summary>
        public TaggedValidationResult GetValidationResult()
        {
            // Returns null both without a validator and when validation throws.
            if (_validator == null) return null;
            
            try
            {
                // Calls the one-argument overload, without the strictness flag that
                // ValidateCurrentTags passes from StrictModeCheck.
                return _validator.ValidateTagsOnly(Tags);
            }
            catch (Exception ex)
            {
                Logger.Log($"[TagInputControl] Error getting validation result: {ex.Message}");
                return null;
            }
        }

        #region Event Handlers

        private void TagInputControl_Loaded(object sender, RoutedEventArgs e)
        {
            // A read-only control does not take focus on load.
            if (!IsReadOnly)
            {
                FocusInput();
            }
        }

        private void TagInputBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text changes made while SetTagsInternal runs are ignored.
            if (_isUpdatingTags) return;
            
            CurrentInput = TagInputBox.Text;
            UpdatePlaceholderVisibility();
            
            // Delay suggestion display for better UX
            Task.Run(async () =>
            {
                // Each change schedules its own delayed lookup. ShowSuggestions reads CurrentInput
                // when it runs, so every pending call uses the latest text.
                await Task.Delay(300);
                // The delay runs on a thread-pool task, so the lookup is marshalled back to the UI
                // thread, where the popup and list may be touched.
                await Dispatcher.InvokeAsync(() => ShowSuggestions());
            });
        }

        private void TagInputBox_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    // Enter is always consumed. Without an open popup and a selected suggestion,
                    // the typed text is added as tags.
                    e.Handled = true;
                    
                    // If suggestions are open and one is selected, apply it
                    if (SuggestionsPopup.IsOpen && SuggestionsList.SelectedItem is TagSuggestion selectedSuggestion)
                    {
                        ApplySuggestion(selectedSuggestion);
                    }
                    else
                    {
                        // Otherwise, add the current input as a tag
                        AddCurrentInput();
                    }
                    break;
                    
                case Key.Tab:
                    // Tab is always consumed, so focus stays in the box even when there is no
                    // suggestion to apply.
                    e.Handled = true;
                    
                    // Apply the selected suggestion, if any
                    if (SuggestionsPopup.IsOpen && SuggestionsList.SelectedItem is TagSuggestion tabSuggestion)
                    {
                        ApplySuggestion(tabSuggestion);
                    }
                    break;
                    
                case Key.Escape:
                    e.Handled = true;
                    SuggestionsPopup.IsOpen = false;
                    break;
                    
                case Key.Down:
                    // Up and Down are consumed only while the popup is open; otherwise the text
                    // box gets them as usual.
                    if (SuggestionsPopup.IsOpen)
                    {
                        e.Handled = true;
                        SelectNextSuggestion();
                    }
                    break;
                    
                case Key.Up:
                    if (SuggestionsPopup.IsOpen)
                    {
                        e.Handled = true;
                        SelectPreviousSuggestion();
                    }
                    break;
                    
                case Key.Space:
                    // CurrentInput is the text from the last TextChanged, so this fires when the
                    // text already ends with a space. For example, with "draft " typed, Space adds
                    // "draft" and the key is consumed.
                    if (!string.IsNullOrWhiteSpace(CurrentInput) && CurrentInput.EndsWith(" "))
                    {
                        AddCurrentInput();
                        e.Handled = true;
                    }
                    break;
            }
        }

        private void TagInputBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Delay hiding suggestions to allow for clicks
            Task.Run(async () =>
            {
                // The pause gives a click in the suggestion list time to move focus before the
                // popup is closed and the text is committed.
                await Task.Delay(200);
                await Dispatcher.InvokeAsync(() =>
                {
                    // Focus moved into the suggestion list or back to the box, so keep it open;
                    // the list runs this handler again when focus leaves it
                    if (SuggestionsList.IsKeyboardFocusWithin || TagInputBox.IsKeyboardFocusWithin) return;
                    
                    // Leaving the control commits whatever is typed, so unfinished text is not
                    // lost.
                    SuggestionsPopup.IsOpen = false;
                    
                    // Auto-add current input if it's not empty
                    if (!string.IsNullOrWhiteSpace(CurrentInput))
                    {
                        AddCurrentInput();
                    }
                });
            });
        }

        private void TagInputBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Reopens suggestions on re-entry only when there is text to complete.
            if (!string.IsNullOrWhiteSpace(CurrentInput))
            {
                ShowSuggestions();
            }
        }

        private void SuggestionsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void SuggestionsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double click applies whichever item is selected when it fires.
            if (SuggestionsList.SelectedItem is TagSuggestion suggestion)
            {
                ApplySuggestion(suggestion);
            }
        }

        private void VocabularyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedItem = VocabularyCombo.SelectedItem as ComboBoxItem;
            if (selectedItem != null)
            {
                // The catch-all entry is stored as null and every other entry as its vocabulary
                // name, as LoadVocabularies sets it in Tag.
                _selectedVocabulary = selectedItem.Tag as string;
                // Re-runs the lookup at once so the list reflects the new vocabulary filter.
                ShowSuggestions();
            }
        }

        private void StrictModeCheck_Changed(object sender, RoutedEventArgs e)
        {
            // ValidateCurrentTags reads StrictModeCheck itself, so re-validating is all a toggle
            // needs.
            ValidateCurrentTags();
        }

        private void ClearAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears through SetTagsInternal, then returns focus so typing can continue.
            ClearTags();
            TagInputBox.Focus();
        }

        private void TagManagerButton_Click(object sender, RoutedEventArgs e)
        {
            // The control only raises the request; the host decides what managing tags means.
            ManageTagsRequested?.Invoke(this, EventArgs.Empty);
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            ShowTagSyntaxHelp();
        }

        private void TagChip_RemoveClick(object sender, RoutedEventArgs e)
        {
            // CreateTagChip sets each remove button's DataContext to its ParsedTag, which is how
            // the click finds the chip's tag.
            if (sender is Button button && button.DataContext is ParsedTag tag)
            {
                RemoveTagChip(tag);
            }
        }

        #endregion

        #region Tag Management

        private void AddCurrentInput()
        {
            // Trimmed first, so the whitespace check and the split see only the inner text.
            var input = CurrentInput.Trim();
            if (string.IsNullOrWhiteSpace(input)) return;
            
            try
            {
                // Re-splitting and re-joining also normalises separators. For example, Tags "a,b"
                // with input "b c" gives "a b c", because "b" is already present and only "c" is
                // appended.
                var currentTags = GetTagList();
                
                // Check if input contains multiple tags separated by spaces
                var newTags = input.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Tokens already in Tags are skipped, but a token typed twice in one input, like
                // "x x", is added twice, because currentTags is checked before each Add only
                // against earlier entries.
                foreach (var newTag in newTags)
                {
                    if (!currentTags.Contains(newTag))
                    {
                        currentTags.Add(newTag);
                    }
                }
                
                // Tags are written before the input is cleared, so TagsChanged and validation see
                // the new tag while the text box still holds it.
                SetTagsInternal(string.Join(" ", currentTags));
                
                // Clear input
                CurrentInput = "";
                SuggestionsPopup.IsOpen = false;
            }
            catch (Exception ex)
            {
                Logger.Log($"[TagInputControl] Error adding current input: {ex.Message}");
            }
        }

        private void ApplySuggestion(TagSuggestion suggestion)
        {
            try
            {
                // CompletionText is added as one token with an exact, case-sensitive duplicate
                // check.
                var currentTags = GetTagList();
                
                if (!currentTags.Contains(suggestion.CompletionText))
                {
                    currentTags.Add(suggestion.CompletionText);
                    SetTagsInternal(string.Join(" ", currentTags));
                }
                
                // Clear input and close suggestions
                CurrentInput = "";
                SuggestionsPopup.IsOpen = false;
                // Returns focus to the box after a double click in the list.
                TagInputBox.Focus();
            }
            catch (Exception ex)
            {
                Logger.Log($"[TagInputControl] Error applying suggestion: {ex.Message}");
            }
        }

        private void ShowSuggestions()
        {
            // An empty query or a missing service closes the popup instead of leaving stale
            // suggestions showing.
            if (_autoCompleteService == null || string.IsNullOrWhiteSpace(CurrentInput))
            {
                SuggestionsPopup.IsOpen = false;
                return;
            }
            
            try
            {
                // The host's Context brings the content the suggestions are ranked against.
                var context = new CompletionContext
                {
                    CurrentInput = CurrentInput,
                    ExistingTags = GetTagList().ToArray(),
                    ContentTitle = Context?.ContentTitle,
                    ContentSummary = Context?.ContentSummary,
                    SessionName = Context?.SessionName,
                    FormatType = Context?.FormatType,
                    ContentDate = Context?.ContentDate
                };
                
                // A picked vocabulary goes in as "vocab:", which the service searches alone.
                var query = _selectedVocabulary != null && !CurrentInput.Contains(':') ? _selectedVocabulary + ":" + CurrentInput : CurrentInput;
                // At most 10 suggestions are requested. ExistingTags gives the service the current
                // tokens.
                _currentSuggestions = _autoCompleteService.GetSuggestions(query, context, 10);
                
                if (_currentSuggestions.Any())
                {
                    SuggestionsList.ItemsSource = _currentSuggestions;
                    // The first item is pre-selected, so Enter or Tab applies it without any
                    // arrow-key use.
                    SuggestionsList.SelectedIndex = 0;
                    SuggestionsPopup.IsOpen = true;
                }
                else
                {
                    SuggestionsPopup.IsOpen = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[TagInputControl] Error showing suggestions: {ex.Message}");
                SuggestionsPopup.IsOpen = false;
            }
        }

        private void SelectNextSuggestion()
        {
            // Selection stops at the last item and does not wrap.
            if (SuggestionsList.SelectedIndex < _currentSuggestions.Count - 1)
            {
                SuggestionsList.SelectedIndex++;
            }
        }

        private void SelectPreviousSuggestion()
        {
            // Selection stops at the first item and does not wrap.
            if (SuggestionsList.SelectedIndex > 0)
            {
                SuggestionsList.SelectedIndex--;
            }
        }

        #endregion

        #region UI Updates

        private void UpdatePlaceholderVisibility()
        {
            // Shown only when nothing is typed and there are no parsed tags. Invalid tags count
            // too, because they still have chips.
            PlaceholderText.Visibility = string.IsNullOrWhiteSpace(CurrentInput) && !_parsedTags.Any() ? 
                Visibility.Visible : Visibility.Collapsed;
        }

        private void LoadVocabularies()
        {
            try
            {
                // Available vocabularies
                var vocabularies = new[]
                {
                    new { DisplayName = "General", Name = "general" },
                    new { DisplayName = "Categories", Name = "category" },
                    new { DisplayName = "Priority", Name = "priority" }, 
                    new { DisplayName = "Status", Name = "status" },
                    new { DisplayName = "Projects", Name = "project" }
                };
                
                // Cleared first, so calling Initialize again does not duplicate the entries.
                VocabularyCombo.Items.Clear();
                // Each item carries its vocabulary's name in Tag, which
                // VocabularyCombo_SelectionChanged reads; the catch-all entry has none.
                VocabularyCombo.Items.Add(new ComboBoxItem { Content = "All Vocabularies", IsSelected = true });
                
                foreach (var vocab in vocabularies)
                {
                    VocabularyCombo.Items.Add(new ComboBoxItem { Content = vocab.DisplayName, Tag = vocab.Name });
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[TagInputControl] Error loading vocabularies: {ex.Message}");
            }
        }

        private void ValidateCurrentTags()
        {
            // Before Initialize there are no chips, even if Tags holds text.
            if (_validator == null) return;
            
            try
            {
                // The box follows StrictMode, and a click on it, so either one sets how strict.
                var validation = _validator.ValidateTagsOnly(Tags, StrictModeCheck.IsChecked == true);
                // Replaces the list wholesale; chips are always rebuilt from this result and never
                // patched.
                _parsedTags = validation.ValidatedTags;
                
                UpdateTagChips();
                UpdateValidationDisplay(validation);
                
                // Raised only on success. When validation throws, the chips are emptied, the
                // status display keeps its last state and no event fires.
                ValidationChanged?.Invoke(this, new TagValidationEventArgs(validation));
            }
            catch (Exception ex)
            {
                Logger.Log($"[TagInputControl] Error validating tags: {ex.Message}");
                _parsedTags.Clear();
                UpdateTagChips();
            }
        }

        private void UpdateTagChips()
        {
            // All chips are rebuilt on each validation or read-only change, so chip state never
            // outlives a parse.
            TagsPanel.Children.Clear();
            
            foreach (var tag in _parsedTags)
            {
                var tagChip = CreateTagChip(tag);
                TagsPanel.Children.Add(tagChip);
            }
            
            // Update tag count
            TagCountLabel.Text = $"{TagCount} tag{(TagCount != 1 ? "s" : "")}";
            
            UpdatePlaceholderVisibility();
        }

        private System.Windows.Controls.Border CreateTagChip(ParsedTag tag)
        {
            var border = new System.Windows.Controls.Border();
            // A resource reference, not a fixed style, so the chip follows the resource if it is
            // replaced at run time.
            border.SetResourceReference(FrameworkElement.StyleProperty, "TagChipStyle");
            
            if (!tag.IsValid)
            {
                // Invalid chips take the same colour as the error status text, whatever their
                // type.
                border.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE7, 0x4C, 0x3C));
            }
            else
            {
                border.Background = GetTagTypeColor(tag.TagType);
            }
            
            var stackPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            
            // Tag text
            var textBlock = new System.Windows.Controls.TextBlock
            {
                Text = tag.VocabularyName != "general" ? 
                    $"{tag.VocabularyName}:{tag.TagName}" : 
                    tag.TagName,
                ToolTip = tag.IsValid ? "Valid tag" : (tag.ValidationError ?? "Invalid tag")
            };
            textBlock.SetResourceReference(FrameworkElement.StyleProperty, "TagTextStyle");
            stackPanel.Children.Add(textBlock);
            
            // Remove button (if not read-only)
            if (!IsReadOnly)
            {
                var removeButton = new System.Windows.Controls.Button();
                removeButton.SetResourceReference(FrameworkElement.StyleProperty, "RemoveButtonStyle");
                removeButton.Click += TagChip_RemoveClick;
                // TagChip_RemoveClick reads the tag back from this DataContext.
                removeButton.DataContext = tag;
                stackPanel.Children.Add(removeButton);
            }
            
            border.Child = stackPanel;
            border.DataContext = tag;
            
            return border;
        }

        private System.Windows.Media.SolidColorBrush GetTagTypeColor(TagType tagType)
        {
            // A new brush is created on each call. Types without a case fall to the default
            // colour.
            switch (tagType)
            {
                case TagType.Category:
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x34, 0x98, 0xDB));
                case TagType.Status:
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE6, 0x7E, 0x22));
                case TagType.Priority:
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2E, 0xCC, 0x71));
                case TagType.Project:
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x9B, 0x59, 0xB6));
                case TagType.General:
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x95, 0xA5, 0xA6));
                default:
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4A, 0x90, 0xE2));
            }
        }

        private void RemoveTagChip(ParsedTag tag)
        {
            try
            {
                var currentTags = GetTagList();
                // The first raw token that parses to this chip's tag is removed, so a prefixed
                // (#, @), valued or grouped token goes too. If no raw token matches, Tags is left
                // unchanged.
                var tagToRemove = currentTags.FirstOrDefault(t =>
                    new MicroTagParser().Parse(t, StrictModeCheck.IsChecked == true).Any(p => p.ToString() == tag.ToString()));
                
                if (tagToRemove != null && currentTags.Remove(tagToRemove))
                {
                    SetTagsInternal(string.Join(" ", currentTags));
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[TagInputControl] Error removing tag chip: {ex.Message}");
            }
        }

        private void UpdateValidationDisplay(TaggedValidationResult validation)
        {
            // Errors take precedence over warnings, and only the error branch swaps the border's
            // whole style.
            if (validation.HasTagErrors)
            {
                ValidationStatus.Text = "⚠ Tag errors";
                ValidationStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE7, 0x4C, 0x3C));
                ValidationStatus.Visibility = Visibility.Visible;
                MainBorder.SetResourceReference(FrameworkElement.StyleProperty, "ErrorBorderStyle");
            }
            else if (validation.TagWarnings.Any())
            {
                ValidationStatus.Text = "⚠ Warnings";
                ValidationStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE6, 0x7E, 0x22));
                ValidationStatus.Visibility = Visibility.Visible;
                // This sets BorderBrush as a local value, which WPF ranks above any style setter
                // on MainBorder.
                MainBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE6, 0x7E, 0x22));
            }
            else
            {
                ValidationStatus.Visibility = Visibility.Collapsed;
                // With no errors or warnings, the status text is hidden and a neutral border brush
                // is set locally.
                MainBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xCC, 0xCC, 0xCC));
            }
        }

        private List<string> GetTagList()
        {
            // A null, empty or whitespace-only Tags gives an empty list, so callers can always add
            // to the result.
            if (string.IsNullOrWhiteSpace(Tags))
                return new List<string>();

            // Splits where the tag parser splits (space, comma, semicolon) and keeps duplicates
            // and order, so each token holds one tag. Empty or whitespace input yields an empty
            // list. Callers compare tokens with exact, case-sensitive string equality.
            return Tags.Split(new char[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        private void SetTagsInternal(string tags)
        {
            _isUpdatingTags = true;
            try
            {
                // Trimming here keeps leading and trailing spaces out of Tags, for example when
                // the last tag is removed.
                Tags = tags.Trim();
                // OnTagsChanged skips validation while the flag is set, so this call is the only
                // one for an internal write.
                ValidateCurrentTags();
                // Raised after validation, so handlers see chips and validation state that match
                // the new value.
                TagsChanged?.Invoke(this, Tags);
            }
            finally
            {
                // The finally block clears the flag even if validation or a TagsChanged handler
                // throws; otherwise later outside writes would never be validated.
                _isUpdatingTags = false;
            }
        }

        private void ShowTagSyntaxHelp()
        {
            var helpText = "Tag Syntax Help:\n\n" +
                "Basic tags: tag1 tag2 tag3\n" +
                "Vocabulary tags: category:testing priority:high\n" +
                "Grouped tags: [category: testing, documentation]\n" +
                "Special prefixes: @priority:high #category:main\n\n" +
                "Examples:\n" +
                "- category:research priority:high status:draft\n" +
                "- @urgent #meetings general-notes\n" +
                "- [project: alpha, beta] status:active\n\n" +
                "Vocabularies:\n" +
                "- category: Content categories\n" +
                "- priority: Priority levels  \n" +
                "- status: Workflow status\n" +
                "- project: Project tags\n" +
                "- general: General purpose tags";

            // Shows the help text with an OK button and an information icon.
            KolateMessageBox.Show(helpText, "Tag Syntax Help", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        #endregion

        #region Property Changes

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // CallerMemberName fills in the name when no argument is given; CurrentInput passes
            // its own name explicitly.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private static void OnTagsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as TagInputControl;
            // Only writes from outside the control are validated here; SetTagsInternal validates
            // its own writes.
            if (control != null && !control._isUpdatingTags)
            {
                control.ValidateCurrentTags();
            }
        }

        private static void OnIsReadOnlyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as TagInputControl;
            if (control != null)
            {
                // Only the text box and the chips follow IsReadOnly. AddTag, RemoveTag and
                // ClearTags still change Tags while it is set.
                control.TagInputBox.IsReadOnly = (bool)e.NewValue;
                control.UpdateTagChips(); // Refresh remove buttons
            }
        }

        private static void OnStrictModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as TagInputControl;
            if (control != null)
            {
                // The checkbox is updated before validating, because ValidateCurrentTags reads
                // strictness from StrictModeCheck and not from StrictMode.
                control.StrictModeCheck.IsChecked = (bool)e.NewValue;
                control.ValidateCurrentTags();
            }
        }

        private static void OnContextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        #endregion
    }
}
