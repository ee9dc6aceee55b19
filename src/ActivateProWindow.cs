using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PririNix
{
    // Modal dialog containing the PRO activation form: a WebView2 hosting
    // Resources/activate.html, with all activation logic in C#. Theming logic
    // is kept in Theme.cs.
    public class ActivateProWindow : Form
    {
        private readonly bool _isActive;
        private readonly string _currentEmail;
        private readonly string _currentKey;
        private readonly WebView2 _web;
        private const int BaseWidth = 460;
        private const int BaseHeight = 340;

        // When activation hits the device limit the window temporarily grows
        // to show the devices as a list, and shrinks back on a later failure.
        private const int DeviceListHeight = 560;
        /// <summary>
        /// Unscaled client height in use: BaseHeight or DeviceListHeight. OnDpiChanged rescales
        /// from this value, so moving to another monitor keeps the device list's extra room.
        /// </summary>
        private int _baseHeight = BaseHeight;

        // Populated on a successful activation.
        public string EnteredEmail { get; private set; }
        public string EnteredKey { get; private set; }
        public string Token { get; private set; }
        /// <summary>
        /// Set together with DialogResult OK. It stays false on cancel, on failure, or when the
        /// window is closed without activating.
        /// </summary>
        public bool ActivationSuccess { get; private set; }

        /// <summary>
        /// Null email or key becomes "", so the init message always carries strings.
        /// </summary>
        public ActivateProWindow(bool isProCurrentlyActivated,
                                 string currentProEmail,
                                 string currentProKey)
        {
            _isActive = isProCurrentlyActivated;
            // Prefilled into the form.
            _currentEmail = currentProEmail ?? "";
            _currentKey = currentProKey ?? "";

            Text            = "Activate PRO – PririNix";
            // Sizable so the window can grow when the activation error shows
            // the device list; the growing itself is done in ActivateAsync.
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox     = true;
            MinimizeBox     = false;
            ShowInTaskbar   = false;
            // Manual because SizeFixedClientToDpi sets the location itself. Other start positions
            // would move the window again when it is shown.
            StartPosition   = FormStartPosition.Manual;
            // Height AND location are DPI scaled in SizeFixedClientToDpi.
            AutoScaleMode   = AutoScaleMode.None;
            // Unscaled placeholder. It is replaced once the handle exists and the DPI is known.
            ClientSize      = new Size(BaseWidth, BaseHeight);
            BackColor       = Theme.FormBackground;
            Icon            = Theme.GetAppIcon();

            _web = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_web);
            // Started from Load, so the form exists before WebView2 is set up.
            Load += async (s, e) => await InitAsync();

            // This reads form.Handle, which creates the window handle now. That makes
            // OnHandleCreated's DPI sizing run during construction.
            Theme.ApplyDarkTitleBar(this);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // BaseHeight rather than _baseHeight: at handle creation no activation has run, so the
            // two are equal.
            Theme.SizeFixedClientToDpi(this, BaseWidth, BaseHeight, DeviceDpi);
        }

#if !MONO_WINFORMS
        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            base.OnDpiChanged(e);
            // Rescales with the current height, so the device-list size survives a DPI change.
            Theme.SizeFixedClientToDpi(this, BaseWidth, _baseHeight, e.DeviceDpiNew);
        }
#else
        // Mono's WinForms has no per-monitor DPI (no DpiChanged, no DeviceDpi): its windows are at 96.
        private new int DeviceDpi => 96;
#endif

        protected override void OnResizeEnd(EventArgs e)
        {
            base.OnResizeEnd(e);
            // A manual resize can leave the window larger than, or partly off, its monitor. This
            // pulls it back.
            Theme.EnsureFitsWorkArea(this);
        }

        private async Task InitAsync()
        {
            // If WebView2 can't start, the dialog closes with ActivationSuccess still false.
            if (!await WebViewBootstrap.InitAsync(_web, "activate"))
            {
                Close();
                return;
            }
            _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            _web.CoreWebView2.Settings.IsZoomControlEnabled          = false;
            _web.CoreWebView2.Settings.AreDevToolsEnabled            = false;
            // Subscribed before navigating, so the page's "ready" message can't arrive before
            // there is a handler.
            _web.CoreWebView2.WebMessageReceived += OnWebMessage;
            _web.NavigateToString(LoadHtml());
        }

        private static string LoadHtml()
        {
            // The name must match the embedded resource's namespace-qualified path. Renaming the
            // file or folder changes it.
            using (Stream s = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("PririNix.Resources.activate.html"))
            using (StreamReader r = new StreamReader(s)) return r.ReadToEnd();
        }

        private void Send(object o)
        {
            // Posted as JSON, so the page's message event receives an object rather than a string.
            _web.CoreWebView2.PostWebMessageAsJson(JsonConvert.SerializeObject(o));
        }

        /// <summary>
        /// This is an async void handler. Everything after parsing sits inside the try, so an
        /// exception never escapes to the UI thread.
        /// </summary>
        private async void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            JObject m;
            // Messages that aren't valid JSON are ignored.
            try { m = JObject.Parse(e.WebMessageAsJson); } catch { return; }
            // Null when the message has no type, which matches no branch below.
            string type = (string)m["type"];

            try
            {
                if (type == "ready")
                {
                    // Sent in reply to "ready" rather than after navigation, so the page's script
                    // is listening when init arrives.
                    Send(new
                    {
                        type = "init",
                        isActive = _isActive,
                        email = _currentEmail,
                        key = _currentKey
                    });
                }
                else if (type == "activate")
                {
                    // Devices picked for sign-out, sent along with the activation.
                    JArray rel = m["release"] as JArray;
                    // Null or empty ids are dropped. release stays null when no array was sent,
                    // and LicenseHelper treats that like an empty list.
                    var release = rel?.Values<string>().Where(s => !string.IsNullOrEmpty(s)).ToList();
                    await ActivateAsync((string)m["email"], (string)m["key"], release);
                }
                else if (type == "cancel")
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
            }
            catch (Exception) { }
        }

        private async Task ActivateAsync(string email, string key, System.Collections.Generic.List<string> release)
        {
            // The trimmed values are the ones stored on success.
            email = (email ?? "").Trim();
            key   = (key   ?? "").Trim();

            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(key))
            {
                Send(new { type = "result", level = "warn", text = "Please enter both email and activation key." });
                return;
            }

            var result = await LicenseHelper.ActivateAsync(email, key, release);

            // A device-limit rejection lists the devices — give the list room,
            // and drop back on any other failure. Only on an error path, so it
            // can never resize the window out from under the success flow below.
            bool devices = !result.Ok && result.ErrorKind == "devicelimit"
                        && result.Devices != null && result.Devices.Count > 0;
            // Example: a device-limit reply with two devices gives 560; any other failure gives
            // 340.
            int target = devices ? DeviceListHeight : BaseHeight;
            // Resizes only when the target changes. SizeFixedClientToDpi also recentres, so
            // repeated failures of the same kind leave the window where it is.
            if (!result.Ok && _baseHeight != target)
            {
                _baseHeight = target;
                // Synchronous, so the page's "result" message below measures a
                // window that's already at its final height.
                Theme.SizeFixedClientToDpi(this, BaseWidth, _baseHeight, DeviceDpi);
            }

            if (result.Ok)
            {
                EnteredEmail     = email;
                EnteredKey       = key;
                Token            = result.Token;
                ActivationSuccess = true;
                // Set before the delay, so the result is already OK if the window is closed during
                // the 1.2 s pause that shows the success message.
                DialogResult     = DialogResult.OK;
                Send(new { type = "result", level = "ok", text = "Activation successful! PRO features unlocked." });
                await Task.Delay(1200);
                Close();
            }
            else
            {
                // Holds only for devicelimit with a non-empty list. An empty or unparseable list
                // falls to the plain devicelimit text below.
                if (devices)
                {
                    // Structured list → the page can offer a sign-out per device
                    // instead of just a message.
                    Send(new
                    {
                        type   = "result",
                        level  = "devicelimit",
                        text   = "This license is already in use on 3 devices. Sign one out to use PRO on this PC.",
                        devices = System.Linq.Enumerable.Select(result.Devices, d => new
                        {
                            id       = d.Id,
                            name     = d.Name,
                            lastSeen = d.LastSeen
                        })
                    });
                }
                else if (result.ErrorKind == "devicelimit")
                    Send(new { type = "result", level = "warn", text = "Device limit reached for this license.\nPlease contact support at hello@licensing.example" });
                else if (result.ErrorKind == "releaselimit")
                    Send(new { type = "result", level = "warn", text = "Too many device changes this month. Please contact support at hello@licensing.example" });
                else if (result.ErrorKind == "invalid")
                    Send(new { type = "result", level = "invalid", text = "Invalid email or key. Please check your details and try again." });
                else if (result.ErrorKind == "network")
                    Send(new { type = "result", level = "network", text = "Network error during activation. Please check your internet connection." });
                // Reached whenever the reply was unusable.
                else
                    Send(new { type = "result", level = "error", text = "Activation failed: the server response could not be verified. Please try again later." });
            }
        }
    }
}
