/*
 * Wraps kernel32, psapi and shell32 calls for the scan. Every handle opened here is closed in a
 * finally block. Failure takes two forms: the process and folder helpers give null or an empty
 * list, while DosDevices and UsnJournal throw Win32Exception, which Scan records in its errors.
 * DosDevices builds the table that MapDevicePath uses to turn device paths into drive paths.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace RendaLio
{
    /// <summary>
    /// The Win32 calls behind Collectors and the scan. Libraries are named without ".dll": Windows
    /// resolves them the same, and elsewhere they are looked up as lib&lt;name&gt;.so.
    /// </summary>
    internal static class Native
    {
        /// <summary>
        /// The limited right is enough to read a process image name; listing modules needs full
        /// query plus memory read, so ProcessModules may fail on processes that ProcessPath can
        /// still open.
        /// </summary>
        private const int PROCESS_QUERY_INFORMATION = 0x0400, PROCESS_VM_READ = 0x0010, PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        /// <summary>
        /// LIST_MODULES_ALL asks for both 32-bit and 64-bit modules; ERROR_FILE_NOT_FOUND is the
        /// error DosDevices treats as an unused drive letter.
        /// </summary>
        private const int LIST_MODULES_ALL = 3, ERROR_FILE_NOT_FOUND = 2;
        /// <summary>
        /// FILE_SHARE_READ_WRITE combines read (1) and write (2) sharing, so the volume opens while
        /// others use it.
        /// </summary>
        private const uint GENERIC_READ = 0x80000000, FILE_SHARE_READ_WRITE = 3, OPEN_EXISTING = 3, FSCTL_QUERY_USN_JOURNAL = 0x000900F4;
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        public static readonly Guid FOLDERID_Downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        /// <summary>
        /// Milliseconds since boot; this call cannot fail, so no last error is kept.
        /// </summary>
        [DllImport("kernel32")]
        public static extern ulong GetTickCount64();

        [DllImport("kernel32", SetLastError = true)]
        private static extern IntPtr OpenProcess(int access, bool inherit, int pid);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32", CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW", SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

        [DllImport("kernel32", CharSet = CharSet.Unicode, EntryPoint = "QueryDosDeviceW", SetLastError = true)]
        private static extern int QueryDosDevice(string device, StringBuilder target, int max);

        [DllImport("kernel32", CharSet = CharSet.Unicode, EntryPoint = "CreateFileW", SetLastError = true)]
        private static extern IntPtr CreateFile(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

        /// <summary>
        /// The output buffer is a long array, so each 64-bit field of the journal record comes back
        /// as one element.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool DeviceIoControl(IntPtr device, uint code, IntPtr input, int inputSize, [Out] long[] output, int outputSize, out int returned, IntPtr overlapped);

        [DllImport("psapi", SetLastError = true)]
        public static extern bool EnumDeviceDrivers([Out] IntPtr[] imageBases, int size, out int needed);

        [DllImport("psapi", CharSet = CharSet.Unicode, EntryPoint = "GetDeviceDriverBaseNameW", SetLastError = true)]
        public static extern int GetDeviceDriverBaseName(IntPtr imageBase, StringBuilder name, int size);

        [DllImport("psapi", CharSet = CharSet.Unicode, EntryPoint = "GetDeviceDriverFileNameW", SetLastError = true)]
        public static extern int GetDeviceDriverFileName(IntPtr imageBase, StringBuilder name, int size);

        [DllImport("psapi", SetLastError = true)]
        private static extern bool EnumProcessModulesEx(IntPtr process, [Out] IntPtr[] modules, int size, out int needed, int filter);

        [DllImport("psapi", CharSet = CharSet.Unicode, EntryPoint = "GetModuleFileNameExW", SetLastError = true)]
        private static extern int GetModuleFileNameEx(IntPtr process, IntPtr module, StringBuilder name, int size);

        [DllImport("shell32")]
        private static extern int SHGetKnownFolderPath(ref Guid id, int flags, IntPtr token, out IntPtr path);

        /// <summary>Null when the process cannot be opened, as for protected processes.</summary>
        public static string ProcessPath(int pid)
        {
            var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                var sb = new StringBuilder(1024);
                // size goes in as the buffer's capacity in characters and comes back as the length
                // written.
                var size = sb.Capacity;
                // Flag 0 asks for a Win32 path such as C:\..., not the native device form.
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : null;
            }
            finally { CloseHandle(h); }
        }

        /// <summary>Full paths of the loaded modules; empty when the process cannot be opened.</summary>
        public static List<string> ProcessModules(int pid)
        {
            var list = new List<string>();
            var h = OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_VM_READ, false, pid);
            if (h == IntPtr.Zero) return list;
            try
            {
                // Room for 2048 module handles. needed is in bytes and can exceed the buffer, so
                // the loop bound takes the smaller count: 100 modules in a 64-bit process give
                // needed 800 and 800 / 8 = 100 iterations, while 3000 modules stop after 2048.
                var mods = new IntPtr[2048];
                int needed;
                if (!EnumProcessModulesEx(h, mods, mods.Length * IntPtr.Size, out needed, LIST_MODULES_ALL)) return list;
                var sb = new StringBuilder(1024);
                for (var i = 0; i < Math.Min(mods.Length, needed / IntPtr.Size); i++)
                {
                    sb.Clear();
                    // A module whose name cannot be read is skipped instead of failing the list.
                    if (GetModuleFileNameEx(h, mods[i], sb, sb.Capacity) > 0) list.Add(sb.ToString());
                }
            }
            finally { CloseHandle(h); }
            return list;
        }

        /// <summary>Null on failure, so callers fall back to a path of their own.</summary>
        public static string KnownFolder(Guid id)
        {
            IntPtr p;
            var hr = SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out p);
            // p is freed in every case, including failure.
            try { return hr == 0 ? Marshal.PtrToStringUni(p) : null; }
            finally { Marshal.FreeCoTaskMem(p); }
        }

        /// <summary>Device name to drive, for example \Device\HarddiskVolume3 to C:. Letters with no device are left out.</summary>
        public static Dictionary<string, string> DosDevices()
        {
            var devices = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var sb = new StringBuilder(1024);
            // Each letter A to Z is queried in turn, reusing one buffer.
            for (var c = 'A'; c <= 'Z'; c++)
            {
                var drive = c + ":";
                // Two letters on the same device keep only the later letter, since the indexer
                // overwrites. Any error other than an unused letter throws and discards the whole
                // table.
                if (QueryDosDevice(drive, sb, sb.Capacity) > 0) devices[sb.ToString()] = drive;
                else if (Marshal.GetLastWin32Error() != ERROR_FILE_NOT_FOUND) throw new Win32Exception();
            }
            return devices;
        }

        /// <summary>The change journal state of C:, a tamper signal when it was recreated or is off.</summary>
        public static object UsnJournal()
        {
            // Opens the C: volume itself rather than a file; a failure throws Win32Exception with
            // the last error.
            var h = CreateFile(@"\\.\C:", GENERIC_READ, FILE_SHARE_READ_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (h == INVALID_HANDLE_VALUE) throw new Win32Exception();
            try
            {
                // USN_JOURNAL_DATA_V0: journal id, first USN, next USN, then four fields not reported.
                var data = new long[7];
                int returned;
                // Seven 8-byte elements make the 56-byte size passed here.
                if (!DeviceIoControl(h, FSCTL_QUERY_USN_JOURNAL, IntPtr.Zero, 0, data, data.Length * 8, out returned, IntPtr.Zero))
                    throw new Win32Exception();
                return Collectors.O("journalId", data[0], "firstUsn", data[1], "nextUsn", data[2]);
            }
            finally { CloseHandle(h); }
        }

        /// <summary>\Device\HarddiskVolume3\Windows\x.exe becomes C:\Windows\x.exe; a path with no matching device is returned unchanged.</summary>
        public static string MapDevicePath(string path, Dictionary<string, string> devices)
        {
            // The first device whose name followed by a backslash starts the path wins; that
            // backslash keeps \Device\HarddiskVolume3 from matching
            // \Device\HarddiskVolume30\y.exe.
            foreach (var d in devices)
                if (path.StartsWith(d.Key + @"\", StringComparison.OrdinalIgnoreCase))
                    return d.Value + path.Substring(d.Key.Length);
            return path;
        }
    }
}
