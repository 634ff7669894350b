/*
 * Gathers local evidence into plain dictionaries and lists that serialize straight to JSON: system
 * facts, prefetch and cleared-log signals, execution traces from the registry and recent
 * shortcuts, running processes and loaded drivers, the game client's files and modules, a bounded
 * file sweep with hashes, and recycle bin entries. O builds each record from alternating keys and
 * values, and Iso renders every timestamp as UTC ISO-8601 text or null. Collectors that take an
 * errors list add a check name and message there for the sources they guard, so one failing source
 * does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace RendaLio
{
    internal static class Collectors
    {
        // ---------- helpers ----------

        public static Dictionary<string, object> O(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (var i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        /// <summary>
        /// Null and any date in year 1601 or earlier come back as null, so a zero FILETIME, which
        /// maps to 1601-01-01, reads as absent; Local and Unspecified values are converted from
        /// local time, while Utc values pass through.
        /// </summary>
        public static string Iso(DateTime? t)
        {
            return t.HasValue && t.Value.Year > 1601 ? t.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") : null;
        }

        /// <summary>
        /// Zero or negative FILETIMEs give null, and a value outside DateTime's range makes
        /// FromFileTimeUtc throw, which is also turned into null.
        /// </summary>
        private static string IsoFileTime(long ft)
        {
            try { return ft > 0 ? Iso(DateTime.FromFileTimeUtc(ft)) : null; }
            catch { return null; }
        }

        /// <summary>
        /// Each access opens a new base key; the 64-bit view reads the native registry even when
        /// the process runs as 32-bit.
        /// </summary>
        private static RegistryKey HKLM { get { return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64); } }
        private static RegistryKey HKCU { get { return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64); } }

        // ---------- system ----------

        public static object SystemInfo()
        {
            string osName = null, build = null, installDate = null, guid = null;
            using (var cv = HKLM.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                if (cv != null)
                {
                    // DisplayVersion is preferred, with ReleaseId as fallback; concatenation turns
                    // missing values into empty text, and Trim drops the spare space when the
                    // second part is missing.
                    osName = (cv.GetValue("ProductName") + " " + (cv.GetValue("DisplayVersion") ?? cv.GetValue("ReleaseId"))).Trim();
                    // E.g. CurrentBuild 19045 and UBR 3803 give 19045.3803; missing values leave
                    // only the dot or a partial number.
                    build = cv.GetValue("CurrentBuild") + "." + cv.GetValue("UBR");
                    var id = cv.GetValue("InstallDate");
                    // InstallDate is Unix seconds that the registry returns as int; casting
                    // through uint keeps values above int.MaxValue positive before the conversion.
                    if (id is int) installDate = Iso(DateTimeOffset.FromUnixTimeSeconds((uint)(int)id).UtcDateTime);
                }
            }
            using (var c = HKLM.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                guid = c?.GetValue("MachineGuid") as string;

            // Boot time is now minus the milliseconds since system start, so it is only as precise
            // as the moment this line runs.
            var boot = DateTime.UtcNow - TimeSpan.FromMilliseconds(Native.GetTickCount64());

            // Only fixed, ready drives are listed; sizeGb uses decimal gigabytes rounded to one
            // place, e.g. 512110190592 bytes gives 512.1.
            var drives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d =>
                O("name", d.Name, "format", d.DriveFormat, "sizeGb", Math.Round(d.TotalSize / 1e9, 1))).ToList<object>();

            bool elevated;
            using (var id = WindowsIdentity.GetCurrent())
                elevated = new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);

            return O(
                "computer", Environment.MachineName,
                "user", Environment.UserName,
                "os", osName,
                "build", build,
                "installDate", installDate,
                "bootTime", Iso(boot),
                "timezone", TimeZoneInfo.Local.Id,
                "machineGuid", guid,
                "elevated", elevated,
                "drives", drives
            );
        }

        // ---------- tamper signals ----------

        public static object Tamper(List<object> errors, object usn)
        {
            // Each probe has its own try, so a failure adds an errors entry and leaves that field
            // null while the later probes still run; usn comes from the caller and is passed
            // through unchanged.
            object prefetchEnabled = null;
            try
            {
                using (var k = HKLM.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters"))
                    prefetchEnabled = k?.GetValue("EnablePrefetcher");
            }
            catch (Exception e) { errors.Add(O("check", "prefetchParameters", "message", e.Message)); }

            int? prefetchCount = null;
            string prefetchOldest = null;
            try
            {
                // If the folder cannot be read, count and oldest stay null; an empty folder gives
                // a count of 0 and a null oldest time instead.
                var pf = new DirectoryInfo(@"C:\Windows\Prefetch").GetFiles("*.pf");
                prefetchCount = pf.Length;
                if (pf.Length > 0)
                    prefetchOldest = Iso(pf.Min(f => f.CreationTimeUtc));
            }
            catch (Exception e) { errors.Add(O("check", "prefetchCount", "message", e.Message)); }

            // 104 = System log cleared, 1102 = Security log cleared
            var clears = new List<object>();
            foreach (var pair in new[] { new { Log = "System", Id = 104 }, new { Log = "Security", Id = 1102 } })
            {
                try
                {
                    var q = new EventLogQuery(pair.Log, PathType.LogName, "*[System[(EventID=" + pair.Id + ")]]");
                    // Reading newest first means the loop below keeps at most the 20 most recent
                    // matching events per log.
                    q.ReverseDirection = true;
                    using (var r = new EventLogReader(q))
                    {
                        for (var i = 0; i < 20; i++)
                        {
                            using (var ev = r.ReadEvent())
                            {
                                // ReadEvent returns null once no more events match, ending that
                                // log early.
                                if (ev == null) break;
                                clears.Add(O("log", pair.Log, "time", Iso(ev.TimeCreated)));
                            }
                        }
                    }
                }
                catch (Exception e) { errors.Add(O("check", "eventlog-" + pair.Log, "message", e.Message)); }
            }

            List<object> exclusions = null;
            try
            {
                // Only value names are collected; a missing key leaves exclusions null rather than
                // an empty list.
                using (var k = HKLM.OpenSubKey(@"SOFTWARE\Microsoft\Windows Defender\Exclusions\Paths"))
                    if (k != null) exclusions = k.GetValueNames().Cast<object>().ToList();
            }
            catch (Exception e) { errors.Add(O("check", "defenderExclusions", "message", e.Message)); }

            return O("prefetchEnabled", prefetchEnabled, "prefetchCount", prefetchCount, "prefetchOldest", prefetchOldest,
                     "usn", usn, "eventLogClears", clears, "defenderExclusions", exclusions);
        }

        /// <summary>
        /// Unlike Tamper, this has no try, so an unreadable folder throws to the caller; entries
        /// come newest-modified first, with creation time as first and last write time as last.
        /// </summary>
        public static List<object> Prefetch()
        {
            var list = new List<object>();
            foreach (var f in new DirectoryInfo(@"C:\Windows\Prefetch").GetFiles("*.pf").OrderByDescending(f => f.LastWriteTimeUtc))
                list.Add(O("name", f.Name, "first", Iso(f.CreationTimeUtc), "last", Iso(f.LastWriteTimeUtc)));
            return list;
        }

        // ---------- execution evidence ----------

        // BAM: HKLM\SYSTEM\CurrentControlSet\Services\bam\State\UserSettings\{SID}\
        public static List<object> Bam(Dictionary<string, string> devices)
        {
            // The State path is read first, and the second path is read only when the first
            // produced no entries.
            var list = new List<object>();
            foreach (var basePath in new[] { @"SYSTEM\CurrentControlSet\Services\bam\State\UserSettings", @"SYSTEM\CurrentControlSet\Services\bam\UserSettings" })
            {
                using (var state = HKLM.OpenSubKey(basePath))
                {
                    if (state == null) continue;
                    foreach (var sid in state.GetSubKeyNames())
                    {
                        using (var u = state.OpenSubKey(sid))
                        {
                            if (u == null) continue;
                            foreach (var name in u.GetValueNames())
                            {
                                var v = u.GetValue(name) as byte[];
                                // Values shorter than 8 bytes are skipped; the first 8 bytes are
                                // read as a FILETIME, and each value name is passed with devices
                                // to Native.MapDevicePath for the reported path.
                                if (v == null || v.Length < 8) continue;
                                list.Add(O("path", Native.MapDevicePath(name, devices), "last", IsoFileTime(BitConverter.ToInt64(v, 0)), "sid", sid));
                            }
                        }
                    }
                }
                if (list.Count > 0) break;
            }
            return list;
        }

        /// <summary>
        /// Shifts ASCII letters 13 places within their case and leaves other characters as they
        /// are, e.g. 'a' becomes 'n' and 'N' becomes 'A'; applying it twice restores the input.
        /// </summary>
        private static string Rot13(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                if (c >= 'a' && c <= 'z') sb.Append((char)('a' + (c - 'a' + 13) % 26));
                else if (c >= 'A' && c <= 'Z') sb.Append((char)('A' + (c - 'A' + 13) % 26));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        public static List<object> UserAssist()
        {
            var list = new List<object>();
            // Every GUID subkey's Count key is read, and each value name is passed through Rot13
            // before it is reported; a missing root key gives an empty list.
            using (var root = HKCU.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist"))
            {
                if (root == null) return list;
                foreach (var guid in root.GetSubKeyNames())
                {
                    using (var c = root.OpenSubKey(guid + @"\Count"))
                    {
                        if (c == null) continue;
                        foreach (var vn in c.GetValueNames())
                        {
                            var name = Rot13(vn);
                            var v = c.GetValue(vn) as byte[];
                            // Win7+ layout (72 bytes): count at [4..8], last-run FILETIME at [60..68]
                            if (v != null && v.Length >= 68)
                                list.Add(O("path", name, "count", BitConverter.ToInt32(v, 4), "last", IsoFileTime(BitConverter.ToInt64(v, 60))));
                        }
                    }
                }
            }
            return list;
        }

        public static List<object> Recent()
        {
            var list = new List<object>();
            var dir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Windows\Recent"));
            // Shortcut names are reported newest first and capped at 3000; a missing or unreadable
            // Recent folder throws to the caller.
            var links = dir.GetFiles("*.lnk").OrderByDescending(f => f.LastWriteTimeUtc).Take(3000);
            foreach (var f in links)
                list.Add(O("name", Path.GetFileNameWithoutExtension(f.Name), "time", Iso(f.LastWriteTimeUtc)));
            return list;
        }

        public static List<object> Processes()
        {
            var list = new List<object>();
            foreach (var p in Process.GetProcesses())
            {
                string start = null;
                // StartTime throws for processes this one may not query, so start stays null for
                // them while the record is still added.
                try { start = Iso(p.StartTime); } catch { }
                list.Add(O("name", p.ProcessName, "pid", p.Id, "path", Native.ProcessPath(p.Id), "start", start));
                // Each Process is disposed once its record is built, since the loop keeps only
                // plain values.
                p.Dispose();
            }
            return list;
        }

        public static List<object> Drivers()
        {
            var list = new List<object>();
            var arr = new IntPtr[4096];
            int needed;
            // Asks for up to 4096 driver base addresses; needed is the byte count required, so n
            // is capped at the buffer length, e.g. needed 1600 on 64-bit gives 200 entries.
            if (!Native.EnumDeviceDrivers(arr, arr.Length * IntPtr.Size, out needed)) return list;
            int n = Math.Min(arr.Length, needed / IntPtr.Size);
            var sb = new StringBuilder(1024);
            for (var i = 0; i < n; i++)
            {
                // sb is cleared before each call and its capacity passed as the buffer size; a
                // driver whose base name comes back empty is left out.
                sb.Clear(); Native.GetDeviceDriverBaseName(arr[i], sb, sb.Capacity);
                var name = sb.ToString();
                sb.Clear(); Native.GetDeviceDriverFileName(arr[i], sb, sb.Capacity);
                var path = sb.ToString();
                if (name.Length > 0) list.Add(O("name", name, "path", path));
            }
            return list;
        }

        // ---------- FiveM ----------

        public static object FiveM(List<object> errors)
        {
            // found decides whether the app folder and its ini are read at all, and the game path
            // is scanned only if the ini supplied one.
            var app = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"FiveM\FiveM.app");
            bool found = Directory.Exists(app);
            var files = new List<object>();

            // Appends up to max entries from dir to the shared files list; a missing dir is
            // skipped quietly, while an enumeration failure adds an errors entry and keeps the
            // entries already added.
            Action<string, bool, int> addFiles = delegate (string dir, bool recursive, int max)
            {
                if (!Directory.Exists(dir)) return;
                try
                {
                    foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).Take(max))
                        files.Add(O("path", f.FullName, "size", f.Length, "modified", Iso(f.LastWriteTimeUtc)));
                }
                catch (Exception e) { errors.Add(O("check", "fivem-files", "message", e.Message)); }
            };

            string gtaPath = null;
            if (found)
            {
                // Top-level app files are capped at 300, and the two subfolders are walked
                // recursively with 500 each.
                addFiles(app, false, 300);
                addFiles(Path.Combine(app, "plugins"), true, 500);
                addFiles(Path.Combine(app, "mods"), true, 500);
                try
                {
                    var ini = Path.Combine(app, "CitizenFX.ini");
                    if (File.Exists(ini))
                        foreach (var line in File.ReadAllLines(ini))
                            if (line.StartsWith("IVPath=", StringComparison.OrdinalIgnoreCase)) gtaPath = line.Substring(7).Trim();
                }
                catch (Exception e) { errors.Add(O("check", "citizenfx-ini", "message", e.Message)); }
            }
            if (gtaPath != null) { addFiles(gtaPath, false, 300); addFiles(Path.Combine(gtaPath, "scripts"), true, 300); }

            var modules = new List<object>();
            bool running = false;
            foreach (var p in Process.GetProcesses())
            {
                // A process matches only when both name tests pass, case-insensitively; its module
                // paths are listed, and running is set if any process matches.
                if (p.ProcessName.StartsWith("FiveM", StringComparison.OrdinalIgnoreCase) &&
                    p.ProcessName.IndexOf("GTAProcess", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    running = true;
                    foreach (var m in Native.ProcessModules(p.Id))
                        modules.Add(O("name", Path.GetFileName(m), "path", m));
                }
                p.Dispose();
            }

            // appPath is null when the folder is absent, and files and modules are empty lists
            // rather than null when nothing was found.
            return O("appPath", found ? app : null, "found", found, "gtaPath", gtaPath, "running", running, "files", files, "modules", modules);
        }

        // ---------- deep file sweep ----------

        private static readonly HashSet<string> ProgramExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".exe",".dll",".sys",".asi",".lua",".ahk",".bat",".cmd",".ps1",".zip",".rar",".7z" };
        /// <summary>
        /// A subset of ProgramExt, so only files already selected for the sweep can be hashed.
        /// </summary>
        private static readonly HashSet<string> HashExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".exe",".dll",".sys",".asi" };
        /// <summary>
        /// Matched case-insensitively against a subdirectory's exact name at any depth, so a folder
        /// with one of these names is skipped wherever it appears.
        /// </summary>
        private static readonly string[] SkipDirs = { "Packages","Microsoft","Google","Mozilla","BraveSoftware",
            "D3DSCache","CrashDumps","NVIDIA Corporation","WinGet","Windows","$Recycle.Bin","System Volume Information","WindowsApps","node_modules",".git" };

        /// <summary>
        /// Walks a fixed list of user folders and then every fixed drive root, each to its own
        /// depth, recording files whose extension is in ProgramExt; seen stops a file reached
        /// through two roots, e.g. Temp under LocalApplicationData, from being listed twice. tick
        /// receives each root before its walk, and the sweep stops adding after 40000 entries or
        /// 150 seconds.
        /// </summary>
        public static List<object> Files(List<object> errors, Action<string> tick)
        {
            var list = new List<object>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var sw = Stopwatch.StartNew();
            long hashedBytes = 0;

            Action<DirectoryInfo, int> walk = null;
            walk = delegate (DirectoryInfo dir, int depth)
            {
                // The limits are checked only on entering a directory, so the directory being
                // processed can still take list past 40000.
                if (list.Count >= 40000 || sw.Elapsed.TotalSeconds > 150) return;
                FileInfo[] files;
                // Unreadable directories are skipped without adding an errors entry.
                try { files = dir.GetFiles(); } catch { return; }

                foreach (var f in files)
                {
                    // seen.Add returns false for a path already recorded, so that file is skipped.
                    if (!ProgramExt.Contains(f.Extension) || !seen.Add(f.FullName)) continue;
                    string sha = null, product = null, company = null, orig = null;
                    try
                    {
                        // Hashing covers files up to 50000000 bytes while fewer than 3000000000
                        // bytes have been hashed in total; the total is checked before each file,
                        // so it can end above that cap by one file's size.
                        if (HashExt.Contains(f.Extension) && f.Length <= 50000000 && hashedBytes < 3000000000)
                        {
                            // Sharing ReadWrite and Delete lets the hash read files that other
                            // processes hold open for writing or deletion.
                            using (var s = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                            using (var sha2 = SHA256.Create())
                                sha = BitConverter.ToString(sha2.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
                            hashedBytes += f.Length;
                        }
                        // Version fields are read only for .exe and .dll; any failure in this
                        // block, hashing included, leaves the remaining fields null but still
                        // records the file.
                        if (f.Extension.Equals(".exe", StringComparison.OrdinalIgnoreCase) || f.Extension.Equals(".dll", StringComparison.OrdinalIgnoreCase))
                        {
                            var vi = FileVersionInfo.GetVersionInfo(f.FullName);
                            product = Nz(vi.ProductName); company = Nz(vi.CompanyName); orig = Nz(vi.OriginalFilename);
                        }
                    }
                    catch { }
                    list.Add(O("path", f.FullName, "size", f.Length, "created", Iso(f.CreationTimeUtc), "modified", Iso(f.LastWriteTimeUtc),
                               "sha256", sha, "product", product, "company", company, "original", orig));
                }

                // depth counts the levels left below dir: a root given depth 0 contributes only
                // its own files, and depth 1 adds the files of its immediate subfolders.
                if (depth <= 0) return;
                DirectoryInfo[] subs;
                try { subs = dir.GetDirectories(); } catch { return; }
                foreach (var s in subs)
                {
                    // Reparse points are skipped so junctions and symbolic links cannot send the
                    // walk in a loop or back into folders it has already covered.
                    if ((s.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    if (SkipDirs.Any(x => s.Name.Equals(x, StringComparison.OrdinalIgnoreCase))) continue;
                    walk(s, depth - 1);
                }
            };

            var user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var roots = new List<Tuple<string, int>>
            {
                Tuple.Create(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), 5),
                Tuple.Create(Native.KnownFolder(Native.FOLDERID_Downloads) ?? Path.Combine(user, "Downloads"), 5),
                Tuple.Create(Environment.GetFolderPath(Environment.SpecialFolder.Personal), 4),
                Tuple.Create(Path.GetTempPath(), 3),
                Tuple.Create(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 4),
                Tuple.Create(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 3),
                Tuple.Create(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), 2),
                Tuple.Create(@"C:\Users\Public", 3)
            };
            // The C: root is walked one level deep and other fixed drive roots two levels deep,
            // after all the user folders above.
            foreach (var d in DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed && x.IsReady))
                roots.Add(Tuple.Create(d.RootDirectory.FullName, d.Name.StartsWith("C", StringComparison.OrdinalIgnoreCase) ? 1 : 2));

            foreach (var r in roots)
            {
                if (string.IsNullOrEmpty(r.Item1) || !Directory.Exists(r.Item1)) continue;
                if (tick != null) tick(r.Item1);
                try { walk(new DirectoryInfo(r.Item1), r.Item2); }
                catch (Exception e) { errors.Add(O("check", "files:" + r.Item1, "message", e.Message)); }
            }
            // Adds a time-budget entry when the 150-second limit was passed, so a partial sweep is
            // visible in errors.
            if (sw.Elapsed.TotalSeconds > 150) errors.Add(O("check", "files", "message", "time budget reached"));
            return list;
        }

        /// <summary>
        /// Turns blank version strings into null and trims the rest.
        /// </summary>
        private static string Nz(string s)
        {
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        // ---------- recycle bin ----------

        public static List<object> RecycleBin(List<object> errors)
        {
            var list = new List<object>();
            foreach (var drv in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
            {
                var dir = Path.Combine(drv.RootDirectory.FullName, "$Recycle.Bin");
                if (!Directory.Exists(dir)) continue;
                try
                {
                    // Each subdirectory of $Recycle.Bin is listed, and its $I* files are read as
                    // metadata records.
                    foreach (var sidDir in Directory.GetDirectories(dir))
                    {
                        foreach (var meta in Directory.GetFiles(sidDir, "$I*"))
                        {
                            try
                            {
                                var b = File.ReadAllBytes(meta);
                                // Records shorter than the 24-byte header are skipped; the header
                                // holds a version, the size and the deletion FILETIME as three
                                // 64-bit values.
                                if (b.Length < 24) continue;
                                long ver = BitConverter.ToInt64(b, 0);
                                long size = BitConverter.ToInt64(b, 8);
                                long del = BitConverter.ToInt64(b, 16);
                                string name;
                                // Version 2 stores a character count at offset 24 and the name
                                // from offset 28, e.g. a count of 20 reads 40 bytes, capped to the
                                // bytes present; other versions read up to 520 bytes from offset
                                // 24 and cut at the first NUL.
                                if (ver == 2 && b.Length >= 28)
                                {
                                    int chars = BitConverter.ToInt32(b, 24);
                                    name = Encoding.Unicode.GetString(b, 28, Math.Min(chars * 2, b.Length - 28)).TrimEnd('\0');
                                }
                                else name = Encoding.Unicode.GetString(b, 24, Math.Min(520, b.Length - 24)).Split('\0')[0];
                                // Any failure parsing a single record skips it silently, while a
                                // failure listing a drive's folders adds one errors entry for that
                                // drive.
                                list.Add(O("path", name, "size", size, "deleted", IsoFileTime(del)));
                            }
                            catch { }
                        }
                    }
                }
                catch (Exception e) { errors.Add(O("check", "recycle:" + drv.Name, "message", e.Message)); }
            }
            return list;
        }
    }
}
