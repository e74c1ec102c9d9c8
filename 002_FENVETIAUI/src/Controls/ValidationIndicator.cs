/*
 * Shows the state of one validation result as a single icon with a tooltip, and opens a message
 * box with the details when clicked. Setting the ValidationResult dependency property fires a
 * change callback that rebuilds the icons and tooltips through UpdateDisplay. The click handler
 * reads the same property again, so the dialog always shows the current result.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FENVETIA.Core.Validation;

namespace FENVETIA.UI.Controls
{
    public partial class ValidationIndicator : UserControl
    {
        /// <summary>
        /// The change callback runs on each new value, including values set by a binding. The
        /// default is null, which keeps the control hidden.
        /// </summary>
        public static readonly DependencyProperty ValidationResultProperty =
            DependencyProperty.Register(
                nameof(ValidationResult),
                typeof(FENVETIA.Core.Validation.ValidationResult),
                typeof(ValidationIndicator),
                new PropertyMetadata(null, OnValidationResultChanged));

        public FENVETIA.Core.Validation.ValidationResult ValidationResult
        {
            get { return (FENVETIA.Core.Validation.ValidationResult)GetValue(ValidationResultProperty); }
            set { SetValue(ValidationResultProperty, value); }
        }

        public ValidationIndicator()
        {
            InitializeComponent();
            // The handler is attached to the whole control, so a click anywhere on it counts, not
            // only a click on an icon.
            MouseLeftButtonUp += OnClick;
        }

        private static void OnValidationResultChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ValidationIndicator indicator)
            {
                indicator.UpdateDisplay();
            }
        }

        private void UpdateDisplay()
        {
            // All icons are reset first so that at most one is visible, for example when an error
            // result is replaced by a valid one.
            WarningIcon.Visibility = Visibility.Collapsed;
            ErrorIcon.Visibility = Visibility.Collapsed;
            SuccessIcon.Visibility = Visibility.Collapsed;

            if (ValidationResult == null)
            {
                Visibility = Visibility.Collapsed;
                return;
            }

            Visibility = Visibility.Visible;

            // Errors take precedence. A result that has both errors and warnings shows only the
            // error icon, with only the errors in its tooltip.
            if (ValidationResult.HasErrors)
            {
                ErrorIcon.Visibility = Visibility.Visible;
                var errors = ValidationResult.Messages.Where(m => m.Severity == ValidationSeverity.Error).Select(m => m.Message);
                ErrorIcon.ToolTip = string.Join("\n", errors);
            }
            else if (ValidationResult.HasWarnings)
            {
                WarningIcon.Visibility = Visibility.Visible;
                var warnings = ValidationResult.Messages.Where(m => m.Severity == ValidationSeverity.Warning).Select(m => m.Message);
                WarningIcon.ToolTip = string.Join("\n", warnings);
            }
            else if (ValidationResult.IsValid)
            {
                SuccessIcon.Visibility = Visibility.Visible;
            }
        }

        private void OnClick(object sender, MouseButtonEventArgs e)
        {
            // Clicking does nothing when there is no result or the result has no errors or
            // warnings.
            if (ValidationResult != null && (ValidationResult.HasErrors || ValidationResult.HasWarnings))
            {
                var errors = ValidationResult.Messages.Where(m => m.Severity == ValidationSeverity.Error).Select(m => m.Message);
                var warnings = ValidationResult.Messages.Where(m => m.Severity == ValidationSeverity.Warning).Select(m => m.Message);
                var allMessages = errors.Concat(warnings);
                
                // The Warning image is used when there are any errors, and Information when there
                // are only warnings.
                KolateMessageBox.Show(
                    string.Join("\n", allMessages), 
                    "Validation Details", 
                    MessageBoxButton.OK, 
                    ValidationResult.HasErrors ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
        }
    }
}
