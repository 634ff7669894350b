/*
 * Talks to the scan service over HTTP: a PIN is exchanged for a Claim holding a check id and
 * bearer token, and that token then authorizes either a decline or the upload of a gzip-compressed
 * JSON report. One HttpClient, set up once in the static constructor, carries every request with a
 * five-minute timeout and a User-Agent that includes the version. ClaimAsync and UploadAsync
 * report failures as ApiException with a user-facing message, while DeclineAsync swallows them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace RendaLio
{
    internal class ApiException : Exception
    {
        public ApiException(string message) : base(message) { }
    }

    internal static class Api
    {
        // RENDALIO_API points the client at another service, such as the stand-in in stubs/ScanService.
        public static readonly string Base = Environment.GetEnvironmentVariable("RENDALIO_API") ?? "https://scan-service.example/api";
        public static readonly string Version;
        private static readonly HttpClient Http;

        static Api()
        {
            Version = typeof(Api).Assembly.GetName().Version.ToString(3);
            // The |= adds TLS 1.2 without removing protocols already enabled for the process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            Http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("RendaLio/" + Version);
        }

        /// <summary>
        /// Returns a new serializer on each call; the raised MaxJsonLength lets large reports and
        /// responses pass the default size limit.
        /// </summary>
        public static System.Web.Script.Serialization.JavaScriptSerializer Json()
        {
            return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
        }

        public class Claim
        {
            public string CheckId;
            public string Token;
            public string Staff;
            public string Label;
        }

        /// <summary>
        /// Maps the status code to a result: 200 parses the Claim, 400 and 404 share one message,
        /// 426 and 429 each have their own, and any other status gets a generic message that
        /// includes the number.
        /// </summary>
        public static async Task<Claim> ClaimAsync(string pin)
        {
            var body = Json().Serialize(new Dictionary<string, object> { { "pin", pin }, { "version", Version } });
            HttpResponseMessage res;
            try
            {
                res = await Http.PostAsync(Base + "/scan/claim", new StringContent(body, Encoding.UTF8, "application/json"));
            }
            catch
            {
                throw new ApiException("Сервертэй холбогдож чадсангүй. Интернэт холболтоо шалгана уу.");
            }
            var text = await res.Content.ReadAsStringAsync();
            switch ((int)res.StatusCode)
            {
                case 400:
                case 404:
                    throw new ApiException("Код буруу, ашиглагдсан эсвэл хугацаа нь дууссан байна. Админаас шинэ код аваарай.");
                case 426:
                    throw new ApiException("Шинэ хувилбар гарсан. scan-service.example/scan хуудаснаас дахин татна уу.");
                case 429:
                    throw new ApiException("Хэт олон оролдлого хийлээ. Нэг минут хүлээгээд дахин оролдоно уу.");
                case 200:
                {
                    // The indexer throws KeyNotFoundException when a key is missing, and as string
                    // turns a non-string value into null.
                    var obj = Json().Deserialize<Dictionary<string, object>>(text);
                    return new Claim
                    {
                        CheckId = obj["checkId"] as string,
                        Token = obj["token"] as string,
                        Staff = obj["staff"] as string,
                        Label = obj["label"] as string
                    };
                }
                default:
                    throw new ApiException("Серверийн алдаа (" + (int)res.StatusCode + "). Дахин оролдоно уу.");
            }
        }

        /// <summary>
        /// Best-effort: send failures are swallowed and the status is never checked, so a decline
        /// can be lost without the caller knowing.
        /// </summary>
        public static async Task DeclineAsync(string token)
        {
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Post, Base + "/scan/decline");
                req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                await Http.SendAsync(req);
            }
            catch { }
        }

        /// <summary>
        /// leaveOpen true keeps ms usable after the GZipStream is disposed, and that disposal must
        /// come before ToArray so the compressed tail is flushed into ms.
        /// </summary>
        public static byte[] Gzip(string json)
        {
            using (var ms = new MemoryStream())
            {
                using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true))
                {
                    var bytes = Encoding.UTF8.GetBytes(json);
                    gz.Write(bytes, 0, bytes.Length);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Sends the already compressed bytes with Content-Encoding gzip and a JSON content type;
        /// 404 gets its own message, and any other non-success code gets a generic one with the
        /// number.
        /// </summary>
        public static async Task UploadAsync(string token, byte[] gz)
        {
            var content = new ByteArrayContent(gz);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            content.Headers.ContentEncoding.Add("gzip");
            var req = new HttpRequestMessage(HttpMethod.Post, Base + "/scan/upload");
            req.Content = content;
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            HttpResponseMessage res;
            try { res = await Http.SendAsync(req); }
            catch { throw new ApiException("Тайланг илгээж чадсангүй — интернэт холболтоо шалгаад «Дахин илгээх» дарна уу."); }
            if (res.StatusCode == HttpStatusCode.NotFound)
                throw new ApiException("Шалгалтын хугацаа дууссан. Админаас шинэ код аваад дахин эхлүүлнэ үү.");
            if (!res.IsSuccessStatusCode)
                throw new ApiException("Серверийн алдаа (" + (int)res.StatusCode + "). «Дахин илгээх» дарна уу.");
        }

    }
}
