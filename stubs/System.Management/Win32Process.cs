// Stand-in for WMI's Win32_Process, which Mono's System.Management lacks (its Get() throws
// NotImplementedException). It is compiled into the setup where the build is not on Windows and
// answers the setup's two queries from /proc: ProcessId, Name, ExecutablePath and CommandLine of
// the processes whose Name is one of the query's Name='...' values, compared without case as WMI
// does. A program that Mono runs counts as its .exe, as Windows sees it.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public sealed class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string query)
        {
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            List<string> names = new List<string>();
            foreach (Match m in Regex.Matches(_query, @"Name\s*=\s*'([^']*)'", RegexOptions.IgnoreCase))
                names.Add(m.Groups[1].Value);

            List<ManagementObject> hits = new List<ManagementObject>();
            foreach (string entry in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(entry), out pid)) continue;
                ManagementObject process = ManagementObject.Read(entry, pid);
                if (process != null && names.Exists(n => string.Equals(n, process["Name"] as string, StringComparison.OrdinalIgnoreCase)))
                    hits.Add(process);
            }
            return new ManagementObjectCollection(hits);
        }

        public void Dispose() { }
    }

    public sealed class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            _items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        public void Dispose() { }
    }

    public sealed class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return _properties[propertyName]; }
        }

        // Null when the process has gone or is not readable.
        internal static ManagementObject Read(string procDir, int pid)
        {
            try
            {
                string[] argv = File.ReadAllText(Path.Combine(procDir, "cmdline")).TrimEnd('\0').Split('\0');
                string exe = ReadLink(Path.Combine(procDir, "exe"));
                if (exe == null || argv[0].Length == 0) return null;
                // Under Mono the process's exe is the runtime, and the managed program is the first
                // argument that names an .exe, relative to the process's working folder.
                if (Path.GetFileName(exe).StartsWith("mono", StringComparison.Ordinal))
                {
                    string program = Array.Find(argv, a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !a.StartsWith("-"));
                    if (program != null)
                        exe = Path.GetFullPath(Path.Combine(ReadLink(Path.Combine(procDir, "cwd")) ?? "/", program));
                }
                ManagementObject process = new ManagementObject();
                process._properties["ProcessId"] = (uint)pid;
                process._properties["Name"] = Path.GetFileName(exe);
                process._properties["ExecutablePath"] = exe;
                process._properties["CommandLine"] = string.Join(" ", Array.ConvertAll(argv, a => a.IndexOf(' ') >= 0 ? "\"" + a + "\"" : a));
                return process;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        [Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        private static extern IntPtr readlink(string path, byte[] buffer, IntPtr size);

        private static string ReadLink(string path)
        {
            byte[] buffer = new byte[4096];
            long length = (long)readlink(path, buffer, (IntPtr)buffer.Length);
            return length <= 0 ? null : Text.Encoding.UTF8.GetString(buffer, 0, (int)length);
        }

        public void Dispose() { }
    }
}
