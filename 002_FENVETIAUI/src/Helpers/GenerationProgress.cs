using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using FENVETIA.Core.Utils;

namespace FENVETIA.UI.Helpers
{
    /// <summary>
    /// A small progress dialog for slow generation operations.
    /// The work runs on a background thread, so the UI does not freeze. This window
    /// shows a progress bar and the current phase, then closes by itself.
    ///
    /// Usage with a real progress bar - set the total first so the bar has a target:
    ///     GenerationProgress.Run("Generating...", p => {
    ///         p.SetTotal(items.Count);
    ///         foreach (var item in items) {
    ///             GenerateItem(item);
    ///             p.Step(item.Name);
    ///         }
    ///     });
    /// Usage with a spinner, when no total is known: call SetPhase(name) before each
    /// phase. The bar stays indeterminate until a total is set.
    /// </summary>
    public sealed class GenerationProgress
    {
        /// <summary>
        /// These stay null in the windowless instance, so every method that touches them checks
        /// _win first.
        /// </summary>
        private readonly Window _win;
        private readonly ProgressBar _bar;
        private readonly TextBlock _phaseText;
        private readonly TextBlock _countText;
        private readonly TextBlock _itemText;

        /// <summary>Current phase line, set from the work thread, read by the UI</summary>
        private volatile string _phase = "Preparing…";
        private volatile string _lastItem = "";

        /// <summary>
        /// Total items and items done. The total must match the number of Step() calls.
        /// Step(item) advances the done count. The item name is optional context.
        /// </summary>
        private int _total, _done;
        /// <summary>
        /// 1 while a UI refresh is queued and not yet started, 0 otherwise. Refresh requests that
        /// arrive while it is 1 are dropped.
        /// </summary>
        private int _uiPending;
        private bool _workDone;
        /// <summary>
        /// Only CloseNow sets this. Until then the Closing handler cancels every close, including
        /// the user's.
        /// </summary>
        private bool _allowClose;

        /// <summary>
        /// Step, SetTotal and SetPhase still update the counters here, but RequestUiUpdate and
        /// CloseNow return at once.
        /// </summary>
        private GenerationProgress()
        {
            // no window: used when there is no UI thread to show one on
        }

        private GenerationProgress(string title)
        {
            _phaseText = new TextBlock
            {
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 8),
                Text = _phase
            };
            _bar = new ProgressBar
            {
                Height = 22,
                Width = 430,
                Minimum = 0,
                IsIndeterminate = true
            };
            _countText = new TextBlock { Margin = new Thickness(0, 6, 0, 0), Text = "" };
            _itemText = new TextBlock
            {
                Margin = new Thickness(0, 2, 0, 0),
                Foreground = Brushes.Gray,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Width = 430,
                Text = ""
            };

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(_phaseText);
            panel.Children.Add(_bar);
            panel.Children.Add(_countText);
            panel.Children.Add(_itemText);
            panel.Children.Add(new TextBlock
            {
                Margin = new Thickness(0, 10, 0, 0),
                Foreground = Brushes.Gray,
                FontSize = 11,
                Text = "Please wait - Kolate is building the page. This window closes by itself."
            });

            _win = new Window
            {
                Title = title,
                Content = panel,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false
            };
            // If setting the owner throws, the error is ignored and the dialog shows without an
            // owner.
            try { _win.Owner = Application.Current?.MainWindow; } catch { }

            // only the finished work may close the dialog
            _win.Closing += (_, e) =>
            {
                // Because the user cannot close the dialog, ShowDialog returns only after the work
                // has finished.
                if (!_allowClose) e.Cancel = true;
            };
            // the work may have finished before the window loaded - close it now
            _win.Loaded += (_, __) =>
            {
                if (Volatile.Read(ref _workDone)) CloseNow();
            };
        }

        /// <summary>
        /// Thread-safe phase setter. Resets the total, the done count and the item name,
        /// so the bar goes back to indeterminate.
        /// </summary>
        public void SetPhase(string phase)
        {
            // A null phase is shown as empty text.
            _phase = phase ?? "";
            Interlocked.Exchange(ref _done, 0);
            Interlocked.Exchange(ref _total, 0);
            _lastItem = "";
            Logger.Log($"[GenProgress] PHASE: {_phase}");
            RequestUiUpdate();
        }

        /// <summary>
        /// Tells the dialog how many items the bar will walk through. Resets the done
        /// counter. With a total above 0 the bar shows real progress and the label
        /// reads "X of N".
        /// </summary>
        public void SetTotal(int total)
        {
            // A negative total becomes 0, which keeps the bar indeterminate.
            Interlocked.Exchange(ref _total, Math.Max(0, total));
            Interlocked.Exchange(ref _done, 0);
            Logger.Log($"[GenProgress] TOTAL: {Math.Max(0, total)} item(s)");
            RequestUiUpdate();
        }

        /// <summary>
        /// Marks one item done: advances the bar, updates the label and remembers the
        /// item name as context. Called from the work thread - does not wait for the UI.
        /// </summary>
        public void Step(string item = null)
        {
            // Done is not capped here and may pass the total. The refresh caps it for display.
            Interlocked.Increment(ref _done);
            if (item != null) _lastItem = item;
            RequestUiUpdate();
        }

        private void RequestUiUpdate()
        {
            if (_win == null) return;
            // Only one UI refresh in flight - keeps the dispatcher from flooding, and
            // makes successive Step() calls from the work thread safe to call repeatedly.
            if (Interlocked.CompareExchange(ref _uiPending, 1, 0) != 0) return;

            // Background priority runs below input and rendering, so frequent steps do not block
            // the dialog from repainting or responding.
            _win.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The flag is cleared before the counters are read. A Step that lands during this
                // refresh then queues another one, so its value still reaches the screen.
                Interlocked.Exchange(ref _uiPending, 0);
                int total = Volatile.Read(ref _total);
                // With total 10 and done 12 this shows "10 of 10". With no total, done is shown
                // uncapped.
                int done = Math.Min(Volatile.Read(ref _done), total > 0 ? total : int.MaxValue);
                _phaseText.Text = _phase;
                if (total > 0)
                {
                    _bar.IsIndeterminate = false;
                    _bar.Maximum = total;
                    _bar.Value = done;
                    _countText.Text = $"{done} of {total}";
                }
                else
                {
                    // no total yet - indeterminate bar
                    _bar.IsIndeterminate = true;
                    _countText.Text = done > 0 ? $"{done} item(s)" : "";
                }
                _itemText.Text = _lastItem;
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Shows the dialog and runs work() on a background thread until it finishes.
        /// Without a UI thread the work runs inline with no dialog. Work exceptions are
        /// captured and rethrown on the caller's thread.
        /// </summary>
        public static void Run(string title, Action<GenerationProgress> work)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // Off the UI thread, or with no Application, the work runs synchronously on the
            // caller's thread. Its exceptions then propagate directly rather than through the
            // capture below.
            if (dispatcher == null || !dispatcher.CheckAccess())
            {
                // no UI thread here - just run it inline with no dialog
                work(new GenerationProgress());
                return;
            }

            var p = new GenerationProgress(title);
            Exception error = null;
            var workTask = System.Threading.Tasks.Task.Run(() =>
            {
                // The exception is caught here so the task still completes normally, the
                // continuation still closes the dialog, and the error can be rethrown after
                // ShowDialog returns.
                try { work(p); }
                catch (Exception ex) { error = ex; }
            });
            // when the work finishes (on the thread pool), signal the dialog to close.
            // If the dialog hasn't loaded yet, the Loaded handler closes it.
            workTask.ContinueWith(_ => p._win.Dispatcher.BeginInvoke(
                new Action(p.MarkDoneAndClose)));

            if (!workTask.IsCompleted)
            {
                // ShowDialog pumps the dispatcher, so queued refreshes and the posted
                // MarkDoneAndClose run inside this call.
                p._win.ShowDialog();   // returns when MarkDoneAndClose() closes the window
            }
            else
            {
                p.MarkDoneAndClose();  // work already done - no need to show the dialog
            }

            // ExceptionDispatchInfo rethrows on the caller's thread and keeps the work's original
            // stack trace.
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Work is finished: flag it and close the dialog. If the dialog hasn't loaded
        /// yet, the Loaded handler closes it once it shows. Runs on the UI thread only.
        /// </summary>
        private void MarkDoneAndClose()
        {
            // The flag is set before closing. If the window has not loaded yet, the Loaded handler
            // sees it and closes the window then.
            Volatile.Write(ref _workDone, true);
            CloseNow();
        }

        private void CloseNow()
        {
            if (_win == null) return;
            _allowClose = true;
            // Exceptions from Close are swallowed so Run still returns and can rethrow the work's
            // error.
            try { _win.Close(); } catch { }
        }
    }
}
