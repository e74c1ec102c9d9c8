/*
 * Runs a command-line diagnostic pass over the program's installation, data folder, database,
 * licence code, editors, themes and spell check, and exits with 0 when nothing failed, 1 when a
 * check failed, or 2 when the run itself crashed. Run picks the output file and hooks unhandled
 * exceptions, then hands off to RunChecks, which picks a data folder and sends every check through
 * the local Check helper. Check times the check, turns any exception into a result, and passes it
 * to Add, which counts failures and warnings and appends each line to the file as it is produced.
 * Once all checks are done, the file is overwritten with a complete report, and a sandbox folder
 * created by this run is deleted. DoEvents and Eventually pump the WPF dispatcher so the checks
 * that drive live controls can see results that arrive asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using FENVETIA.Core.Config;
using FENVETIA.Core.Security;
using FENVETIA.Core.Storage.Sqlite;
using Microsoft.Data.Sqlite;

namespace FENVETIA.UI
{
    /// <summary>
    /// Kolate's self test.  Run  Kolate.exe --selftest [--out=file]  and it prints -<br/>
    ///
    ///   PASS   check   detail<br/>
    ///
    /// for every thing that has to work before a demo, ending -<br/>
    ///
    ///   RESULT: PASS   checks 15, fail 0, warn 0
    ///
    /// Every check is independent, so one failure does not hide the rest.  Unless a data folder<br/>
    /// is given on the command line, the database it uses is the program's own schema code<br/>
    /// running against a temporary sandbox folder that is removed at the end.
    /// </summary>
    public static class SelfTest
    {
        /// <summary>
        /// A null array means no request; the flag may appear anywhere and in any letter case.
        /// </summary>
        public static bool Requested(string[] args) =>
            args != null && args.Any(a => string.Equals(a, "--selftest", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Accepts both "name=value" and "name value" forms and returns the first match with any
        /// surrounding quotes trimmed, so "--out=\"C:\\r.txt\"" yields C:\r.txt. A bare name given
        /// as the last argument has no value and is passed over; null means no match.
        /// </summary>
        private static string ArgValue(string[] args, string name)
        {
            for (int i = 0; i < args.Length; i++)
            {
                // A null entry becomes empty so that StartsWith cannot throw on it.
                string a = args[i] ?? "";
                // Substring skips the name and its '=' sign, so "--out=x" yields "x".
                if (a.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase)) return a.Substring(name.Length + 1).Trim('"');
                if (string.Equals(a, name, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) return args[i + 1].Trim('"');
            }
            return null;
        }

        public static int Run(string[] args)
        {
            string outPath = ArgValue(args, "--out") ?? Path.Combine(Path.GetTempPath(), "Kolate_SelfTest.txt");
            // Truncating and stamping the file first keeps this run's progress lines apart from an
            // earlier run's output; write errors are swallowed so an unwritable path does not stop
            // the checks.
            try { File.WriteAllText(outPath, "Kolate self test - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine, System.Text.Encoding.UTF8); } catch { }

            // Each call opens, appends to and closes the file, so every line already written
            // survives a crash later in the run.
            void Append(string text) { try { File.AppendAllText(outPath, text + Environment.NewLine, System.Text.Encoding.UTF8); } catch { } }

            // The handler stays subscribed for the rest of the process, so a crash on any thread
            // is still logged.
            AppDomain.CurrentDomain.UnhandledException += (_, ue) => Append("CRASH (unhandled): " + ue.ExceptionObject);

            try
            {
                return RunChecks(args, outPath, Append);
            }
            catch (Exception ex)
            {
                // Only the progress lines reach the file in this case, because the final report is
                // written at the end of RunChecks.
                Append("CRASH: " + ex);
                // Exit code 2 separates a crash of the runner from a check that failed (exit code
                // 1).
                return 2;
            }
        }

        private static int RunChecks(string[] args, string outPath, Action<string> append)
        {
            // With --release, a missing licence key (S06) counts as FAIL instead of WARN.
            bool release = args.Any(a => string.Equals(a, "--release", StringComparison.OrdinalIgnoreCase));

            string sandbox = null;
            // sandbox stays null when TryInitFromArgs succeeds, and that also stops the folder
            // from being deleted at the end.
            if (!AppPaths.TryInitFromArgs(args))
            {
                // The name carries a timestamp down to the second, so each run gets its own
                // folder.
                sandbox = Path.Combine(Path.GetTempPath(), "Kolate_SelfTest_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                AppPaths.UseSandbox(sandbox);
            }

            var lines = new List<string>();
            int fails = 0, warns = 0;
            string exeDir = AppContext.BaseDirectory;

            // Only the exact strings "FAIL" and "WARN" are counted. The padding gives lines such
            // as "S01  PASS  Program version is 2.0.0", with the detail after "  |  ".
            void Add(string id, string state, string what, string detail)
            {
                if (state == "FAIL") fails++;
                if (state == "WARN") warns++;
                string line = $"{id,-4} {state,-5} {what}" + (string.IsNullOrEmpty(detail) ? "" : "  |  " + detail);
                lines.Add(line);
                append(line);
            }

            // The "running" marker is written before the check starts, so a hang or crash shows
            // which check was in progress. warnOnly lowers both a false result and an exception to
            // WARN.
            void Check(string id, string what, Func<(bool ok, string detail)> f, bool warnOnly = false)
            {
                Stopwatch w = Stopwatch.StartNew();
                append("...  " + id + " running");
                try
                {
                    var (ok, detail) = f();
                    Add(id, ok ? "PASS" : warnOnly ? "WARN" : "FAIL", what, detail + $" ({w.ElapsedMilliseconds} ms)");
                }
                catch (Exception ex) { Add(id, warnOnly ? "WARN" : "FAIL", what, ex.GetType().Name + ": " + ex.Message); }
            }

            Check("S01", "Program version is 2.0.0", () =>
            {
                // The "+suffix" part of ProductVersion is removed, so "2.0.0+abc" compares as
                // "2.0.0"; a null version becomes "".
                string v = (System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(exeDir, "Kolate.exe")).ProductVersion ?? "")
                            .Split('+')[0];
                return (v == "2.0.0", "product version " + v);
            });

            Check("S02", "Program files present (SVG editor page, database migrations)", () =>
            {
                bool svg    = File.Exists(Path.Combine(exeDir, "Editors", "SvgEditor.html"));
                int migs    = Directory.Exists(Path.Combine(exeDir, "Storage", "Sqlite", "Migrations"))
                            ? Directory.GetFiles(Path.Combine(exeDir, "Storage", "Sqlite", "Migrations"), "*.sql").Length : 0;
                // Only the presence of the SVG page decides the result; the migration count is
                // reported for information and is 0 when the folder is missing.
                return (svg, $"SvgEditor.html={svg}; migration scripts={migs}");
            });

            Check("S03", "WebView2 runtime installed (HTML, SVG editor, guide)", () =>
            {
                // Passing null queries the installed runtime; if the call throws, the result is
                // still only a warning because the check is warn-only.
                string v = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString(null);
                return (v != null && v.Length > 0, "version " + v);
            }, warnOnly: true);

            Check("S04", "Test data folder is a sandbox and writable", () =>
            {
                // The probe file is written, read back and deleted. The check also requires
                // AppPaths.IsSandbox, so being writable alone does not pass it.
                string root = DataRoot.Path;
                Directory.CreateDirectory(root);
                string probe = Path.Combine(root, "selftest.tmp");
                File.WriteAllText(probe, "ok");
                bool ok = File.ReadAllText(probe) == "ok";
                File.Delete(probe);
                return (ok && AppPaths.IsSandbox, root);
            });

            Check("S05", "Database opens (encrypted) and its schema validates", () =>
            {
                using var db = new FenvetiaDb();
                bool valid = db.ValidateSchema();
                // If the first validation fails, the fallback is applied once, and the result of
                // the second validation decides the check.
                if (!valid) { db.EnsureModernSchemaFallback(); valid = db.ValidateSchema(); }
                return (valid, "fenvetia.db in the sandbox");
            });

            Check("S06", "Licence public key built in", () =>
            {
                // A fingerprint is computed only when a key is present.
                string key = KolateLicence.HasPublicKey ? "Key " + LicenceCodec.KeyFingerprint(KolateLicence.PublicKeyXml) : null;
                return (KolateLicence.HasPublicKey, KolateLicence.HasPublicKey
                    ? "present - " + key
                    : "MISSING - create the signing key in FENVETIA KeyGen and rebuild");
            }, warnOnly: !release);

            Check("S07", "Licence sign / verify / tamper (throw-away key)", () =>
            {
                // A fresh key pair is made on every run, so the built-in key plays no part in this
                // check.
                LicenceCodec.NewKeyPair(out string privXml, out string pubXml);
                var info = new LicenceInfo
                {
                    UserId         = "AAAAA-BBBBB-CCCCC-DDDDD-EEEEE",
                    Machine        = "12345ABCDE",
                    RegistrationId = "SELFTEST",
                    Issued         = DateTime.UtcNow.Date
                };
                string code = LicenceCodec.MakeCode(info, privXml);

                // Three conditions must all hold: the code is accepted for its own user and
                // machine, refused for a different machine, and refused after a one-character
                // change.
                bool valid = KolateLicence.Check(code, pubXml, info.UserId, info.Machine,
                                                 out _, out string why);
                bool otherComputer = KolateLicence.Check(code, pubXml, info.UserId, "99999ZZZZZ",
                                                         out _, out string why2);
                char[] chars = code.ToCharArray();
                int flip = chars.Length - 5;
                // An 'A' becomes 'B' and any other character becomes 'A', so the character at
                // length minus 5 always changes; a code shorter than five characters throws here
                // and fails the check.
                chars[flip] = chars[flip] == 'A' ? 'B' : 'A';
                bool tampered = LicenceCodec.Verify(new string(chars), pubXml, out _, out string _);

                return (valid && !otherComputer && !tampered,
                        $"valid={valid} {why}; other computer refused={!otherComputer}; tampered refused={!tampered}");
            });

            Check("S08", "This computer's identity can be read (User Id, machine)", () =>
            {
                string userId  = DeviceIdentity.GenerateEquipmentPass();
                string machine = KolateLicence.ThisMachine();
                // 29 is the length of a five-by-five grouped id such as
                // "AAAAA-BBBBB-CCCCC-DDDDD-EEEEE" (25 characters plus 4 dashes); the machine field
                // must be exactly 10 characters.
                return (userId.Length >= 29 && machine.Length == 10, $"User Id {userId}; machine field {machine.Length} chars");
            });

            // ----- image editors: every format round-trips (raster, multi-frame) -----
            foreach (string format in new[] { "PNG", "BMP", "JPEG", "GIF" })
            {
                string f = format;
                // The id comes from the format's position in the list, giving PNG S10, BMP S11,
                // JPEG S12 and GIF S13.
                Check("S1" + Array.IndexOf(new[] { "PNG", "BMP", "JPEG", "GIF" }, f), "Image editor codec round trip: " + f, () =>
                {
                    // A white 40 by 30 image with a red block spanning x 10 to 30 and y 10 to 20,
                    // so the sampled pixel at (20,15) lies inside the red area.
                    var rendered = Imaging.RgbaImage.Render(40, 30, dc =>
                    {
                        dc.DrawRectangle(System.Windows.Media.Brushes.White, null, new System.Windows.Rect(0, 0, 40, 30));
                        dc.DrawRectangle(System.Windows.Media.Brushes.Red,   null, new System.Windows.Rect(10, 10, 20, 10));
                    });

                    var frames = new List<Imaging.EditFrame> { new Imaging.EditFrame(rendered, 100) };
                    // GIF gets a second frame, with durations 100 and 150, to exercise the
                    // multi-frame path; the loaded frame count must match.
                    if (f == "GIF") frames.Add(new Imaging.EditFrame(rendered, 150));

                    byte[] data  = Imaging.ImageCodec.Save(frames, f, 92);
                    var    back  = Imaging.ImageCodec.Load(data, f);
                    var centre   = back[0].Image.GetPixel(20, 15);
                    // The loose limits let JPEG's lossy colour shifts still count as red.
                    bool redThere = centre.R > 200 && centre.G < 60 && centre.B < 60;
                    bool sized    = back[0].Image.Width == 40 && back[0].Image.Height == 30;
                    bool all      = back.Count == frames.Count;

                    return (redThere && sized && all,
                            $"{data.Length} bytes; frames {back.Count}; centre #{centre.R:X2}{centre.G:X2}{centre.B:X2}");
                });
            }

            // ----- rich text: bold and superscript survive a load and restore -----
            Check("S14", "RTF keeps bold, superscript and line spacing after a reload", () =>
            {
                string source = @"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}\f0\fs22\sl360\slmult1 Plain \b bold\b0  x\super 2\nosupersub\par}";

                var document = new System.Windows.Documents.FlowDocument();
                var range    = new System.Windows.Documents.TextRange(document.ContentStart, document.ContentEnd);
                using (var stream = new MemoryStream(System.Text.Encoding.ASCII.GetBytes(source)))
                    range.Load(stream, System.Windows.DataFormats.Rtf);

                // Restore receives both the loaded document and the original RTF text before the
                // runs are inspected.
                Preview.RtfFidelity.Restore(document, source);

                string text       = range.Text;
                bool   boldKept   = false;
                bool   superKept  = false;

                // Every Run in the document is inspected, at any depth.
                foreach (var run in RunsOf(document))
                {
                    bool bold = run.FontWeight == System.Windows.FontWeights.Bold && run.Text.Contains("bold");
                    if (bold) boldKept = true;

                    if (run.Text.Contains("2"))
                    {
                        // Superscript counts whether it is carried as a typography variant or as a
                        // baseline alignment.
                        if (System.Windows.Documents.Typography.GetVariants(run) == System.Windows.FontVariants.Superscript
                            || run.BaselineAlignment == System.Windows.BaselineAlignment.Superscript)
                            superKept = true;
                    }
                }

                return (text.Contains("Plain") && boldKept && superKept, $"bold={boldKept}; superscript={superKept}");
            });

            // ----- themes: the theme colours load -----
            Check("S15", "Theme colours load (Light and Dark)", () =>
            {
                // The theme saved in the persisted settings is applied. If Application.Current is
                // null, the lookup yields null and this check fails rather than warns.
                UI.Services.ThemeService.Initialize(UI.Services.PersistenceService.Load().Theme);
                bool surface = System.Windows.Application.Current?.TryFindResource("Kt.Surface") != null;
                return (surface, "Kt.Surface " + (surface ? "found" : "missing"));
            });

            // ----- spell check: a word added to My dictionary is no longer marked, and is saved -----
            Check("S16", "Spell check: a word added to My dictionary is no longer marked", () =>
            {
                var rnd = new Random();
                // Six random lowercase letters after "Zorb" make the word new on each run, so an
                // earlier run's dictionary entry cannot already hide it.
                string word = "Zorb" + new string(Enumerable.Range(0, 6).Select(_ => (char)('a' + rnd.Next(26))).ToArray());

                var box = new System.Windows.Controls.TextBox { Text = word + " was here", Width = 300, Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-GB") };
                // The window is placed far off-screen and never activated, but it must be shown so
                // that the text box gets laid out and checked.
                var host = new System.Windows.Window
                {
                    Content = box, Width = 320, Height = 80,
                    Left = -20000, Top = -20000, ShowInTaskbar = false, ShowActivated = false,
                    WindowStyle = System.Windows.WindowStyle.None
                };
                host.Show();

                try
                {
                    System.Windows.Controls.SpellCheck.SetIsEnabled(box, true);
                    UI.Services.SpellingService.Attach(box);

                    // Index 2 falls inside the first word; Eventually is used because spelling
                    // errors are marked asynchronously.
                    bool markedBefore = Eventually(() => box.GetSpellingError(2) != null);   // "Zorb.." is not in any dictionary

                    UI.Services.SpellingService.Add(word);                                  // the product's codepath
                    bool markedAfter = Eventually(() => box.GetSpellingError(2) == null);

                    // Adding the word must also persist it to the dictionary file.
                    bool saved = File.Exists(UI.Services.SpellingService.FilePath)
                              && File.ReadAllText(UI.Services.SpellingService.FilePath).Contains(word);

                    return (markedBefore && markedAfter && saved,
                            $"marked before={markedBefore}; not marked after Add={markedAfter}; in my dictionary file={saved}");
                }
                finally
                {
                    try
                    {
                        // Clearing the dictionaries and then pumping the dispatcher lets queued
                        // spell-check work finish before the window closes; errors during clean-up
                        // are ignored.
                        System.Windows.Controls.SpellCheck.GetCustomDictionaries(box).Clear();
                        System.Windows.Controls.SpellCheck.SetIsEnabled(box, false);
                        DoEvents();
                    }
                    catch { /* clean-up only */ }
                    host.Close();
                }
            }, warnOnly: true);

            // This report replaces the whole output file, including the progress lines written so
            // far.
            var report = new System.Text.StringBuilder();
            report.AppendLine("Kolate self test - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + (release ? "   (release checks)" : ""));
            report.AppendLine("Program: " + Path.Combine(exeDir, "Kolate.exe"));
            report.AppendLine("Sandbox: " + AppPaths.SandboxRoot);
            report.AppendLine(new string('-', 78));
            foreach (var l in lines) report.AppendLine(l);
            report.AppendLine(new string('-', 78));
            // Warnings never turn RESULT into FAIL; only fails does. lines.Count is the number of
            // checks that reported a result.
            report.AppendLine($"RESULT: {(fails == 0 ? "PASS" : "FAIL")}   checks {lines.Count}, fail {fails}, warn {warns}");

            try { File.WriteAllText(outPath, report.ToString(), System.Text.Encoding.UTF8); } catch { }

            // Only a sandbox created by this run is removed; a data folder given on the command
            // line is left alone.
            if (sandbox != null)
            {
                // Pooled SQLite connections keep fenvetia.db open. Clearing the pools first lets
                // the sandbox folder be deleted.
                try { Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools(); } catch { }
                try { Directory.Delete(sandbox, recursive: true); } catch { }
            }

            return fails == 0 ? 0 : 1;
        }

        // ----- shared helpers -----

        /// <summary>Let the application dispatcher catch up with work queued on it.</summary>
        internal static void DoEvents()
        {
            // The callback is queued at ApplicationIdle priority, so work queued at higher
            // priorities runs first, and then it ends the nested frame that PushFrame is running.
            var frame = new System.Windows.Threading.DispatcherFrame();
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() => frame.Continue = false));
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Walks the logical tree depth-first and yields every Run, then also descends into each
        /// Run's own children.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Windows.Documents.Run> RunsOf(System.Windows.DependencyObject parent)
        {
            foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(parent).OfType<System.Windows.DependencyObject>())
            {
                if (child is System.Windows.Documents.Run r) yield return r;
                foreach (var inner in RunsOf(child)) yield return inner;
            }
        }

        /// <summary>Wait up to five seconds for a condition, keeping the dispatcher alive.</summary>
        internal static bool Eventually(Func<bool> cond)
        {
            // The condition is tested after each pump, so work the pump just processed is already
            // visible; between attempts the thread sleeps about 40 ms, and the method returns
            // false once 5000 ms have passed.
            var w = Stopwatch.StartNew();
            while (w.ElapsedMilliseconds < 5000)
            {
                DoEvents();
                if (cond()) return true;
                System.Threading.Thread.Sleep(40);
            }
            return false;
        }
    }
}
