using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PririNix
{
    // Outcome of an activation or deactivation attempt.
    // ErrorKind (failure only): "invalid" (bad email or key), "network"
    // (connectivity or an unrecognised error reply), "badresponse" (a success
    // reply that couldn't be used), "releaselimit" (too many device changes)
    // or "devicelimit" (device limit reached — Devices carries the linked
    // devices).
    public sealed class LicenseResult
    {
        /// <summary>
        /// Token is set only when Ok. Devices is set only for devicelimit, and may then be empty.
        /// </summary>
        public bool Ok;
        public string Token;
        public string ErrorKind;
        public List<LicenseDevice> Devices;
    }

    public static class LicenseHelper
    {
        private static readonly string ApiUrl;
        private static readonly string DeactivateUrl;

        // One shared client: owns the connection pool and enforces the 20s
        // timeout per request.
        private static readonly HttpClient _http;

        static LicenseHelper()
        {
            ApiUrl = "https://auth.licensing.example/activate";
            DeactivateUrl = "https://auth.licensing.example/deactivate";
            // PRIRINIX_LICENSE_URL, a server's base address, points both at another license server
            // (a local one where the built-in host can't be reached).
            string server = Environment.GetEnvironmentVariable("PRIRINIX_LICENSE_URL");
            if (!string.IsNullOrEmpty(server))
            {
                ApiUrl = server.TrimEnd('/') + "/activate";
                DeactivateUrl = server.TrimEnd('/') + "/deactivate";
            }

            // With PostAsync's default completion option, the body is buffered within this timeout
            // too.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("PririNix/" + Application.ProductVersion);
        }

        // Attempt activation. Returns once the server's reply is validated, or
        // with the reason we could give up.
        public static async Task<LicenseResult> ActivateAsync(string email, string key, IList<string> release = null)
        {
            // Empty input never reaches the server.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(key))
                return new LicenseResult { Ok = false, ErrorKind = "invalid" };

            JObject payload = new JObject
            {
                ["email"]       = email,
                ["key"]         = key,
                ["device_id"]   = DeviceID.GetDeviceID(),
                ["device_name"] = Environment.MachineName,
            };
            // devices the user picked to sign out as part of this activation
            if (release != null && release.Count > 0)
                payload["release"] = new JArray(release);

            (HttpResponseMessage resp, string body) = await PostAsync(ApiUrl, payload);

            // Null only when PostAsync caught an exception.
            if (resp is null) // no HTTP exchange
                return new LicenseResult { Ok = false, ErrorKind = "network" };

            // A 2xx status alone isn't success. The token must also pass LicenseToken's check for
            // this email, or the result is badresponse.
            if (resp.IsSuccessStatusCode)
            {
                string tokenStr = null;
                // A missing token casts to null and fails the check below.
                try { tokenStr = (string)JObject.Parse(body)["token"]; }
                catch { /* reply not JSON */ }

                // Promote only a token that verifies for this email.
                if (!string.IsNullOrEmpty(tokenStr) && LicenseToken.IsCurrentlyValid(tokenStr, email))
                {
                    return new LicenseResult { Ok = true, Token = tokenStr };
                }
                return new LicenseResult { Ok = false, ErrorKind = "badresponse" };
            }

            // For a non-2xx reply, the kind comes from the body. Only devicelimit also gets a
            // parsed device list.
            var result = new LicenseResult { Ok = false, ErrorKind = ClassifyError(body) };
            if (result.ErrorKind == "devicelimit")
                result.Devices = ParseDevices(body);
            return result;
        }

        // Release this PC's seat for the email/key pair. Ok is true only for a
        // confirmed success reply — a network failure or unusable reply leaves
        // the seat in place and the caller says so plainly.
        public static async Task<LicenseResult> DeactivateAsync(string email, string key)
        {
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(key))
                return new LicenseResult { Ok = false, ErrorKind = "invalid" };

            var payload = new JObject
            {
                ["email"]   = email,
                ["key"]     = key,
                ["device_id"]    = DeviceID.GetDeviceID(),
            };

            (HttpResponseMessage resp, string body) = await PostAsync(DeactivateUrl, payload);

            if (resp is null) // no HTTP exchange
                return new LicenseResult { Ok = false, ErrorKind = "network" };

            if (resp.IsSuccessStatusCode)
            {
                bool success = false;
                // A missing or null "success" counts as false.
                try { success = (bool?)JObject.Parse(body)["success"] ?? false; }
                catch { /* reply not JSON */ }
                return success ? new LicenseResult { Ok = true }
                               : new LicenseResult { Ok = false, ErrorKind = "badresponse" };
            }

            return new LicenseResult { Ok = false, ErrorKind = ClassifyError(body) };
        }

        // POST JSON; returns null on any failure (DNS, timeout, refused, TLS,
        // mid-flight reset) so the caller can show a single network message.
        private static async Task<(HttpResponseMessage, string)> PostAsync(string url, JObject payload)
        {
            try
            {
                // The response is disposed on return. Callers only read its status and the body
                // string captured here.
                using (var content = new StringContent(payload.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json"))
                using (var resp = await _http.PostAsync(url, content))
                    return (resp, await resp.Content.ReadAsStringAsync());
            }
            catch (Exception) { return (null, null); }
        }

        // Tells failures apart from the error body: "code":"release_limit" when
        // the monthly device-change quota is spent; "device limit" for the
        // device cap; an unknown licence or key; else connection issues.
        private static string ClassifyError(string body)
        {
            // "release_limit" can sit in a longer sentence, so match the field,
            // not the word.
            try { if ((string)JObject.Parse(body)["code"] == "release_limit") return "releaselimit"; }
            catch (JsonException) { }
            string b = (body ?? "").ToLowerInvariant();
            // A substring match on the lowercased body, in this order. A body containing both
            // "device limit" and "invalid key" classifies as devicelimit.
            if (b.Contains("device limit")) return "devicelimit";
            if (b.Contains("no such license") || b.Contains("invalid key"))
                return "invalid";

            // Anything unrecognised, including an empty body, is reported as network.
            return "network";
        }

        // The server's devices array ([{id,name,lastSeen}, ...]); entries
        // without an id are skipped, and the list is empty when missing or
        // unparseable, which the activation window treats as no list.
        private static List<LicenseDevice> ParseDevices(string body)
        {
            var list = new List<LicenseDevice>();
            try
            {
                if (JObject.Parse(body)["devices"] is JArray arr)
                {
                    // OfType skips entries that aren't objects instead of failing the cast.
                    foreach (JObject d in System.Linq.Enumerable.OfType<JObject>(arr))
                    {
                        string id = (string)d["id"];
                        if (!string.IsNullOrEmpty(id))
                            list.Add(new LicenseDevice { Id = id, Name = (string)d["name"], LastSeen = (long?)d["lastSeen"] });
                    }
                }
            }
            catch (Exception) { /* unparseable → caller keeps the warning text */ }
            return list;
        }
    }
}
