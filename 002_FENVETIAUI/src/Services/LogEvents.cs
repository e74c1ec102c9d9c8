        using System;
        using System.Collections.ObjectModel;

namespace FENVETIA.UI.Services
{
    /// <summary>
    /// The user-readable event log shown in the Log tab (above the code). Unlike the code log - which records
    /// every individual action - this is ONE plainly-worded line per notification, stamped with the time.
    /// </summary>
    public static class LogEvents
    {
        public static readonly ObservableCollection<string> Items = new ObservableCollection<string>();
        public static void Add(string message)
        {
            try
            {
                // The list is bound to WPF. Adding from a thread other than the binding's can
                // throw, and the line is then dropped.
                Items.Add($"{DateTime.Now:HH:mm:ss}   {message}");
            }
            catch { /* a missed copy line must never matter */ }
        }
    }
}
