using System;
using System.IO;
using System.Threading;
using FENVETIA.Core.Config;

namespace FENVETIA.Core.Utils
{
    /// <summary>Файловий журнал (fenvetia.log у теці даних програми). Вмикається через
    /// <see cref="Enabled"/>. Запис під замком <see cref="_gate"/>; якщо файл зайнятий —
    /// кілька повторних спроб із зростаючою паузою.</summary>
    public static class Logger
    {
        private static readonly object _gate = new object();   // серіалізує запис між потоками
        public static string LogPath => System.IO.Path.Combine(AppPaths.AppData, "CIMAdb", "fenvetia.log");
        public static bool Enabled { get; set; }

        /// <summary>Рядок із міткою часу UTC (ISO 8601), лише коли журнал увімкнено.</summary>
        public static void Log(string msg)
        {
            if (!Enabled) return;
            // The round-trip "o" format and a tab keep the timestamp parseable as the first field.
            WriteRaw($"{DateTime.UtcNow:o}\t{msg}");
        }

        /// <summary>Записує рядок як є, незалежно від <see cref="Enabled"/>.</summary>
        public static void WriteRaw(string line)
        {
            // Every failure is swallowed, so logging never throws to the caller.
            try
            {
                lock (_gate)
                {
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LogPath)!);
                    for (int attempt = 0; ; attempt++)
                    {
                        try
                        {
                            // FileShare.ReadWrite — щоб файл могли одночасно відкривати інші процеси.
                            using var stream = new FileStream(LogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                            using var sw = new StreamWriter(stream);
                            sw.Write(line);
                            sw.Write(Environment.NewLine);
                            break;
                        }
                        catch (IOException) when (attempt < 5)
                        {
                            // Файл зайнятий — чекаємо 8, 16, 32… мс і пробуємо знову.
                            Thread.Sleep(8 << attempt);
                        }
                    }
                }
            }
            catch { }
        }
    }
}
