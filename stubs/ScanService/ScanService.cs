// Stand-in of the scan service that RendaLio talks to, for runs and tests on this machine; not
// the real service. It plays the admin's side: it issues the codes it is given on the command
// line, then takes claims, declines and gzip JSON uploads on 127.0.0.1, saving each report as
// <reports>/<checkId>.json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace RendaLio.Stubs
{
    public class ScanService
    {
        private class Check
        {
            public string Id;
            public bool Closed;
        }

        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly HashSet<string> pins = new HashSet<string>();
        private readonly Dictionary<string, Check> checks = new Dictionary<string, Check>();
        private readonly Queue<DateTime> wrongCodes = new Queue<DateTime>();
        private string staff = "", label = "", reports = "reports";
        private Version minVersion;

        // mono ScanService.exe --port 8085 --pin 482913 [--pin ...] --staff Admin --label "Сервер 1" --reports reports [--min-version 1.0.0]
        public static void Main(string[] args)
        {
            var listener = Start(args);
            foreach (var prefix in listener.Prefixes) Console.WriteLine("ScanService: " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Serves in the background until the listener is closed.</summary>
        public static HttpListener Start(string[] args)
        {
            var service = new ScanService();
            var port = 8085;
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                var v = args[i + 1];
                switch (args[i])
                {
                    case "--port": port = int.Parse(v); break;
                    case "--pin": service.pins.Add(v); break;
                    case "--staff": service.staff = v; break;
                    case "--label": service.label = v; break;
                    case "--reports": service.reports = v; break;
                    case "--min-version": service.minVersion = new Version(v); break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/api/scan/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); }
                    catch { return; }
                    object reply;
                    ctx.Response.StatusCode = service.Handle(ctx.Request, out reply);
                    if (reply != null)
                    {
                        var bytes = Encoding.UTF8.GetBytes(Json.Serialize(reply));
                        ctx.Response.ContentType = "application/json";
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private int Handle(HttpListenerRequest req, out object reply)
        {
            reply = null;
            if (req.HttpMethod != "POST") return 405;
            var path = req.Url.AbsolutePath;
            if (path == "/api/scan/claim") return Claim(req, out reply);
            var auth = req.Headers["Authorization"] ?? "";
            Check check;
            if (!auth.StartsWith("Bearer ") || !checks.TryGetValue(auth.Substring(7), out check)) return 404;
            if (path == "/api/scan/decline")
            {
                check.Closed = true;
                return 200;
            }
            if (path != "/api/scan/upload" || check.Closed) return 404;

            string json;
            Dictionary<string, object> report;
            try
            {
                using (var gz = new GZipStream(req.InputStream, CompressionMode.Decompress))
                using (var r = new StreamReader(gz, Encoding.UTF8))
                    json = r.ReadToEnd();
                report = Json.Deserialize<Dictionary<string, object>>(json);
            }
            catch { return 400; }
            if (report == null) return 400;
            check.Closed = true;
            Directory.CreateDirectory(reports);
            File.WriteAllText(Path.Combine(reports, check.Id + ".json"), json);
            Console.WriteLine("{0}: {1} bytes, {2} files, {3} processes", check.Id, Encoding.UTF8.GetByteCount(json), Count(report, "files"), Count(report, "processes"));
            return 200;
        }

        private int Claim(HttpListenerRequest req, out object reply)
        {
            reply = null;
            Dictionary<string, object> body;
            try
            {
                using (var r = new StreamReader(req.InputStream, Encoding.UTF8))
                    body = Json.Deserialize<Dictionary<string, object>>(r.ReadToEnd());
            }
            catch { return 400; }
            object pin, version;
            if (body == null || !body.TryGetValue("pin", out pin) || string.IsNullOrEmpty(pin as string)) return 400;
            body.TryGetValue("version", out version);
            Version v;
            if (minVersion != null && !(Version.TryParse(version as string, out v) && v >= minVersion)) return 426;
            while (wrongCodes.Count > 0 && DateTime.UtcNow - wrongCodes.Peek() > TimeSpan.FromMinutes(1)) wrongCodes.Dequeue();
            if (wrongCodes.Count >= 5) return 429;
            // A code is used up by its claim.
            if (!pins.Remove((string)pin))
            {
                wrongCodes.Enqueue(DateTime.UtcNow);
                return 404;
            }
            var random = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
            var token = BitConverter.ToString(random).Replace("-", "");
            var check = new Check { Id = Guid.NewGuid().ToString("N").Substring(0, 12) };
            checks[token] = check;
            reply = new Dictionary<string, object> { { "checkId", check.Id }, { "token", token }, { "staff", staff }, { "label", label } };
            return 200;
        }

        private static int Count(Dictionary<string, object> report, string key)
        {
            object v;
            return report.TryGetValue(key, out v) && v is ICollection ? ((ICollection)v).Count : 0;
        }
    }
}
