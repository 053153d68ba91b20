/*
 * Runs the built setup and its uninstaller end to end under mono, one fresh HOME per test, and
 * checks the results through the file system, the values.xml files of Mono's registry and the
 * command lines in /proc. Start launches a program with HOME and PATH set and records it, and Run
 * waits for it and returns the exit code and stderr. The window tests find dialogs by title with
 * xdotool, send keys to them, and read a dialog's text from the clipboard after ctrl+c. Dispose
 * kills every recorded process and anything whose command line mentions the HOME, then deletes
 * that HOME.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace LocalGramSetup.Tests
{
    // Each test runs the built setup under mono as a user does, with stubs/ on PATH and a HOME of
    // its own: Mono keeps the registry in $HOME/.mono/registry and LocalAppData in $HOME/.local/share.
    // The window tests need a display (the README runs the tests under xvfb-run).
    public sealed class SetupTests : IDisposable
    {
        /// <summary>
        /// Both values come from assembly metadata attributes; Metadata throws unless exactly one
        /// attribute has the key.
        /// </summary>
        private static readonly string SetupExe = Metadata("SetupExe");
        private static readonly string Stubs = Metadata("Stubs");
        /// <summary>
        /// Written as relative folder paths because RegistryValue joins them under
        /// .mono/registry/CurrentUser in the test's HOME.
        /// </summary>
        private const string UninstallKey = "software/microsoft/windows/currentversion/uninstall/localgram";
        private const string RunKey = "software/microsoft/windows/currentversion/run";

        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own HOME folder.
        /// </summary>
        private readonly string _home = Path.Combine(Path.GetTempPath(), "localgram-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every process from Start is kept here so that Dispose can kill the ones still running.
        /// </summary>
        private readonly List<Process> _started = new List<Process>();

        /// <summary>
        /// The install folder lies inside HOME, so removing HOME in Dispose also removes it.
        /// </summary>
        private string Install { get { return Path.Combine(_home, "inst"); } }
        private string Uninstaller { get { return Path.Combine(Install, "uninstall.exe"); } }
        private string LocalAppData { get { return Path.Combine(_home, ".local", "share"); } }

        [Fact]
        public void SilentInstallUnpacksRegistersAndAppliesAutostart()
        {
            // Item1 of Run's result is the exit code, and 0 means success.
            Assert.Equal(0, Run(SetupExe, "--silent", "--dir=" + Install, "--no-desktop", "--autostart").Item1);
            foreach (string file in new[] { "LocalGram.exe", "server/index.js", "version.json", "uninstall.exe" })
                Assert.True(File.Exists(Path.Combine(Install, file)), file);
            Assert.True(Directory.Exists(Path.Combine(Install, "data")));
            Assert.Equal(Install, RegistryValue(UninstallKey, "InstallLocation"));
            Assert.Equal("2.4.1", RegistryValue(UninstallKey, "DisplayVersion"));
            Assert.Equal("\"" + Uninstaller + "\" --uninstall --silent", RegistryValue(UninstallKey, "QuietUninstallString"));
            Assert.Equal("\"" + Path.Combine(Install, "LocalGram.exe") + "\" --no-window", RegistryValue(RunKey, "LocalGram"));

            // A reinstall without --autostart must remove the Run value, so autostart is set again
            // on every install, not only added.
            Assert.Equal(0, Run(SetupExe, "--silent", "--dir=" + Install).Item1);
            Assert.Null(RegistryValue(RunKey, "LocalGram"));
        }

        [Fact]
        public void SetupWindowInstallsIntoTheDefaultFolderAndLaunchesTheApp()
        {
            // With no --dir the setup uses LocalAppData/Programs/LocalGram.
            string folder = Path.Combine(LocalAppData, "Programs", "LocalGram");
            string app = Path.Combine(folder, "LocalGram.exe");
            Process setup = Start(SetupExe);
            Press(Window("^SpaceGram setup$"), "Return");

            // The app runs under mono, so its path appears as an argument in its /proc command
            // line, which ProcessesWith matches.
            Assert.True(WaitFor(() => ProcessesWith(app).Any()), "the app was not started");
            Assert.True(File.Exists(Path.Combine(folder, "uninstall.exe")));
            Assert.Equal(folder, RegistryValue(UninstallKey, "InstallLocation"));

            // A second install while the app runs fails and says why.
            setup.Kill();
            // Wait until no visible SpaceGram window is left, so that Window cannot pick up the
            // killed setup's window.
            Assert.True(WaitFor(() => Tool("xdotool", "search --onlyvisible --name SpaceGram").Length == 0));
            Start(SetupExe);
            Press(Window("^SpaceGram setup$"), "Return");
            // ctrl+c copies the error dialog's text, and xclip reads it back after a short pause.
            Press(Window("^SpaceGram$"), "ctrl+c");
            Thread.Sleep(500);
            Assert.Contains("running from this very folder", Tool("xclip", "-o -selection clipboard"));
        }

        [Fact]
        public void PayloadTrailerAndEntriesAreChecked()
        {
            byte[] image = File.ReadAllBytes(SetupExe);
            // The image ends with the payload, an 8-byte length and a 4-byte marker. For example,
            // with a 1000-byte image and length 300, the length is read from bytes 988 to 995, and
            // bare keeps the first 688 bytes.
            long length = BitConverter.ToInt64(image, image.Length - 12);
            byte[] bare = image.Take(image.Length - 12 - (int)length).ToArray();

            // Without any trailer or marker the setup must exit with 1.
            Assert.Equal(1, Run(Carrying("bare", bare), "--silent", "--dir=" + Install).Item1);
            // A length of long.MaxValue, more than the file holds, must be refused before anything
            // is unpacked.
            byte[] damaged = bare.Concat(new byte[100]).Concat(BitConverter.GetBytes(long.MaxValue)).ToArray();
            Assert.Equal(1, Run(Carrying("damaged", damaged, "LGPK"), "--silent", "--dir=" + Install).Item1);
            Assert.False(File.Exists(Path.Combine(Install, "LocalGram.exe")));

            MemoryStream zip = new MemoryStream();
            // leaveOpen is true so that the stream can still be read after the archive is
            // disposed, which writes the central directory.
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                // Install is _home/inst, so an entry named ../escaped.txt would land directly in
                // _home.
                foreach (string name in new[] { "../escaped.txt", "LocalGram.exe" })
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(name);
            }
            byte[] walking = bare.Concat(zip.ToArray()).Concat(BitConverter.GetBytes(zip.Length)).ToArray();
            // The install still succeeds; only the entry that climbs out of the folder must be
            // skipped.
            Assert.Equal(0, Run(Carrying("walking", walking, "LGPK"), "--silent", "--dir=" + Install).Item1);
            Assert.True(File.Exists(Path.Combine(Install, "LocalGram.exe")));
            Assert.False(File.Exists(Path.Combine(_home, "escaped.txt")));
        }

        [Fact]
        public void SilentUninstallKeepsTheDataAndRemovesOnlyItsOwnEntries()
        {
            InstallWithData("--autostart");
            // A folder the user made inside the install must survive the uninstall.
            Directory.CreateDirectory(Path.Combine(Install, "mine"));
            File.WriteAllText(Path.Combine(Install, "mine", "notes.txt"), "the user's own");

            Assert.Equal(0, Run(Uninstaller, "--silent").Item1);
            // The data is moved into one new subfolder of data-kept, and Single asserts that there
            // is exactly one.
            string[] kept = Directory.GetDirectories(Path.Combine(LocalAppData, "LocalGram", "data-kept"));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(kept.Single(), "messages.txt")));
            Assert.Null(RegistryValue(UninstallKey, "InstallLocation"));
            Assert.Null(RegistryValue(RunKey, "LocalGram"));
            // Polled because the program's files may be removed after the uninstaller has already
            // returned.
            Assert.True(WaitFor(() => !Directory.Exists(Path.Combine(Install, "server")) && !File.Exists(Uninstaller)),
                "the program's files were not removed");
            Assert.True(File.Exists(Path.Combine(Install, "mine", "notes.txt")));
        }

        [Fact]
        public void SilentUninstallWithWipeDataKeepsNothingAndRemovesTheFolder()
        {
            InstallWithData();
            // A later install, whose folder name is not ASCII, takes the registry entry.
            string other = Path.Combine(_home, "Zoë");
            // The later install takes over the uninstall entry, so the next uninstall runs from a
            // folder the registry no longer names.
            Assert.Equal(0, Run(SetupExe, "--silent", "--dir=" + other).Item1);
            Assert.Equal(0, Run(Uninstaller, "--silent", "--wipe-data").Item1);
            Assert.True(WaitFor(() => !Directory.Exists(Install)), "the folder stayed");
            Assert.False(Directory.Exists(Path.Combine(LocalAppData, "LocalGram", "data-kept")));
            // Uninstalling the first install must leave the entry that belongs to the other
            // install.
            Assert.Equal(other, RegistryValue(UninstallKey, "InstallLocation"));

            Assert.Equal(0, Run(Path.Combine(other, "uninstall.exe"), "--silent", "--wipe-data").Item1);
            Assert.True(WaitFor(() => !Directory.Exists(other)), "the folder named in the registry stayed");
        }

        [Fact]
        public void UninstallRefusesAFolderThatIsNotAnInstall()
        {
            InstallWithData();
            // Without server/index.js the folder no longer passes the uninstaller's check for an
            // install.
            File.Delete(Path.Combine(Install, "server", "index.js"));

            Tuple<int, string> result = Run(Uninstaller, "--uninstall", "--silent");
            Assert.Equal(1, result.Item1);
            Assert.Contains("does not look like a SpaceGram install", result.Item2);
            // Give any delayed deletion time to happen before checking that nothing was removed.
            Thread.Sleep(2000);
            Assert.True(File.Exists(Path.Combine(Install, "data", "messages.txt")));
            Assert.True(File.Exists(Uninstaller));
            Assert.Equal(Install, RegistryValue(UninstallKey, "InstallLocation"));
        }

        [Fact]
        public void UninstallDialogCancelsOnEscapeAndKeepsTheDataOnEnter()
        {
            InstallWithData();
            Process cancelled = Start(Uninstaller);
            Press(Window("^SpaceGram$"), "Escape");
            // Escape must end the uninstaller without changing the data or the registry.
            Assert.True(cancelled.WaitForExit(20000));
            Assert.True(File.Exists(Path.Combine(Install, "data", "messages.txt")));
            Assert.Equal(Install, RegistryValue(UninstallKey, "InstallLocation"));

            Process removal = Start(Uninstaller);
            Press(Window("^SpaceGram$"), "Return");
            string keptRoot = Path.Combine(LocalAppData, "LocalGram", "data-kept");
            Assert.True(WaitFor(() => Directory.Exists(keptRoot)), "the data was not parked");
            // Once the data is parked, a second SpaceGram dialog appears whose text names the kept
            // folder.
            string note = Window("^SpaceGram$");
            Press(note, "ctrl+c");
            Thread.Sleep(500);
            Assert.Contains(Directory.GetDirectories(keptRoot).Single(), Tool("xclip", "-o -selection clipboard"));
            Press(note, "Return");
            Assert.True(removal.WaitForExit(20000));
            Assert.True(WaitFor(() => !Directory.Exists(Install)), "the folder stayed");
        }

        [Fact]
        public void RunningAppBlocksAReinstallAndIsStoppedByTheUninstall()
        {
            InstallWithData();
            // A version marker that the setup never writes, used to show that the refused
            // reinstall left the files alone.
            File.WriteAllText(Path.Combine(Install, "version.json"), "{ \"version\": \"mine\" }");
            // The app sleeps until it is killed, so it stays visible to the setup's process
            // lookup.
            Process app = Start(Path.Combine(Install, "LocalGram.exe"));

            Assert.Equal(1, Run(SetupExe, "--silent", "--dir=" + Install).Item1);
            Assert.Contains("mine", File.ReadAllText(Path.Combine(Install, "version.json")));

            Assert.Equal(0, Run(Uninstaller, "--silent").Item1);
            // The uninstall must stop the running app, and it must have exited within 5 seconds.
            Assert.True(app.WaitForExit(5000), "the app still runs");
            Assert.True(WaitFor(() => !Directory.Exists(Install)), "the folder stayed");
        }

        [Fact]
        public void UninstallClosesTheAppWindowsNamedInTheLauncherLog()
        {
            InstallWithData();
            // The log names port 48123, and the browser's --user-data-dir ends in window-48123,
            // which ties that process to the logged window.
            File.WriteAllText(Path.Combine(Install, "data", "launcher.log"), "window on http://127.0.0.1:48123/\n");
            string browser = Path.Combine(_home, "browser", "chrome.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(browser));
            // A copy of the app named chrome.exe keeps running, so the uninstaller finds a live
            // process by that name.
            File.Copy(Path.Combine(Install, "LocalGram.exe"), browser);
            Start(browser, "--user-data-dir=" + Path.Combine(LocalAppData, "LocalGram", "window-48123"));

            Assert.Equal(0, Run(Uninstaller, "--silent").Item1);
            // The setup log must report exactly one window process being closed.
            Assert.Contains("closing 1 window processes", File.ReadAllText(Path.Combine(LocalAppData, "LocalGram", "setup.log")));
        }

        public void Dispose()
        {
            foreach (Process p in _started)
            {
                // InvalidOperationException is swallowed for processes that are already gone.
                try { if (!p.HasExited) p.Kill(); } catch (InvalidOperationException) { }
            }
            // What the setup launched runs from the test's HOME.
            foreach (int pid in ProcessesWith(_home))
            {
                try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { } catch (InvalidOperationException) { }
            }
            // Waits up to 20 seconds for everything to exit and ignores the result; a failed
            // delete is swallowed as well.
            WaitFor(() => _started.All(p => p.HasExited) && !ProcessesWith(_home).Any());
            try { Directory.Delete(_home, true); } catch (IOException) { }
        }

        private static string Metadata(string key)
        {
            return typeof(SetupTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;
        }

        private void InstallWithData(params string[] flags)
        {
            // Extra flags are added after --silent and --dir.
            Assert.Equal(0, Run(SetupExe, new[] { "--silent", "--dir=" + Install }.Concat(flags).ToArray()).Item1);
            File.WriteAllText(Path.Combine(Install, "data", "messages.txt"), "hello");
        }

        // A copy of the setup made of the given parts, in a folder of its own.
        private string Carrying(string folder, byte[] image, string marker = "")
        {
            string exe = Path.Combine(_home, folder, "LocalGramSetup.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            // The default empty marker adds no bytes, so the copy then has no marker at all.
            File.WriteAllBytes(exe, image.Concat(Encoding.ASCII.GetBytes(marker)).ToArray());
            return exe;
        }

        private Process Start(string exe, params string[] args)
        {
            // Every argument is wrapped in double quotes so that paths with spaces stay single
            // arguments.
            ProcessStartInfo info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                WorkingDirectory = Path.GetTempPath()
            };
            // HOME moves Mono's registry and LocalAppData into the test folder, and PATH puts the
            // stubs first so their programs are found before any others.
            info.EnvironmentVariables["HOME"] = _home;
            info.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            Process process = Process.Start(info);
            _started.Add(process);
            return process;
        }

        // Exit code and stderr; stderr is read until the uninstaller's delete script lets it go too.
        private Tuple<int, string> Run(string exe, params string[] args)
        {
            Process process = Start(exe, args);
            // A run has up to 60 seconds to finish, and stderr is read only after it exits.
            Assert.True(process.WaitForExit(60000), exe + " did not finish");
            return Tuple.Create(process.ExitCode, process.StandardError.ReadToEnd());
        }

        private string RegistryValue(string key, string name)
        {
            string values = Path.Combine(_home, ".mono", "registry", "CurrentUser", key, "values.xml");
            // A missing values.xml means the key is absent, and that reads as null just like a
            // missing value.
            if (!File.Exists(values)) return null;
            // Picks the first value element whose name attribute matches.
            XElement value = XDocument.Load(values).Root.Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name);
            return value == null ? null : value.Value;
        }

        private static IEnumerable<int> ProcessesWith(string text)
        {
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                string cmdline;
                // A process that ends between the listing and the read is skipped.
                try { cmdline = File.ReadAllText(Path.Combine(dir, "cmdline")); }
                catch (IOException) { continue; }
                // Non-numeric entries such as /proc/self are skipped. The arguments in cmdline are
                // separated by NUL bytes, and Contains matches across them.
                if (int.TryParse(Path.GetFileName(dir), out pid) && cmdline.Contains(text)) yield return pid;
            }
        }

        private static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            // Checks every 200 ms until the deadline, then once more, so a condition that becomes
            // true right at the deadline still counts.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
                if (condition()) return true;
            return condition();
        }

        private static string Window(string title)
        {
            string id = null;
            // Keeps the first line of xdotool's output; an empty line means no window yet, so
            // polling goes on.
            Assert.True(WaitFor(() => (id = Tool("xdotool", "search --onlyvisible --name \"" + title + "\"").Split('\n')[0]).Length > 0),
                "no window " + title);
            return id;
        }

        private static void Press(string window, string key)
        {
            // The pause gives a newly shown window time to accept focus before the key is sent.
            Thread.Sleep(500);
            Tool("xdotool", "windowfocus " + window);
            Tool("xdotool", "key " + key);
        }

        private static string Tool(string file, string args)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Stdout is read to the end before WaitForExit so that a full pipe cannot block
                // the tool.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Trim();
            }
        }
    }
}
