using System.Collections.Generic;
using System.Diagnostics;

namespace FENVETIA.Core
{
    /// <summary>
    /// Small wrappers around OS-level operations triggered from the UI
    /// (opening URLs). They forward to the default system handlers.
    /// </summary>
    public static class SystemActions
    {
        /// <summary>
        /// Opens a single URL in the user's default browser by delegating
        /// to the shell (UseShellExecute = true), the same way other apps
        /// handle clicking on a link.
        /// </summary>
        public static void OpenUrl(string url)
        {
            // On .NET 6 UseShellExecute defaults to false, and a URL would then be started as an
            // executable and fail.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>
        /// Convenience overload for a batch of URLs. Opens them one by one.
        /// </summary>
        public static void OpenMany(IEnumerable<string> urls)
        {
            // An exception from one URL ends the loop, so the URLs after it are not opened.
            foreach (var u in urls) OpenUrl(u);
        }
    }
}
