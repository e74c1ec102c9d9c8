using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FENVETIA.Core.Security;
using FENVETIA.Core.Utils;

namespace FENVETIA.UI.Dialogs
{
    /// <summary>
    /// The store-protection pass over the stored files, run at startup with a progress window.
    /// Encrypting seals every plain file of the stored-content folders through MediaVault;
    /// decrypting writes every sealed file under the data folder back as plain content. Each file
    /// is rewritten through a temporary copy, so a stop halfway leaves it whole, and files done
    /// before are skipped on the next run.
    /// </summary>
    public sealed class StoreMigrationWindow : Window
    {
        /// <summary>Ok when every file was processed; Failed counts the rest, Errors says why.</summary>
        public sealed class Outcome
        {
            public bool Ok => Failed == 0;
            public int Done { get; set; }
            public int Failed { get; set; }
            public List<string> Errors { get; } = new();
        }

        // The folders whose files are read through MediaVault. Files elsewhere (settings, the
        // database, scripts) stay plain.
        private static readonly string[] SealedFolders = { "ClipboardStore", "DataPlotter", "AutoCopiedTexts" };

        private readonly string _root;
        private readonly bool _encrypting;
        private readonly Outcome _outcome = new();
        private readonly ProgressBar _bar = new ProgressBar { Height = 16, Minimum = 0, Maximum = 1 };
        private readonly TextBlock _status = new TextBlock { Margin = new Thickness(0, 8, 0, 0) };
        private bool _running;

        private StoreMigrationWindow(string root, bool encrypting)
        {
            _root = root;
            _encrypting = encrypting;
            Title = "Kolate - store protection";
            Width = 460;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            DialogKit.Theme(this);
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var panel = new StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(new TextBlock
            {
                Text = encrypting ? "Encrypting your stored files. Please wait…" : "Decrypting your stored files. Please wait…",
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 10)
            });
            panel.Children.Add(_bar);
            panel.Children.Add(_status);
            Content = panel;

            // The window cannot be closed while the pass runs.
            Closing += (_, e) => { if (_running) e.Cancel = true; };
            Loaded += async (_, _) =>
            {
                _running = true;
                try { await Task.Run(Process); }
                catch (Exception ex) { _outcome.Failed++; _outcome.Errors.Add(ex.Message); }
                _running = false;
                Close();
            };
        }

        /// <summary>Runs the pass over root with the progress window and returns its outcome.</summary>
        public static Outcome Run(string root, bool encrypting)
        {
            var w = new StoreMigrationWindow(root, encrypting);
            w.ShowDialog();
            Logger.Log($"[StoreMigration] {(encrypting ? "encrypt" : "decrypt")}: {w._outcome.Done} done, {w._outcome.Failed} failed");
            return w._outcome;
        }

        private void Process()
        {
            // Without the media key, MediaVault would write the files back plain.
            if (_encrypting && !MediaVault.Active)
            {
                _outcome.Failed++;
                _outcome.Errors.Add("The store is locked: no media key to encrypt with.");
                return;
            }
            var files = (_encrypting
                    ? SealedFolders.Select(f => Path.Combine(_root, f)).Where(Directory.Exists)
                        .SelectMany(d => Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories))
                    : Directory.EnumerateFiles(_root, "*", SearchOption.AllDirectories))
                .Where(f => !f.EndsWith(".kmtmp", StringComparison.OrdinalIgnoreCase))
                .ToList();
            int total = files.Count, n = 0;
            foreach (var f in files)
            {
                try
                {
                    bool sealedNow = MediaVault.IsSealedFile(f);
                    if (_encrypting && !sealedNow)
                    {
                        MediaVault.WriteAllBytes(f + ".kmtmp", File.ReadAllBytes(f));
                        File.Move(f + ".kmtmp", f, true);
                    }
                    else if (!_encrypting && sealedNow)
                    {
                        File.WriteAllBytes(f + ".kmtmp", MediaVault.ReadAllBytes(f));
                        File.Move(f + ".kmtmp", f, true);
                    }
                    _outcome.Done++;
                }
                catch (Exception ex)
                {
                    _outcome.Failed++;
                    _outcome.Errors.Add(Path.GetFileName(f) + ": " + ex.Message);
                    try { File.Delete(f + ".kmtmp"); } catch { }
                }
                n++;
                // Progress is posted every 25 files and at the end, to keep the dispatcher free.
                if (n % 25 == 0 || n == total)
                {
                    int shown = n;
                    Dispatcher.BeginInvoke(() =>
                    {
                        _bar.Maximum = Math.Max(total, 1);
                        _bar.Value = shown;
                        _status.Text = $"{shown} of {total} file(s)";
                    });
                }
            }
        }
    }
}
