/*
 * Installs and removes a per-user copy of the app from one executable. Main picks a path from the
 * flags. The setup window and the silent install both call Install, which unpacks a zip appended
 * to this exe's own bytes. It then writes shortcuts, a copy of itself as uninstall.exe, an
 * uninstall entry under HKEY_CURRENT_USER and an optional autostart value. Uninstall reverses
 * that: it closes the app's windows and processes, optionally moves the data aside, and leaves
 * folder deletion to a hidden cmd script that waits for this process to exit. The language flag
 * must be set before any text is built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// The Windows installer for SpaceGram.
//
// The download is one small exe. Everything the app needs travels inside it
// as a zip and is unpacked into the folder the user picks, together with a
// private copy of Node, so the install is a plain folder that removes cleanly
// and leaves the user's PATH alone.
//
// Installed into that folder it also works as the uninstaller: launched again
// with --uninstall it asks, stops the app, keeps the data when asked to, drops
// the shortcuts and the registry entry and deletes its own folder.

namespace LocalGramSetup
{
    /// <summary>
    /// Program's own state is just the language flag and the log folder; everything else is read
    /// from disk, the registry or WMI at the moment it is needed.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// AppName names the exe, the LocalApplicationData subfolder, the value under Run and the
        /// uninstall key; ProductLabel is only what the user sees, in titles and shortcut names.
        /// </summary>
        private const string AppName = "LocalGram";
        private const string ProductLabel = "SpaceGram";

        // Only needed if version.json cannot be read from the payload.
        private const string FallbackVersion = "1.0";

        /// <summary>
        /// Lives under HKEY_CURRENT_USER, like every registry value this program writes, so its
        /// registry work needs no administrator rights.
        /// </summary>
        private const string UninstallKey =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppName;
        /// <summary>
        /// The per-user Run key: ApplyAutostart writes a value named AppName here, and Uninstall
        /// deletes that value only when it points into the folder being removed.
        /// </summary>
        private const string RunKey =
            @"Software\Microsoft\Windows\CurrentVersion\Run";
        // Payload length (8 bytes) followed by the four-byte marker.
        private const int PayloadTrailer = 12;
        // What the install puts into its folder; the uninstaller removes
        // these entries and nothing else.
        private static readonly string[] OwnEntries = {
            "LocalGram.exe", "LocalGram.ico", "uninstall.exe",
            "node.exe", "node-license.txt", "README.txt",
            "start-phone.cmd", "start-server.cmd", "start-public.cmd",
            "install.log", "version.json", "update.txt", ".update",
            "server", "public", "data"
        };
        /// <summary>
        /// Folder that holds install.log. It stays empty until Install resolves its target, so
        /// SetupLog calls made before that, such as the window's first status line on a first
        /// attempt, write nothing.
        /// </summary>
        private static string _logDir = "";

        // Nothing visible here: a setup that fails should at least leave a
        // trace next to the other diagnostics.
        private static void Trace(string message)
        {
            // Writes to LocalApplicationData\LocalGram\setup.log, outside the install folder, so
            // the uninstaller's trail survives that folder being deleted. Any failure, including
            // an unwritable profile, is swallowed so logging can never abort setup or removal.
            try
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName);
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "setup.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine);
            }
            catch { }
        }
        /// <summary>
        /// False by default, so every S call returns English until Main has checked the UI culture;
        /// a culture lookup that throws also leaves it English.
        /// </summary>
        private static bool _ru;

        // The two languages the messenger talks: English by default, Russian
        // when Windows itself is in Russian.
        private static string S(string en, string ru)
        {
            // The caller builds both strings whatever the language; only the choice between them
            // is made here.
            return _ru ? ru : en;
        }

        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                // Read once, before any window or message is created; any Russian UI culture gives
                // "ru", whatever its region.
                _ru = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru";
            }
            catch { }

            // Uninstall takes precedence over every install flag, so uninstall.exe started with no
            // arguments still uninstalls.
            if (UninstallRequested(args))
            {
                // An uninstaller that sits in an install removes that install; a copy elsewhere
                // removes the one the registry names.
                string dir = File.Exists(AppExe(ParentOfSelf())) ? ParentOfSelf() : InstallDirFromRegistry();
                // With no registry entry either, the exe's own folder is passed on. Uninstall then
                // refuses it unless it holds both LocalGram.exe and server\index.js.
                if (string.IsNullOrEmpty(dir)) dir = ParentOfSelf();

                // A silent uninstall keeps the data folder unless --wipe-data is given, which
                // matches the dialog, whose default button keeps data. The exit code is 1 with the
                // reason on stderr, and 0 otherwise.
                if (Has(args, "--silent") || Has(args, "/S"))
                {
                    string noteOut;
                    string failure = Uninstall(dir, !Has(args, "--wipe-data"), out noteOut);
                    if (failure != null)
                    {
                        try { Console.Error.WriteLine(failure); } catch { }
                        return 1;
                    }
                    return 0;
                }
                // Visual styles are enabled before the first message box is created, so the
                // dialogs use the themed look.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ConfirmUninstall(dir);
                return 0;
            }

            // Silent install: --dir="path" picks the folder. The Start menu shortcut is always
            // made, the desktop one unless --no-desktop is given, and autostart only with
            // --autostart. Progress is null, so nothing is printed and only the exit code reports
            // the outcome; install.log in the target folder still records the steps.
            if (Has(args, "--silent") || Has(args, "/S"))
            {
                string dir = Value(args, "--dir");
                if (string.IsNullOrEmpty(dir)) dir = DefaultDir();
                bool ok = Install(dir,
                    !Has(args, "--no-desktop"),
                    true,
                    Has(args, "--autostart"),
                    null);
                return ok ? 0 : 1;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The window drives Install on a worker thread; Main returns 0 once the window closes,
            // whatever happened inside it.
            Application.Run(new SetupForm());
            return 0;
        }

        // A renamed copy still has to uninstall: the registry records where
        // the install lives, and the file name says what the user meant.
        private static bool UninstallRequested(string[] args)
        {
            // Flags are compared after trimming and ignoring case, so " /u" counts.
            if (Has(args, "--uninstall") || Has(args, "/U")) return true;
            // Any exe whose name contains "uninstall" anywhere is treated as the uninstaller even
            // with no arguments, for example uninstall.exe or a renamed "LocalGram-uninstall
            // (1).exe".
            string name = Path.GetFileNameWithoutExtension(ExePath());
            return name.IndexOf("uninstall", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool Has(string[] args, string flag)
        {
            foreach (string a in args)
            {
                if (string.Equals(a.Trim(), flag, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static string Value(string[] args, string name)
        {
            // Only the name=value form is recognised; a value given as the next argument is not
            // read. Example: --dir="D:\Apps\LG" yields D:\Apps\LG, and a missing flag yields an
            // empty string that Main replaces with DefaultDir.
            string prefix = name + "=";
            foreach (string a in args)
            {
                string t = a.Trim();
                if (t.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return t.Substring(prefix.Length).Trim('"');
            }
            return "";
        }

        private static string ExePath()
        {
            // Application.ExecutablePath is tried first, and the process's main module is used
            // when it throws. Install, the payload reader and the uninstaller copy all rely on
            // this path.
            try { return Application.ExecutablePath; }
            catch { return Process.GetCurrentProcess().MainModule.FileName; }
        }

        private static string ParentOfSelf()
        {
            return Path.GetDirectoryName(ExePath());
        }

        private static string DefaultDir()
        {
            // The per-user Programs folder under LocalApplicationData, which fits the per-user
            // registry hive used for the uninstall entry.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", AppName);
        }

        private static string InstallDirFromRegistry()
        {
            try
            {
                // A missing key, a value that is not a string, or any registry error all yield an
                // empty string, which callers read as no registered install. Surrounding quotes
                // are stripped.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallKey))
                {
                    object v = k == null ? null : k.GetValue("InstallLocation");
                    string s = v as string;
                    return string.IsNullOrEmpty(s) ? "" : s.Trim('"');
                }
            }
            catch { return ""; }
        }

        private static string AppExe(string dir)
        {
            return Path.Combine(dir, AppName + ".exe");
        }

        // Returns true when the folder is usable. Progress text goes through
        // the callback so the window and the silent run share one code path.
        internal static bool Install(string dir, bool desktop, bool startMenu, bool autostart, Action<string> progress)
        {
            try
            {
                // Whitespace and quotes are trimmed first, so a pasted "C:\path" works.
                // GetFullPath then resolves a relative entry against the current directory, and it
                // throws on an invalid path; that lands in the catch below as a failure message.
                dir = Path.GetFullPath(dir.Trim().Trim('"'));
                // Set before the first SetupLog call so install.log lands in the target folder. A
                // log write attempted before the folder exists is swallowed by SetupLog.
                _logDir = dir;
                Notify(progress, S("Preparing", "Готовлю папку") + " " + dir);
                Directory.CreateDirectory(dir);

                SetupLog("setup " + ExePath() + " -> " + dir + " (desktop=" + desktop + ", startMenu=" + startMenu + ", autostart=" + autostart + ")");
                // Any node.exe or LocalGram.exe running from this folder, or naming its server
                // subfolder, stops the install before extraction. The message sent just before
                // returning false becomes the failure text in the window.
                if (AppsRunningIn(dir))
                {
                    Notify(progress, S(
                        "SpaceGram is running from this very folder. Right-click its tray icon and choose \"Stop SpaceGram\", then install again.",
                        "Из этой же папки уже запущен SpaceGram. Нажмите правой кнопкой на его значок в трее, выберите «Остановить SpaceGram» и повторите установку."));
                    return false;
                }
                // Files with the same names are overwritten; files the payload does not contain
                // stay where they are.
                ExtractPayload(dir, progress);

                // Created even when the payload has no data folder, since WindowMarkers and
                // Uninstall look for data beneath the install.
                Directory.CreateDirectory(Path.Combine(dir, "data"));

                // When the payload has the public launcher, the main shortcuts
                // start it and "(local)" opens the app exe directly.
                Notify(progress, S("Creating shortcuts", "Создаю ярлыки"));
                string ico = Path.Combine(dir, AppName + ".ico");
                // The ",0" suffix selects the first icon in the file; without the bundled .ico the
                // shortcut borrows a stock icon from shell32.dll.
                string linkIcon = File.Exists(ico) ? ico + ",0" : "shell32.dll,13";
                string launcher = Path.Combine(dir, "start-public.cmd");
                bool hasLauncher = File.Exists(launcher);
                // Example: a payload with start-public.cmd gives four shortcuts when both boxes
                // are ticked, two to the launcher and two "(local)" ones straight to
                // LocalGram.exe. Without the launcher, only the two main ones exist, and they
                // point at the exe.
                string target = hasLauncher ? launcher : AppExe(dir);
                if (desktop) CreateShortcut(DesktopPath(), target, dir, linkIcon);
                if (startMenu) CreateShortcut(StartMenuPath(), target, dir, linkIcon);
                if (hasLauncher)
                {
                    if (desktop) CreateShortcut(DesktopLocalPath(), AppExe(dir), dir);
                    if (startMenu) CreateShortcut(StartMenuLocalPath(), AppExe(dir), dir);
                }

                // The uninstaller is this same file; uninstall.exe next to the
                // payload is what Start Menu -> Installed apps launches.
                string uninstaller = Path.Combine(dir, "uninstall.exe");
                // An uninstall.exe already in the folder, from the payload or an earlier install,
                // is kept as it is. Only a missing one is created by copying this setup exe, which
                // then acts as uninstaller because UninstallRequested matches its file name.
                if (!File.Exists(uninstaller))
                {
                    Notify(progress, S("Writing the uninstaller", "Записываю деинсталлятор"));
                    File.Copy(ExePath(), uninstaller, true);
                }
                // FileInfo.Length throws when the file is absent, so the size line is only logged
                // for an uninstaller that exists.
                SetupLog("uninstaller size=" + new FileInfo(uninstaller).Length + " bytes");

                // Registry and autostart errors are swallowed inside these calls. Once files and
                // shortcuts are in place, the install reports success even if neither value could
                // be written.
                WriteRegistry(dir, uninstaller);
                // Also called with false, so an earlier autostart value is removed when the box is
                // left unticked.
                ApplyAutostart(dir, autostart);

                Notify(progress, S("Done", "Готово"));
                return true;
            }
            catch (Exception e)
            {
                Notify(progress, S("Installation failed", "Установка не удалась") + ": " + e.Message);
                return false;
            }
        }

        private static void Notify(Action<string> progress, string message)
        {
            // A null callback is how the silent install runs without output.
            if (progress != null) progress(message);
        }

        private static bool SameFile(string left, string right)
        {
            try
            {
                // Both paths are normalised, trailing backslashes dropped and case ignored, so
                // "C:\Apps\LG\" and "c:\apps\lg" match. A path that GetFullPath rejects counts as
                // different.
                string l = Path.GetFullPath(left).TrimEnd('\\');
                string r = Path.GetFullPath(right).TrimEnd('\\');
                return string.Equals(l, r, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // Every process that runs out of this folder, nested server copy
        // included. WMI gives the full path; the server processes have no
        // window, so looking for one found nothing.
        private static List<int> OwnedProcesses(string dir)
        {
            List<int> ids = new List<int>();
            // Trailing backslashes are removed so the comparison below can match
            // Path.GetDirectoryName, which returns no trailing separator for a folder that is not
            // a drive root.
            string root = Path.GetFullPath(dir).TrimEnd('\\');
            string server = Path.Combine(root, "server");
            try
            {
                // WMI returns every process with either name system-wide; filtering to this folder
                // happens row by row below. A row whose path and command line are both null fails
                // both tests.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT ProcessId, Name, ExecutablePath, CommandLine FROM Win32_Process WHERE Name='node.exe' OR Name='LocalGram.exe'"))
                using (ManagementObjectCollection hits = searcher.Get())
                {
                    foreach (ManagementObject hit in hits)
                    {
                        try
                        {
                            bool inside = false;
                            string path = hit["ExecutablePath"] as string;
                            if (path != null)
                            {
                                string d = Path.GetDirectoryName(path);
                                // Only an exe sitting directly in the install folder matches here,
                                // such as the bundled node.exe or LocalGram.exe. A node.exe
                                // elsewhere is caught by the next test only if its command line
                                // names the server folder.
                                if (d != null && string.Equals(
                                        d.TrimEnd('\\'), root, StringComparison.OrdinalIgnoreCase))
                                    inside = true;
                            }
                            string cmd = hit["CommandLine"] as string;
                            // This is a plain substring test, so a process whose arguments contain
                            // the server folder path anywhere counts as belonging to this install.
                            if (!inside && cmd != null &&
                                cmd.IndexOf(server, StringComparison.OrdinalIgnoreCase) >= 0) inside = true;
                            if (!inside) continue;
                            int pid = Convert.ToInt32(hit["ProcessId"]);
                            // Duplicate ids are skipped, and a row that throws while being read is
                            // ignored while the rest still count. Each row is disposed in finally,
                            // also on the continue path.
                            if (!ids.Contains(pid)) ids.Add(pid);
                        }
                        catch { }
                        finally { try { hit.Dispose(); } catch { } }
                    }
                }
            }
            catch (Exception e) { Trace("process lookup failed " + e.Message); }
            // When the WMI query itself fails, the list comes back empty: AppsRunningIn reads that
            // as nothing running, and KillAppsIn has nothing to stop. The failure shows up only in
            // setup.log.
            return ids;
        }

        private static bool AppsRunningIn(string dir)
        {
            return OwnedProcesses(dir).Count > 0;
        }

        private static void KillAppsIn(string dir)
        {
            foreach (int pid in OwnedProcesses(dir))
            {
                try
                {
                    Process p = Process.GetProcessById(pid);
                    // A hard kill, with up to three seconds per process to exit; a process that
                    // already ended or cannot be opened is skipped silently.
                    p.Kill();
                    p.WaitForExit(3000);
                }
                catch { }
            }
        }

        // Browser profile folders of the app windows this install opened:
        // the launcher logs the local ports it used, and each window's
        // profile is named after its port. A user's personal browser
        // profiles live elsewhere and never match.
        private static List<string> WindowMarkers(string dir)
        {
            List<string> markers = new List<string>();
            string prefix = Path.Combine(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName), "window-");
            try
            {
                string log = Path.Combine(Path.Combine(dir, "data"), "launcher.log");
                string text;
                using (FileStream stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Only the last 64 KB of the log is read, so the read stays bounded: a 100 KB
                    // file is read from byte 36864 onward. FileShare.ReadWrite lets the read
                    // proceed while the launcher still has the log open.
                    long from = stream.Length - 64L * 1024;
                    if (from > 0) stream.Seek(from, SeekOrigin.Begin);
                    using (StreamReader reader = new StreamReader(stream))
                        text = reader.ReadToEnd();
                }
                // Two to five digits covers the written forms of TCP port numbers; a port that
                // appears many times yields a single marker.
                foreach (System.Text.RegularExpressions.Match m in
                         System.Text.RegularExpressions.Regex.Matches(text, @"127\.0\.0\.1:(\d{2,5})"))
                {
                    string marker = prefix + m.Groups[1].Value;
                    if (!markers.Contains(marker)) markers.Add(marker);
                }
            }
            catch (Exception e) { Trace("launcher.log unreadable " + e.Message); }
            return markers;
        }

        private static void CloseAppWindows(string dir)
        {
            List<string> markers = WindowMarkers(dir);
            // A missing or unreadable log gives no markers, so this branch is also taken when the
            // data folder is already gone.
            if (markers.Count == 0)
            {
                // Nothing recorded what this install opened, so closing
                // browsers by guess could only hit someone else's session.
                Trace("no window port in the logs, app windows left alone");
                return;
            }

            List<int> aliveIds = new List<int>();
            try
            {
                // Only the two browser executables named in the query are searched, and a match
                // needs the marker somewhere in the command line. One marker is enough, hence the
                // break.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name='chrome.exe' OR Name='msedge.exe'"))
                using (ManagementObjectCollection hits = searcher.Get())
                {
                    foreach (ManagementObject hit in hits)
                    {
                        try
                        {
                            string cmd = hit["CommandLine"] as string;
                            if (cmd == null) continue;
                            foreach (string marker in markers)
                            {
                                if (cmd.IndexOf(marker, StringComparison.OrdinalIgnoreCase) < 0) continue;
                                int pid = Convert.ToInt32(hit["ProcessId"]);
                                if (!aliveIds.Contains(pid)) aliveIds.Add(pid);
                                break;
                            }
                        }
                        catch { }
                        finally { try { hit.Dispose(); } catch { } }
                    }
                }
            }
            catch (Exception e) { Trace("window lookup failed " + e.Message); return; }

            // Logged even when no process matched, which tells "no windows open" apart from "no
            // ports recorded".
            Trace("closing " + aliveIds.Count + " window processes for " + string.Join(", ", markers.ToArray()));
            foreach (int pid in aliveIds)
            {
                try
                {
                    Process p = Process.GetProcessById(pid);
                    // CloseMainWindow asks the window to close instead of killing the process, and
                    // each process gets two seconds to exit. A browser that ignores the request
                    // keeps running.
                    p.CloseMainWindow();
                    p.WaitForExit(2000);
                    p.Dispose();
                }
                catch { }
            }
        }

        private static void ExtractPayload(string dir, Action<string> progress)
        {
            // The whole setup exe, payload included, is loaded in one read. From the end, its
            // layout is the four marker bytes, then before them an 8-byte length, then before that
            // the zip itself.
            byte[] image = File.ReadAllBytes(ExePath());
            // Images shorter than 16 bytes are rejected before the trailer indexes below are read.
            if (image.Length < 16)
                throw new InvalidDataException("this setup carries no payload");

            // Check the trailer before spending disk space on the copy.
            if (image[image.Length - 4] != 'L' || image[image.Length - 3] != 'G'
                || image[image.Length - 2] != 'P' || image[image.Length - 1] != 'K')
                throw new InvalidDataException("the payload trailer is missing");

            // Example: a 5,000,012-byte image whose length field reads 4,000,000 puts the zip at
            // offset 5,000,012 - 12 - 4,000,000 = 1,000,000. BitConverter reads in machine byte
            // order, which is little-endian on Windows.
            long length = BitConverter.ToInt64(image, image.Length - PayloadTrailer);
            long offset = image.Length - PayloadTrailer - length;
            // A zero or negative length, or one larger than the image can hold, gives an empty or
            // negative slice; both are rejected as damage.
            if (length <= 0 || offset < 0)
                throw new InvalidDataException("the payload looks damaged");

            // The process id in the name keeps two setups running at once from writing the same
            // temp file. The file is removed in finally, whether extraction succeeds or throws.
            string zipPath = Path.Combine(Path.GetTempPath(),
                "localgram-setup-" + Process.GetCurrentProcess().Id + ".zip");
            try
            {
                using (FileStream outStream = new FileStream(zipPath, FileMode.Create, FileAccess.Write))
                    outStream.Write(image, (int)offset, (int)length);

                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    long total = 0;
                    foreach (ZipArchiveEntry e in archive.Entries) total += e.Length;
                    long done = 0;
                    // Progress is reported about every fifth of the uncompressed total. Example: a
                    // 50 MB total gives a 10 MB step, and once done reaches 10 MB a message goes
                    // out and the step moves to done + 10 MB. A tiny payload whose fifth rounds to
                    // zero uses step 1, so every file reports.
                    long step = total / 5; if (step < 1) step = 1;

                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Entries that resolve outside the folder, or onto the folder itself, are
                        // skipped silently instead of failing the install.
                        string target = SafeTarget(dir, entry.FullName);
                        if (target == null) continue; // refuse anything that walks out of root

                        // Zip directory entries end in a separator and carry no data; they only
                        // create the folder.
                        if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }

                        // Parent folders are created first because file entries can arrive without
                        // entries for their own directories.
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // Overwrite is on, so a reinstall replaces changed files. A locked file
                        // makes ExtractToFile throw, which fails the whole install with that
                        // message while files already written stay in place.
                        entry.ExtractToFile(target, true);
                        done += entry.Length;

                        if (done >= step)
                        {
                            step = done + total / 5;
                            Notify(progress, S("Copying files", "Распаковываю файлы") + " " + (done / 1048576) + " / " + (total / 1048576) + " MB");
                        }
                    }
                }
            }
            finally
            {
                try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { }
            }
        }

        // Refuses entry names that walk out of the install folder. The
        // payload is ours, but a check is cheaper than a sandbox.
        private static string SafeTarget(string root, string entryName)
        {
            try
            {
                // Both separators are normalised before combining. Example with root C:\LG:
                // "server/index.js" becomes C:\LG\server\index.js and is accepted, while
                // "../evil.txt" becomes C:\evil.txt, lacks the C:\LG\ prefix and is refused.
                string relative = entryName.Replace('/', Path.DirectorySeparatorChar)
                                           .Replace('\\', Path.DirectorySeparatorChar);
                string target = Path.GetFullPath(Path.Combine(root, relative));
                string rootFull = Path.GetFullPath(root);
                // The prefix ends in a separator, so a sibling such as C:\LG2\x, which starts with
                // "C:\LG" as text, does not pass.
                string prefix = rootFull.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
                // The folder entry itself resolves to the root; extracting it
                // would try to write the directory over itself.
                string targetFull = target.TrimEnd(Path.DirectorySeparatorChar);
                string rootTrim = prefix.TrimEnd(Path.DirectorySeparatorChar);
                // Example: an entry "./" resolves to C:\LG\, which trims to C:\LG and equals the
                // root, so null is returned and the caller skips it.
                if (string.Equals(targetFull, rootTrim, StringComparison.OrdinalIgnoreCase)) return null;
                return target;
            }
            catch { return null; }
        }

        // --- shortcuts and registry ----------------------------------------

        private static string StartMenuPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                ProductLabel + ".lnk");
        }

        private static string DesktopPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                ProductLabel + ".lnk");
        }

        private static string DesktopLocalPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                ProductLabel + " (local).lnk");
        }

        private static string StartMenuLocalPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                ProductLabel + " (local).lnk");
        }

        /// <summary>
        /// Install never creates the "(online)" names; they appear only in Uninstall's list of
        /// shortcuts to remove if present.
        /// </summary>
        private static string DesktopOnlinePath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                ProductLabel + " (online).lnk");
        }

        private static string StartMenuOnlinePath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                ProductLabel + " (online).lnk");
        }

        /// <summary>
        /// Used for the "(local)" shortcuts, whose icon comes from the target exe itself.
        /// </summary>
        private static void CreateShortcut(string link, string target, string workingDirectory)
        {
            CreateShortcut(link, target, workingDirectory, target + ",0");
        }

        // Through WScript.Shell rather than the Shell32 interop: it is part of
        // Windows itself, so no reference to a COM registration is baked in.
        private static void CreateShortcut(string link, string target, string workingDirectory, string icon)
        {
            try
            {
                // Late-bound through the ProgID and dynamic, so a missing COM class shows up as a
                // null type here and any later COM error lands in the catch. Either way the
                // shortcut is skipped and setup carries on.
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null)
                {
                    // WScript.Shell is part of every desktop Windows, but a bare
                    // install still has to be visible in the log.
                    SetupLog("no WScript.Shell on this system — shortcut skipped: " + link);
                    return;
                }
                dynamic shell = Activator.CreateInstance(shellType);
                dynamic sc = shell.CreateShortcut(link);
                sc.TargetPath = target;
                sc.WorkingDirectory = workingDirectory;
                sc.IconLocation = icon;
                sc.Description = S("Local messenger", "Локальный мессенджер");
                // Save writes the .lnk file at the given path; the outcome, success or failure,
                // goes to install.log.
                sc.Save();
                SetupLog("shortcut " + link);
            }
            catch (Exception e)
            {
                SetupLog("shortcut failed for " + link + ": " + e.Message);
            }
        }

        private static void SetupLog(string message)
        {
            try
            {
                // Writes nothing until Install has set _logDir, and every failure, such as the
                // folder not existing yet, is swallowed.
                if (string.IsNullOrEmpty(_logDir)) return;
                File.AppendAllText(Path.Combine(_logDir, "install.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine);
            }
            catch { }
        }

        private static string BundledVersion(string dir)
        {
            try
            {
                string text = File.ReadAllText(Path.Combine(dir, "version.json"));
                // A plain text scan, not a JSON parser. Example: { "version": "2.4.1" } finds the
                // key, skips its nine characters, takes the next quote as the start of the value
                // and the one after as its end, giving 2.4.1. A missing key, unquoted or empty
                // value, or unreadable file gives FallbackVersion.
                int i = text.IndexOf("\"version\"", StringComparison.Ordinal);
                if (i < 0) return FallbackVersion;
                int a = text.IndexOf('"', i + 9);
                if (a < 0) return FallbackVersion;
                int b = text.IndexOf('"', a + 1);
                if (b < 0) return FallbackVersion;
                string v = text.Substring(a + 1, b - a - 1).Trim();
                return v.Length == 0 ? FallbackVersion : v;
            }
            catch { return FallbackVersion; }
        }

        private static void WriteRegistry(string dir, string uninstaller)
        {
            try
            {
                // CreateSubKey opens the key when it already exists, so a reinstall overwrites the
                // same values instead of adding a second entry.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    if (k == null) return;
                    k.SetValue("DisplayName", ProductLabel);
                    k.SetValue("DisplayVersion", BundledVersion(dir));
                    k.SetValue("Publisher", ProductLabel);
                    k.SetValue("InstallLocation", dir);
                    // Quoted so a folder with spaces still parses as one path. Both strings carry
                    // --uninstall, and the quiet one adds --silent, which keeps data just as
                    // Main's silent branch does.
                    k.SetValue("UninstallString", "\"" + uninstaller + "\" --uninstall");
                    k.SetValue("QuietUninstallString", "\"" + uninstaller + "\" --uninstall --silent");
                    k.SetValue("DisplayIcon", AppExe(dir) + ",0");
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // EstimatedSize is in kilobytes and must fit a DWORD, hence the clamp to
                    // int.MaxValue. It is measured after extraction, so it covers the unpacked
                    // folder.
                    k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, FolderSizeKb(dir)), RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        private static long FolderSizeKb(string dir)
        {
            long bytes = 0;
            try
            {
                // Files that vanish or cannot be read are skipped one by one, and an unreadable
                // folder tree yields 0. Example: 1,500,000 bytes gives 1464 KB after integer
                // division.
                foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    try { bytes += new FileInfo(file).Length; }
                    catch { }
                }
            }
            catch { }
            return bytes / 1024;
        }

        private static void ApplyAutostart(string dir, bool enabled)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (k == null) return;
                    // The value quotes the exe path and adds --no-window. Uninstall later
                    // recognises the entry by that quoted path prefix.
                    if (enabled)
                        k.SetValue(AppName, "\"" + AppExe(dir) + "\" --no-window");
                    else if (k.GetValue(AppName) != null)
                        k.DeleteValue(AppName, false);
                }
            }
            catch { }
        }

        // --- uninstall ------------------------------------------------------

        private static void ConfirmUninstall(string dir)
        {
            // A folder without LocalGram.exe gets an information box and no changes.
            if (!File.Exists(AppExe(dir)))
            {
                MessageBox.Show(S("SpaceGram does not seem to be installed here:\n" + dir, "Похоже, SpaceGram отсюда не установлен:\n" + dir),
                    ProductLabel, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Button2 makes No the default, so pressing Enter removes the program but keeps the
            // data folder.
            DialogResult r = MessageBox.Show(
                S("Remove SpaceGram?\n\nYes — delete the program and every account with its messages.\nNo  — delete the program but keep the data folder.\nCancel — leave everything as it is.", "Удалить SpaceGram?\n\n«Да» — удалить программу вместе со всеми аккаунтами и перепиской.\n«Нет» — удалить программу, но папку с данными оставить.\n«Отмена» — ничего не трогать."),
                ProductLabel, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (r == DialogResult.Cancel) return;

            string note;
            // Yes maps to keepData false and No to keepData true. Uninstall returns null and fills
            // note on success, or returns the failure text.
            string failure = Uninstall(dir, r == DialogResult.No, out note);
            if (failure != null)
            {
                MessageBox.Show(failure, ProductLabel, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            MessageBox.Show(note, ProductLabel, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static string Uninstall(string dir, bool keepData, out string note)
        {
            note = null;
            try
            {
                // Normalised the same way as in Install, so a quoted registry value and an
                // unquoted argument name the same folder.
                dir = Path.GetFullPath(dir.Trim().Trim('"'));
                // Both LocalGram.exe and server\index.js must exist before anything is touched, so
                // the delete script only ever targets folders with that layout.
                if (!File.Exists(AppExe(dir)) || !File.Exists(Path.Combine(dir, "server", "index.js")))
                {
                    note = null;
                    return S("This folder does not look like a SpaceGram install:\n" + dir, "Эта папка не похожа на установку SpaceGram:\n" + dir);
                }

                // A copy opened from an unpacked download is removable too,
                // but its registry entry belongs to whatever installed it,
                // so this one is only cleaned up when it owns the entry.
                string registered = InstallDirFromRegistry();
                // Example: the registry says C:\LG\ and dir is c:\lg, so SameFile matches and this
                // run may delete shortcuts and the uninstall key. A copy elsewhere removes only
                // its own folder contents and a Run value that points at it.
                bool ownsRegistry = !string.IsNullOrEmpty(registered) && SameFile(registered, dir);

                // Windows are asked to close first; then any node.exe or LocalGram.exe from this
                // folder is killed, so the app holds no files open when the data is moved.
                CloseAppWindows(dir);
                KillAppsIn(dir);

                string kept = "";
                string dataDir = Path.Combine(dir, "data");
                Trace("uninstall " + dir + " keepData=" + keepData + " registered=" + ownsRegistry);
                // Parking runs only when asked for and when data holds at least one file or
                // subfolder; an empty data folder is deleted with the rest.
                if (keepData && Directory.Exists(dataDir) && HasContents(dataDir))
                {
                    // The stamp is date and time as yyyyMMdd-HHmmss plus this process id, so two
                    // uninstalls in the same second still get different folder names.
                    string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Process.GetCurrentProcess().Id;
                    string primary = Path.Combine(Path.Combine(
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName),
                        "data-kept"), stamp);
                    // Directory.Move cannot cross volumes. When the profile sits on a different
                    // drive from the install, the second attempt, beside the install folder on its
                    // own drive, can still succeed. It is only tried when the install folder has a
                    // rooted parent.
                    string parent = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
                    List<string> attempts = new List<string>();
                    attempts.Add(primary);
                    if (!string.IsNullOrEmpty(parent) && Path.IsPathRooted(parent))
                        attempts.Add(Path.Combine(parent, "LocalGram-data-" + stamp));
                    Exception last = null;
                    foreach (string dest in attempts)
                    {
                        try
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(dest));
                            Directory.Move(dataDir, dest);
                            kept = dest;
                            Trace("data parked to " + dest);
                            last = null;
                            break;
                        }
                        catch (Exception ex)
                        {
                            last = ex;
                            Trace("park attempt " + dest + " failed: " + ex.Message);
                        }
                    }
                    // Both attempts failed. Returning here, before shortcuts, registry or files
                    // are touched, leaves the install complete, though its processes are already
                    // stopped.
                    if (last != null)
                        return S("The data folder could not be saved, so nothing was removed", "Не удалось сохранить папку с данными, поэтому ничего не удалено") + ": " + last.Message;
                }
                else
                {
                    Trace("no data to park, dataDir exists=" + Directory.Exists(dataDir));
                }

                // Shortcuts and the uninstall key are removed only for the registered install, so
                // removing some other copy leaves the registered one's entries alone.
                if (ownsRegistry)
                {
                    string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                    string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    // The current shortcut names and the ones earlier builds
                    // created under the app name.
                    string[] shortcuts = {
                        DesktopPath(), StartMenuPath(),
                        DesktopLocalPath(), StartMenuLocalPath(),
                        DesktopOnlinePath(), StartMenuOnlinePath(),
                        Path.Combine(desktop, AppName + ".lnk"),
                        Path.Combine(programs, AppName + ".lnk"),
                        Path.Combine(desktop, AppName + " (local).lnk"),
                        Path.Combine(programs, AppName + " (local).lnk"),
                        Path.Combine(desktop, AppName + " (online).lnk"),
                        Path.Combine(programs, AppName + " (online).lnk")
                    };
                    // A missing or locked shortcut is skipped without stopping the rest.
                    foreach (string shortcut in shortcuts)
                    {
                        try { if (File.Exists(shortcut)) File.Delete(shortcut); } catch { }
                    }
                }

                // Only an autostart entry that points here is ours to remove.
                try
                {
                    using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey, true))
                    {
                        object value = run == null ? null : run.GetValue(AppName);
                        string text = value as string;
                        // Matched as a prefix against the quoted exe path, the exact form
                        // ApplyAutostart writes.
                        if (text != null &&
                            text.StartsWith("\"" + AppExe(dir), StringComparison.OrdinalIgnoreCase)) run.DeleteValue(AppName, false);
                    }
                }
                catch { }

                if (ownsRegistry)
                {
                    // DeleteSubKeyTree removes the whole uninstall entry; a failure here is
                    // ignored, and the folder removal below goes ahead.
                    try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey); }
                    catch { }
                }

                // The program is still running from this folder, so it cannot
                // delete itself synchronously.
                SpawnFolderDelete(dir);
                Trace("delete scheduled for " + dir);

                // The note names the parked data folder when there is one; an empty kept string
                // means the data went with the folder or there was none.
                note = S("SpaceGram was removed.", "SpaceGram удалён.") +
                    (string.IsNullOrEmpty(kept) ? "" :
                        "\n\n" + S("Your accounts and messages are kept in:", "Аккаунты и переписка сохранены здесь:") + "\n" + kept);
                return null;
            }
            catch (Exception e)
            {
                // Any other exception becomes the failure text, which is both returned and stored
                // in note.
                Trace("uninstall crashed " + e);
                note = S("Could not finish the removal", "Не удалось завершить удаление") + ": " + e.Message;
                return note;
            }
        }

        private static bool HasContents(string dir)
        {
            try
            {
                // True when any file sits anywhere below, or when a direct subfolder exists even
                // if empty; an unreadable folder counts as empty.
                return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length > 0
                    || Directory.GetDirectories(dir).Length > 0;
            }
            catch { return false; }
        }

        // cmd waits until this process is gone, then removes the folder. No
        // visible window, and no recursive delete runs while the program is
        // still holding its own files open.
        private static void SpawnFolderDelete(string dir)
        {
            // The script name includes this process id, the same id the script waits on.
            string script = Path.Combine(Path.GetTempPath(), "localgram-uninstall-" + Process.GetCurrentProcess().Id + ".cmd");
            List<string> lines = new List<string>();
            lines.Add("@echo off");
            lines.Add("set PID=" + Process.GetCurrentProcess().Id);
            lines.Add(":wait");
            // tasklist's output is searched for the PID, and findstr sets errorlevel 0 on a match,
            // so the loop repeats while this process is still listed. ping -n 2 to loopback gives
            // roughly a one-second pause between checks.
            lines.Add("\"%SystemRoot%\\System32\\tasklist.exe\" /fi \"PID eq %PID%\" | \"%SystemRoot%\\System32\\findstr.exe\" /i \"%PID%\" >nul");
            lines.Add("if not errorlevel 1 (");
            lines.Add("  \"%SystemRoot%\\System32\\ping.exe\" -n 2 127.0.0.1 >nul");
            lines.Add("  goto wait");
            lines.Add(")");
            // Each owned name gets both rd and del because the script does not know whether it is
            // a file or a folder; the one that does not apply just fails inside the hidden window.
            foreach (string name in OwnEntries)
            {
                lines.Add("rd /s /q \"" + Path.Combine(dir, name) + "\"");
                lines.Add("del /f /q \"" + Path.Combine(dir, name) + "\"");
            }
            // rd without /s removes the folder only when it is empty, so anything else left inside
            // keeps the folder in place. The script then deletes itself.
            lines.Add("rd /q \"" + dir + "\"");
            lines.Add("del /q \"" + script + "\"");
            // cmd reads a script in the OEM code page, so the paths are written in it too.
            File.WriteAllLines(script, lines.ToArray(),
                System.Text.Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage));
            // Started without a shell and without a window. This process then returns and exits,
            // which ends the script's wait loop.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }

        // --- window ---------------------------------------------------------

        private sealed class SetupForm : Form
        {
            /// <summary>
            /// _installed turns the primary button from Install into Launch after a successful run.
            /// _last holds the latest status text, which Finish shows as the failure message.
            /// </summary>
            private bool _installed;
            private readonly TextBox _target = new TextBox();
            private readonly CheckBox _desktop = new CheckBox();
            private readonly CheckBox _menu = new CheckBox();
            private readonly CheckBox _auto = new CheckBox();
            private readonly Button _primary = new Button();
            private readonly Label _status = new Label();
            private string _last = "";
            public SetupForm()
            {
                Text = Program.S("SpaceGram setup", "Установка SpaceGram");
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                StartPosition = FormStartPosition.CenterScreen;
                ClientSize = new Size(470, 318);
                Font = new Font("Segoe UI", 9F);

                Label title = new Label();
                title.Text = ProductLabel;
                title.Font = new Font("Segoe UI", 17F, FontStyle.Bold);
                title.AutoSize = true;
                title.Location = new Point(22, 18);
                Controls.Add(title);

                Label tag = new Label();
                tag.Text = S("A private messenger that runs on this computer.\nNothing is uploaded anywhere.", "Личный мессенджер, который живёт на этом компьютере.\nНикуда ничего не отправляется.");
                tag.Location = new Point(24, 56);
                tag.Size = new Size(420, 40);
                Controls.Add(tag);

                Label where = new Label();
                where.Text = Program.S("Install into", "Установить в");
                where.Location = new Point(24, 110);
                where.AutoSize = true;
                Controls.Add(where);

                // Prefilled with DefaultDir; the user may type any path, and Install normalises
                // it.
                _target.Text = Program.DefaultDir();
                _target.Location = new Point(24, 132);
                _target.Size = new Size(340, 23);
                Controls.Add(_target);

                Button browse = new Button();
                browse.Text = Program.S("Browse", "Обзор");
                browse.Location = new Point(374, 130);
                browse.Size = new Size(70, 27);
                browse.Click += delegate { PickFolder(); };
                Controls.Add(browse);

                _desktop.Text = Program.S("Desktop shortcut", "Значок на рабочем столе");
                _desktop.Checked = true;
                _desktop.Location = new Point(24, 168);
                _desktop.AutoSize = true;
                Controls.Add(_desktop);

                _menu.Text = Program.S("Start menu entry", "Запись в меню «Пуск»");
                _menu.Checked = true;
                _menu.Location = new Point(24, 192);
                _menu.AutoSize = true;
                Controls.Add(_menu);

                _auto.Text = Program.S("Start SpaceGram when I sign in", "Запускать SpaceGram при входе в Windows");
                _auto.Checked = false;
                _auto.Location = new Point(24, 216);
                _auto.AutoSize = true;
                Controls.Add(_auto);

                _status.Text = Program.S("Ready to install.", "Готов к установке.");
                _status.Location = new Point(24, 244);
                _status.Size = new Size(420, 18);
                Controls.Add(_status);

                _primary.Text = Program.S("Install", "Установить");
                _primary.Location = new Point(354, 268);
                _primary.Size = new Size(90, 30);
                // The same button installs and, after success, launches; AcceptButton makes Enter
                // press it.
                _primary.Click += delegate { Run(); };
                Controls.Add(_primary);

                AcceptButton = _primary;
            }

            private void PickFolder()
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    dialog.Description = Program.S("Choose where to put SpaceGram", "Куда положить SpaceGram");
                    dialog.SelectedPath = _target.Text;
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        _target.Text = dialog.SelectedPath;
                }
            }

            private void Run()
            {
                // After a successful install the button launches the app and closes the window.
                if (_installed) { Launch(); Close(); return; }

                string dir = _target.Text;
                bool desktop = _desktop.Checked;
                bool menu = _menu.Checked;
                bool auto = _auto.Checked;
                // The inputs are read into locals and disabled before the worker starts, so the
                // thread never touches the controls directly.
                _primary.Enabled = false;
                _primary.Text = Program.S("Working…", "Устанавливаю…");
                _target.Enabled = false;
                _desktop.Enabled = false;
                _menu.Enabled = false;
                _auto.Enabled = false;
                SetStatus(Program.S("Installing…", "Готовлюсь…"));

                // Install runs off the UI thread, and each progress message and the final result
                // are marshalled back with BeginInvoke. Once the form is closed BeginInvoke
                // throws, and that is ignored.
                Thread worker = new Thread(delegate()
                {
                    bool ok = Program.Install(dir, desktop, menu, auto, delegate(string message)
                    {
                        try { BeginInvoke(new Action<string>(SetStatus), message); }
                        catch { }
                    });
                    // Posted after all progress messages on the same queue, so when Finish runs
                    // _last holds Install's last message, which on every false return is the
                    // reason.
                    try { BeginInvoke(new Action(delegate { Finish(ok, dir); })); }
                    catch { }
                });
                // A background thread, so closing the window mid-install does not keep the process
                // alive.
                worker.IsBackground = true;
                worker.Start();
            }

            private void SetStatus(string message)
            {
                _last = message;
                _status.Text = message;
                Program.SetupLog("gui: " + message);
                // DoEvents repaints the label at once; each status line also goes to install.log
                // once the folder is known.
                Application.DoEvents();
            }

            private void Finish(bool ok, string dir)
            {
                if (!ok)
                {
                    _primary.Enabled = true;
                    _target.Enabled = true;
                    _desktop.Enabled = true;
                    _menu.Enabled = true;
                    _auto.Enabled = true;
                    _primary.Text = Program.S("Install", "Установить");
                    // A generic text is used only when no status was ever recorded.
                    string failure = string.IsNullOrEmpty(_last) ? Program.S("Installation failed.", "Установка не удалась.") : _last;
                    SetStatus(failure);
                    MessageBox.Show(this, failure + "\n\n" + dir, ProductLabel,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // On success the inputs stay disabled, so the folder Launch reads cannot change,
                // and the app is started right away.
                _installed = true;
                _primary.Text = Program.S("Launch", "Запустить");
                _primary.Enabled = true;
                SetStatus(Program.S("SpaceGram is installed.", "SpaceGram установлен."));
                Launch();
            }

            private void Launch()
            {
                try
                {
                    // Starts LocalGram.exe from the folder in the box through the shell; a missing
                    // exe or a refused start is ignored.
                    Process.Start(new ProcessStartInfo(AppExe(_target.Text)) { UseShellExecute = true });
                }
                catch { }
            }
        }
    }
}
