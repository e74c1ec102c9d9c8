using System;
using System.IO;
using System.Windows;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Services;

namespace FENVETIA.UI
{
    public partial class App : Application
    {
        // File logging is switched off for this release.
        private const bool FORCE_STARTUP_LOGGING = false;

        protected override void OnStartup(StartupEventArgs e)
        {
            // The self-test runs in place of a normal launch; it never reaches any UI.
            if (SelfTest.Requested(e.Args))
            {
                // The self-test's return value becomes the process exit code; startup stops here.
                Environment.Exit(SelfTest.Run(e.Args));
                return;
            }

            // Let the app pick up its folders from the command-line arguments.
            FENVETIA.Core.Config.AppPaths.TryInitFromArgs(e.Args);

            // Install the crash handlers first so a failure anywhere below
            // (theme/migration/limits/logging) still produces a readable report.
            CrashReport.Install(this);

            // The saved theme is applied after the crash handlers are installed, so a bad settings
            // file still produces a report.
            ThemeService.Initialize(PersistenceService.Load().Theme);

            // One-time migration of the legacy data folder.
            FENVETIA.Core.Config.DataRoot.MigrateLegacyFolder();

            // User's per-site download limits.
            FENVETIA.Core.Config.FenvetiaLimits.LoadUserLimits();

            // Turn logging off app-wide.
            Logger.Enabled = false;

            // Crash-recovery sweep: clean up sessions left behind by a kill/crash/power loss
            // (normal exits clean up via OnExit; this is the backstop).
            try { FENVETIA.Core.Security.MediaVault.SweepStaleSessions(); } catch { }

            // Everything above runs before the StartupUri main window is created, so the theme and
            // limits are in place when it loads.
            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Clean up the media session before the process is gone.
            try { FENVETIA.Core.Security.MediaVault.CleanupSession(); } catch { }
            if (Logger.Enabled)
            {
                Logger.Log("----------------------------------------------------------------");
                Logger.Log($"FENVETIA APPLICATION EXITING - {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC");
                Logger.Log("================================================================");
            }

            base.OnExit(e);
        }
    }
}
