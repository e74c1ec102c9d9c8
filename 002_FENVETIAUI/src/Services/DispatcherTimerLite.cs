using System;
using System.Windows.Threading;

namespace FENVETIA.UI.Services
{
    /// <summary>
    /// A DispatcherTimer that starts on construction and calls one action every interval on the
    /// creating thread's dispatcher, until Stop. An exception thrown by the action is swallowed,
    /// so one bad tick does not stop the timer.
    /// </summary>
    public sealed class DispatcherTimerLite
    {
        private readonly DispatcherTimer _timer;

        public DispatcherTimerLite(TimeSpan interval, Action tick)
        {
            _timer = new DispatcherTimer { Interval = interval };
            _timer.Tick += (_, _) => { try { tick?.Invoke(); } catch { } };
            _timer.Start();
        }

        public void Stop() => _timer.Stop();
    }
}
