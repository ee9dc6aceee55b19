using Microsoft.Win32;
using System;

namespace PririNix
{
    /// <summary>
    /// Helper class for storing and retrieving device-bound license data in the Registry.
    /// </summary>
    internal static class LicenseRegistry
    {
        private const string RegistryBaseKeyPath = @"Software\PririNix\License";

        // XOR Obfuscation Key
        private static byte[] ObfuscationKey = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };

        /// <summary>
        /// Converts the text to UTF-8, XORs byte i with key byte i mod key length, and
        /// Base64-encodes the result. For example, "true" gives 4 bytes and an 8-character string
        /// ending in "==". Null or empty input comes back unchanged.
        /// </summary>
        private static string Obfuscate(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)(data[i] ^ ObfuscationKey[i % ObfuscationKey.Length]);
            }
            return Convert.ToBase64String(data);
        }

        private static string Deobfuscate(string obfuscatedText)
        {
            if (string.IsNullOrEmpty(obfuscatedText))
                return obfuscatedText;

            try
            {
                byte[] data = Convert.FromBase64String(obfuscatedText);
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = (byte)(data[i] ^ ObfuscationKey[i % ObfuscationKey.Length]);
                }
                return System.Text.Encoding.UTF8.GetString(data);
            }
            catch
            {
                // Input that is not valid Base64 makes FromBase64String throw, and this returns
                // null instead, so callers must allow for a null result.
                return null;
            }
        }

        /// <summary>
        /// Persists license data to the Registry under the current user key.
        /// </summary>
        public static void SaveLicenseData(bool isPro, string email, string key, DateTime lastCheckUtc, string token)
        {
            // Any exception, including access denial, is swallowed, so a failed save gives the
            // caller no signal.
            try
            {
                // GetDirectoryName treats the backslash as a separator, giving the parent
                // "Software\PririNix". If that key cannot be created, nothing is written.
                string dir = System.IO.Path.GetDirectoryName(RegistryBaseKeyPath);
                using (var parentKey = Registry.CurrentUser.CreateSubKey(dir))
                {
                    if (parentKey == null)
                    {
                        return;
                    }
                }

                using (var regKey = Registry.CurrentUser.CreateSubKey(RegistryBaseKeyPath))
                {
                    if (regKey != null)
                    {
                        regKey.SetValue("IsProActivated", Obfuscate(isPro ? "true" : "false"), RegistryValueKind.String);
                        regKey.SetValue("ProEmail", Obfuscate(email ?? ""), RegistryValueKind.String);
                        regKey.SetValue("ProKey", Obfuscate(key ?? ""), RegistryValueKind.String);
                        // Unlike the three values above, the token is stored without encoding, and
                        // LoadLicenseData reads it back without decoding.
                        regKey.SetValue("ProToken", token ?? "", RegistryValueKind.String);
                        // The "o" format writes a round-trip ISO 8601 string, which
                        // LoadLicenseData parses back with TryParse.
                        regKey.SetValue("LastSuccessfulServerCheckUtc", lastCheckUtc.ToString("o"), RegistryValueKind.String);
                        regKey.Flush();
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {

            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Loads license data from the Registry.
        /// </summary>
        public static (bool IsPro, string ProEmail, string ProKey, DateTime LastCheckUtc, string Token) LoadLicenseData()
        {
            try
            {
                using (var regKey = Registry.CurrentUser.OpenSubKey(RegistryBaseKeyPath))
                {
                    if (regKey != null)
                    {
                        string rawPro = regKey.GetValue("IsProActivated") as string;
                        string rawEmail = regKey.GetValue("ProEmail") as string;
                        string rawKey = regKey.GetValue("ProKey") as string;
                        string rawCheck = regKey.GetValue("LastSuccessfulServerCheckUtc") as string;
                        string token = regKey.GetValue("ProToken") as string;

                        bool isPro = Deobfuscate(rawPro) == "true";
                        string email = Deobfuscate(rawEmail ?? "");
                        string loadedKey = Deobfuscate(rawKey ?? "");

                        // DateTime.MinValue is kept when the value is absent or does not parse.
                        DateTime lastCheckUtc = DateTime.MinValue;
                        if (!string.IsNullOrEmpty(rawCheck) &&
                            DateTime.TryParse(rawCheck, out DateTime parsed))
                        {
                            // TryParse may return local time for a string that carries an offset,
                            // so the result is converted back to UTC.
                            lastCheckUtc = parsed.ToUniversalTime();
                        }

                        return (isPro, email, loadedKey, lastCheckUtc, token ?? "");
                    }
                }
            }
            catch (Exception)
            {

            }

            // Reached when the subkey does not exist or when reading it threw an exception.
            return (false, string.Empty, string.Empty, DateTime.MinValue, string.Empty);
        }

        /// <summary>
        /// Removes any stored license fields from the Registry.
        /// </summary>
        public static void ClearLicenseData()
        {
            try
            {
                // CreateSubKey is used here, so clearing also creates the subkey if it is absent.
                using (var regKey = Registry.CurrentUser.CreateSubKey(RegistryBaseKeyPath))
                {
                    if (regKey != null)
                    {
                        // The values are encoded the same way as in SaveLicenseData, so
                        // LoadLicenseData decodes them to false and empty strings.
                        // LastSuccessfulServerCheckUtc is left as it was.
                        regKey.SetValue("IsProActivated", Obfuscate("false"));
                        regKey.SetValue("ProEmail", Obfuscate(""));
                        regKey.SetValue("ProKey", Obfuscate(""));
                        regKey.SetValue("ProToken", "");
                    }
                }
            }
            catch (Exception)
            {

            }
        }
    }
}
