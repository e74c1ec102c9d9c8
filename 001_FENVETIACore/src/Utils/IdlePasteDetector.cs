/*
 * Waits once per Arm: onDone runs after the timeout unless a paste notice or a new Arm cancels the
 * wait first. NotifyPaste runs onDone immediately, even if Arm was never called.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FENVETIA.Core.Utils
{
    /// <summary>Чекає на вставку після Arm: onDone викликається при NotifyPaste або після таймауту.</summary>
    public class IdlePasteDetector : IDisposable
    {
        private readonly int _timeoutMs;
        private CancellationTokenSource? _cts;
        private readonly Action _onDone;
        public IdlePasteDetector(int timeoutSeconds, Action onDone)
        { _timeoutMs = timeoutSeconds * 1000; _onDone = onDone; }

        /// <summary>
        /// Cancelling the previous source means only the latest wait can still fire.
        /// </summary>
        public void Arm() { _cts?.Cancel(); _cts = new CancellationTokenSource(); _ = WaitLoopAsync(_cts.Token); }
        public void NotifyPaste() { _cts?.Cancel(); _onDone(); }

        private async Task WaitLoopAsync(CancellationToken token)
        {
            // Cancellation during the delay throws, skipping onDone.
            try { await Task.Delay(_timeoutMs, token); _onDone(); }
            catch (TaskCanceledException) { }
        }
        public void Dispose() { _cts?.Cancel(); }
    }
}
