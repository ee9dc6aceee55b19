using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace PririNix
{
    internal sealed class RunningApp
    {
        /// <summary>
        /// Lowercased when the entry is built, so sorting and lookups see one casing.
        /// </summary>
        public string Exe { get; set; }          // lowercased "xxx.exe"
        public string Title { get; set; }        // main window title, for display
        public string IconDataUri { get; set; }  // 20px PNG data URI of the app's icon
    }

    // Distinct user-visible apps running right now: one entry per exe name,
    // with its main window title and icon, sorted by exe name.
    internal static class RunningAppsProvider
    {
        /// <summary>
        /// The finally also runs for entries skipped by continue, so every Process is disposed.
        /// </summary>
        public static List<RunningApp> List()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var apps = new List<RunningApp>();
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    // Processes with no main window or a blank title are background or tray-only
                    // and are never listed.
                    if (p.MainWindowHandle == IntPtr.Zero || string.IsNullOrWhiteSpace(p.MainWindowTitle)) continue;
                    string exe = p.ProcessName + ".exe";
                    // For each exe, the first qualifying process seen supplies the title and icon.
                    if (Skipped.Contains(exe) || !seen.Add(exe)) continue; // skipped, or a dup of an exe listed already
                    // Icon by path when the process can be opened, else by exe name.
                    string path = null;
                    // MainModule throws for processes this one can't open. The icon then falls
                    // back to a lookup by exe name.
                    try { path = p.MainModule.FileName; } catch { }
                    string icon = path != null
                        ? AppIconCache.GetDataUriForPath(path, 20)
                        : AppIconCache.GetIconDataUri(exe, 20);
                    string title = p.MainWindowTitle;
                    // Keep the entry a short label of the app. Clip at 60.
                    if (title.Length > 60) title = title.Substring(0, 60) + "…";
                    apps.Add(new RunningApp { Exe = exe.ToLowerInvariant(), Title = title, IconDataUri = icon });
                }
                catch { } // a process exiting mid-scan, or one we can't open
                finally { p.Dispose(); }
            }
            // Sorted by the lowercased exe name.
            return apps.OrderBy(r => r.Exe).ToList();
        }

        // Shell/host plumbing that owns windows but is never a pick, plus this
        // app itself and its WebView2 runtime.
        private static readonly HashSet<string> Skipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "applicationframehost.exe", "textinputhost.exe",
            "systemsettings.exe", "pririnix.exe", "msedgewebview2.exe",
        };
    }
}
