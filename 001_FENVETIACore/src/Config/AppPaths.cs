/*
 * Resolves where settings and data live: either the usual per-user system folders or a sandbox
 * folder for isolated runs. Startup calls TryInitFromArgs, which takes the folder from a
 * command-line option or an environment variable and passes it to UseSandbox. After that, AppData,
 * LocalAppData and RegistryKey point into that folder. The sandbox root is one static field shared
 * by all callers, so it must be set before other code reads these paths.
 */
namespace FENVETIA.Core.Config
{
    using System.IO;

    public static class AppPaths
    {
        /// <summary>
        /// Full path of the sandbox root, or null in normal mode; only UseSandbox sets it.
        /// </summary>
        private static string? _sandbox;
        public static bool IsSandbox => _sandbox != null;

        public static string SandboxRoot => _sandbox ?? "";

        public static string AppData
        {
            get
            {
                if (_sandbox == null)
                    return System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                return Path.Combine(_sandbox, "Roaming");
            }
        }

        public static string LocalAppData
        {
            get
            {
                if (_sandbox == null)
                    return System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(_sandbox, "Local");
            }
        }

        public static string RegistryKey(string normalKeyPath)
        {
            if (_sandbox == null) return normalKeyPath;
            // Strips a leading "Software\" (9 characters), so @"Software\Foo" becomes "Foo" and
            // lands under the sandbox key; any other path is nested whole.
            string sub = normalKeyPath.StartsWith(@"Software\", System.StringComparison.OrdinalIgnoreCase)
                ? normalKeyPath.Substring(9)
                : normalKeyPath;
            return @"Software\Dratano_Sandbox\" + sub;
        }

        public static void UseSandbox(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) throw new System.ArgumentException("Sandbox folder required", nameof(folder));
            // Trims blanks and surrounding quotes so a pasted quoted path works; both subfolders
            // exist before the root is published, and a failure here leaves the old root
            // unchanged.
            string full = Path.GetFullPath(folder.Trim().Trim('"'));
            Directory.CreateDirectory(Path.Combine(full, "Roaming"));
            Directory.CreateDirectory(Path.Combine(full, "Local"));
            _sandbox = full;
        }

        public static bool TryInitFromArgs(string[] args)
        {
            string? dir = null;
            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string a = args[i] ?? "";
                    if (a.StartsWith("--sandbox=", System.StringComparison.OrdinalIgnoreCase))
                    {
                        dir = a.Substring("--sandbox=".Length);
                        break;
                    }
                    // A bare --sandbox as the last argument has no value and is skipped; the first
                    // usable option wins.
                    if (string.Equals(a, "--sandbox", System.StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    {
                        dir = args[i + 1];
                        break;
                    }
                }
            }

            // An empty value, as in "--sandbox=", falls through to the environment variable.
            if (string.IsNullOrWhiteSpace(dir))
                dir = System.Environment.GetEnvironmentVariable("DRATANO_SANDBOX");

            // Returning false keeps any sandbox chosen by an earlier call.
            if (string.IsNullOrWhiteSpace(dir)) return false;
            UseSandbox(dir);
            return true;
        }
    }
}
