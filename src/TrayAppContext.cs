/*
 * Runs the program as a tray-resident WinForms ApplicationContext. The constructor builds the
 * scroll service, the preset list, the tray icon and its context menu, may start a background
 * license re-check, starts the service, and then fires a passive update check. Menu items and
 * balloon clicks lead into OpenSettings or OpenActivateProForm, which open modal windows one at a
 * time and write their results back to the service. License state is shared through the service
 * and the licenseCheckPending flag, and OpenSettings reads that flag to warn about grace time or
 * deactivation. Any exception during startup hides the icon, writes a log file and ends the
 * process.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.ComponentModel; 
using System.Collections.Generic; 
using System.Drawing; 
using PririNix.Properties;
using System.Threading.Tasks; 
using System.Diagnostics; 
using System.Linq;


namespace PririNix
{
    /// <summary>
    /// Its lifetime is tied to the tray icon: the menu's Exit item and Dispose tear the icon down
    /// and stop the scroll service.
    /// </summary>
    public class TrayAppContext : ApplicationContext
    {
        /// <summary>
        /// Set in the constructor and set to null by Exit, Dispose or a failed startup.
        /// ShowTrayBalloon and CheckForUpdatesAsync test it for null or Visible to tell whether the
        /// tray session is still live.
        /// </summary>
        NotifyIcon trayIcon;
        /// <summary>
        /// Nullable because startup can fail before it is assigned; the event handlers return early
        /// when it is null.
        /// </summary>
        SmoothScrollService? scrollService;
        /// <summary>
        /// Holds the settings window while its ShowDialog runs, so a second request brings it
        /// forward instead of opening another; the finally block in OpenSettings resets it to null.
        /// </summary>
        private SettingsWindow? openSettings;
        /// <summary>
        /// Same single-instance role as openSettings, for the activation window; reset to null in
        /// OpenActivateProForm's finally block.
        /// </summary>
        private ActivateProWindow? openActivate;
        /// <summary>
        /// Set to true by each failed or incomplete check. Cleared by a successful check, a
        /// successful activation or sign-out, and by OpenSettings once it has shown the
        /// deactivation message.
        /// </summary>
        private bool licenseCheckPending = false; // whether last license check failed
        // Minimum age of the last successful server verification before a startup
        // re-check is attempted. Inside this window the cached PRO grant is trusted
        // and the check is skipped entirely (no network hit, no UI work), which keeps
        // a flaky connection from making the app look like it is switching PRO on/off
        // at startup.
        private const int StartupCheckIfOlderThanDays = 15;

        // Seat-bound PRO validity window:
        //   day  0 - 14: validated silently (no UI, no state change)
        //   day 15 - 22: UI alert on each startup/manual check; PRO still active
        //   day  >22:   auto-switch to Free; the stored key stays, and a future
        //               successful online check turns PRO back on automatically
        private const int MaxDaysSinceLastSuccessBeforeDeactivation = 22;

        // Context Menu Items
        // statusMenuItem is now the one that opens ActivateProWindow
        private ToolStripMenuItem statusMenuItem; 
        /// <summary>
        /// Its text and status dot are rewritten by UpdateToggleEnabledItem after each toggle and
        /// each time the menu opens.
        /// </summary>
        private ToolStripMenuItem toggleEnabledItem;
        private ToolStripMenuItem activateProMenuItem;
        private ToolStripMenuItem profilesMenuItem;
        private ToolStripMenuItem manageAppsMenuItem;
        /// <summary>
        /// One item per preset, each tagged with its MenuPreset; ContextMenuStrip_Opening walks
        /// this list to tick the preset that matches the current settings.
        /// </summary>
        private List<ToolStripMenuItem> profilePresetItems = new List<ToolStripMenuItem>();
        
        // Store available presets for the tray menu (loaded at startup)
        private List<MenuPreset>? availableMenuPresets;

        // Update notification state: a balloon click acts on this.
        private UpdateInfo? _pendingUpdate;
        /// <summary>
        /// True only while the update balloon is the one showing. It must be set after
        /// ShowTrayBalloon, because that call clears all three flags.
        /// </summary>
        private bool _updateBalloonActive;
        /// <summary>
        /// Marks the engine-upgrade balloon, so clicking it opens the general settings.
        /// </summary>
        private bool _engineNoticeActive;
        /// <summary>
        /// Marks the device-limit balloon, so clicking it opens the activation window.
        /// </summary>
        private bool _deviceLimitNoticeActive;


        /// <summary>
        /// The order matters: the service must exist before the menu is built, because
        /// UpdateToggleEnabledItem reads it. The icon is loaded before the menu, because the header
        /// image is copied from trayIcon.Icon. The icon becomes visible only after its handlers are
        /// attached.
        /// </summary>
        public TrayAppContext()
        {
            // Read in the finally block, which tears down and exits only when one of the two catch
            // blocks ran.
            bool startupFailed = false;
            try
            {
                // Created first because the license decision, the menu state and Start all read
                // from it.
                scrollService = new SmoothScrollService();

                // --- Initialize preset lists in main app context ---
                InitializeGlobalPresets();

                // Kept hidden while the icon and menu are set up; the constructor makes it visible
                // further down.
                trayIcon = new NotifyIcon()
                {
                    ContextMenuStrip = new ContextMenuStrip(),
                    Visible = false,
                    Text = "PririNix"
                };

                // Must run before InitializeContextMenu, which copies the loaded icon into the
                // menu header.
                LoadTrayIcon();

                InitializeContextMenu();

                // Kick off async license check on startup, but only when the cached
                // license is due a re-check (grant is in hand from a previous run and
                // last verified the server > StartupCheckIfOlderThanDays ago, or has
                // never verified). A fresh verification is trusted as-is, which keeps
                // flaky startup networks from repeatedly turning PRO off until the 22-day
                // hard deactivation kicks in or the user manually restarts.
                if (!string.IsNullOrEmpty(scrollService.ProEmail) && !string.IsNullOrEmpty(scrollService.ProKey))
                {
                    // Worked example: a last success 20 days ago gives 20 > 15, so a re-check is
                    // due; 10 days ago gives no re-check while PRO is active.
                    var daysSinceLast = (DateTime.UtcNow - scrollService.LastSuccessfulServerCheckUtc).TotalDays;
                    // A grant that has never been verified holds DateTime.MinValue, which is also
                    // treated as due.
                    bool recheckDue = daysSinceLast > StartupCheckIfOlderThanDays || scrollService.LastSuccessfulServerCheckUtc == DateTime.MinValue;
                    // A stored key that is currently not activated is re-checked whatever its age,
                    // so a key kept after an automatic switch to Free can turn PRO back on at
                    // startup.
                    if (!scrollService.IsProActivated || recheckDue)
                    {
                        // The task is discarded so the constructor does not wait for the network.
                        // CheckLicenseAsync catches its own exceptions.
                        _ = CheckLicenseAsync();
                    }
                }

                // The service starts only after the license re-check has been decided, so the
                // constructor does not block on the network before scrolling begins.
                scrollService.Start(); 

                trayIcon.DoubleClick += OnTrayIconDoubleClick;
                trayIcon.BalloonTipClicked += OnBalloonClicked;
                trayIcon.BalloonTipClosed += OnBalloonClosed;
                // ShowTrayBalloon does nothing while the icon is hidden, so the engine notice and
                // the update balloon below depend on this line running first.
                trayIcon.Visible = true;

                // Runs before the update check, whose balloon comes later when the network
                // answers; a later balloon replaces this one and clears its click flag.
                ShowEngineUpgradeNotice();
                // A passive check: with force false, only an available update shows a balloon,
                // while up-to-date and failed results stay silent.
                _ = CheckForUpdatesAsync(force: false);
            }
            catch (DllNotFoundException ex)
            {
                // A missing native library gets its own message that names the DLL it expects next
                // to the executable.
                startupFailed = true;
                string dllErrorMessage = $"Critical Error: Failed to load a required DLL.\nEnsure 'NativeScrollSmoother.dll' (and its dependencies like VC++ Redistributable if needed) is in the same directory as PririNix.exe.\n\nDetails: {ex.Message}";
                // The message box appears before the log is written, so the user sees the error
                // even when the log cannot be saved.
                MessageBox.Show(dllErrorMessage, "PririNix Startup Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                TryWriteErrorLog($"{dllErrorMessage}\n{ex}");
            }
            catch (Exception ex)
            {
                startupFailed = true;
                string genericErrorMessage = $"Critical error during application startup: {ex.Message}";
                MessageBox.Show(genericErrorMessage + "\n\nSee pririnix_startup_error.txt for more details.", "PririNix Startup Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                TryWriteErrorLog($"{genericErrorMessage}\n{ex}");
            }
            finally
            {
                // Removes the icon first so none is left behind in the notification area after the
                // process exits.
                if (startupFailed)
                {
                    if (trayIcon != null)
                    {
                        trayIcon.Visible = false;
                        trayIcon.Dispose();
                        trayIcon = null;
                    }
                    // The message loop only starts in Program.Main once this constructor returns,
                    // so Application.Exit here would leave it running with no icon to close it.
                    Environment.Exit(1);
                }
            }
        }

        /// <summary>
        /// Uses a relative path, so the file lands in the current working directory and replaces
        /// any earlier log. Write errors are swallowed so that reporting a failure cannot throw out
        /// of the constructor's catch blocks.
        /// </summary>
        private void TryWriteErrorLog(string content)
        {
            try
            {
                File.WriteAllText("pririnix_startup_error.txt", content);
            }
            catch (Exception) { /* Ignore log error */ }
        }

        /// <summary>
        /// Falls back in three steps: the embedded resource, then app_icon.ico next to the
        /// executable, then the generic application icon. Any unexpected error also ends on the
        /// generic icon.
        /// </summary>
        private void LoadTrayIcon()
        {
            try
            {
                Icon? loadedIcon = null;
                try
                {
                    // Reading the resource can throw when it is absent, so that case is caught and
                    // handled like a null result.
                    loadedIcon = Resources.app_icon;
                }
                catch (Exception) { /* Resource not available */ }

                if (loadedIcon != null)
                {
                    trayIcon.Icon = loadedIcon;
                }
                else
                {
                    // Built from BaseDirectory so the lookup does not depend on the working
                    // directory.
                    string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app_icon.ico");
                    if (File.Exists(iconPath))
                    {
                        trayIcon.Icon = new Icon(iconPath);
                    }
                    else
                    {
                        trayIcon.Icon = SystemIcons.Application; // Fallback to a generic application icon
                    }
                }
            }
            catch (Exception)
            {
                 try
                 {
                     trayIcon.Icon = SystemIcons.Application;
                 } catch { /* ignore final fallback error */ }
            }
        }
        
        /// <summary>
        /// Four fixed presets. "Gentle Free" takes the free-tier defaults, so its tick in the menu
        /// follows whatever those defaults are.
        /// </summary>
        private void InitializeGlobalPresets()
        {
            availableMenuPresets = new List<MenuPreset>
            {
                new MenuPreset { Name = "Smoothie PRO", Settings = new SmoothScrollSettings { DistancePerNotch = 4.5, SmoothnessMs = 145, Acceleration = 0.8, Inertia = 0.8, Easing = "proportional_iterative", UseNativeZoomOnCtrlScroll = true } },
                new MenuPreset { Name = "Responsive", Settings = new SmoothScrollSettings { DistancePerNotch = 3.5, SmoothnessMs = 35, Acceleration = 0.6, Inertia = 0.3, Easing = "proportional_iterative", UseNativeZoomOnCtrlScroll = true } },
                new MenuPreset { Name = "Ultra Glide", Settings = new SmoothScrollSettings { DistancePerNotch = 9.0, SmoothnessMs = 100, Acceleration = 1.7, Inertia = 2.0, Easing = "proportional_iterative", UseNativeZoomOnCtrlScroll = true } },
                new MenuPreset { Name = "Gentle Free", Settings = SmoothScrollSettings.GetFreeTierDefaults() }
            };
        }

        /// <summary>
        /// Rebuilds the menu from scratch: the item list and profilePresetItems are both cleared,
        /// so a second call does not add duplicates. Visibility and enabled states that depend on
        /// the license are set each time the menu opens, not here.
        /// </summary>
        private void InitializeContextMenu()
        {
            var menu = trayIcon.ContextMenuStrip;
            menu.Items.Clear();
            profilePresetItems = new List<ToolStripMenuItem>();

            // Dark themed context menu to match the rest of the app.
            menu.Renderer = new ToolStripProfessionalRenderer(new DarkMenuColorTable());
            menu.ForeColor = Color.FromArgb(236, 234, 228);

            // Header: product name + version, shown greyed so it stays informational.
            var headerItem = new ToolStripMenuItem("PririNix v" + Application.ProductVersion);
            // The comparison with SystemIcons.Application is by reference, so the header gets an
            // image only when a real icon was loaded.
            if (trayIcon.Icon != null && trayIcon.Icon != SystemIcons.Application)
            {
                // The Icon(Icon, Size) constructor picks the 16x16 image. It is copied into a new
                // Bitmap so the header image does not rely on headerIcon, which the using block
                // disposes.
                try { using (var headerIcon = new Icon(trayIcon.Icon, new Size(16, 16))) 
                    headerItem.Image = new Bitmap(headerIcon.ToBitmap(), new Size(16, 16)); } catch (Exception) { }
            }
            // Disabled so the header cannot be clicked; its colour is set explicitly on the next
            // line.
            headerItem.Enabled = false;
            headerItem.ForeColor = Color.FromArgb(200, 200, 200);
            menu.Items.Add(headerItem);

            // Account status row (click to activate PRO) - also shows/offers PRO state.
            statusMenuItem = new ToolStripMenuItem
            {
                ForeColor = menu.ForeColor
            };
            // If drawing the glyph fails, the row is simply shown without an image.
            try { statusMenuItem.Image = CreateUserGlyph(16, Color.FromArgb(170, 164, 154)); } catch (Exception) { /* ignore */ }
            // The status row and the Activate PRO item share this handler, so the activation
            // window stays reachable after the Activate PRO item is hidden for PRO users.
            statusMenuItem.Click += OpenActivateProForm;
            menu.Items.Add(statusMenuItem);

            menu.Items.Add(new ToolStripSeparator());

            // Settings (opens the settings window).
            var settingsItem = new ToolStripMenuItem("Settings...")
            {
                ForeColor = menu.ForeColor
            };
            settingsItem.Click += OpenSettingsDialog;
            menu.Items.Add(settingsItem);

            profilesMenuItem = new ToolStripMenuItem("Global Profile")
            {
                ForeColor = menu.ForeColor
            };
            if (availableMenuPresets != null)
            {
                foreach (var preset in availableMenuPresets)
                {
                    var presetItem = new ToolStripMenuItem(preset.Name) 
                    { 
                        Tag = preset, 
                        ForeColor = menu.ForeColor,
                        CheckOnClick = false 
                    };
                    presetItem.Click += OnGlobalPresetMenuItem_Click;
                    profilesMenuItem.DropDownItems.Add(presetItem);
                    // Kept in a separate list so the Opening handler can walk the presets without
                    // searching the submenu.
                    profilePresetItems.Add(presetItem); 
                }
            }
            menu.Items.Add(profilesMenuItem);

            manageAppsMenuItem = new ToolStripMenuItem("Manage Applications…")
            {
                ForeColor = menu.ForeColor
            };
            // Opens the same settings window as the other entries, on its "apps" section.
            manageAppsMenuItem.Click += (s, e) => OpenSettings("apps");
            menu.Items.Add(manageAppsMenuItem);

            menu.Items.Add(new ToolStripSeparator());

            activateProMenuItem = new ToolStripMenuItem("Activate PRO...")
            {
                ForeColor = menu.ForeColor
            };
            activateProMenuItem.Click += OpenActivateProForm;
            menu.Items.Add(activateProMenuItem);

            var aboutItem = new ToolStripMenuItem("About/Changelog...")
            {
                ForeColor = menu.ForeColor
            };
            aboutItem.Click += OpenAboutForm;
            menu.Items.Add(aboutItem);

            var checkUpdatesItem = new ToolStripMenuItem("Check for updates…")
            {
                ForeColor = menu.ForeColor
            };
            // With force true the check is user-initiated, so every outcome (available, up to date
            // or failed) ends in a balloon.
            checkUpdatesItem.Click += async (s, e) => await CheckForUpdatesAsync(force: true);
            menu.Items.Add(checkUpdatesItem);

            menu.Items.Add(new ToolStripSeparator());

            // Disable/Enable toggle (reflects the service's enabled state).
            toggleEnabledItem = new ToolStripMenuItem
            {
                ForeColor = menu.ForeColor
            };
            toggleEnabledItem.Click += OnToggleEnabled;
            menu.Items.Add(toggleEnabledItem);
            // Sets the toggle's first text and dot before the menu is ever opened.
            UpdateToggleEnabledItem();

            var exitItem = new ToolStripMenuItem("Exit")
            {
                 ForeColor = menu.ForeColor
            };
            exitItem.Click += Exit;
            menu.Items.Add(exitItem);

            // Hooked last, so each opening refreshes the license-dependent items and the preset
            // tick from current state.
            menu.Opening += ContextMenuStrip_Opening;
        }

        // Person silhouette PNG (for the account/status row).
        private static Image CreateUserGlyph(int size, Color color)
        {
            // Drawn at four times the size and then scaled down so the anti-aliased edges hold up:
            // size 16 gives a 64x64 canvas.
            int render = size * 4;
            var bmp = new Bitmap(render, render);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                using (var brush = new SolidBrush(color))
                {
                    // With render 64 the head is a circle about 26.9 px wide, centred horizontally
                    // and starting 6.4 px from the top.
                    float hs = render * 0.42f;
                    g.FillEllipse(brush, (render - hs) / 2f, render * 0.10f, hs, hs);
                    float bw = render * 0.74f;
                    float bh = render * 0.62f;
                    // The body starts at 58% of the height and is 62% tall, so it reaches 120% and
                    // is clipped at the bottom edge; only the shoulders show.
                    g.FillEllipse(brush, (render - bw) / 2f, render * 0.58f, bw, bh);
                }
            }
            // Returns the scaled copy and disposes the large canvas; the caller owns the returned
            // image.
            var scaled = new Bitmap(bmp, new Size(size, size));
            bmp.Dispose();
            return scaled;
        }
        
        private void OnTrayIconDoubleClick(object? sender, EventArgs e)
        {
            OpenSettingsDialog(sender, e);
        }

        /// <summary>
        /// Runs on every menu opening and reads the license fresh each time, so the menu follows
        /// license changes made by background checks.
        /// </summary>
        private void ContextMenuStrip_Opening(object? sender, CancelEventArgs e)
        {
            if (scrollService == null) return;
            var isPro = scrollService.IsProActivated;

            statusMenuItem.Text = "License: " + (isPro ? "PRO" : "Free");
            // Activate PRO is hidden for PRO users, while the status row still opens the
            // activation window.
            activateProMenuItem.Visible = !isPro;
            // On Free the profile submenu and app management are disabled.
            profilesMenuItem.Enabled = isPro;
            if (manageAppsMenuItem != null) manageAppsMenuItem.Enabled = isPro;

            UpdateToggleEnabledItem();

            // Mark the global preset that matches the current settings.
            var current = scrollService.GetGlobalSettings();
            if (profilePresetItems != null)
            {
                foreach (var item in profilePresetItems)
                {
                    var preset = item.Tag as MenuPreset;
                    if (preset != null) item.Checked = preset.Matches(current);
                }
            }
        }

        /// <summary>
        /// On Free a click shows a message and saves the free-tier defaults instead of the chosen
        /// preset. On PRO the chosen preset's values are saved as the global settings.
        /// </summary>
        private void OnGlobalPresetMenuItem_Click(object? sender, EventArgs e)
        {
            if (scrollService == null) return;
            // The submenu is disabled on Free when the menu opens, but this check guards the click
            // itself as well.
            if (!scrollService.IsProActivated)
            {
                MessageBox.Show("Selecting global profiles is a PRO feature. Please upgrade to unlock.", "PRO Feature", MessageBoxButtons.OK, MessageBoxIcon.Information);
                var freePreset = availableMenuPresets?.FirstOrDefault(p => p.Name == "Gentle Free");
                if (freePreset != null && freePreset.Settings != null)
                {
                    scrollService.SaveGlobalSettings(SmoothScrollSettings.GetFreeTierDefaults());
                }
                return;
            }

            // The preset's fields are copied into a new SmoothScrollSettings, so the service
            // receives its own object and not the one held by the MenuPreset.
            if (sender is ToolStripMenuItem item && item.Tag is MenuPreset selectedPreset)
            {
                var newGlobalSettings = new SmoothScrollSettings
                {
                    DistancePerNotch = selectedPreset.Settings.DistancePerNotch,
                    SmoothnessMs = selectedPreset.Settings.SmoothnessMs,
                    Acceleration = selectedPreset.Settings.Acceleration,
                    Inertia = selectedPreset.Settings.Inertia,
                    Easing = selectedPreset.Settings.Easing,
                    UseNativeZoomOnCtrlScroll = selectedPreset.Settings.UseNativeZoomOnCtrlScroll
                };
                scrollService.SaveGlobalSettings(newGlobalSettings);
                // A short 1.2-second confirmation; ShowTrayBalloon also clears any pending click
                // action from an earlier balloon.
                ShowTrayBalloon(1200, "PririNix", $"Global profile '{selectedPreset.Name}' applied.", ToolTipIcon.Info);
            }
        }

        private void OnToggleEnabled(object? sender, EventArgs e)
        {
            if (scrollService == null) return;
            // The text and dot are refreshed right away, so the item and the tray tooltip show the
            // new state before the menu opens again.
            scrollService.SetEnabled(!scrollService.IsEnabled);
            UpdateToggleEnabledItem();
        }

        private void UpdateToggleEnabledItem()
        {
            // A missing service counts as enabled, so the item reads "Disable" and the tooltip is
            // plain.
            bool enabled = scrollService == null || scrollService.IsEnabled;

            if (toggleEnabledItem != null)
            {
                toggleEnabledItem.Text = enabled ? "Disable PririNix" : "Enable PririNix";
                // The old image is disposed only after the new one is assigned, so the item never
                // shows a disposed bitmap. Each call creates a new bitmap.
                var oldImage = toggleEnabledItem.Image;
                toggleEnabledItem.Image = MakeStatusDot(enabled
                    ? Color.FromArgb(80, 200, 120)
                    : Color.FromArgb(140, 140, 140));
                oldImage?.Dispose();
            }

            if (trayIcon != null)
            {
                trayIcon.Text = enabled ? "PririNix" : "PririNix (disabled)";
            }
        }

        /// <summary>
        /// Returns a transparent 16x16 bitmap with a 10 px dot inset 3 px on each side; the caller
        /// owns it.
        /// </summary>
        private static Bitmap MakeStatusDot(Color color)
        {
            var bmp = new Bitmap(16, 16);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var brush = new SolidBrush(color))
                    g.FillEllipse(brush, 3, 3, 10, 10);
            }
            return bmp;
        }
        
        /// <summary>
        /// Re-validates the stored key with the server. A success re-grants PRO. A failure sets
        /// licenseCheckPending but switches to Free only once 22 days have passed since the last
        /// success; inside that window PRO stays on with no state change.
        /// </summary>
        private async Task CheckLicenseAsync()
        {
            if (scrollService == null) return;

            // The license fields are snapshotted before the await, so the decision uses the state
            // as it was when the check started.
            string emailForCheck = scrollService.ProEmail;
            string keyForCheck = scrollService.ProKey;
            DateTime lastSuccessDateFromService = scrollService.LastSuccessfulServerCheckUtc;
            bool wasProBeforeThisCheck = scrollService.IsProActivated;

            // Inconsistent state: has an email but no key - drop to Free quietly.
            if (string.IsNullOrEmpty(emailForCheck) || string.IsNullOrEmpty(keyForCheck))
            {
                if (wasProBeforeThisCheck)
                {
                    // Clears the stored email and key as well as PRO, and sets the pending flag so
                    // OpenSettings explains the switch.
                    scrollService.UpdateLicenseState(false, null, null, null, false);
                    licenseCheckPending = true; // prompt re-entry on next open if someone had an email but no key - edge case
                }
                return;
            }

            try
            {
                // Uses the same activation call as the activation window, with null as the third
                // argument.
                var res = await LicenseHelper.ActivateAsync(emailForCheck, keyForCheck, null);
                if (res.Ok)
                {
                    // Stores the returned token and clears the pending flag, so OpenSettings shows
                    // no warning afterwards.
                    scrollService.UpdateLicenseState(true, emailForCheck, keyForCheck, res.Token, false);
                    licenseCheckPending = false;
                }
                else
                {
                    licenseCheckPending = true; // check failed, record this fact for possible UI display

                    // Factor in lastSuccessDateFromService for the final decision
                    int daysRemainingOnServiceClock = (int)Math.Max(0, MaxDaysSinceLastSuccessBeforeDeactivation - (DateTime.UtcNow - lastSuccessDateFromService).TotalDays);

                    if (daysRemainingOnServiceClock <= 0) // Grace period definitively over
                    {
                        // Only "invalid" counts as revoked. The final argument of
                        // UpdateLicenseState is false for a revocation and true for any other
                        // error.
                        bool revoked = res.ErrorKind == "invalid";
                        // A balloon is shown only when the user was on PRO; an already-Free state
                        // is updated silently.
                        if (wasProBeforeThisCheck)
                        {
                            string balloonText;
                            if (revoked)
                            {
                                balloonText = "PRO license validation failed. Switched to Free Edition.";
                            }
                            else if (res.ErrorKind == "devicelimit")
                            {
                                balloonText = "This device is not on your PRO license - the 3 device limit is full. Switched to Free Edition. Click to sign out another device and use PRO here.";
                            }
                            else
                            {
                                balloonText = "Could not reach the license server. Switched to Free Edition - PRO returns by itself once it is reachable.";
                            }

                            ShowTrayBalloon(3500, "PririNix License", balloonText, ToolTipIcon.Warning);
                            // Set after ShowTrayBalloon, which clears all click flags, so only a
                            // device-limit balloon's click opens the activation window.
                            _deviceLimitNoticeActive = res.ErrorKind == "devicelimit";
                        }
                        // Go FREE, but keep the stored key so the next successful
                        // check turns PRO back on by itself.
                        scrollService.UpdateLicenseState(false, emailForCheck, keyForCheck, null, !revoked);
                    }
                }
            }
            catch (Exception) // Catch exceptions from CheckLicenseAsync itself
            {
                // An exception in the request follows the same 22-day rule, but state changes only
                // when the user was on PRO before the check.
                licenseCheckPending = true;
                if (wasProBeforeThisCheck) // If it failed, and it was pro
                {
                    // Factor in lastSuccessDateFromService for the final decision
                    int daysRemainingOnServiceClock = (int)Math.Max(0, MaxDaysSinceLastSuccessBeforeDeactivation - (DateTime.UtcNow - lastSuccessDateFromService).TotalDays);
                    // Same truncating day count as above: inside the window nothing changes apart
                    // from the pending flag.
                    if (daysRemainingOnServiceClock <= 0)
                    {
                        scrollService.UpdateLicenseState(false, emailForCheck, keyForCheck, null, true);
                        ShowTrayBalloon(3500, "PririNix License", "Network error during license check. Switched to Free Edition - PRO returns by itself once the server is reachable.", ToolTipIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Opening the settings from the menu or a double-click on the tray icon starts on the
        /// "general" section.
        /// </summary>
        private void OpenSettingsDialog(object? sender, EventArgs e)
        {
            OpenSettings("general");
        }

        /// <summary>
        /// The section names passed in this file are "general", "apps" and "about". The license
        /// notices below are shown only when a new window is about to open, not when an existing
        /// one is brought forward.
        /// </summary>
        private void OpenSettings(string section)
        {
            if (scrollService == null) return;

            // Single instance: bring the existing window forward instead of opening another.
            if (openSettings != null && !openSettings.IsDisposed)
            {
                try
                {
                    // A minimized window is restored first, because activating it alone would
                    // leave it minimized.
                    if (openSettings.WindowState == FormWindowState.Minimized) openSettings.WindowState = FormWindowState.Normal;
                    openSettings.Activate();
                    openSettings.BringToFront();
                }
                catch (Exception) { }
                return;
            }

            bool isProCurrently = scrollService.IsProActivated;

            if (licenseCheckPending && isProCurrently)
            {
                // Worked example: a last success 18 days ago gives 22 − 18 = 4 days of grace in
                // the message. When the result is 0 and PRO is still on, no message is shown.
                double elapsed = (DateTime.UtcNow - scrollService.LastSuccessfulServerCheckUtc).TotalDays;
                int daysRemainingOnServiceClock = (int)Math.Max(0, MaxDaysSinceLastSuccessBeforeDeactivation - elapsed);
                if (daysRemainingOnServiceClock > 0)
                {
                    MessageBox.Show($"Could not validate your PRO license online. Please ensure internet connectivity.\n\nYou have approximately {daysRemainingOnServiceClock} day(s) of grace remaining.",
                                    "License Re-validation Needed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else if (!isProCurrently && licenseCheckPending)
            {
                 MessageBox.Show("PRO was switched off because the license could not be validated for a while.\n\nReconnect and it will re-activate by itself - you should not need to retype your key.", "License Deactivated", MessageBoxButtons.OK, MessageBoxIcon.Error);
                 // Cleared after the message is shown once, so it does not repeat; the
                 // grace-warning branch leaves the flag set.
                 licenseCheckPending = false;
            }

            // New config - app-driven settings.
            var cfg = scrollService.GetConfigObject();
            SmoothScrollSettings globalSettingsInstanceForDialog;
            if (cfg.GlobalSettings != null)
            {
                globalSettingsInstanceForDialog = new SmoothScrollSettings
                {
                    DistancePerNotch = cfg.GlobalSettings.DistancePerNotch,
                    SmoothnessMs = cfg.GlobalSettings.SmoothnessMs,
                    Acceleration = cfg.GlobalSettings.Acceleration,
                    Inertia = cfg.GlobalSettings.Inertia,
                    Easing = cfg.GlobalSettings.Easing,
                    UseNativeZoomOnCtrlScroll = cfg.GlobalSettings.UseNativeZoomOnCtrlScroll
                };
            }
            else
            {
                // With no stored global settings, the dialog starts from a default-constructed
                // SmoothScrollSettings.
                globalSettingsInstanceForDialog = new SmoothScrollSettings();
            }

            // Keys compare case-insensitively, so two entries that differ only in case end up as
            // one, and the later entry wins.
            var appSpecificConfigsInstanceForDialog = new Dictionary<string, AppSpecificConfig>(StringComparer.OrdinalIgnoreCase);
            if (cfg.AppConfigs != null)
            {
                foreach (var entry in cfg.AppConfigs)
                {
                    var originalAppConfig = entry.Value;
                    // Null entries are dropped from the dialog's copy.
                    if (originalAppConfig != null)
                    {
                        // Deep copy AppSpecificConfig for the dialog
                        appSpecificConfigsInstanceForDialog[entry.Key] = new AppSpecificConfig
                        {
                            IsFullyExcluded = originalAppConfig.IsFullyExcluded,
                            CustomSmoothingProfile = originalAppConfig.CustomSmoothingProfile == null ? null : new SmoothScrollSettings
                            {
                                DistancePerNotch = originalAppConfig.CustomSmoothingProfile.DistancePerNotch,
                                SmoothnessMs = originalAppConfig.CustomSmoothingProfile.SmoothnessMs,
                                Acceleration = originalAppConfig.CustomSmoothingProfile.Acceleration,
                                Inertia = originalAppConfig.CustomSmoothingProfile.Inertia,
                                Easing = originalAppConfig.CustomSmoothingProfile.Easing,
                                UseNativeZoomOnCtrlScroll = originalAppConfig.CustomSmoothingProfile.UseNativeZoomOnCtrlScroll
                            }
                        };
                    }
                }
            }

            // The using declaration disposes the window at the end of the method, after the
            // finally block has reset openSettings.
            using var settingsDialog = new SettingsWindow(
                globalSettingsInstanceForDialog,
                appSpecificConfigsInstanceForDialog,
                cfg.SmoothOnlyInSelectedApps,
                isPro: isProCurrently,
                storedEmail: scrollService.ProEmail,
                appVersion: Application.ProductVersion,
                initialSection: section
            );
            openSettings = settingsDialog;

            // Lets the settings window run the sign-out and read its server result.
            settingsDialog.SignOutDevice = SignOutThisDeviceAsync;

            try
            {
                // Persist as soon as a change is applied, so settings are never lost
                // if the window is closed without clicking OK.
                settingsDialog.SettingsApplied += (s, ev) =>
                {
                    // Live saves happen only on PRO; changes made by a Free user are saved only
                    // when the window closes with OK.
                    if (scrollService.IsProActivated)
                    {
                        scrollService.SaveGlobalSettings(settingsDialog.CurrentGlobalSettings);
                        scrollService.UpdateAppSpecificConfigs(
                            settingsDialog.ApplicationSpecificConfigs,
                            settingsDialog.SmoothOnlyInSelectedApps);
                    }
                };

                // Blocks until the window closes; all the checks below run afterwards, in this
                // order.
                var result = settingsDialog.ShowDialog();

                // Sign-out removed the device and switched us to Free; the service
                // already holds the new state, so just report the outcome.
                if (settingsDialog.SignedOut)
                {
                    ShowTrayBalloon(3500, "PririNix License", "This PC was signed out of PRO and is now on the Free Edition. Its device slot is free for another PC.", ToolTipIcon.Info);
                    return;
                }

                // Free user clicked Activate PRO - open the activation window.
                if (settingsDialog.RequestProActivation)
                {
                    OpenActivateProForm(null, EventArgs.Empty);
                    return;
                }

                if (result == DialogResult.OK)
                {
                    // OK saves the global settings on any tier; app-specific configs are saved
                    // only on PRO.
                    scrollService.SaveGlobalSettings(settingsDialog.CurrentGlobalSettings);
                    if (scrollService.IsProActivated)
                    {
                        scrollService.UpdateAppSpecificConfigs(
                            settingsDialog.ApplicationSpecificConfigs,
                            settingsDialog.SmoothOnlyInSelectedApps);
                    }
                    ShowTrayBalloon(1500, "PririNix", "Settings applied.", ToolTipIcon.Info);
                }
            }
            finally
            {
                // Runs on every exit path, including the early returns, so the next request opens
                // a new window.
                openSettings = null;
            }
        }

        // Gives up this PC's PRO device slot and drops to Free, clearing the
        // stored email and key. Returns the server response in case the
        // settings window wants to explain what just happened.
        private async Task<LicenseResult> SignOutThisDeviceAsync()
        {
            // Asks the server to release this device's slot. On "invalid" or success the local
            // state drops to Free with the email and key cleared. On any other error the local
            // state is left as it is and the server result is returned unchanged.
            var email = scrollService.ProEmail;
            var key = scrollService.ProKey;
            var result = await LicenseHelper.DeactivateAsync(email, key);

            // Treat "device/key already gone" as a success too - we still end up
            // on Free either way.
            if (result.Ok || result.ErrorKind == "invalid")
            {
                // The result is replaced so the caller sees Ok, even when the server answered
                // "invalid".
                result = new LicenseResult { Ok = true };
                scrollService.UpdateLicenseState(false, null, null, null, false);
                licenseCheckPending = false;
            }
            return result;
        }

        private void OpenAboutForm(object? sender, EventArgs e)
        {
            // "About" is a section of the settings window, not a separate form.
            OpenSettings("about");
        }

        private void Exit(object? sender, EventArgs e)
        {
            // The icon is hidden and disposed before Application.Exit so none is left in the
            // notification area. Setting it to null also tells ShowTrayBalloon and
            // CheckForUpdatesAsync that the session is over.
            if (trayIcon != null)
            {
                trayIcon.Visible = false;
                trayIcon.Dispose();
                trayIcon = null; 
            }
            
            // The scroll service is stopped before the message loop is asked to end.
            scrollService?.Stop(); 
            Application.Exit();
        }

        private void OpenActivateProForm(object? sender, EventArgs e)
        {
            if (scrollService == null) return;
            // Single instance: bring the existing window forward instead of opening another.
            if (openActivate != null && !openActivate.IsDisposed)
            {
                try
                {
                    if (openActivate.WindowState == FormWindowState.Minimized) openActivate.WindowState = FormWindowState.Normal;
                    openActivate.Activate();
                    openActivate.BringToFront();
                }
                catch (Exception) { }
                return;
            }
            // The window is given the current PRO state and the stored email and key.
            using var activateDialog = new ActivateProWindow(
                scrollService.IsProActivated,
                scrollService.ProEmail,
                scrollService.ProKey
            );
            openActivate = activateDialog;
            try
            {
                // Both the OK result and ActivationSuccess are required, so closing the window any
                // other way leaves the license unchanged.
                if (activateDialog.ShowDialog() == DialogResult.OK && activateDialog.ActivationSuccess)
                {
                    // Update main service based on activation result
                    scrollService.UpdateLicenseState(true, activateDialog.EnteredEmail, activateDialog.EnteredKey, activateDialog.Token, false);
                    // Clears the pending flag so OpenSettings does not warn about the earlier
                    // failure.
                    licenseCheckPending = false;
                    MessageBox.Show("PririNix PRO features are now unlocked/updated!\n\nSettings may need to be re-opened to reflect changes.", "Activation Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            finally
            {
                openActivate = null;
            }
        }

        private async Task CheckForUpdatesAsync(bool force)
        {
            // CheckAsync catches every exception and returns Failed, so this await does not throw.
            var result = await UpdateChecker.CheckAsync(force);

            // Ignore results that arrive after the tray context has shut down
            // (Exit disposes the icon). Remember a passive find so the next tray
            // session still notices it.
            if (trayIcon == null || !trayIcon.Visible)
            {
                // Once the icon is gone, an update that was found is only stored and nothing is
                // shown.
                if (result.Status == UpdateStatus.Available) _pendingUpdate = result.Info;
                return;
            }

            if (result.Status == UpdateStatus.Available)
            {
                _pendingUpdate = result.Info;
                ShowTrayBalloon(5000, "PririNix update available",
                    "Version " + result.Info.Version + " is available — click to download.",
                    ToolTipIcon.Info);
                // Set after ShowTrayBalloon, which clears all click flags, so a click on this
                // balloon opens the download link.
                _updateBalloonActive = true;
            }
            else if (force && result.Status == UpdateStatus.UpToDate)
            {
                ShowTrayBalloon(3000, "PririNix", "You're on the latest version.", ToolTipIcon.Info);
            }
            else if (force)
            {
                ShowTrayBalloon(3000, "PririNix", "Couldn't check for updates. Please check your connection.", ToolTipIcon.Warning);
            }
        }

        // Suppress stale click state before showing a non-update balloon, so a
        // later "Clicked" event can't open an old (possibly now invalid) URL.
        private void ShowTrayBalloon(int timeoutMs, string title, string text, ToolTipIcon icon)
        {
            // With no visible icon nothing is shown and the click flags are left as they are.
            if (trayIcon == null || !trayIcon.Visible) return;
            _updateBalloonActive = false;
            _engineNoticeActive = false;
            _deviceLimitNoticeActive = false;
            trayIcon.ShowBalloonTip(timeoutMs, title, text, icon);
        }

        // Tells an existing install once that the scroll engine
        // was rebuilt and its main scroll settings were reset. Runs only when the
        // service had to reset the global profile during this update.
        private void ShowEngineUpgradeNotice()
        {
            // Shown only when the service reports that the upgrade reset the global profile.
            if (scrollService == null || !scrollService.GlobalProfileWasResetOnUpgrade) return;

            // The PRO text also tells the user that the app list and per-app profiles were kept.
            string message = scrollService.IsProActivated
                ? "Scrolling has been rebuilt, so your main scroll settings were reset to the new defaults. Your app list and per-app profiles are unchanged. Click to review."
                : "Scrolling has been rebuilt, so your scroll settings were reset to the new defaults. Click to review.";
            ShowTrayBalloon(10000, "PririNix — new scroll engine", message, ToolTipIcon.Info);
            // Set after the balloon for the same reason as the other flags; a click opens the
            // general settings.
            _engineNoticeActive = true;
        }

        // One handler serves every balloon's click target, so the update, engine
        // notice and device-limit notice each open the right place.
        private void OnBalloonClicked(object? sender, EventArgs e)
        {
            // The checks run in this order: update first, then engine notice, then device limit.
            // The update branch also requires a pending update with a non-empty URL.
            if (_updateBalloonActive && _pendingUpdate != null && !string.IsNullOrEmpty(_pendingUpdate.Url))
            {
                // Only an absolute http or https URL is opened, through the shell's default
                // handler; any other URL is ignored.
                if (Uri.TryCreate(_pendingUpdate.Url, UriKind.Absolute, out var updateUri)
                    && (updateUri.Scheme == Uri.UriSchemeHttps || updateUri.Scheme == Uri.UriSchemeHttp))
                {
                    try { Process.Start(new ProcessStartInfo(updateUri.AbsoluteUri) { UseShellExecute = true }); }
                    catch { /* ignore browser launch failure */ }
                }
            }
            else if (_engineNoticeActive)
            {
                OpenSettings("general");
            }
            else if (_deviceLimitNoticeActive)
            {
                _deviceLimitNoticeActive = false;
                OpenActivateProForm(null, EventArgs.Empty);
            }
            // All flags are cleared after a click, so a second click on a stale balloon does
            // nothing.
            _updateBalloonActive = false;
            _engineNoticeActive = false;
            _deviceLimitNoticeActive = false;
        }

        private void OnBalloonClosed(object? sender, EventArgs e)
        {
            // Closing by timeout or dismissal clears the flags as well, so the next balloon starts
            // with no click action.
            _updateBalloonActive = false;
            _engineNoticeActive = false;
            _deviceLimitNoticeActive = false;
        }
        
        protected override void Dispose(bool disposing)
        {
            // The balloon handlers are detached before the icon is disposed, and the service is
            // stopped, even when Exit already ran.
            if (disposing)
            {
                if (trayIcon != null)
                {
                    trayIcon.BalloonTipClicked -= OnBalloonClicked;
                    trayIcon.BalloonTipClosed -= OnBalloonClosed;
                    trayIcon.Visible = false;
                    trayIcon.Dispose();
                    trayIcon = null;
                }
                scrollService?.Stop(); 
            }
            base.Dispose(disposing);
        }
    }
}
