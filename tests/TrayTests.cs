/*
 * Tests the tray application end to end. Each test resets to a fresh install, builds a
 * TrayAppContext and reaches its fields and handlers by name through TestSupport, then clicks menu
 * items with PerformClick. A window opened by a click is handled in a callback given to
 * TestSupport.WhileShown, where a Page posts the JSON messages the web page would send and reads
 * back the latest reply of a given type. License and update requests are answered by TestServer,
 * whose status and body must be set before the step that sends the request. Assertions then check
 * the scroll service, the saved config or the registry once the window has closed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace PririNix.Tests
{
    /// <summary>
    /// The tray program as Program.Main starts it; its windows are driven through the WebView2
    /// stand-in.
    /// </summary>
    public class TrayTests
    {
        /// <summary>
        /// Finds a top-level menu item by its exact caption. Single throws on zero or several
        /// matches, so an item whose caption changes after a click must be looked up again under
        /// its new caption.
        /// </summary>
        private static ToolStripItem Item(TrayAppContext tray, string text)
        {
            var menu = TestSupport.Get<NotifyIcon>(tray, "trayIcon").ContextMenuStrip;
            return menu.Items.Cast<ToolStripItem>().Single(i => i.Text == text);
        }

        /// <summary>
        /// Calls the menu's Opening handler directly with no sender, so the refresh that runs when
        /// the menu opens happens without showing the menu.
        /// </summary>
        private static void OpenMenu(TrayAppContext tray)
        {
            TestSupport.Call(tray, "ContextMenuStrip_Opening", null, new System.ComponentModel.CancelEventArgs());
        }

        [Fact]
        public void StartShowsTheMenuAndDisableEnableAndExitWork()
        {
            TestSupport.FreshInstall();
            using (var tray = new TrayAppContext())
            {
                var service = TestSupport.Get<SmoothScrollService>(tray, "scrollService");
                OpenMenu(tray);
                var menu = TestSupport.Get<NotifyIcon>(tray, "trayIcon").ContextMenuStrip;
                // Fixes the order and the exact text of every top-level item: empty captions sit
                // between groups, and "..." and "…" are different characters that must match as
                // written.
                Assert.Equal(new[] { "PririNix v" + Application.ProductVersion, "License: Free", "", "Settings...", "Global Profile",
                                     "Manage Applications…", "", "Activate PRO...", "About/Changelog...", "Check for updates…", "",
                                     "Disable PririNix", "Exit" },
                             menu.Items.Cast<ToolStripItem>().Select(i => i.Text));

                // After this click the item's caption reads "Enable PririNix", which is why the
                // next click looks it up under that caption.
                Item(tray, "Disable PririNix").PerformClick();
                Assert.False(service.IsEnabled);
                Item(tray, "Enable PririNix").PerformClick();
                Assert.True(service.IsEnabled);

                Item(tray, "Exit").PerformClick();
                // Exit clears the tray icon field, so a null icon shows that the exit path ran.
                Assert.Null(TestSupport.Get<NotifyIcon>(tray, "trayIcon"));
                // Takes the quit message Exit posted, which would end the next test's windows.
                Application.DoEvents();
            }
        }

        [Fact]
        public void GlobalProfilePresetIsAppliedAndTickedOnProOnly()
        {
            TestSupport.FreshInstall();
            using (var tray = new TrayAppContext())
            {
                var service = TestSupport.Get<SmoothScrollService>(tray, "scrollService");
                var profiles = (ToolStripMenuItem)Item(tray, "Global Profile");
                var ultra = profiles.DropDownItems.Cast<ToolStripMenuItem>().Single(i => i.Text == "Ultra Glide");

                // Free: the PRO notice, and the global settings stay the free defaults.
                TestSupport.WhileShown(() => ultra.PerformClick(), notice => notice.Close());
                // Without PRO the preset is refused, so smoothness keeps the value this test
                // expects on a fresh install.
                Assert.Equal(80, service.GetGlobalSettings().SmoothnessMs);

                TestSupport.GrantPro(service);
                // With PRO the preset is applied straight away, so no notice window has to be
                // handled.
                ultra.PerformClick();
                // The check marks are read only after the menu is opened again, so the refresh can
                // set them from the current settings.
                OpenMenu(tray);
                Assert.Equal(100, service.GetGlobalSettings().SmoothnessMs);
                // Exactly one preset is ticked, which also shows that the earlier refused click
                // left no mark behind.
                Assert.Equal(new[] { "Ultra Glide" }, profiles.DropDownItems.Cast<ToolStripMenuItem>().Where(i => i.Checked).Select(i => i.Text));
            }
        }

        [Fact]
        public void SettingsWindowChangesReachTheConfigAndTheEngine()
        {
            TestSupport.FreshInstall();
            using (var tray = new TrayAppContext())
            {
                var service = TestSupport.Get<SmoothScrollService>(tray, "scrollService");
                TestSupport.GrantPro(service);
                TestSupport.WhileShown(() => Item(tray, "Manage Applications…").PerformClick(), window =>
                {
                    var page = new Page(window);
                    // The window was opened from "Manage Applications…", so its first state reply
                    // opens on the apps section.
                    page.Post("{\"type\":\"ready\"}");
                    Assert.Equal("apps", (string)page.Last("state")["payload"]["section"]);
                    page.Post("{\"type\":\"applyPreset\",\"name\":\"Responsive\"}");
                    // applyPreset answers with another state message that names the applied
                    // preset.
                    Assert.Equal("Responsive", (string)page.Last("state", 2)["payload"]["preset"]);
                    page.Post("{\"type\":\"setGlobal\",\"payload\":{\"smoothnessMs\":60,\"useNativeZoomOnCtrlScroll\":false}}");
                    page.Post("{\"type\":\"addApp\",\"exe\":\"Editor.exe\"}");
                    // The added name comes back lower-cased ("Editor.exe" becomes "editor.exe"),
                    // and later messages use the lower-case form.
                    Assert.Equal("editor.exe", (string)page.Last("addedApp")["payload"]["exe"]);
                    page.Post("{\"type\":\"setAppMode\",\"exe\":\"editor.exe\",\"mode\":\"custom\"}");
                    page.Post("{\"type\":\"setAppProfile\",\"exe\":\"editor.exe\",\"payload\":{\"distancePerNotch\":2}}");
                    page.Post("{\"type\":\"addApp\",\"exe\":\"game.exe\"}");
                    page.Post("{\"type\":\"setAppMode\",\"exe\":\"game.exe\",\"mode\":\"excluded\"}");
                    page.Post("{\"type\":\"addApp\",\"exe\":\"old.exe\"}");
                    // Removal matches names regardless of case: "OLD.exe" removes "old.exe", which
                    // is why the saved keys list holds only editor and game.
                    page.Post("{\"type\":\"removeApp\",\"exe\":\"OLD.exe\"}");
                    page.Post("{\"type\":\"save\",\"mode\":\"apply\"}");
                    // Waits for the toast that follows an apply save before reading what was
                    // written.
                    page.Last("toast");
                    // A new SmoothScrollService reads the stored config, so 60 here shows the
                    // apply save wrote the global value while the window stayed open.
                    Assert.Equal(60, new SmoothScrollService().GetGlobalSettings().SmoothnessMs);
                    page.Post("{\"type\":\"setAppScope\",\"on\":true}");
                    // The "ok" save also stores the app-scope flag and closes the window, which
                    // ends the WhileShown callback.
                    page.Post("{\"type\":\"save\",\"mode\":\"ok\"}");
                });

                // The engine was restarted with the new global values.
                Assert.Equal(60, TestSupport.Get<SmoothScrollSettings>(service, "engineProfile").SmoothnessMs);
                // Seeded from the global values as they were, native zoom off included.
                var editor = service.ProfileFor("editor.exe", true);
                Assert.Equal(new object[] { 2.0, 60 }, new object[] { editor.DistancePerNotch, editor.SmoothnessMs });
                // Neither an excluded app nor one that was never added gets a profile.
                Assert.Null(service.ProfileFor("game.exe", false));
                Assert.Null(service.ProfileFor("other.exe", false));
                var saved = new SmoothScrollService().GetConfigObject();
                Assert.True(saved.SmoothOnlyInSelectedApps);
                Assert.Equal(new[] { "editor.exe", "game.exe" }, saved.AppConfigs.Keys.OrderBy(k => k));
            }
        }

        [Fact]
        public void RunAtStartupWritesTheRunKey()
        {
            TestSupport.FreshInstall();
            // Makes sure the Run key exists, so OpenSubKey at the end returns a key rather than
            // null.
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run").Dispose();
            using (var tray = new TrayAppContext())
            {
                TestSupport.WhileShown(() => Item(tray, "Settings...").PerformClick(), window =>
                {
                    var page = new Page(window);
                    // Startup is switched on before the page is ready, and the ready state then
                    // reports it as on.
                    page.Post("{\"type\":\"setStartup\",\"on\":true}");
                    page.Post("{\"type\":\"ready\"}");
                    Assert.True((bool)page.Last("state")["payload"]["startup"]);
                    page.Post("{\"type\":\"setStartup\",\"on\":false}");
                    page.Post("{\"type\":\"cancel\"}");
                });
                // After startup is turned off, no Run value named after the product remains.
                using (var run = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                    Assert.Null(run.GetValue(Application.ProductName));
            }
        }

        [Fact]
        public void UpgradeOpensActivationWhichRefusesEmptyFieldsAndShowsTheServersAnswer()
        {
            TestSupport.FreshInstall();
            using (var tray = new TrayAppContext())
            {
                var service = TestSupport.Get<SmoothScrollService>(tray, "scrollService");
                // The two callbacks handle two windows in turn: the settings window on its about
                // section, then the activation window that "upgrade" opens.
                TestSupport.WhileShown(() => Item(tray, "About/Changelog...").PerformClick(),
                    settings =>
                    {
                        var page = new Page(settings);
                        page.Post("{\"type\":\"ready\"}");
                        var state = page.Last("state")["payload"];
                        Assert.Equal("about", (string)state["section"]);
                        Assert.False((bool)state["isPro"]);
                        page.Post("{\"type\":\"upgrade\"}");
                    },
                    activate =>
                    {
                        var page = new Page(activate);
                        page.Post("{\"type\":\"ready\"}");
                        Assert.False((bool)page.Last("init")["isActive"]);

                        TestServer.Answer(403, "{\"error\":\"Invalid key\"}");
                        // The key is only blank spaces, so the request is refused with a warning
                        // before reaching the server, and the request count stays zero although a
                        // 403 answer was queued.
                        page.Post("{\"type\":\"activate\",\"email\":\"u@e.com\",\"key\":\"  \"}");
                        Assert.Equal("warn", (string)page.Last("result")["level"]);
                        Assert.Equal(0, TestServer.Requests);

                        page.Post("{\"type\":\"activate\",\"email\":\"u@e.com\",\"key\":\"K\"}");
                        // With a real key the queued 403 reaches the page as an invalid email or
                        // key message.
                        Assert.StartsWith("Invalid email or key", (string)page.Last("result", 2)["text"]);

                        TestServer.Answer(409, "{\"error\":\"device limit\",\"devices\":[{\"id\":\"d1\",\"name\":\"Desk\"}]}");
                        page.Post("{\"type\":\"activate\",\"email\":\"u@e.com\",\"key\":\"K\",\"release\":[\"d9\"]}");
                        // A 409 answer becomes a device-limit result that carries the server's
                        // device list, so the page can offer devices to release.
                        var limit = page.Last("result", 3);
                        Assert.Equal("devicelimit", (string)limit["level"]);
                        Assert.Equal("d1", (string)limit["devices"][0]["id"]);
                        page.Post("{\"type\":\"cancel\"}");
                    });
                // Cancelling after failed attempts leaves the user on the free license.
                Assert.False(service.IsProActivated);
            }
        }

        [Fact]
        public void SignOutDropsToFreeAndForgetsTheKey()
        {
            TestSupport.FreshInstall();
            using (var tray = new TrayAppContext())
            {
                var service = TestSupport.Get<SmoothScrollService>(tray, "scrollService");
                TestSupport.GrantPro(service);
                // The 500 answer makes the first sign-out fail.
                TestServer.Answer(500, "");
                TestSupport.WhileShown(() => Item(tray, "Settings...").PerformClick(), window =>
                {
                    var page = new Page(window);
                    page.Post("{\"type\":\"ready\"}");
                    Assert.Equal("user@example.com", (string)page.Last("state")["payload"]["proEmail"]);
                    // A server that can't be reached keeps PRO, and the page says why.
                    page.Post("{\"type\":\"signOutDevice\"}");
                    // The failed call keeps PRO and returns an error text that starts with
                    // "Couldn't reach".
                    Assert.StartsWith("Couldn't reach", (string)page.Last("signOutResult")["payload"]["error"]);
                    TestServer.Answer(200, "{\"success\":true}");
                    page.Post("{\"type\":\"signOutDevice\"}");
                });
                Assert.False(service.IsProActivated);
                Assert.Equal("", service.ProEmail);
                // A successful sign-out clears the e-mail and the stored key as well as the PRO
                // flag.
                Assert.Equal("", LicenseRegistry.LoadLicenseData().ProKey);
            }
        }

        [Fact]
        public void FailedRecheckKeepsProInsideGraceAndSwitchesToFreeAfter()
        {
            TestSupport.FreshInstall();
            using (var tray = new TrayAppContext())
            {
                var service = TestSupport.Get<SmoothScrollService>(tray, "scrollService");
                // The time of the last successful license check is set by reflection, so each
                // check below runs against a chosen age.
                var lastSuccess = typeof(SmoothScrollService).GetProperty("LastSuccessfulServerCheckUtc");
                TestServer.Answer(503, "");

                TestSupport.GrantPro(service);
                lastSuccess.SetValue(service, DateTime.UtcNow.AddDays(-10));
                var check = (Task)TestSupport.Call(tray, "CheckLicenseAsync");
                // The check task is pumped until it completes rather than waited on.
                TestSupport.PumpUntil(() => check.IsCompleted);
                // With the server failing, a last success 10 days back still keeps PRO.
                Assert.True(service.IsProActivated);

                lastSuccess.SetValue(service, DateTime.UtcNow.AddDays(-23));
                check = (Task)TestSupport.Call(tray, "CheckLicenseAsync");
                TestSupport.PumpUntil(() => check.IsCompleted);
                // At 23 days back the same failure drops to free, so the grace limit lies between
                // those two ages.
                Assert.False(service.IsProActivated);
                // The key stays, so the next start checks again and PRO can come back by itself.
                var stored = LicenseRegistry.LoadLicenseData();
                // Only the stored IsPro flag is cleared: the e-mail and key stay as GrantPro left
                // them.
                Assert.Equal(new object[] { false, "user@example.com", "KEY-1" }, new object[] { stored.IsPro, stored.ProEmail, stored.ProKey });
            }
        }

        [Fact]
        public void UpdateBalloonAndEngineNoticeAreShownAsTheyShould()
        {
            // The global settings hold Steps and StepDelay, which makes the first start raise the
            // engine notice.
            TestSupport.FreshInstall("{ \"GlobalSettings\": { \"Steps\": 10, \"StepDelay\": 10 } }");
            // The answer queued before start-up reports the running version, so no update balloon
            // is expected at this point.
            TestServer.Answer(200, "{\"version\":\"" + Application.ProductVersion + "\"}");
            using (var tray = new TrayAppContext())
            {
                Assert.True(TestSupport.Get<bool>(tray, "_engineNoticeActive"));

                TestServer.Answer(200, "{\"version\":\"999.1\",\"url\":\"https://vendor.example/get\"}");
                // 999.1 is higher than the running version, so the check marks an update as
                // pending with the server's URL and shows the balloon.
                var check = (Task)TestSupport.Call(tray, "CheckForUpdatesAsync", true);
                TestSupport.PumpUntil(() => check.IsCompleted);
                Assert.True(TestSupport.Get<bool>(tray, "_updateBalloonActive"));
                Assert.Equal("https://vendor.example/get", TestSupport.Get<UpdateInfo>(tray, "_pendingUpdate").Url);
            }
            // A second start over the same install, after the first context is disposed, does not
            // raise the engine notice again.
            using (var again = new TrayAppContext())
                Assert.False(TestSupport.Get<bool>(again, "_engineNoticeActive"));
        }
    }
}
