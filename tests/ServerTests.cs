using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace PririNix.Tests
{
    public class ServerTests
    {
        [Fact]
        public async Task UpdateCheckTellsAvailableUpToDateAndFailed()
        {
            // The version is far above any product version, so the answer counts as a newer
            // release and its url is handed back unchanged.
            TestServer.Answer(200, "{\"version\":\"999.0\",\"url\":\"https://vendor.example/get\",\"notes\":\"n\"}");
            var available = await UpdateChecker.CheckAsync(true);
            Assert.Equal(UpdateStatus.Available, available.Status);
            Assert.Equal("https://vendor.example/get", available.Info.Url);

            // An answer carrying the running product version itself must read as up to date.
            TestServer.Answer(200, "{\"version\":\"" + Application.ProductVersion + "\"}");
            Assert.Equal(UpdateStatus.UpToDate, (await UpdateChecker.CheckAsync(false)).Status);

            // A version that isn't a number and a server error both end as Failed, never as
            // UpToDate.
            TestServer.Answer(200, "{\"version\":\"soon\"}");
            Assert.Equal(UpdateStatus.Failed, (await UpdateChecker.CheckAsync(true)).Status);
            TestServer.Answer(500, "");
            Assert.Equal(UpdateStatus.Failed, (await UpdateChecker.CheckAsync(true)).Status);
        }

        [Fact]
        public async Task ActivationTellsEachKindOfAnswerApart()
        {
            // An empty field never reaches the server.
            TestServer.Answer(200, "{\"token\":\"eyJlbWFpbCI6InVAZS5jb20ifQ.c2ln\"}");
            Assert.Equal("invalid", (await LicenseHelper.ActivateAsync("u@e.com", " ")).ErrorKind);
            Assert.Equal(0, TestServer.Requests);
            // Only a non-blank key reaches the server, and this 200 answer with a token still
            // comes back as badresponse.
            Assert.Equal("badresponse", (await LicenseHelper.ActivateAsync("u@e.com", "K")).ErrorKind);

            TestServer.Answer(403, "{\"error\":\"No such license\"}");
            Assert.Equal("invalid", (await LicenseHelper.ActivateAsync("u@e.com", "K")).ErrorKind);

            // The second device has no id and is left out, so only "Desk" is listed.
            TestServer.Answer(409, "{\"error\":\"Device limit reached\",\"devices\":[{\"id\":\"d1\",\"name\":\"Desk\",\"lastSeen\":1700000000},{\"name\":\"no id\"}]}");
            var limit = await LicenseHelper.ActivateAsync("u@e.com", "K", new[] { "d0" });
            Assert.Equal("devicelimit", limit.ErrorKind);
            Assert.Equal("Desk", Assert.Single(limit.Devices).Name);

            // A 429 with code release_limit has its own kind, apart from the device limit.
            TestServer.Answer(429, "{\"code\":\"release_limit\",\"error\":\"device limit changes\"}");
            Assert.Equal("releaselimit", (await LicenseHelper.ActivateAsync("u@e.com", "K")).ErrorKind);

            // A 502 from a gateway counts as network, not as invalid.
            TestServer.Answer(502, "");
            Assert.Equal("network", (await LicenseHelper.ActivateAsync("u@e.com", "K")).ErrorKind);
        }

        [Fact]
        public async Task DeactivationIsOkOnlyOnAConfirmedSuccess()
        {
            TestServer.Answer(200, "{\"success\":true}");
            Assert.True((await LicenseHelper.DeactivateAsync("u@e.com", "K")).Ok);

            // A 200 whose success is false is not taken as a confirmed sign-out.
            TestServer.Answer(200, "{\"success\":false}");
            Assert.Equal("badresponse", (await LicenseHelper.DeactivateAsync("u@e.com", "K")).ErrorKind);

            TestServer.Answer(403, "{\"error\":\"Invalid key\"}");
            Assert.Equal("invalid", (await LicenseHelper.DeactivateAsync("u@e.com", "K")).ErrorKind);
        }
    }
}
