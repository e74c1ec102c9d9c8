        using System;
        using System.Collections.Generic;
        using System.IO;
        using System.Text;
        using System.Threading.Tasks;
        using System.Windows;
        using FENVETIA.Core.Config;
        using FENVETIA.Core.Utils;

namespace FENVETIA.UI.Services
{
    /// <summary>
    /// Last line of defence. Any exception that escapes the event handlers used to kill the whole process
    /// with no explanation - the reported "freeze", and also why the app vanished with no sign of what went wrong.
    /// 
    /// Here an unexpected error on the UI thread never kills the app and never blocks the user's work:
    ///  - the UI thread (where almost every error comes from) reports it and carries on;
    ///  - it is written to a text file the user can send back instead of retyping anything;
    ///  - it shows up in the bell centre;
    ///  - anything else (a background thread) is only written to a report - there is nothing the user can
    ///    do about that; a failed background task is ignored.
    /// 
    /// The only time it stops the process is if the UI thread keeps throwing so many times in a row that we
    /// can be sure it is looping (5 errors within 30 s). Even then it says why.
    /// </summary>
    public static class CrashReport
    {
        private static bool _installed;
        private static bool _shuttingDown;

        /// <summary>Folder that crash files go into. Created on demand.</summary>
        public static string Folder => Path.Combine(DataRoot.Path, "Crash");

        public static void Install(Application app)
        {
            // A second install would attach every handler twice and write each report twice.
            if (_installed) return;
            _installed = true;

            app.DispatcherUnhandledException += OnUiThreadError;
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                // ExceptionObject need not be an Exception, so anything else is wrapped with its
                // text. The runtime still ends the process after this event, so the report is all
                // that can be done.
                Exception? ex = e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString() ?? "unknown error");
                Write("FATAL (another thread - Dratano cannot continue)", ex);
            };
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                Write("background task (ignored)", e.Exception);
                e.SetObserved();                       // do not crash because a fire-and-forget task failed
            };
        }

        // --- the UI thread -----------------------------------------------------------------------

        private static readonly object _gate = new object();
        /// <summary>
        /// Times of recent UI-thread errors, forming a 30 s sliding window guarded by _gate.
        /// </summary>
        private static readonly Queue<DateTime> _recent = new Queue<DateTime>();

        private static void OnUiThreadError(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // The report is written first, even while shutting down, so every error leaves a file.
            string file = Write("window thread (Dratano carried on)", e.Exception);

            // Once closing has begun, further errors are swallowed with no new message box or
            // notice.
            if (_shuttingDown) { e.Handled = true; return; }

            // Count recent UI-thread errors. If errors keep happening the app is almost certainly
            // stuck in a loop - closing beats locking the user's work.
            bool looping;
            lock (_gate)
            {
                var now = DateTime.UtcNow;
                _recent.Enqueue(now);
                while (_recent.Count > 0 && (now - _recent.Peek()).TotalSeconds > 30) _recent.Dequeue();
                looping = _recent.Count >= 5;
            }

            // Marked handled on both paths, so WPF never ends the process on its own.
            e.Handled = true;

            if (looping)
            {
                // Set before the message box so errors raised while it is open take the quiet path
                // above.
                _shuttingDown = true;
                try
                {
                    KolateMessageBox.Show(Application.Current?.MainWindow,
                        "Dratano met the same problem several times in a row and will now close to protect your data.\n\n" +
                        "A report was saved in:\n" + Folder + "\n\nPlease send it to support@vendor.example.",
                        "Dratano", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch { }
                // Exit code 1 marks an abnormal close.
                try { Application.Current?.Shutdown(1); } catch { }
                return;
            }

            try
            {
                // Only the file name is shown. Folder holds the full path.
                Notify.Error("Something went wrong, but Dratano carried on: " + Short(e.Exception) +
                             (file.Length > 0 ? "\nA report was saved: " + Path.GetFileName(file) : ""),
                             "Unexpected problem");
            }
            catch { }
        }

        // --- writing the report -------------------------------------------------------------------

        /// <summary>Writes a crash report to disk. Returns the file path (or "" if even that failed).</summary>
        public static string Write(string where, Exception ex)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // Local time to the millisecond keeps names sortable by time.
                string path = Path.Combine(Folder, $"crash_{DateTime.Now:yyyyMMdd_HHmmss_fff}.txt");

                var sb = new StringBuilder();
                sb.AppendLine("Dratano crash report");
                sb.AppendLine($"Time      : {DateTime.Now:yyyy-MM-dd HH:mm:ss} (local)  {DateTime.UtcNow:o} (UTC)");
                sb.AppendLine($"Version   : {typeof(CrashReport).Assembly.GetName().Version}");
                sb.AppendLine($"Where     : {where}");
                sb.AppendLine($"Windows   : {Environment.OSVersion}  64-bit={Environment.Is64BitProcess}  .NET {Environment.Version}");
                sb.AppendLine($"Theme     : {ThemeService.Current}");
                sb.AppendLine(new string('-', 70));
                sb.AppendLine(ex.ToString());

                // UTF-8 with a byte order mark so plain editors show non-ASCII text correctly.
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
                Logger.WriteRaw($"{DateTime.UtcNow:o}\t[CRASH] {where}: {ex.GetType().Name}: {ex.Message} -> {path}");
                return path;
            }
            catch
            {
                // This never throws because it runs inside the crash handlers. Callers treat "" as
                // meaning no report exists.
                return "";
            }
        }

        private static string Short(Exception ex)
        {
            string m = ex.Message.Replace("\r", " ").Replace("\n", " ");
            // Line breaks are flattened and the text is cut at 160 characters plus "...", so the
            // notice stays short.
            return m.Length <= 160 ? m : m.Substring(0, 160) + "...";
        }
    }
}
