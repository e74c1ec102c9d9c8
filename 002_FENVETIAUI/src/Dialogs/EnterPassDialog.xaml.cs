/*
 * Implements a window that checks a pasted, typed, opened or dropped licence against this
 * computer's user id and exposes the result. Every input path ends in CheckLicence, which clears
 * the public result properties, tries each case in turn, and enables OK only on success. The
 * constructor builds the identifier shown for copying and reads the built-in key fingerprint once
 * into _keyCode, which later failure messages reuse. The caller reads Licence, PassCode,
 * RegistrationId and Email after DialogResult becomes true.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FENVETIA.Core.Security;
using Microsoft.Win32;

namespace FENVETIA.UI.Dialogs
{
    public partial class EnterPassDialog : Window
    {
        /// <summary>This computer's user id (trimmed, upper case), as passed in.</summary>
        public string UserId { get; }

        /// <summary>The validated licence, set when the dialog closes with OK (null until then).</summary>
        public LicenceInfo Licence { get; private set; }

        /// <summary>The resolved legacy PassCode of the pasted licence (empty until OK).</summary>
        public string PassCode { get; private set; } = "";

        /// <summary>The resolved RegistrationId of the pasted licence (empty until OK).</summary>
        public string RegistrationId { get; private set; } = "";

        /// <summary>The email typed here.</summary>
        public string Email => (EmailBox.Text ?? "").Trim();

        // A Kolate 1 passcode, which Kolate 2 cannot use.
        private static readonly Regex OldPassRx = new Regex(@"[A-Z0-9]{3,}-[A-Z0-9]{6}(-[A-Z0-9]{6}){3}", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private readonly string _keyCode = ""; // computed once in the ctor

        public EnterPassDialog(string userId)
        {
            InitializeComponent();
            UserId = (userId ?? "").Trim().ToUpperInvariant();
            // "user id - mask-suffix"; falls back to the user id alone if the suffix can't be derived.
            string maskSuffix;
            // The pattern file is loaded before derivation inside the same try, so a failure in
            // either step leaves the suffix empty.
            try { OnlineGatingCodec.LoadPatternFile(); var d = OnlineGatingCodec.DeriveMaskAndPatternsFromUuid(); maskSuffix = OnlineGatingCodec.ObfuscateMaskAndPatternsBase31(d.mask, d.patterns); }
            catch { maskSuffix = ""; }
            // With a blank suffix the box shows only UserId; otherwise the suffix is upper-cased
            // and joined with a dash.
            IdentifierBox.Text = string.IsNullOrWhiteSpace(maskSuffix) ? UserId : UserId + "-" + maskSuffix.Trim().ToUpperInvariant();
            // the fingerprint of this Kolate's licence key.
            _keyCode = KolateLicence.HasPublicKey ? LicenceCodec.KeyFingerprint(KolateLicence.PublicKeyXml) : "";
            KeyCodeText.Text = _keyCode.Length > 0 ? "Licence key in this Kolate:  Key " + _keyCode : "";
            if (!KolateLicence.HasPublicKey)
            {
                // This warning lasts only until the licence text first changes, since CheckLicence
                // then overwrites HintText.
                HintText.Text = "This Kolate build has no licence key built in, so no licence can be accepted. Please contact support for an updated Kolate.";
                HintText.SetResourceReference(TextBlock.ForegroundProperty, "Kt.Danger.Fg");
            }
        }

        private void CheckLicence()
        {
            // Clearing the results first means any outcome other than success leaves Licence null
            // and both codes empty.
            PassCode = ""; RegistrationId = ""; Licence = null;
            var text = PassBox.Text ?? "";
            bool ok = false;
            string msg;
            if (string.IsNullOrWhiteSpace(text))
            {
                msg = "Waiting for the licence…  (it starts with KOLATE2-LICENCE:)";
            }
            else if (LicenceCodec.ExtractCode(text) == null && OldPassRx.IsMatch(text.ToUpperInvariant()))
            {
                msg = "This is a Kolate 1 passcode. Kolate 2 needs a new licence - send your Kolate Identifier (above) to support and they will send it.";
            }
            else if (KolateLicence.CheckForThisComputer(text, UserId, out LicenceInfo li, out string why))
            {
                ok = true;
                Licence = li;
                PassCode = LicenceCodec.ExtractCode(text) ?? "";
                RegistrationId = li.RegistrationId;
                msg = "Valid licence for this computer.   Registration Id: " + li.RegistrationId + "    Issued: " + li.Issued.ToString("d MMM yyyy");
                // Fills the email from the licence only when the user has not typed one.
                if (string.IsNullOrWhiteSpace(EmailBox.Text) && !string.IsNullOrWhiteSpace(li.Email)) EmailBox.Text = li.Email;
            }
            else
            {
                msg = why;
                // a signature failure likely means the licence was for a different Kolate - say which key this Kolate expects.
                if (_keyCode.Length > 0 && why.IndexOf("signature", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    msg += "  This Kolate accepts only licences made with Key " + _keyCode + ".";
            }

            OkBtn.IsEnabled = ok;
            HintText.Text = msg;
            // There are three colours: success, dim for empty input, and danger for every
            // rejection.
            HintText.SetResourceReference(TextBlock.ForegroundProperty,
                ok ? "Kt.State.OnFg" : (string.IsNullOrWhiteSpace(text) ? "Kt.TextDim" : "Kt.Danger.Fg"));
        }

        private void PassBox_TextChanged(object sender, TextChangedEventArgs e) => CheckLicence();

        /// <summary>Load a licence file (up to 64 KB) and run it through the same check as a typed/pasted one.</summary>
        private void LoadLicenceFile(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                // Missing files and files over 65,536 bytes are rejected before anything is read.
                if (!fi.Exists || fi.Length > 64 * 1024) { HintText.Text = "That is not a Kolate licence file."; HintText.SetResourceReference(TextBlock.ForegroundProperty, "Kt.Danger.Fg"); return; }
                // Assigning the text raises TextChanged, so the file goes through the same check
                // as pasted text.
                PassBox.Text = File.ReadAllText(path); // TextChanged -> CheckLicence
            }
            catch (System.Exception ex) { HintText.Text = "The licence file could not be read: " + ex.Message; HintText.SetResourceReference(TextBlock.ForegroundProperty, "Kt.Danger.Fg"); }
        }

        private void OpenLicence_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Title = "Open the Kolate licence file", Filter = "Kolate licence (*.kolatelic)|*.kolatelic|Text files (*.txt)|*.txt|All files (*.*)|*.*", CheckFileExists = true };
            if (dlg.ShowDialog(this) == true) LoadLicenceFile(dlg.FileName);
        }
        private void Window_PreviewDragOver(object sender, DragEventArgs e)
        { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = e.Data.GetDataPresent(DataFormats.FileDrop); }
        private void Window_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            // Only the first dropped file is loaded.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0) { LoadLicenceFile(files[0]); e.Handled = true; }
        }

        private async void CopyId_Click(object sender, RoutedEventArgs e)
        {
            try { Clipboard.SetText(IdentifierBox.Text ?? ""); } catch { }
            await FlashAsync(CopyIdBtn);
        }

        private async void Paste_Click(object sender, RoutedEventArgs e)
        {
            // If the clipboard read throws, the text keeps its old value.
            try { PassBox.Text = Clipboard.GetText() ?? ""; } catch { }
            // The explicit call refreshes the hint even when the assignment raised no TextChanged,
            // e.g. after a failed clipboard read.
            CheckLicence();
            await FlashAsync(PasteBtn);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Re-checking here makes the result properties match the text as it is when OK is
            // pressed.
            CheckLicence();
            if (!OkBtn.IsEnabled) return;
            DialogResult = true;
        }

        /// <summary>
        /// Shows a 700 ms green flash on the button and then restores the brush it had before.
        /// </summary>
        private static async Task FlashAsync(Button btn)
        {
            try
            {
                var original = btn.Background;
                btn.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(198, 239, 206)); // light green
                await Task.Delay(700);
                btn.Background = original;
            }
            catch { }
        }
    }
}
