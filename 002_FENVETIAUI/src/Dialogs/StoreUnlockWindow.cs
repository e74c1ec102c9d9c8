using System.Windows;
using System.Windows.Controls;
using FENVETIA.Core.Security;
using FENVETIA.Core.Utils;

namespace FENVETIA.UI.Dialogs
{
    /// <summary>
    /// Asks for the store passphrase (or the recovery key) at startup. It opens what is shut: a
    /// store bound to another computer is re-bound to this one once the passphrase verifies, and
    /// an encrypted store is unlocked (and, when ticked, remembered on this computer). DialogResult
    /// is true only when everything shut could be opened; closing the window is a refusal.
    /// </summary>
    public sealed class StoreUnlockWindow : Window
    {
        private readonly PasswordBox _pass = new PasswordBox { Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
        private readonly CheckBox _remember = new CheckBox { Content = "Remember on this computer", IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };
        private readonly TextBlock _error = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };

        private static bool LockShut => StoreLock.IsProtectionEnabled && !StoreLock.IsBoundToThisMachine;
        private static bool CryptoShut => StoreCrypto.IsEncryptionEnabled && !StoreCrypto.IsUnlocked;

        public StoreUnlockWindow()
        {
            Title = "Kolate - unlock the data store";
            Width = 440;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            DialogKit.Theme(this);
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            _error.SetResourceReference(TextBlock.ForegroundProperty, "Kt.Danger.Fg");

            var panel = new StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(new TextBlock
            {
                Text = LockShut
                    ? "This data store is protected and was set up on '" + StoreLock.BoundMachineName +
                      "'. Enter its passphrase to open it on this computer."
                    : "This data store is encrypted. Enter its passphrase, or the recovery key, to open it.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            });
            panel.Children.Add(_pass);
            if (StoreCrypto.IsEncryptionEnabled) panel.Children.Add(_remember);
            panel.Children.Add(_error);

            var ok = DialogKit.Button("Unlock", primary: true);
            ok.IsDefault = true;
            var cancel = DialogKit.Button("Exit");
            cancel.IsCancel = true;
            ok.Click += (_, _) => TryUnlock();
            panel.Children.Add(DialogKit.Row(ok, cancel));
            Content = panel;
            Loaded += (_, _) => _pass.Focus();
        }

        private void TryUnlock()
        {
            string p = _pass.Password ?? "";
            bool recovery = false;
            if (CryptoShut)
            {
                if (!StoreCrypto.UnlockWithPassphrase(p))
                    recovery = StoreCrypto.UnlockWithRecovery(p);
                if (StoreCrypto.IsUnlocked && _remember.IsChecked == true) StoreCrypto.CacheOnThisMachine();
            }
            if (LockShut)
            {
                // The recovery key proves ownership as well as the passphrase does.
                if (StoreLock.VerifyPassphrase(p) || recovery) StoreLock.RebindToThisMachine();
            }
            if (!LockShut && !CryptoShut)
            {
                Logger.Log("[StoreUnlock] store opened" + (recovery ? " with the recovery key" : ""));
                MediaVault.Refresh();
                DialogResult = true;
                return;
            }
            _error.Text = "That passphrase or recovery key is not correct.";
            _error.Visibility = Visibility.Visible;
            _pass.Clear();
            _pass.Focus();
        }
    }
}
