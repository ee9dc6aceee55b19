using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace PririNix
{
    // Per-process icon: the executable's own embedded icon via the BCL's
    // Icon.ExtractAssociatedIcon — no native interop. Cached by exe name or by
    // path, per size.
    internal static class AppIconCache
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Bitmaps live for the process lifetime and are handed out shared. Callers must not
        /// dispose or draw on them.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> _cache =
            new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> _dataUriCache =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // exeName is the process name plus ".exe". Falls back to the generic
        // Application icon when no running process is found or extraction
        // throws (process running as another user, vanished process, odd exe).
        public static Bitmap GetIcon(string exeName, int size)
        {
            // Example key: "notepad.exe|20". Case-insensitive, so "Notepad.exe|20" hits the same
            // entry.
            string key = exeName + "|" + size;
            lock (_lock)
            {
                if (_cache.TryGetValue(key, out Bitmap hit)) return hit;
            }

            // Extract outside the lock: ExtractAssociatedIcon can cost milliseconds.
            Bitmap made = null;
            try
            {
                string path = FindRunningExePath(exeName);
                if (path != null) made = ExtractBitmap(path, size);
            }
            catch { }
            // The fallback is scaled too, so every cached bitmap is size×size.
            if (made == null)
                using (Bitmap generic = SystemIcons.Application.ToBitmap())
                    made = new Bitmap(generic, new Size(size, size));

            lock (_lock)
            {
                _cache[key] = made; // also memoizes misses as the fallback bitmap
            }
            return made;
        }

        // Icon straight from a known binary path, in the same cache as GetIcon.
        public static Bitmap GetIconForPath(string exePath, int size)
        {
            string key = exePath + "|" + size;
            lock (_lock)
            {
                if (_cache.TryGetValue(key, out Bitmap hit)) return hit;
            }

            Bitmap made = null;
            // Any extraction failure, including a missing file, gives the generic icon. That
            // result is then cached under this path.
            try { made = ExtractBitmap(exePath, size); } catch { }
            if (made == null)
                using (Bitmap generic = SystemIcons.Application.ToBitmap())
                    made = new Bitmap(generic, new Size(size, size));

            lock (_lock)
            {
                _cache[key] = made;
            }
            return made;
        }

        private static Bitmap ExtractBitmap(string exePath, int size)
        {
            // The returned Bitmap is an independent copy, so it outlives the disposed icon and
            // source.
            using (Icon ico = Icon.ExtractAssociatedIcon(exePath))
            using (Bitmap src = ico.ToBitmap())
                return new Bitmap(src, new Size(size, size));
        }

        private static string FindRunningExePath(string exeName)
        {
            // GetProcessesByName takes the name without extension: "chrome.exe" → "chrome".
            string name = exeName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? exeName.Substring(0, exeName.Length - 4) : exeName;
            string firstPath = null;
            foreach (Process p in Process.GetProcessesByName(name))
            {
                // MainModule throws for processes we can't open; take the
                // first usable path.
                if (firstPath == null)
                {
                    try { firstPath = p.MainModule.FileName; } catch { }
                }
                // Every Process is disposed, including those after the first usable path.
                p.Dispose();
            }
            return firstPath;
        }

        // Same icon as GetIcon, rendered as a PNG data URI so HTML pages can
        // show it inline.
        public static string GetIconDataUri(string exeName, int size)
        {
            // The "n|" and "p|" prefixes keep name keys and path keys apart in the shared
            // dictionary.
            string key = "n|" + exeName + "|" + size;
            lock (_lock)
            {
                if (_dataUriCache.TryGetValue(key, out string hit)) return hit;
            }
            string made = ToDataUri(GetIcon(exeName, size));
            lock (_lock)
            {
                _dataUriCache[key] = made;
            }
            return made;
        }

        public static string GetDataUriForPath(string exePath, int size)
        {
            string key = "p|" + exePath + "|" + size;
            lock (_lock)
            {
                if (_dataUriCache.TryGetValue(key, out string hit)) return hit;
            }
            string made = ToDataUri(GetIconForPath(exePath, size));
            lock (_lock)
            {
                _dataUriCache[key] = made;
            }
            return made;
        }

        private static string ToDataUri(Bitmap bmp)
        {
            // The cached bitmap may be shared with GetIcon callers — save only.
            using (MemoryStream ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Png);
                return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
            }
        }
    }
}
