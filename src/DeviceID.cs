/*
 * Provides a per-user device identifier that stays stable across launches. GetDeviceID first reads
 * a string stored under the current user's registry key. If that is missing, it hashes the machine
 * name, the user's SID and Windows' ProductId into a fingerprint and tries to store it. Errors
 * from the registry and the SID lookup are swallowed. If storing fails, later calls recompute the
 * same value from the same inputs.
 */
using Microsoft.Win32;
using System;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace PririNix
{
    public static class DeviceID
    {
        private const string RegistryKeyPath = @"Software\PririNix";
        private const string DeviceIdValueName = "DeviceId";

        public static string GetDeviceID()
        {
            string id = ReadStoredId();
            // An empty stored value counts as missing. ReadStoredId also yields null when the key
            // is absent or the value is not a string, and the recomputed value then overwrites it.
            if (!string.IsNullOrEmpty(id)) return id;

            string legacyFingerprint = ComputeLegacyFingerprint();
            // Persist it so future launches hit the registry read path
            WriteStoredId(legacyFingerprint);
            return legacyFingerprint;
        }

        // Legacy fingerprint — kept as last-resort fallback so nothing breaks if registry
        // is unavailable (e.g. read-only environment, restricted account).
        private static string ComputeLegacyFingerprint()
        {
            string machineName = Environment.MachineName;
            // Read like the ProductId below: a host that can't tell the SID leaves it empty.
            string userSID     = "";
            try
            {
                userSID = WindowsIdentity.GetCurrent().User?.Value ?? "";
            }
            catch { }
            string productId   = "";
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine
                    .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    productId = key?.GetValue("ProductId")?.ToString() ?? "";
            }
            catch { }

            // A missing SID or ProductId leaves its field empty, so a string like "HOST||" is
            // still hashed. The separators keep adjacent fields from running together.
            string raw = machineName + "|" + userSID + "|" + productId;
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                // The 32 SHA-256 bytes become 64 uppercase hex characters once BitConverter's
                // dashes are removed.
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }

        private static string ReadStoredId()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryKeyPath, writable: false))
                    return key?.GetValue(DeviceIdValueName) as string;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void WriteStoredId(string id)
        {
            try
            {
                // CreateSubKey opens the key if it already exists, so a repeated write overwrites
                // the stored value.
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
                    key?.SetValue(DeviceIdValueName, id, Microsoft.Win32.RegistryValueKind.String);
            }
            catch (Exception) { }
        }
    }
}
