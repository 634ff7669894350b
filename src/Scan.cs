using System;
using System.Collections.Generic;

namespace RendaLio
{
    internal static class Scan
    {
        /// <summary>
        /// The report that the window uploads. Each section runs on its own: one that throws is
        /// recorded in errors and left null, and the rest go on.
        /// </summary>
        public static Dictionary<string, object> Run(string checkId, Action<string> tick)
        {
            var errors = new List<object>();
            Func<string, Func<object>, object> section = delegate (string check, Func<object> collect)
            {
                try { return collect(); }
                catch (Exception e) { errors.Add(Collectors.O("check", check, "message", e.Message)); return null; }
            };
            // Bam and Tamper take these, so they are read first.
            var devices = section("devices", Native.DosDevices) as Dictionary<string, string>;
            var usn = section("usn", Native.UsnJournal);
            return Collectors.O(
                "version", Api.Version,
                "checkId", checkId,
                "system", section("system", Collectors.SystemInfo),
                "tamper", section("tamper", () => Collectors.Tamper(errors, usn)),
                "prefetch", section("prefetch", Collectors.Prefetch),
                // Without the device table BAM paths stay in device form.
                "bam", section("bam", () => Collectors.Bam(devices ?? new Dictionary<string, string>())),
                "userAssist", section("userAssist", Collectors.UserAssist),
                "recent", section("recent", Collectors.Recent),
                "processes", section("processes", Collectors.Processes),
                "drivers", section("drivers", Collectors.Drivers),
                "fivem", section("fivem", () => Collectors.FiveM(errors)),
                "files", section("files", () => Collectors.Files(errors, tick)),
                "recycleBin", section("recycleBin", () => Collectors.RecycleBin(errors)),
                "errors", errors
            );
        }
    }
}
