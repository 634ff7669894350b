/*
 * Tests Collectors helpers and readers on input planted for each test: registry values under
 * UserAssist and bam, and records under a $Recycle.Bin folder, each removed in a finally block.
 * Test parallelization is turned off for the assembly, since these tests and ScanTests write to
 * the same registry areas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RendaLio.Tests
{
    public class CollectorsTests
    {
        /// <summary>
        /// Fixed UTC instant that the tests write as a FILETIME and expect back as its ISO text
        /// ending in Z.
        /// </summary>
        internal static readonly DateTime When = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);

        /// <summary>
        /// Builds a 72-byte value with the run count as an int at offset 4 and the last-run
        /// FILETIME at offset 60; all other bytes stay zero.
        /// </summary>
        internal static byte[] UserAssistValue(int count, DateTime last)
        {
            var v = new byte[72];
            BitConverter.GetBytes(count).CopyTo(v, 4);
            BitConverter.GetBytes(last.ToFileTimeUtc()).CopyTo(v, 60);
            return v;
        }

        [Fact]
        public void HelpersKeepLastKeyAndTreatZeroTimesAsUnset()
        {
            // Keys and values alternate; a repeated key keeps its last value, and a trailing key
            // with no value is dropped.
            var d = Collectors.O("a", 1, "a", 2, "odd");
            Assert.Equal(new Dictionary<string, object> { { "a", 2 } }, d);
            Assert.Null(Collectors.Iso(null));
            // A FILETIME of zero counts as unset and gives null, like a null time.
            Assert.Null(Collectors.Iso(DateTime.FromFileTimeUtc(0)));
            Assert.Equal("2026-03-04T05:06:07Z", Collectors.Iso(When));
        }

        [Fact]
        public void UserAssistDecodesNamesAndSkipsShortValues()
        {
            const string key = @"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist\{RendaLio-Test}";
            using (var c = Registry.CurrentUser.CreateSubKey(key + @"\Count"))
            {
                // This name is expected back as C:\Games\cheat.exe with count 7.
                c.SetValue(@"P:\Tnzrf\purng.rkr", UserAssistValue(7, When), RegistryValueKind.Binary);
                // Only 60 bytes, so the FILETIME at offset 60 is missing; Assert.Single below
                // requires that only one of the two planted values appears.
                c.SetValue(@"P:\fubeg.rkr", new byte[60], RegistryValueKind.Binary);
            }
            try
            {
                // The filter leaves out the user's real UserAssist entries.
                var hit = Assert.Single(Collectors.UserAssist().Cast<Dictionary<string, object>>(), x => ((string)x["path"]).StartsWith(@"C:\Games\cheat") || ((string)x["path"]).StartsWith(@"C:\short"));
                Assert.Equal(@"C:\Games\cheat.exe", hit["path"]);
                Assert.Equal(7, hit["count"]);
                Assert.Equal("2026-03-04T05:06:07Z", hit["last"]);
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(key); }
        }

        [Fact]
        public void BamMapsDevicePathsAndSkipsShortValues()
        {
            const string key = @"SYSTEM\CurrentControlSet\Services\bam\State\UserSettings\S-1-5-21-test";
            using (var u = Registry.LocalMachine.CreateSubKey(key))
            {
                // Three cases: a device in the table, a device missing from it with a zero time,
                // and a 4-byte value too short for a FILETIME; the DWORD SequenceNumber must not
                // appear either.
                u.SetValue(@"\Device\HarddiskVolume3\Windows\x.exe", BitConverter.GetBytes(When.ToFileTimeUtc()), RegistryValueKind.Binary);
                u.SetValue(@"\Device\HarddiskVolume30\y.exe", BitConverter.GetBytes(0L), RegistryValueKind.Binary);
                u.SetValue(@"\Device\HarddiskVolume3\short.exe", new byte[4], RegistryValueKind.Binary);
                u.SetValue("SequenceNumber", 5, RegistryValueKind.DWord);
            }
            try
            {
                var devices = new Dictionary<string, string> { { @"\Device\HarddiskVolume3", "C:" } };
                // Mono lowercases key names.
                var list = Collectors.Bam(devices).Cast<Dictionary<string, object>>().Where(x => string.Equals((string)x["sid"], "S-1-5-21-test", StringComparison.OrdinalIgnoreCase)).OrderBy(x => x["path"]).ToList();
                // Volume30 is absent from the table, so its path stays in device form, and the
                // 4-byte value and SequenceNumber give no entry.
                Assert.Equal(new[] { @"\Device\HarddiskVolume30\y.exe", @"C:\Windows\x.exe" }, list.Select(x => x["path"]));
                // The zero time gives null.
                Assert.Equal(new[] { null, "2026-03-04T05:06:07Z" }, list.Select(x => x["last"]));
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(key); }
        }

        [Fact]
        public void RecycleBinReadsVersionOneAndTwoRecords()
        {
            // A folder named for a test SID under $Recycle.Bin on the temp folder's drive.
            var dir = Path.Combine(Path.GetPathRoot(Path.GetTempPath()), "$Recycle.Bin", "S-1-5-21-test");
            Directory.CreateDirectory(dir);
            try
            {
                // Version 1: after the 24-byte header the path fills a fixed 520-byte UTF-16
                // field; C:\old.exe takes 20 bytes and 500 zero bytes pad the rest.
                File.WriteAllBytes(Path.Combine(dir, "$IAAAAAA.exe"), Record(1, 100, Encoding.Unicode.GetBytes(@"C:\old.exe").Concat(new byte[520 - 20]).ToArray()));
                var name = @"C:\Users\me\new.exe";
                // Version 2: an int32 count of characters including the terminator, here 19 + 1 =
                // 20, then the UTF-16 path with its null.
                File.WriteAllBytes(Path.Combine(dir, "$IBBBBBB.exe"), Record(2, 200, BitConverter.GetBytes(name.Length + 1).Concat(Encoding.Unicode.GetBytes(name + "\0")).ToArray()));
                // 20 bytes is shorter than the header, and the assertions below expect just the
                // two other records.
                File.WriteAllBytes(Path.Combine(dir, "$ICCCCCC.exe"), new byte[20]);
                var list = Collectors.RecycleBin(new List<object>()).Cast<Dictionary<string, object>>().OrderBy(x => x["size"]).ToList();
                Assert.Equal(new object[] { @"C:\old.exe", name }, list.Select(x => x["path"]));
                Assert.Equal(new object[] { 100L, 200L }, list.Select(x => x["size"]));
                Assert.All(list, x => Assert.Equal("2026-03-04T05:06:07Z", x["deleted"]));
            }
            finally { Directory.Delete(Path.GetDirectoryName(dir), true); }
        }

        /// <summary>
        /// Header of three int64 values (version, size and the deletion FILETIME), followed by the
        /// body.
        /// </summary>
        private static byte[] Record(long version, long size, byte[] rest)
        {
            return BitConverter.GetBytes(version).Concat(BitConverter.GetBytes(size)).Concat(BitConverter.GetBytes(When.ToFileTimeUtc())).Concat(rest).ToArray();
        }
    }
}
