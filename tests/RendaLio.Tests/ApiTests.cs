/*
 * Runs Api against ScanService on loopback. A claim spends its code. A client below --min-version
 * 9.0.0, a sixth try after five wrong codes, and a closed listener each give their own message. An
 * upload that is not gzip asks for resend, and one after decline gives Expired.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using RendaLio.Stubs;
using Xunit;

namespace RendaLio.Tests
{
    /// <summary>The scan-service stand-in on a free loopback port, which RENDALIO_API names before Api is first used.</summary>
    internal static class Service
    {
        public static readonly int Port;
        public static readonly string Reports = Path.Combine(Path.GetTempPath(), "rendalio-reports");

        static Service()
        {
            // Port 0 lets the system pick a free port, and the listener stops at once so
            // ScanService can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // Set in the static constructor, which runs when a test first calls Service.Start and
            // so before that test uses Api.
            Environment.SetEnvironmentVariable("RENDALIO_API", "http://127.0.0.1:" + Port + "/api");
        }

        public static HttpListener Start(params string[] args)
        {
            // Each call builds a new service, so code 482913 is fresh in every test; extra
            // arguments follow the base ones.
            return ScanService.Start(new[] { "--port", Port.ToString(), "--reports", Reports, "--pin", "482913", "--staff", "Admin", "--label", "Сервер 1" }.Concat(args).ToArray());
        }
    }

    public class ApiTests
    {
        private const string WrongCode = "Код буруу, ашиглагдсан эсвэл хугацаа нь дууссан байна. Админаас шинэ код аваарай.";
        private const string Expired = "Шалгалтын хугацаа дууссан. Админаас шинэ код аваад дахин эхлүүлнэ үү.";

        [Fact]
        public async Task ClaimUsesUpTheCode()
        {
            // Disposing the HttpListener closes it, which ends the service's request loop.
            using (Service.Start())
            {
                var claim = await Api.ClaimAsync("482913");
                Assert.Equal("Admin", claim.Staff);
                Assert.Equal("Сервер 1", claim.Label);
                Assert.NotEmpty(claim.CheckId);
                Assert.NotEmpty(claim.Token);
                // The same code a second time is refused with WrongCode.
                Assert.Equal(WrongCode, (await Assert.ThrowsAsync<ApiException>(() => Api.ClaimAsync("482913"))).Message);
            }
        }

        [Fact]
        public async Task ClaimReportsOldBuildTooManyTriesAndNoService()
        {
            // This client's version is below 9.0.0, so the claim is refused before the code is
            // checked.
            using (Service.Start("--min-version", "9.0.0"))
                Assert.StartsWith("Шинэ хувилбар гарсан.", (await Assert.ThrowsAsync<ApiException>(() => Api.ClaimAsync("482913"))).Message);
            using (Service.Start())
            {
                // Five wrong codes fill the one-minute window, so the sixth try is refused even
                // with the right code.
                for (var i = 0; i < 5; i++)
                    Assert.Equal(WrongCode, (await Assert.ThrowsAsync<ApiException>(() => Api.ClaimAsync("000000"))).Message);
                Assert.StartsWith("Хэт олон оролдлого хийлээ.", (await Assert.ThrowsAsync<ApiException>(() => Api.ClaimAsync("482913"))).Message);
            }
            // The listener is closed by now, so nothing answers and the connection itself fails.
            Assert.StartsWith("Сервертэй холбогдож чадсангүй.", (await Assert.ThrowsAsync<ApiException>(() => Api.ClaimAsync("482913"))).Message);
        }

        [Fact]
        public async Task UploadAsksForResendOnServerErrorAndExpiresAfterDecline()
        {
            using (Service.Start())
            {
                var claim = await Api.ClaimAsync("482913");
                // Three raw bytes are not gzip, so the service answers 400 and the message carries
                // that status.
                Assert.Equal("Серверийн алдаа (400). «Дахин илгээх» дарна уу.", (await Assert.ThrowsAsync<ApiException>(() => Api.UploadAsync(claim.Token, new byte[] { 1, 2, 3 }))).Message);
                await Api.DeclineAsync(claim.Token);
                // After decline the check is closed, so even valid gzip gets 404 from the service
                // and the test expects Expired.
                Assert.Equal(Expired, (await Assert.ThrowsAsync<ApiException>(() => Api.UploadAsync(claim.Token, Api.Gzip("{}")))).Message);
            }
        }
    }
}
