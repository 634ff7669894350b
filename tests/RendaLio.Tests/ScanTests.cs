/*
 * Runs a whole check without the window. It plants a file on the Desktop, an empty shortcut in
 * Recent and a UserAssist value, then claims a code from ScanService and calls Scan.Run directly.
 * It checks the sections that should see the planted input, then uploads and compares the saved
 * report. The finally block removes all three plantings even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace RendaLio.Tests
{
    public class ScanTests
    {
        /// <summary>
        /// Casts a list section to dictionaries; a section that failed is null and makes this
        /// throw.
        /// </summary>
        private static List<Dictionary<string, object>> Section(Dictionary<string, object> report, string name)
        {
            return ((List<object>)report[name]).Cast<Dictionary<string, object>>().ToList();
        }

        [Fact]
        public async Task ScanFindsPlantedInputAndItsUploadArrives()
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var exe = Path.Combine(desktop, "rendalio-planted.exe");
            var recent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent");
            var lnk = Path.Combine(recent, "rendalio-planted.txt.lnk");
            const string key = @"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist\{RendaLio-Scan}";
            Directory.CreateDirectory(desktop);
            Directory.CreateDirectory(recent);
            // The text is hashed below as UTF-8 SHA-256 in lowercase hex, which the files section
            // must report for this path.
            File.WriteAllText(exe, "MZ planted");
            File.WriteAllText(lnk, "");
            using (var c = Registry.CurrentUser.CreateSubKey(key + @"\Count"))
                c.SetValue(@"P:\Tnzrf\purng.rkr", CollectorsTests.UserAssistValue(3, CollectorsTests.When), RegistryValueKind.Binary);
            try
            {
                using (Service.Start())
                {
                    var claim = await Api.ClaimAsync("482913");
                    var ticks = new List<string>();
                    // ticks.Add serves as the progress callback, so ticks collects every directory
                    // Scan reports, and the Desktop must be one of them.
                    var report = Scan.Run(claim.CheckId, ticks.Add);

                    var sha = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("MZ planted"))).Replace("-", "").ToLowerInvariant();
                    Assert.Contains(Section(report, "files"), f => (string)f["path"] == exe && (string)f["sha256"] == sha);
                    Assert.Contains(desktop, ticks);
                    Assert.Contains(Section(report, "userAssist"), x => (string)x["path"] == @"C:\Games\cheat.exe" && (int)x["count"] == 3);
                    Assert.Contains(Section(report, "recent"), x => (string)x["name"] == "rendalio-planted.txt");
                    // Sections behind the Windows stand-in.
                    Assert.NotNull(((Dictionary<string, object>)report["system"])["bootTime"]);
                    Assert.Contains(Section(report, "processes"), p => (int)p["pid"] == Process.GetCurrentProcess().Id && p["path"] != null);
                    Assert.NotEmpty(Section(report, "drivers"));
                    // No C:\Windows\Prefetch here: that section fails alone.
                    Assert.Null(report["prefetch"]);
                    // The failure shows up in errors under the section's own name, while the other
                    // sections still fill in.
                    Assert.Contains(Section(report, "errors"), e => (string)e["check"] == "prefetch");
                    Assert.NotNull(report["recycleBin"]);

                    var json = Api.Json().Serialize(report);
                    await Api.UploadAsync(claim.Token, Api.Gzip(json));
                    // ScanService saves the decompressed JSON as it arrived, so the file equals
                    // the serialized report exactly.
                    Assert.Equal(json, File.ReadAllText(Path.Combine(Service.Reports, claim.CheckId + ".json")));
                }
            }
            finally
            {
                File.Delete(exe);
                File.Delete(lnk);
                Registry.CurrentUser.DeleteSubKeyTree(key);
            }
        }
    }
}
