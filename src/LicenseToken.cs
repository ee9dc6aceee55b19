using System;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace PririNix
{
    /// <summary>
    /// Offline verification of the signed, device-bound Pro license token.
    /// The embedded modulus/exponent are the PUBLIC half of the signing key —
    /// embedding a public key is safe; it can verify but never forge tokens.
    /// Do not put any private-key material in this file.
    /// </summary>
    internal static class LicenseToken
    {
        private const string PublicModulusB64 =
            "tuINn5VnOvPkDNXFv8AFT8RSC1v4yso3HscD8jYVBDXOuiINBvZFGrUQeVnz8gfR" +
            "4EAJgKQHj3P1y4/1deeIrtyKefzrybtbHqaMAeFY/YI6h41Z8mZ93Ux1j4mxmU83" +
            "uY4HbsD9G5c6SWP2DG25DRNqHpPtORzGrpLbZ2tT00ON3PlXtB9chiCC4iSl733Q" +
            "mV2l2rrdNtX7Kvcja+NM/571J2Sfdc188YuGsQKT37y5VDJGMLXYcoEgLRAPrHNl" +
            "LWATyfj6055cYNiRw7J3hWHZQvaUE9NMq3QVNr12qJ22N1+IHuP0WxfCHdtfUsu6" +
            "75pAm4Kj4Gj4mSOx74zc2w==";
        private const string PublicExponentB64 = "AQAB";
        /// <summary>
        /// Days a token keeps working offline after its signed expiry; only IsValidForOfflineUse
        /// applies this.
        /// </summary>
        private const int OfflineGraceDays = 14;

        /// <summary>
        /// Verify <paramref name="token"/> for <paramref name="expectedEmail"/>
        /// on this device. 
        /// </summary>
        public static bool Verify(string token, string expectedEmail, out DateTime expUtc)
        {
            // Callers see MinValue whenever verification fails, whatever the cause.
            expUtc = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(token)) return false;
            try
            {
                int dot = token.IndexOf('.');
                // Requires text on both sides of the first dot, so neither the payload nor the
                // signature part is empty.
                if (dot <= 0 || dot >= token.Length - 1) return false;
                byte[] payloadBytes = B64UrlDecode(token.Substring(0, dot));
                byte[] signature = B64UrlDecode(token.Substring(dot + 1));

                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Convert.FromBase64String(PublicModulusB64),
                        Exponent = Convert.FromBase64String(PublicExponentB64)
                    });
                    // The signature covers the raw payload bytes, so it is checked before any
                    // field of the payload is read.
                    if (!rsa.VerifyData(payloadBytes, signature,
                            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        return false;
                }

                var payload = JObject.Parse(System.Text.Encoding.UTF8.GetString(payloadBytes));
                string email = (string)payload["email"];
                string deviceId = (string)payload["deviceId"];
                // A missing exp becomes 0, the Unix epoch, which is always in the past.
                long exp = (long?)payload["exp"] ?? 0;
                if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(deviceId)) return false;
                // Only the expected email is lower-cased before the ordinal compare, so a token's
                // email matches only when it is stored in lower case.
                if (!string.Equals(email, (expectedEmail ?? "").ToLowerInvariant(), StringComparison.Ordinal))
                    return false;
                if (!string.Equals(deviceId, DeviceID.GetDeviceID(), StringComparison.Ordinal))
                    return false;

                expUtc = DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime;
                return true;
            }
            catch
            {
                // Malformed base64, bad key data, invalid JSON or wrongly typed fields all end
                // here as a failed check.
                return false;
            }
        }

        /// <summary>Verified and not past its signed expiry.</summary>
        public static bool IsCurrentlyValid(string token, string expectedEmail)
        {
            return Verify(token, expectedEmail, out DateTime exp) && exp > DateTime.UtcNow;
        }

        /// <summary>
        /// Verified and still signed-valid, or within the offline grace
        /// window of 14 days past its signed expiry.
        /// </summary>
        public static bool IsValidForOfflineUse(string token, string expectedEmail)
        {
            // A token expiring on day 0 stays usable offline until day 14 and no longer.
            return Verify(token, expectedEmail, out DateTime exp)
                   && exp.AddDays(OfflineGraceDays) > DateTime.UtcNow;
        }

        private static byte[] B64UrlDecode(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four; for example 22 characters get "==" and decode to 16
            // bytes. A remainder of 1 never comes from valid base64.
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
                case 1: throw new FormatException("Invalid base64url length");
            }
            return Convert.FromBase64String(s);
        }
    }
}
