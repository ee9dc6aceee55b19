using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace PririNix
{
    // Result of an update check. On `Available`, `Info` is non-null.
    internal sealed class UpdateInfo
    {
        public string Version;
        /// <summary>
        /// Opened from the tray balloon only if it parses as an absolute http or https URI.
        /// </summary>
        public string Url;
        public string Notes;
    }

    internal sealed class UpdateCheckResult
    {
        public UpdateStatus Status;
        public UpdateInfo Info;
        public UpdateCheckResult(UpdateStatus status, UpdateInfo info = null)
        {
            Status = status;
            Info = info;
        }
    }

    internal enum UpdateStatus
    {
        Available,
        UpToDate,
        Failed
    }

    internal static class UpdateChecker
    {
        // The built-in feed. PRIRINIX_UPDATE_URL points the check at another feed (a local one
        // where the built-in host can't be reached).
        private const string DefaultFeedUrl = "https://updates.vendor.example/pririnix/latest.json";

        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Reads the feed ({"version", "url", "notes"}). A version newer than this build is
        /// Available; any failure (no answer, an error status, a reply or version that doesn't
        /// parse) is Failed.
        /// </summary>
        public static async Task<UpdateCheckResult> CheckAsync(bool force)
        {
            try
            {
                string url = Environment.GetEnvironmentVariable("PRIRINIX_UPDATE_URL");
                using (var request = new HttpRequestMessage(HttpMethod.Get, string.IsNullOrEmpty(url) ? DefaultFeedUrl : url))
                {
                    // Asked for by the user: no cache on the way may answer for the feed.
                    if (force) request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                    using (var response = await _http.SendAsync(request))
                    {
                        response.EnsureSuccessStatusCode();
                        var info = JsonConvert.DeserializeObject<UpdateInfo>(await response.Content.ReadAsStringAsync());
                        return Version.Parse(info.Version) > Version.Parse(Application.ProductVersion)
                            ? new UpdateCheckResult(UpdateStatus.Available, info)
                            : new UpdateCheckResult(UpdateStatus.UpToDate);
                    }
                }
            }
            catch (Exception)
            {
                return new UpdateCheckResult(UpdateStatus.Failed);
            }
        }
    }
}
