using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PririNix
{
    /// <summary>
    /// The application settings window: General, Apps, Account &amp; About. UI
    /// is a WebView2 hosting Resources/settings.html — every control reports to
    /// C# via postMessage, every refresh comes back via PostWebMessageAsJson.
    /// C# owns preset application, app-scope state, registry startup,
    /// upgrade/sign-out hooks, and final Save (mode "ok" closes the dialog with
    /// DialogResult.OK; any other mode applies in place and raises SettingsApplied).
    /// </summary>
    public class SettingsWindow : Form
    {
        private readonly bool _isPro;
        private readonly string _proEmail;
        private readonly string _version;
        private readonly string _initialSection;
        private readonly WebView2 _web;

        private const string RunKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
        private const int BaseWidth = 740;
        private const int BaseHeight = 600;

        public SmoothScrollSettings CurrentGlobalSettings { get; private set; }
        public Dictionary<string, AppSpecificConfig> ApplicationSpecificConfigs { get; private set; }
        public bool SmoothOnlyInSelectedApps { get; private set; }

        /// <summary>True when the user clicked “Upgrade to PRO” — the tray opens the Pro window.</summary>
        public bool RequestProActivation { get; private set; }

        public event EventHandler SettingsApplied;

        public bool SignedOut { get; private set; }

        /// <summary>Sign-out hook; may be left null.</summary>
        public Func<Task<LicenseResult>> SignOutDevice { get; set; }

        public SettingsWindow(SmoothScrollSettings global,
                              Dictionary<string, AppSpecificConfig> apps,
                              bool smoothOnlyInSelectedApps,
                              bool isPro, string storedEmail, string appVersion, string initialSection = "general")
        {
            _isPro = isPro;
            _proEmail = storedEmail ?? "";
            _version = appVersion ?? "";
            _initialSection = initialSection;
            // Settings are deep-copied so edits here never touch the caller's objects; the results
            // are read back from these properties.
            CurrentGlobalSettings = Clone(global) ?? new SmoothScrollSettings();
            SmoothOnlyInSelectedApps = smoothOnlyInSelectedApps;
            // App keys compare case-insensitively, matching AddApp, which lower-cases new names.
            ApplicationSpecificConfigs = new Dictionary<string, AppSpecificConfig>(StringComparer.OrdinalIgnoreCase);
            if (apps != null)
                foreach (var kv in apps)
                    ApplicationSpecificConfigs[kv.Key] = new AppSpecificConfig
                    {
                        IsFullyExcluded = kv.Value.IsFullyExcluded,
                        CustomSmoothingProfile = Clone(kv.Value.CustomSmoothingProfile)
                    };

            Text = "PririNix";
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // With auto-scaling off, the DPI sizing in OnHandleCreated and OnDpiChanged is the
            // only scaling applied to the window.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(BaseWidth, BaseHeight);
            BackColor = Theme.FormBackground;
            Icon = Theme.GetAppIcon();

            _web = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_web);
            Load += async (s, e) => await InitAsync();
            Theme.ApplyDarkTitleBar(this);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Theme.SizeFixedClientToDpi(this, BaseWidth, BaseHeight, DeviceDpi);
        }

#if !MONO_WINFORMS
        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            base.OnDpiChanged(e);
            Theme.SizeFixedClientToDpi(this, BaseWidth, BaseHeight, e.DeviceDpiNew);
        }
#else
        // Mono's WinForms has no per-monitor DPI (no DpiChanged, no DeviceDpi): its windows are at 96.
        private new int DeviceDpi => 96;
#endif

        protected override void OnResizeEnd(EventArgs e)
        {
            base.OnResizeEnd(e);
            Theme.EnsureFitsWorkArea(this);  // e.g. dragged onto a lower-DPI monitor
        }

        private async Task InitAsync()
        {
            // If WebView2 cannot start, the window closes instead of showing an empty page.
            if (!await WebViewBootstrap.InitAsync(_web, "settings"))
            {
                Close();
                return;
            }
            _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            _web.CoreWebView2.Settings.IsZoomControlEnabled = false;
            _web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // The handler is attached before navigation so the page's first "ready" message is not
            // missed.
            _web.CoreWebView2.WebMessageReceived += OnWebMessage;
            _web.NavigateToString(LoadHtml());
        }

        private static string LoadHtml()
        {
            // The resource name must match the embedded file; if it is absent the stream is null
            // and StreamReader throws.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PririNix.Resources.settings.html"))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        private void Send(object o)
        {
            _web.CoreWebView2.PostWebMessageAsJson(JsonConvert.SerializeObject(o));
        }

        private async void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            JObject msg;
            // Messages that are not valid JSON are dropped silently.
            try { msg = JObject.Parse(e.WebMessageAsJson); } catch { return; }
            string type = (string)msg["type"];
            try
            {
                switch (type)
                {
                    case "ready": SendState(); break;
                    case "applyPreset": ApplyPreset((string)msg["name"]); SendState(); break;
                    // Global edits are not echoed back; only a preset change resends the full
                    // state so the page can update every slider.
                    case "setGlobal": ApplySettingsFromJson(CurrentGlobalSettings, (JObject)msg["payload"], true); break;
                    case "setStartup": SetStartup((bool)msg["on"]); break;
                    // The process scan runs off the UI thread and is marshalled back with
                    // BeginInvoke; the disposed and handle checks, plus the empty catch, cover the
                    // window closing while the scan runs.
                    case "listRunningApps": Task.Run(() => { var runningApps = RunningAppsProvider.List().Select(r => new { exe = r.Exe, title = r.Title, icon = r.IconDataUri }).ToList(); try { if (!IsDisposed && IsHandleCreated) BeginInvoke((Action)(() => { if (!IsDisposed) Send(new { type = "runningApps", payload = runningApps }); })); } catch (Exception) { } }); break;
                    case "browseExe": BrowseExe(); break;
                    case "addApp": AddApp((string)msg["exe"]); break;
                    case "removeApp": RemoveApp((string)msg["exe"]); break;
                    case "setAppScope": SmoothOnlyInSelectedApps = (bool)msg["on"]; break;
                    case "setAppMode": SetAppMode((string)msg["exe"], (string)msg["mode"]); break;
                    case "setAppProfile": SetAppProfile((string)msg["exe"], (JObject)msg["payload"]); break;
                    case "save": Save((string)msg["mode"]); break;
                    case "cancel": DialogResult = DialogResult.Cancel; Close(); break;
                    // Upgrade closes as Cancel; the caller tells it apart through
                    // RequestProActivation.
                    case "upgrade": RequestProActivation = true; DialogResult = DialogResult.Cancel; Close(); break;
                    case "openUrl": OpenUrl((string)msg["url"]); break;
                    case "signOutDevice": await SignOutAsync(); break;
                }
            }
            catch
            {
                // never let a bad page message crash the app
            }
        }

        /// <summary>Runs the sign-out hook; closes on success, otherwise reports the error to the page.</summary>
        private async Task SignOutAsync()
        {
            LicenseResult result = SignOutDevice == null ? null : await SignOutDevice();
            // The window may have been closed while the hook was awaited.
            if (IsDisposed) return;

            if (result != null && result.Ok)
            {
                SignedOut = true;
                DialogResult = DialogResult.Cancel;
                Close();
                return;
            }

            string message;
            // A missing hook or a null result falls through to the generic message.
            switch (result != null ? result.ErrorKind : null)
            {
                case "network": message = "Couldn't reach the license server. Check your connection and try again."; break;
                case "releaselimit": message = "Too many device changes this month. Please contact support@vendor.example."; break;
                case "invalid": message = "The license server didn't accept this license. Please contact support@vendor.example."; break;
                default: message = "Sign out failed. Please try again later."; break;
            }
            Send(new { type = "signOutResult", payload = new { error = message } });
        }

        private void OpenUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            Uri uri;
            // Only http, https and mailto are opened, because Process.Start hands the string to
            // the shell.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeMailto))
                return;
            try { Process.Start(url); } catch (Exception) { }
        }

        // ---------- state → web ----------

        private void SendState()
        {
            // Apps are sent sorted by name; an app without a custom profile shows the global
            // values.
            var appsList = ApplicationSpecificConfigs.OrderBy(k => k.Key)
                .Select(kv => new
                {
                    exe = kv.Key,
                    mode = kv.Value.IsFullyExcluded ? "excluded" : (kv.Value.CustomSmoothingProfile != null ? "custom" : "global"),
                    profile = ToDto(kv.Value.CustomSmoothingProfile ?? CurrentGlobalSettings),
                    icon = AppIconCache.GetIconDataUri(kv.Key, 20)
                });

            // The preset list starts with a "Custom" entry whose profile is null, the name
            // MatchedPresetName returns when no preset matches.
            Send(new
            {
                type = "state",
                payload = new
                {
                    isPro = _isPro,
                    version = _version,
                    proEmail = _proEmail,
                    startup = IsStartupEnabled(),
                    section = _initialSection,
                    appIcon = Theme.GetAppIconDataUri(28),
                    global = ToDto(CurrentGlobalSettings),
                    preset = MatchedPresetName(),
                    presets = Presets.Select(p => new { name = p.Name, profile = ToDto(p.Settings) })
                                     .Cast<object>()
                                     .Prepend(new { name = "Custom", profile = (object)null }),
                    scopeOnSelected = SmoothOnlyInSelectedApps,
                    apps = appsList
                }
            });
        }

        /// <summary>
        /// Returns the first preset whose native parameters and Ctrl-zoom flag equal the current
        /// global settings, otherwise "Custom".
        /// </summary>
        private string MatchedPresetName()
        {
            foreach (var p in Presets)
            {
                var s = p.Settings;
                if (!s.HasDifferentNativeParameters(CurrentGlobalSettings)
                    && s.UseNativeZoomOnCtrlScroll == CurrentGlobalSettings.UseNativeZoomOnCtrlScroll)
                    return p.Name;
            }
            return "Custom";
        }

        /// <summary>
        /// Easing is not sent to the page, so edits coming from the page leave it unchanged.
        /// </summary>
        private static object ToDto(SmoothScrollSettings s)
        {
            return new
            {
                distancePerNotch = s.DistancePerNotch,
                smoothnessMs = s.SmoothnessMs,
                acceleration = s.Acceleration,
                inertia = s.Inertia,
                useNativeZoomOnCtrlScroll = s.UseNativeZoomOnCtrlScroll
            };
        }

        // ---------- settings mutation ----------

        private void ApplySettingsFromJson(SmoothScrollSettings target, JObject p, bool isGlobal)
        {
            // Only keys present in the payload change; values are clamped afterwards so
            // out-of-range input from the page is pulled back into the slider ranges.
            if (p == null) return;
            if (p["distancePerNotch"] != null) target.DistancePerNotch = (double)p["distancePerNotch"];
            if (p["smoothnessMs"] != null) target.SmoothnessMs = (int)p["smoothnessMs"];
            if (p["acceleration"] != null) target.Acceleration = (double)p["acceleration"];
            if (p["inertia"] != null) target.Inertia = (double)p["inertia"];
            // Ctrl-zoom is a global-only option; per-app payloads cannot change it.
            if (isGlobal && p["useNativeZoomOnCtrlScroll"] != null) target.UseNativeZoomOnCtrlScroll = (bool)p["useNativeZoomOnCtrlScroll"];
            target.ClampToSliderRanges();
        }

        private void ApplyPreset(string name)
        {
            // For an unknown name FirstOrDefault returns a default tuple with null Settings, which
            // the next line skips.
            var p = Presets.FirstOrDefault(x => x.Name == name);
            // A clone is taken so later edits never alter the shared preset.
            if (p.Settings != null) CurrentGlobalSettings = Clone(p.Settings);
        }

        // ---------- apps ----------

        private AppSpecificConfig EnsureApp(string exe)
        {
            // Creates an entry in global mode when the app is not yet listed. A null exe throws
            // inside the dictionary, and OnWebMessage swallows it.
            AppSpecificConfig cfg;
            if (!ApplicationSpecificConfigs.TryGetValue(exe, out cfg))
            {
                cfg = new AppSpecificConfig();
                ApplicationSpecificConfigs[exe] = cfg;
            }
            return cfg;
        }

        private void AddApp(string exe)
        {
            if (string.IsNullOrWhiteSpace(exe)) return;
            exe = exe.ToLowerInvariant();
            EnsureApp(exe);
            Send(new { type = "addedApp", payload = new { exe, icon = AppIconCache.GetIconDataUri(exe, 20) } });
        }

        private void RemoveApp(string exe)
        {
            // Remove uses the case-insensitive comparer, so any casing of a listed name removes
            // it.
            if (exe != null) ApplicationSpecificConfigs.Remove(exe);
        }

        private void SetAppMode(string exe, string mode)
        {
            // Any mode other than "excluded" or "custom" returns the app to the global settings.
            var c = EnsureApp(exe);
            if (mode == "excluded") { c.IsFullyExcluded = true; c.CustomSmoothingProfile = null; }
            else if (mode == "custom")
            {
                c.IsFullyExcluded = false;
                // Seeded from the current global settings only when no custom profile exists yet,
                // so an existing one is kept.
                if (c.CustomSmoothingProfile == null) c.CustomSmoothingProfile = Clone(CurrentGlobalSettings);
            }
            else { c.IsFullyExcluded = false; c.CustomSmoothingProfile = null; }
        }

        private void SetAppProfile(string exe, JObject payload)
        {
            var c = EnsureApp(exe);
            // A profile is created from the global settings when none exists, then the edit is
            // applied on top.
            if (c.CustomSmoothingProfile == null) c.CustomSmoothingProfile = Clone(CurrentGlobalSettings);
            ApplySettingsFromJson(c.CustomSmoothingProfile, payload, false);
        }

        private void BrowseExe()
        {
            using (var dlg = new OpenFileDialog { Filter = "Programs (*.exe)|*.exe", Title = "Select an application" })
            {
                // Only the file name is kept, since apps are keyed by executable name.
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    AddApp(Path.GetFileName(dlg.FileName));
            }
        }

        private void Save(string mode)
        {
            // "ok" closes with DialogResult.OK without raising SettingsApplied; any other mode
            // keeps the window open.
            if (mode == "ok") { DialogResult = DialogResult.OK; Close(); return; }
            SettingsApplied?.Invoke(this, EventArgs.Empty);
            Send(new { type = "toast", payload = "Settings applied" });
        }

        // ---------- startup (registry) ----------

        private static bool IsStartupEnabled()
        {
            try
            {
                // Startup counts as enabled when a Run value named after the product exists,
                // whatever path it holds.
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey, false))
                    return key != null && key.GetValue(Application.ProductName) != null;
            }
            catch { return false; }
        }

        private void SetStartup(bool on)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey, true))
                {
                    // The path is quoted so a path with spaces runs as one command. A missing Run
                    // key makes both branches no-ops.
                    if (on) key?.SetValue(Application.ProductName, "\"" + Application.ExecutablePath + "\"");
                    else key?.DeleteValue(Application.ProductName, false);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Easing is copied too, so presets and custom profiles keep it even though the page never
        /// edits it.
        /// </summary>
        private static SmoothScrollSettings Clone(SmoothScrollSettings s)
        {
            return s == null ? null : new SmoothScrollSettings
            {
                DistancePerNotch = s.DistancePerNotch,
                SmoothnessMs = s.SmoothnessMs,
                Acceleration = s.Acceleration,
                Inertia = s.Inertia,
                Easing = s.Easing,
                UseNativeZoomOnCtrlScroll = s.UseNativeZoomOnCtrlScroll
            };
        }

        // ---------- presets ----------

        private static readonly List<(string Name, SmoothScrollSettings Settings)> Presets =
            new List<(string Name, SmoothScrollSettings Settings)>
        {
            ("Smoothie PRO", new SmoothScrollSettings
            {
                DistancePerNotch = 4.5,
                SmoothnessMs = 145,
                Acceleration = 0.800,
                Inertia = 0.800,
                Easing = "proportional_iterative",
                UseNativeZoomOnCtrlScroll = true
            }),
            ("Responsive", new SmoothScrollSettings
            {
                DistancePerNotch = 3.5,
                SmoothnessMs = 35,
                Acceleration = 0.6,
                Inertia = 0.3,
                Easing = "proportional_iterative",
                UseNativeZoomOnCtrlScroll = true
            }),
            ("Ultra Glide", new SmoothScrollSettings
            {
                DistancePerNotch = 9.0,
                SmoothnessMs = 100,
                Acceleration = 1.7,
                Inertia = 2.0,
                Easing = "proportional_iterative",
                UseNativeZoomOnCtrlScroll = true
            }),
            ("Gentle Free", SmoothScrollSettings.GetFreeTierDefaults())
        };
    }
}
