/*
 * Shows a modal dialog that edits copies of the caller's global scroll-smoothing settings and
 * per-application overrides, and turns a per-user Windows Run registry entry on or off. The
 * constructor copies the inputs, builds every control in code, loads the stored values into the
 * controls and then enables or locks features by PRO status. The preset combo and the value
 * controls are kept in step through the _isApplyingPreset flag and by detaching the combo's
 * SelectedIndexChanged handler while code changes the selection. Grid edits go straight into
 * ApplicationSpecificConfigs, but global values are copied out of the controls only by
 * SaveGlobalSettingsFromUI, which runs on OK or Apply. After the dialog closes, or when
 * SettingsApplied fires, the caller reads CurrentGlobalSettings, ApplicationSpecificConfigs and
 * RequestProActivation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32; // For startup
using System.Linq; // For OrderBy, FirstOrDefault

namespace PririNix
{
    public class SettingsForm : Form
    {
        // UI Controls
        private TabControl tabControlMain;
        private TabPage tabPageGeneral;
        private TabPage tabPageApplications;

        /// <summary>
        /// The numeric and easing controls only display values; CurrentGlobalSettings picks them up
        /// only when SaveGlobalSettingsFromUI runs for a PRO user, or when a preset replaces it.
        /// </summary>
        private NumericUpDown numSteps;
        private NumericUpDown numStepDelay;
        private NumericUpDown numScrollMultiplier;
        private NumericUpDown numAnimationSpeed;
        private ComboBox cmbEasing;
        private ComboBox cmbPresets;
        private CheckBox chkRunOnStartup;
        private CheckBox chkUseNativeZoom;

        private Button btnOK;
        private Button btnApply;
        private Button btnCancel;
        private Button btnUpgradeToPro;
        private Label lblProBadgeSettings;
        private Label lblPreset;

        /// <summary>
        /// Each grid row is keyed by the AppName cell, and that text must match a key in
        /// ApplicationSpecificConfigs for the row handlers to find its config.
        /// </summary>
        private DataGridView dgvAppConfigs;
        private Button btnAddAppConfig;
        private Button btnEditAppConfig;
        private Button btnRemoveAppConfig;
        private Label lblAppSpecificInfo;

        // Visual Style Colors
        private Color formBackgroundColor = SystemColors.Control;
        private Color controlTextColor = SystemColors.ControlText;
        private Color windowBackgroundColor = SystemColors.Window;
        private Color windowTextColor = SystemColors.WindowText;
        private Color disabledTextColor = SystemColors.GrayText;
        private Color primaryButtonBackColor = Color.FromArgb(0, 122, 204);
        private Color primaryButtonForeColor = Color.White;
        private Color primaryButtonHoverColor = Color.FromArgb(0, 100, 180);
        private Color secondaryButtonBackColor = Color.FromArgb(225, 225, 225);
        private Color secondaryButtonForeColor = Color.Black;
        private Color secondaryButtonHoverColor = Color.FromArgb(200, 200, 200);
        private Color secondaryButtonBorderColor = Color.FromArgb(173, 173, 173);
        private Color upgradeButtonBackColor = Color.FromArgb(40, 167, 69);
        private Color upgradeButtonForeColor = Color.White;
        private Color upgradeButtonHoverColor = Color.FromArgb(33, 136, 56);

        // Settings exposed to the caller
        public SmoothScrollSettings CurrentGlobalSettings { get; private set; }
        /// <summary>
        /// This is a separate dictionary that ignores case, so "Chrome.exe" and "chrome.exe" are
        /// one key. Grid edits land here at once, even if the dialog is later cancelled, while the
        /// caller's own dictionary stays as it was.
        /// </summary>
        public Dictionary<string, AppSpecificConfig> ApplicationSpecificConfigs { get; private set; }
        /// <summary>
        /// Set only by the Upgrade button, which closes the dialog with Cancel; the caller tells an
        /// upgrade request from a plain cancel by checking this.
        /// </summary>
        public bool RequestProActivation { get; private set; }

        private readonly bool _isProActivated;
        /// <summary>
        /// Re-entrancy guard: while true, the value-changed and preset handlers return at once, so
        /// values that code pushes into controls are not read back as user edits.
        /// </summary>
        private bool _isApplyingPreset = false;
        /// <summary>
        /// "Custom" has null Settings and never matches any values; it is selected whenever the
        /// controls fit no other preset.
        /// </summary>
        private List<Preset> _availableGlobalPresets;
        /// <summary>
        /// Values under this per-user key name programs that Windows starts at logon.
        /// </summary>
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Entry 0 is the fallback easing when nothing is selected at save time, and
        /// "proportional_iterative" is also the fallback when a stored name is not in the list.
        /// </summary>
        private readonly string[] _easingOptions = new string[] {
            "proportional_iterative", "linear", "easeinquad", "easeoutquad", "easeinoutquad", "easeincubic", "easeoutcubic",
            "easeinoutcubic", "easeinquint", "easeoutquint", "easeinoutquint", "easeinexpo", "easeoutexpo", "easeinoutexpo"
        };

        /// <summary>
        /// Copies the inputs, builds the UI and loads values into it. The order matters: presets
        /// must exist before the combo binds to them, the settings copy must exist before
        /// LoadGlobalSettingsToUI reads it, and UpdateUIForProStatus touches controls on both tabs.
        /// </summary>
        public SettingsForm(SmoothScrollSettings globalSettings, Dictionary<string, AppSpecificConfig> appConfigs, bool isProActivated)
        {
            _isProActivated = isProActivated;

            InitializeGlobalPresets();

            // Copying the settings field by field means edits and SaveGlobalSettingsFromUI change
            // only the dialog's copy, never the object the caller passed in.
            this.CurrentGlobalSettings = new SmoothScrollSettings
            {
                Steps = globalSettings.Steps,
                StepDelay = globalSettings.StepDelay,
                ScrollMultiplier = globalSettings.ScrollMultiplier,
                AnimationSpeed = globalSettings.AnimationSpeed,
                Easing = globalSettings.Easing,
                UseNativeZoomOnCtrlScroll = globalSettings.UseNativeZoomOnCtrlScroll
            };

            this.ApplicationSpecificConfigs = new Dictionary<string, AppSpecificConfig>(StringComparer.OrdinalIgnoreCase);
            if (appConfigs != null)
            {
                foreach (var kvp in appConfigs)
                {
                    // Entries with a null config are skipped, so those app names get no grid row
                    // and are missing from ApplicationSpecificConfigs afterwards.
                    if (kvp.Value != null)
                    {
                        this.ApplicationSpecificConfigs[kvp.Key] = new AppSpecificConfig
                        {
                            IsFullyExcluded = kvp.Value.IsFullyExcluded,
                            CustomSmoothingProfile = kvp.Value.CustomSmoothingProfile == null ? null : new SmoothScrollSettings
                            {
                                Steps = kvp.Value.CustomSmoothingProfile.Steps,
                                StepDelay = kvp.Value.CustomSmoothingProfile.StepDelay,
                                AnimationSpeed = kvp.Value.CustomSmoothingProfile.AnimationSpeed,
                                ScrollMultiplier = kvp.Value.CustomSmoothingProfile.ScrollMultiplier,
                                Easing = kvp.Value.CustomSmoothingProfile.Easing,
                                UseNativeZoomOnCtrlScroll = kvp.Value.CustomSmoothingProfile.UseNativeZoomOnCtrlScroll
                            }
                        };
                    }
                }
            }

            // Builds the controls on both tabs; the load calls below depend on these fields being
            // set.
            InitializeComponentManual();

            LoadGlobalSettingsToUI();
            LoadAppConfigsToUI();
            // Runs last because, for free users, it clamps the settings and reloads the controls
            // after the normal load.
            UpdateUIForProStatus();
        }

        private void InitializeGlobalPresets()
        {
            // Values are fixed in code; each SmoothScrollSettings object belongs to this list and
            // is copied before use, so selecting a preset never hands out the list's own object.
            _availableGlobalPresets = new List<Preset> {
              new Preset { Name = "Custom", Settings = null },
              new Preset { Name = "Smoothie PRO", Settings = new SmoothScrollSettings { Steps = 15, StepDelay = 7, AnimationSpeed = 1.5, ScrollMultiplier = 1.0, Easing = "proportional_iterative", UseNativeZoomOnCtrlScroll = true } },
              new Preset { Name = "Responsive", Settings = new SmoothScrollSettings { Steps = 8, StepDelay = 6, AnimationSpeed = 1.2, ScrollMultiplier = 1.1, Easing = "proportional_iterative", UseNativeZoomOnCtrlScroll = true } },
              new Preset { Name = "Ultra Glide", Settings = new SmoothScrollSettings { Steps = 20, StepDelay = 7, AnimationSpeed = 1.8, ScrollMultiplier = 1.0, Easing = "proportional_iterative", UseNativeZoomOnCtrlScroll = true } },
              new Preset { Name = "Gentle Free", Settings = SmoothScrollSettings.GetFreeTierDefaults() }
            };
        }

        private void InitializeComponentManual()
        {
            this.Text = "PririNix Settings";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            // Fixed client size; the tab contents below place controls at fixed pixel positions.
            this.ClientSize = new Size(550, 630);
            this.MaximizeBox = false; this.MinimizeBox = false; this.ShowInTaskbar = false;
            this.BackColor = formBackgroundColor; this.ForeColor = controlTextColor; this.Padding = new Padding(15);

            // Starts hidden; UpdateUIForProStatus shows it and changes its text for free users.
            this.lblProBadgeSettings = new Label { Text = "🔒 Some customization options require PririNix PRO.", ForeColor = SystemColors.HotTrack, Font = new Font("Segoe UI", 9F, FontStyle.Regular), BackColor = SystemColors.Info, TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Top, Height = 30, Visible = false, Padding = new Padding(5) };
            this.Controls.Add(this.lblProBadgeSettings);

            this.tabControlMain = new TabControl { Dock = DockStyle.Fill, DrawMode = TabDrawMode.Normal, Font = new Font("Segoe UI", 9F) };
            // Docked controls are laid out in reverse z-order, so the Fill control must end up in
            // front (see BringToFront below) to take the space left between the top badge and the
            // bottom button panel.
            this.Controls.Add(this.tabControlMain);

            this.tabPageGeneral = new TabPage("Global Settings") { Padding = new Padding(10), BackColor = SystemColors.Window };
            InitializeGeneralTabControls();
            this.tabControlMain.TabPages.Add(this.tabPageGeneral);

            this.tabPageApplications = new TabPage("Application Settings") { Padding = new Padding(10), BackColor = SystemColors.Window };
            InitializeApplicationsTabControls();
            this.tabControlMain.TabPages.Add(this.tabPageApplications);

            // With RightToLeft flow, the first control added sits at the far right: the order
            // below gives Upgrade, OK, Apply, Cancel from left to right.
            var buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 50, Padding = new Padding(0, 10, 5, 10), BackColor = this.formBackgroundColor };

            btnOK = CreateStyledButton("OK", primaryButtonBackColor, primaryButtonForeColor, primaryButtonHoverColor, 90);
            btnOK.Click += BtnOK_Click;

            btnApply = CreateStyledButton("Apply", secondaryButtonBackColor, secondaryButtonForeColor, secondaryButtonHoverColor, 90, true);
            btnApply.Click += BtnApply_Click;

            btnCancel = CreateStyledButton("Cancel", secondaryButtonBackColor, secondaryButtonForeColor, secondaryButtonHoverColor, 90, true);
            // Cancel closes the modal dialog through its DialogResult alone; OK has none, so
            // BtnOK_Click decides the result.
            btnCancel.DialogResult = DialogResult.Cancel;

            btnUpgradeToPro = CreateStyledButton("Upgrade to PRO", upgradeButtonBackColor, upgradeButtonForeColor, upgradeButtonHoverColor, 130);
            btnUpgradeToPro.Click += BtnUpgradeToPro_Click;

            buttonPanel.Controls.Add(btnCancel);
            buttonPanel.Controls.Add(btnApply);
            buttonPanel.Controls.Add(btnOK);
            buttonPanel.Controls.Add(btnUpgradeToPro);
            this.Controls.Add(buttonPanel);

            // Enter triggers OK by default; UpdateUIForProStatus moves this to the Upgrade button
            // for free users.
            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;
            // Moves the tab control to the front of the z-order so it is docked last and fills the
            // space left by the badge and the button panel.
            this.tabControlMain.BringToFront();
        }

        /// <summary>
        /// Builds a flat button with a hover colour; only buttons created with addBorder get a
        /// 1-pixel border in the secondary border colour.
        /// </summary>
        private Button CreateStyledButton(string text, Color backColor, Color foreColor, Color hoverColor, int width, bool addBorder = false)
        {
            var btn = new Button { Text = text, Width = width, Height = 30, BackColor = backColor, ForeColor = foreColor, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9F, FontStyle.Regular), Margin = new Padding(5, 0, 5, 0) };
            btn.FlatAppearance.BorderSize = addBorder ? 1 : 0; if (addBorder) { btn.FlatAppearance.BorderColor = this.secondaryButtonBorderColor; }
            // The hover lambdas capture this button's own colours and change nothing while it is
            // disabled, so a disabled button keeps its normal look.
            btn.MouseEnter += (s, e) => { if (btn.Enabled) btn.BackColor = hoverColor; }; btn.MouseLeave += (s, e) => { if (btn.Enabled) btn.BackColor = backColor; }; return btn;
        }

        /// <summary>
        /// Enables or locks features by PRO status. For free users it also clamps
        /// CurrentGlobalSettings and reloads the controls, so the dialog opens showing the limited
        /// values, not whatever was stored.
        /// </summary>
        private void UpdateUIForProStatus()
        {
            bool isPro = this._isProActivated;

            cmbPresets.Enabled = isPro;
            numSteps.Enabled = isPro;
            numStepDelay.Enabled = isPro;
            numScrollMultiplier.Enabled = isPro;
            numAnimationSpeed.Enabled = isPro;
            cmbEasing.Enabled = isPro;
            // The native-zoom and startup checkboxes stay enabled for everyone; for free users a
            // zoom change is undone by GlobalSetting_ValueChanged.
            chkUseNativeZoom.Enabled = true;
            chkRunOnStartup.Enabled = true;

            // Ensure controls that might not exist (if tab not fully initialized) are checked for null
            if (lblAppSpecificInfo != null) {
                // Disabling the tab page also disables every control on it, so the grid and its
                // buttons cannot be used regardless of their own Enabled flags.
                tabPageApplications.Enabled = isPro;
                lblAppSpecificInfo.Text = isPro ? "Configure app-specific behavior. Settings here override Global Settings." : "🔒 Application-specific settings are a PRO feature. Upgrade to customize behavior per app.";
                lblAppSpecificInfo.ForeColor = isPro ? this.controlTextColor : SystemColors.HotTrack;
            }
            if (btnAddAppConfig != null) btnAddAppConfig.Enabled = isPro;
            if (btnEditAppConfig != null) btnEditAppConfig.Enabled = isPro;
            if (btnRemoveAppConfig != null) btnRemoveAppConfig.Enabled = isPro;
            if (dgvAppConfigs != null) dgvAppConfigs.Enabled = isPro;

            if (!isPro)
            {
                lblProBadgeSettings.Visible = true; lblProBadgeSettings.Text = "Advanced customizations require PririNix PRO 🚀.";
                btnOK.Visible = false; btnApply.Visible = false; btnUpgradeToPro.Visible = true;
                // With OK and Apply hidden, Enter runs the upgrade path.
                this.AcceptButton = btnUpgradeToPro;
                // Clamps the stored copy, then pushes it into the controls so the display matches
                // what a free user is allowed.
                CurrentGlobalSettings.ClampToFreeTierLimits();
                LoadGlobalSettingsToUI();
            }
            else
            {
                lblProBadgeSettings.Visible = false; btnOK.Visible = true; btnApply.Visible = true; btnUpgradeToPro.Visible = false;
                this.AcceptButton = btnOK;
            }
        }

        /// <summary>
        /// Gives each control the same 9pt font and window colours by control type; labels get only
        /// the font plus the "Desc" rule below.
        /// </summary>
        private void StyleWinFormControl(Control ctl)
        {
            if (ctl == null) return;
            ctl.Font = new Font("Segoe UI", 9F);
            if (ctl is NumericUpDown nud) { nud.BackColor = windowBackgroundColor; nud.ForeColor = windowTextColor; }
            else if (ctl is ComboBox cb) { cb.BackColor = windowBackgroundColor; cb.ForeColor = windowTextColor; cb.FlatStyle = FlatStyle.System; }
            else if (ctl is TextBox tb) { tb.BackColor = windowBackgroundColor; tb.ForeColor = windowTextColor; tb.BorderStyle = BorderStyle.FixedSingle; }
            else if (ctl is ListBox lb) { lb.BackColor = windowBackgroundColor; lb.ForeColor = windowTextColor; lb.BorderStyle = BorderStyle.FixedSingle; }
            else if (ctl is CheckBox chk) { chk.BackColor = SystemColors.Window; }
            // Description labels are named "...Desc", so this name check greys them without a list
            // of controls.
            if (ctl.Name != null && ctl.Name.Contains("Desc")) { ctl.ForeColor = disabledTextColor; }
            // A separate if, not part of the else-if chain, so a DataGridView gets its background
            // and grid colours whatever the branch above did.
            if (ctl is DataGridView dgv) { dgv.BackgroundColor = windowBackgroundColor; dgv.GridColor = formBackgroundColor; }
        }

        private void InitializeGeneralTabControls()
        {
            // Row layout: each row sits 23 + 12 = 35 pixels below the last, with controls at x =
            // 190 and labels at x = 15.
            int currentY = 20; int controlLeft = 190; int labelXStart = 15; int comboBoxHeight = 23;
            int verticalSpacingBetweenRows = comboBoxHeight + 12;
            int numControlWidth = 80;
            // Descriptions start 8 pixels right of the 80-pixel numeric boxes: 190 + 80 + 8 = 278.
            int descriptionXStart = controlLeft + numControlWidth + 8;
            int inputControlWidth = 200;
            // The page's client width at build time sets the checkbox width, with 300 used when it
            // reports zero; for example, a width of 400 gives 400 - 15 - 10 = 375, and checkboxes
            // 355 wide.
            int tabPageWidth = tabPageGeneral.ClientSize.Width > 0 ? tabPageGeneral.ClientSize.Width - labelXStart - 10 : 300;

            // Labels sit 3 pixels below their control's top so the text lines up with the text
            // inside the box.
            this.lblPreset = new Label { Text = "Global Scroll Profile:", Location = new Point(labelXStart, currentY + 3), AutoSize = true };
            this.cmbPresets = new ComboBox { Location = new Point(controlLeft, currentY), Width = inputControlWidth, DropDownStyle = ComboBoxStyle.DropDownList, Height = comboBoxHeight };
            // Binds the combo to the preset list and shows each preset by Name; SelectedItem is
            // then the Preset object the handlers cast to.
            if (_availableGlobalPresets != null) { this.cmbPresets.DisplayMember = "Name"; this.cmbPresets.ValueMember = null; this.cmbPresets.DataSource = this._availableGlobalPresets; }
            // Hooked after binding, so the combo is filled without running the preset logic.
            this.cmbPresets.SelectedIndexChanged += CmbGlobalPresets_SelectedIndexChanged;
            currentY += verticalSpacingBetweenRows;

            var lblScrollParamsSection = new Label { Text = "Scroll Parameters (Global Default)", Font = new Font("Segoe UI", 10F, FontStyle.Bold), AutoSize = true, Location = new Point(labelXStart, currentY) };
            // The next row starts 10 pixels under the section heading's bottom edge.
            currentY = lblScrollParamsSection.Bottom + 10;

            var lblStepsTitle = new Label { Text = "Smoothness (Steps):", Location = new Point(labelXStart, currentY + 3), AutoSize = true };
            // These start-up values are replaced by LoadGlobalSettingsToUI; the Minimum and
            // Maximum also act as the clamp range when values are loaded.
            this.numSteps = new NumericUpDown { Location = new Point(controlLeft, currentY), Width = numControlWidth, Minimum = 1, Maximum = 100, Value = 15, Height = comboBoxHeight };
            this.numSteps.ValueChanged += GlobalSetting_ValueChanged;
            var lblStepsDesc = new Label { Name = "lblStepsDesc", Text = "More steps = smoother, longer glide.", Location = new Point(descriptionXStart, currentY + 3), AutoSize = true, ForeColor = disabledTextColor };
            currentY += verticalSpacingBetweenRows;

            var lblStepDelayTitle = new Label { Text = "Update Rate (ms):", Location = new Point(labelXStart, currentY + 3), AutoSize = true };
            this.numStepDelay = new NumericUpDown { Location = new Point(controlLeft, currentY), Width = numControlWidth, Minimum = 1, Maximum = 100, Value = 7, Height = comboBoxHeight };
            this.numStepDelay.ValueChanged += GlobalSetting_ValueChanged;
            var lblStepDelayDesc = new Label { Name = "lblStepDelayDesc", Text = "Lower = higher FPS (smoother animation).", Location = new Point(descriptionXStart, currentY + 3), AutoSize = true, ForeColor = disabledTextColor };
            currentY += verticalSpacingBetweenRows;

            var lblScrollMultTitle = new Label { Text = "Scroll Distance:", Location = new Point(labelXStart, currentY + 3), AutoSize = true };
            // One decimal place in steps of 0.1; stored values outside 0.1 to 10.0 are clamped on
            // load, and on save the decimal is converted to double.
            this.numScrollMultiplier = new NumericUpDown { Location = new Point(controlLeft, currentY), Width = numControlWidth, DecimalPlaces = 1, Increment = 0.1M, Minimum = 0.1M, Maximum = 10.0M, Value = 1.0M, Height = comboBoxHeight };
            this.numScrollMultiplier.ValueChanged += GlobalSetting_ValueChanged;
            var lblScrollMultiplierDesc = new Label { Name = "lblScrollMultiplierDesc", Text = "Overall lines per wheel tick.", Location = new Point(descriptionXStart, currentY + 3), AutoSize = true, ForeColor = disabledTextColor };
            currentY += verticalSpacingBetweenRows;

            var lblAnimSpeedTitle = new Label { Text = "Animation Speed:", Location = new Point(labelXStart, currentY + 3), AutoSize = true };
            this.numAnimationSpeed = new NumericUpDown { Location = new Point(controlLeft, currentY), Width = numControlWidth, DecimalPlaces = 1, Increment = 0.1M, Minimum = 0.1M, Maximum = 10.0M, Value = 1.5M, Height = comboBoxHeight };
            this.numAnimationSpeed.ValueChanged += GlobalSetting_ValueChanged;
            var lblAnimationSpeedDesc = new Label { Name = "lblAnimationSpeedDesc", Text = "Responsiveness of animation.", Location = new Point(descriptionXStart, currentY + 3), AutoSize = true, ForeColor = disabledTextColor };
            currentY += verticalSpacingBetweenRows;

            var lblEasingTitle = new Label { Text = "Easing Algorithm:", Location = new Point(labelXStart, currentY + 3), AutoSize = true };
            this.cmbEasing = new ComboBox { Location = new Point(controlLeft, currentY), Width = inputControlWidth, DropDownStyle = ComboBoxStyle.DropDownList, Height = comboBoxHeight };
            // The easing combo holds plain strings, so its selected item's ToString is the easing
            // name that gets saved.
            if (_easingOptions != null && _easingOptions.Length > 0) this.cmbEasing.Items.AddRange(_easingOptions);
            this.cmbEasing.SelectedIndexChanged += GlobalSetting_ValueChanged;
            currentY += verticalSpacingBetweenRows;

            currentY += 5;
            this.chkUseNativeZoom = new CheckBox { Text = "Use Native Zoom for Ctrl+Scroll (Global)", Location = new Point(labelXStart, currentY), Width = tabPageWidth - 20, Height = comboBoxHeight };
            this.chkUseNativeZoom.CheckedChanged += GlobalSetting_ValueChanged;
            currentY += verticalSpacingBetweenRows;

            this.chkRunOnStartup = new CheckBox { Text = "Run on Windows startup", Location = new Point(labelXStart, currentY), Width = tabPageWidth - 20, Height = comboBoxHeight };
            // Writes or deletes the registry value as soon as the box changes, whether the dialog
            // ends with OK or Cancel. This handler has no _isApplyingPreset check, so loading
            // values into the box also fires it whenever Checked changes.
            this.chkRunOnStartup.CheckedChanged += (s, ev) => { if (chkRunOnStartup.Checked) EnableStartup(); else DisableStartup(); };

            tabPageGeneral.Controls.AddRange(new Control[]{ lblPreset, cmbPresets, lblScrollParamsSection, lblStepsTitle, numSteps, lblStepsDesc,
                lblStepDelayTitle, numStepDelay, lblStepDelayDesc, lblScrollMultTitle, numScrollMultiplier, lblScrollMultiplierDesc,
                lblAnimSpeedTitle, numAnimationSpeed, lblAnimationSpeedDesc, lblEasingTitle, cmbEasing,
                chkUseNativeZoom, chkRunOnStartup });
            // Styles only the page's direct children, which here are all the controls on the tab.
            foreach (Control ctl in tabPageGeneral.Controls) { StyleWinFormControl(ctl); }
        }

        private void InitializeApplicationsTabControls()
        {
            // This local hides the form's Padding property inside this method; every Padding below
            // is the integer 10.
            int Padding = 10;
            // The text set here is replaced by UpdateUIForProStatus; the label is 40 pixels high,
            // so its bottom edge is at 10 + 40 = 50.
            this.lblAppSpecificInfo = new Label { Text = _isProActivated ? "Configure app-specific behavior. These override Global Settings." : "🔒 Application-specific settings are a PRO feature.", Location = new Point(Padding, Padding), AutoSize = false, Width = tabPageApplications.ClientSize.Width > (2 * Padding) ? tabPageApplications.ClientSize.Width - (2 * Padding) : 300, Height = 40, ForeColor = this._isProActivated ? this.controlTextColor : SystemColors.HotTrack, Font = new Font("Segoe UI", 9F) };

            // Sized from the page's client area with fallbacks. With a page height of 400, the
            // grid starts at 50 + 10 = 60 and is 400 - 50 - 70 = 280 high, leaving 10 pixels of
            // gap and a 40-pixel button panel below it.
            this.dgvAppConfigs = new DataGridView
            {
                Location = new Point(Padding, lblAppSpecificInfo.Bottom + 10),
                Width = tabPageApplications.ClientSize.Width > (2 * Padding) ? tabPageApplications.ClientSize.Width - (2 * Padding) : 300,
                Height = tabPageApplications.ClientSize.Height > lblAppSpecificInfo.Bottom + 70 ? tabPageApplications.ClientSize.Height - lblAppSpecificInfo.Bottom - 70 : 200,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = this.windowBackgroundColor,
                BorderStyle = BorderStyle.Fixed3D,
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                    BackColor = SystemColors.ControlLight,
                    ForeColor = SystemColors.WindowText
                },
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Font = new Font("Segoe UI", 9F),
                    SelectionBackColor = this.primaryButtonBackColor,
                    SelectionForeColor = Color.White
                },
                RowHeadersVisible = false
            };
            // Read-only: names change only through the Edit button, which also renames the
            // dictionary key.
            var colAppName = new DataGridViewTextBoxColumn { Name = "AppName", HeaderText = "Application (.exe)", FillWeight = 55, ReadOnly = true };
            // The only column the user edits in place; its changes reach the config through the
            // dirty-state commit and CellValueChanged.
            var colExclude = new DataGridViewCheckBoxColumn { Name = "Exclude", HeaderText = "Exclude All", FillWeight = 20 };
            // With UseColumnTextForButtonValue off, each cell shows its own Value ("Use Global" or
            // "Edit Custom...") rather than the column's Text.
            var colCustomSmooth = new DataGridViewButtonColumn { Name = "CustomSmoothing", HeaderText = "Smoothing Profile", FillWeight = 25, Text = "Configure...", UseColumnTextForButtonValue = false };
            dgvAppConfigs.Columns.AddRange(new DataGridViewColumn[] { colAppName, colExclude, colCustomSmooth });
            // Button-cell clicks arrive as CellContentClick and open the custom smoothing dialog.
            dgvAppConfigs.CellContentClick += DgvAppConfigs_CellContentClick;

            // Handling this event keeps grid format and parse errors from reaching the grid's
            // default error dialog.
            dgvAppConfigs.DataError += DgvAppConfigs_DataError;
            // Also fires when code sets cell values, for example when rows are filled or renamed;
            // the handler finds the existing config and changes nothing unless the Exclude column
            // changed.
            dgvAppConfigs.CellValueChanged += DgvAppConfigs_CellValueChanged;

            dgvAppConfigs.CurrentCellDirtyStateChanged += DgvAppConfigs_CurrentCellDirtyStateChanged;

            // Anchored to the bottom and sides so the buttons stay under the grid as the grid
            // grows with the page.
            var appButtonPanel = new FlowLayoutPanel { Location = new Point(Padding, dgvAppConfigs.Bottom + 10), Width = tabPageApplications.ClientSize.Width > (2 * Padding) ? tabPageApplications.ClientSize.Width - (2 * Padding) : 300, Height = 40, FlowDirection = FlowDirection.LeftToRight, Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };

            this.btnAddAppConfig = CreateStyledButton("Add App...", secondaryButtonBackColor, secondaryButtonForeColor, secondaryButtonHoverColor, 120, true);
            this.btnAddAppConfig.Click += BtnAddAppConfig_Click;

            this.btnEditAppConfig = CreateStyledButton("Edit App Name", secondaryButtonBackColor, secondaryButtonForeColor, secondaryButtonHoverColor, 130, true);
            this.btnEditAppConfig.Click += BtnEditAppConfig_Click;

            this.btnRemoveAppConfig = CreateStyledButton("Remove Selected", secondaryButtonBackColor, secondaryButtonForeColor, secondaryButtonHoverColor, 140, true);
            this.btnRemoveAppConfig.Click += BtnRemoveAppConfig_Click;

            appButtonPanel.Controls.AddRange(new Control[] { this.btnAddAppConfig, this.btnEditAppConfig, this.btnRemoveAppConfig });
            tabPageApplications.Controls.AddRange(new Control[] { lblAppSpecificInfo, dgvAppConfigs, appButtonPanel });
            foreach (Control ctl in tabPageApplications.Controls) { StyleWinFormControl(ctl); }
        }

        // Commits checkbox edits in the DataGridView right away so CellValueChanged fires.
        private void DgvAppConfigs_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (dgvAppConfigs.IsCurrentCellDirty)
            {
                // Committing the edit raises CellValueChanged, so IsFullyExcluded is updated on
                // the click rather than when focus leaves the cell.
                dgvAppConfigs.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        private void DgvAppConfigs_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Ignores header rows (index -1), out-of-range rows and all changes for free users,
            // including those raised while rows are filled.
            if (!_isProActivated || e.RowIndex < 0 || dgvAppConfigs == null || e.RowIndex >= dgvAppConfigs.Rows.Count) return;
            var row = dgvAppConfigs.Rows[e.RowIndex];
            string appName = row.Cells["AppName"].Value?.ToString();
            // Rows without a name cannot be mapped to a dictionary key and are skipped.
            if (string.IsNullOrWhiteSpace(appName)) return;
            AppSpecificConfig config;
            // Creates an empty config when the name has no entry; rows are normally added only
            // after their dictionary entry, so this is a fallback.
            if (!ApplicationSpecificConfigs.TryGetValue(appName, out config))
            {
                config = new AppSpecificConfig();
                ApplicationSpecificConfigs[appName] = config;
            }
            // Only the Exclude column changes the config; a null cell value is read as false.
            if (e.ColumnIndex == dgvAppConfigs.Columns["Exclude"].Index) { config.IsFullyExcluded = (bool)(row.Cells["Exclude"].Value ?? false); }
        }

        /// <summary>
        /// Setting ThrowException to false drops the error with no message to the user.
        /// </summary>
        private void DgvAppConfigs_DataError(object sender, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; }

        /// <summary>
        /// Opens the custom smoothing dialog for the clicked row's app and, on OK, stores the
        /// returned profile and relabels the button.
        /// </summary>
        private void DgvAppConfigs_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (!_isProActivated || dgvAppConfigs == null || e.RowIndex < 0 || e.RowIndex >= dgvAppConfigs.Rows.Count) return;
            // Only clicks on the button column act; clicks on the check box column are handled by
            // the commit and value-changed path.
            if (e.ColumnIndex == dgvAppConfigs.Columns["CustomSmoothing"].Index)
            {
                string appName = dgvAppConfigs.Rows[e.RowIndex].Cells["AppName"].Value.ToString();
                AppSpecificConfig config;
                if (!ApplicationSpecificConfigs.TryGetValue(appName, out config))
                {
                    config = new AppSpecificConfig();
                    ApplicationSpecificConfigs[appName] = config;
                }
                // An app without its own profile starts from the stored global values in
                // CurrentGlobalSettings, which do not yet include numeric edits that have not been
                // saved.
                var currentProfile = config.CustomSmoothingProfile ??
                                     new SmoothScrollSettings { Steps = CurrentGlobalSettings.Steps, StepDelay = CurrentGlobalSettings.StepDelay, AnimationSpeed = CurrentGlobalSettings.AnimationSpeed, ScrollMultiplier = CurrentGlobalSettings.ScrollMultiplier, Easing = CurrentGlobalSettings.Easing, UseNativeZoomOnCtrlScroll = CurrentGlobalSettings.UseNativeZoomOnCtrlScroll };
                // The dialog gets a fresh copy, so edits made there leave the existing profile
                // untouched unless the user confirms with OK.
                using (var customForm = new AppCustomSmoothingForm(new SmoothScrollSettings { Steps = currentProfile.Steps, StepDelay = currentProfile.StepDelay, AnimationSpeed = currentProfile.AnimationSpeed, ScrollMultiplier = currentProfile.ScrollMultiplier, Easing = currentProfile.Easing, UseNativeZoomOnCtrlScroll = currentProfile.UseNativeZoomOnCtrlScroll }, _easingOptions))
                {
                    if (customForm.ShowDialog(this) == DialogResult.OK)
                    {
                        // The dialog's result object becomes the app's profile; with Cancel the
                        // old profile, or null, is kept.
                        config.CustomSmoothingProfile = customForm.AppSpecificScrollSettings;
                        var cell = (DataGridViewButtonCell)dgvAppConfigs.Rows[e.RowIndex].Cells["CustomSmoothing"];
                        // Relabels the button and repaints that one cell so the new label shows at
                        // once.
                        cell.Value = "Edit Custom..."; cell.ToolTipText = "Custom profile applied."; dgvAppConfigs.InvalidateCell(e.ColumnIndex, e.RowIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the chosen preset. Free users are always pushed back to "Gentle Free", and
        /// "Custom" (null Settings) leaves the current values alone.
        /// </summary>
        private void CmbGlobalPresets_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Skips changes that code makes to the selection.
            if (_isApplyingPreset) return;
            // This covers code-driven selection changes, since the combo is disabled for free
            // users.
            if (!_isProActivated && (cmbPresets.SelectedItem as Preset)?.Name != "Gentle Free")
            {
                int gentleFreeIdx = _availableGlobalPresets.FindIndex(p => p.Name == "Gentle Free");
                // Reselects "Gentle Free" with both the flag set and the handler detached, so this
                // method is not re-entered, then clamps and reloads without re-matching the
                // preset.
                if (gentleFreeIdx != -1) { this._isApplyingPreset = true; this.cmbPresets.SelectedIndexChanged -= CmbGlobalPresets_SelectedIndexChanged; this.cmbPresets.SelectedIndex = gentleFreeIdx; this.cmbPresets.SelectedIndexChanged += CmbGlobalPresets_SelectedIndexChanged; CurrentGlobalSettings.ClampToFreeTierLimits(); LoadGlobalSettingsToUI(updatePresetComboBox: false); this._isApplyingPreset = false; }
                return;
            }
            var selectedPreset = cmbPresets.SelectedItem as Preset;
            if (selectedPreset?.Settings != null)
            {
                _isApplyingPreset = true;
                // Stores a copy of the preset, because SaveGlobalSettingsFromUI later writes into
                // CurrentGlobalSettings in place and would otherwise change the preset list. For
                // example, "Responsive" gives Steps 8, StepDelay 6, ScrollMultiplier 1.1 and
                // AnimationSpeed 1.2.
                CurrentGlobalSettings = new SmoothScrollSettings { Steps = selectedPreset.Settings.Steps, StepDelay = selectedPreset.Settings.StepDelay, ScrollMultiplier = selectedPreset.Settings.ScrollMultiplier, AnimationSpeed = selectedPreset.Settings.AnimationSpeed, Easing = selectedPreset.Settings.Easing, UseNativeZoomOnCtrlScroll = selectedPreset.Settings.UseNativeZoomOnCtrlScroll };
                // Leaves the combo on the chosen preset instead of running the value match again.
                LoadGlobalSettingsToUI(updatePresetComboBox: false);
                _isApplyingPreset = false;
            }
        }

        /// <summary>
        /// Runs on every value, easing or zoom change. Free users have the control reset to the
        /// stored value; for PRO users, the combo switches to "Custom" once the controls stop
        /// matching the selected preset.
        /// </summary>
        private void GlobalSetting_ValueChanged(object sender, EventArgs e)
        {
            if (_isApplyingPreset) return;
            // Reloading from CurrentGlobalSettings, which this path never updates from the
            // controls, undoes the user's change after clamping.
            if (!_isProActivated) { _isApplyingPreset = true; CurrentGlobalSettings.ClampToFreeTierLimits(); LoadGlobalSettingsToUI(); _isApplyingPreset = false; return; }
            int customPresetIndex = _availableGlobalPresets.FindIndex(p => p.Name == "Custom");
            // Runs only while a named preset is selected; once on "Custom" it stays there, even if
            // the values are set back to match a preset.
            if (cmbPresets.SelectedIndex != customPresetIndex)
            {
                var currentSelectedPreset = cmbPresets.SelectedItem as Preset;
                // Decimal values are converted to double and compared within 0.001. For example,
                // on "Responsive", raising Steps from 8 to 9 fails the match.
                bool matchesCurrentPreset = currentSelectedPreset?.Settings != null && currentSelectedPreset.Settings.Steps == (int)numSteps.Value && currentSelectedPreset.Settings.StepDelay == (int)numStepDelay.Value && Math.Abs(currentSelectedPreset.Settings.ScrollMultiplier - (double)numScrollMultiplier.Value) < 0.001 && Math.Abs(currentSelectedPreset.Settings.AnimationSpeed - (double)this.numAnimationSpeed.Value) < 0.001 && currentSelectedPreset.Settings.Easing == (this.cmbEasing.SelectedItem?.ToString() ?? "") && currentSelectedPreset.Settings.UseNativeZoomOnCtrlScroll == this.chkUseNativeZoom.Checked;
                if (!matchesCurrentPreset && customPresetIndex != -1)
                { _isApplyingPreset = true; this.cmbPresets.SelectedIndexChanged -= CmbGlobalPresets_SelectedIndexChanged; this.cmbPresets.SelectedIndex = customPresetIndex; this.cmbPresets.SelectedIndexChanged += CmbGlobalPresets_SelectedIndexChanged; _isApplyingPreset = false; }
            }
        }

        /// <summary>
        /// Pushes CurrentGlobalSettings into the controls and, unless told not to, selects the
        /// first preset whose values match. The flag is set for the whole method so the control
        /// events do not undo the load.
        /// </summary>
        private void LoadGlobalSettingsToUI(bool updatePresetComboBox = true)
        {
            _isApplyingPreset = true;
            // Clamps to each control's range, since setting Value outside Minimum and Maximum
            // throws; for example, Steps 150 shows as 100 and a multiplier of 0.05 shows as 0.1.
            this.numSteps.Value = Math.Max(numSteps.Minimum, Math.Min(numSteps.Maximum, CurrentGlobalSettings.Steps));
            this.numStepDelay.Value = Math.Max(numStepDelay.Minimum, Math.Min(numStepDelay.Maximum, CurrentGlobalSettings.StepDelay));
            this.numScrollMultiplier.Value = Math.Max(numScrollMultiplier.Minimum, Math.Min(numScrollMultiplier.Maximum, (decimal)CurrentGlobalSettings.ScrollMultiplier));
            this.numAnimationSpeed.Value = Math.Max(numAnimationSpeed.Minimum, Math.Min(numAnimationSpeed.Maximum, (decimal)CurrentGlobalSettings.AnimationSpeed));
            bool foundEasing = false;
            if (this.cmbEasing.Items.Count > 0)
            {
                // Case-insensitive search for the stored easing name in the combo's items.
                if (!string.IsNullOrEmpty(CurrentGlobalSettings.Easing)) { for (int i = 0; i < cmbEasing.Items.Count; i++) { if (cmbEasing.Items[i].ToString().Equals(CurrentGlobalSettings.Easing, StringComparison.OrdinalIgnoreCase)) { cmbEasing.SelectedIndex = i; foundEasing = true; break; } } }
                // An unknown or empty easing selects "proportional_iterative" if listed, otherwise
                // the first item.
                if (!foundEasing) { int defaultIdx = -1; for (int i = 0; i < cmbEasing.Items.Count; i++) { if (cmbEasing.Items[i].ToString().Equals("proportional_iterative", StringComparison.OrdinalIgnoreCase)) { defaultIdx = i; break; } } if (defaultIdx != -1) cmbEasing.SelectedIndex = defaultIdx; else if (cmbEasing.Items.Count > 0) cmbEasing.SelectedIndex = 0; }
            }
            this.chkUseNativeZoom.Checked = CurrentGlobalSettings.UseNativeZoomOnCtrlScroll;
            // The box shows whether the Run value exists; changing Checked here fires its handler,
            // which rewrites or deletes the registry value.
            this.chkRunOnStartup.Checked = IsStartupEnabled();
            if (updatePresetComboBox)
            {
                // "Custom" never matches because its Settings is null. Here easing uses an exact,
                // case-sensitive comparison, and numbers match within 0.001.
                var matchingPreset = _availableGlobalPresets?.FirstOrDefault(p => p.Settings != null && p.Settings.Steps == CurrentGlobalSettings.Steps && p.Settings.StepDelay == CurrentGlobalSettings.StepDelay && Math.Abs(p.Settings.ScrollMultiplier - CurrentGlobalSettings.ScrollMultiplier) < 0.001 && Math.Abs(p.Settings.AnimationSpeed - CurrentGlobalSettings.AnimationSpeed) < 0.001 && p.Settings.Easing == CurrentGlobalSettings.Easing && p.Settings.UseNativeZoomOnCtrlScroll == CurrentGlobalSettings.UseNativeZoomOnCtrlScroll);
                // Detached so that selecting the matching item does not replace
                // CurrentGlobalSettings through the preset handler.
                this.cmbPresets.SelectedIndexChanged -= CmbGlobalPresets_SelectedIndexChanged;
                if (matchingPreset != null) { this.cmbPresets.SelectedItem = matchingPreset; }
                else { this.cmbPresets.SelectedItem = _availableGlobalPresets?.FirstOrDefault(p => p.Name == "Custom") ?? (this.cmbPresets.Items.Count > 0 ? this.cmbPresets.Items[0] : null); }
                this.cmbPresets.SelectedIndexChanged += CmbGlobalPresets_SelectedIndexChanged;
            }
            _isApplyingPreset = false;
        }

        /// <summary>
        /// Rebuilds every grid row from the dictionary, sorted by app name. The button label shows
        /// whether the app has its own smoothing profile.
        /// </summary>
        private void LoadAppConfigsToUI()
        {
            if (dgvAppConfigs == null) return; dgvAppConfigs.Rows.Clear();
            if (this.ApplicationSpecificConfigs == null) this.ApplicationSpecificConfigs = new Dictionary<string, AppSpecificConfig>();
            foreach (var kvp in this.ApplicationSpecificConfigs.OrderBy(x => x.Key))
            {
                string appName = kvp.Key; var config = kvp.Value;
                // Name is set before Exclude so that the CellValueChanged raised by each
                // assignment can find the entry by name.
                int rowIndex = dgvAppConfigs.Rows.Add(); var row = dgvAppConfigs.Rows[rowIndex];
                row.Cells["AppName"].Value = appName; row.Cells["Exclude"].Value = config.IsFullyExcluded;
                var customCell = (DataGridViewButtonCell)row.Cells["CustomSmoothing"];
                if (config.CustomSmoothingProfile != null) { customCell.Value = "Edit Custom..."; customCell.ToolTipText = "Custom smoothing profile is active for this app."; }
                else { customCell.Value = "Use Global"; customCell.ToolTipText = "Using global smoothing settings for this app."; }
            }
        }

        /// <summary>
        /// Commits the controls into CurrentGlobalSettings, changing that object in place. Free
        /// users get the "Gentle Free" values whatever the controls show, or a clamp if that preset
        /// has no settings.
        /// </summary>
        private void SaveGlobalSettingsFromUI()
        {
            if (!_isProActivated)
            {
                var gentleFreePreset = _availableGlobalPresets.FirstOrDefault(p => p.Name == "Gentle Free");
                if (gentleFreePreset?.Settings != null)
                {
                    CurrentGlobalSettings.Steps = gentleFreePreset.Settings.Steps; CurrentGlobalSettings.StepDelay = gentleFreePreset.Settings.StepDelay; CurrentGlobalSettings.ScrollMultiplier = gentleFreePreset.Settings.ScrollMultiplier; CurrentGlobalSettings.AnimationSpeed = gentleFreePreset.Settings.AnimationSpeed; CurrentGlobalSettings.Easing = gentleFreePreset.Settings.Easing; CurrentGlobalSettings.UseNativeZoomOnCtrlScroll = gentleFreePreset.Settings.UseNativeZoomOnCtrlScroll;
                }
                else CurrentGlobalSettings.ClampToFreeTierLimits(); return;
            }
            // Integer casts cut off any fraction; the Steps and delay controls have no decimal
            // places, so they hold whole numbers.
            CurrentGlobalSettings.Steps = (int)numSteps.Value; CurrentGlobalSettings.StepDelay = (int)numStepDelay.Value; CurrentGlobalSettings.ScrollMultiplier = (double)numScrollMultiplier.Value; CurrentGlobalSettings.AnimationSpeed = (double)numAnimationSpeed.Value; CurrentGlobalSettings.Easing = (this.cmbEasing.SelectedItem?.ToString() ?? this._easingOptions[0]); CurrentGlobalSettings.UseNativeZoomOnCtrlScroll = this.chkUseNativeZoom.Checked;
        }

        /// <summary>
        /// Asks for an app name, normalises it, and adds an empty config plus a grid row; an
        /// existing name selects and scrolls to its row instead.
        /// </summary>
        private void BtnAddAppConfig_Click(object sender, EventArgs e)
        {
            if (!_isProActivated) return;
            using (var inputDialog = new InputDialogForm("Enter Application Name", "Application name (e.g., chrome.exe):", ""))
            {
                if (inputDialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Names are trimmed and lower-cased, and ".exe" is added when missing; for
                    // example, " Chrome " becomes "chrome.exe".
                    string appName = inputDialog.UserInput?.Trim().ToLowerInvariant();
                    if (string.IsNullOrEmpty(appName)) { MessageBox.Show("Application name cannot be empty.", "Input Error", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    if (!appName.EndsWith(".exe")) { appName += ".exe"; }
                    // Duplicate check ignores case, as the dictionary does.
                    if (this.ApplicationSpecificConfigs.ContainsKey(appName))
                    {
                        MessageBox.Show($"Configuration for '{appName}' already exists.", "Duplicate", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        foreach (DataGridViewRow existingRow in dgvAppConfigs.Rows) { if (existingRow.Cells["AppName"].Value.ToString().Equals(appName, StringComparison.OrdinalIgnoreCase)) { existingRow.Selected = true; dgvAppConfigs.FirstDisplayedScrollingRowIndex = existingRow.Index; break; } }
                        return;
                    }
                    var newConfig = new AppSpecificConfig { IsFullyExcluded = false, CustomSmoothingProfile = null };
                    // The entry is added before the row's cells are set, so the CellValueChanged
                    // raised by those assignments finds it.
                    ApplicationSpecificConfigs[appName] = newConfig;
                    int rowIndex = dgvAppConfigs.Rows.Add(); var row = dgvAppConfigs.Rows[rowIndex];
                    row.Cells["AppName"].Value = appName; row.Cells["Exclude"].Value = newConfig.IsFullyExcluded; ((DataGridViewButtonCell)row.Cells["CustomSmoothing"]).Value = "Use Global";
                    row.Selected = true;
                }
            }
        }

        /// <summary>
        /// Renames the selected app, moving its config to the new key and updating the row. An
        /// empty name or an unchanged name does nothing.
        /// </summary>
        private void BtnEditAppConfig_Click(object sender, EventArgs e)
        {
            if (!_isProActivated || dgvAppConfigs.SelectedRows.Count == 0) return;
            var selectedRow = dgvAppConfigs.SelectedRows[0];
            string originalAppName = selectedRow.Cells["AppName"].Value.ToString();
            using (var inputDialog = new InputDialogForm($"Edit Application Name for {originalAppName}", "New application name:", originalAppName))
            {
                if (inputDialog.ShowDialog(this) == DialogResult.OK)
                {
                    string newAppName = inputDialog.UserInput?.Trim().ToLowerInvariant();
                    if (string.IsNullOrEmpty(newAppName) || newAppName == originalAppName) return;
                    // Same rule as adding: trimmed, lower-cased, and ".exe" added when missing.
                    if (!newAppName.EndsWith(".exe")) { newAppName += ".exe"; }
                    if (ApplicationSpecificConfigs.ContainsKey(newAppName)) { MessageBox.Show($"Configuration for '{newAppName}' already exists.", "Duplicate", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                    // Removes the old key and re-adds the same config object under the new name;
                    // if the old name has no entry, neither the dictionary nor the row changes.
                    if (this.ApplicationSpecificConfigs.TryGetValue(originalAppName, out AppSpecificConfig configData))
                    { ApplicationSpecificConfigs.Remove(originalAppName); ApplicationSpecificConfigs[newAppName] = configData; selectedRow.Cells["AppName"].Value = newAppName; }
                }
            }
        }

        /// <summary>
        /// Removes the selected app from the dictionary and the grid after a Yes/No confirmation.
        /// </summary>
        private void BtnRemoveAppConfig_Click(object sender, EventArgs e)
        {
            if (!_isProActivated || dgvAppConfigs.SelectedRows.Count == 0) return;
            string appName = dgvAppConfigs.SelectedRows[0].Cells["AppName"].Value.ToString();
            var confirmResult = MessageBox.Show($"Remove configuration for '{appName}'?", "Confirm Removal", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirmResult == DialogResult.Yes) { ApplicationSpecificConfigs.Remove(appName); dgvAppConfigs.Rows.Remove(dgvAppConfigs.SelectedRows[0]); }
        }

        private void BtnUpgradeToPro_Click(object sender, EventArgs e)
        {
            // Setting DialogResult on a modal form closes it; the caller sees Cancel and checks
            // this flag.
            RequestProActivation = true;
            this.DialogResult = DialogResult.Cancel; this.Close();
        }

        /// <summary>
        /// Raised after Apply has saved the global settings, while the dialog stays open; handlers
        /// read CurrentGlobalSettings and ApplicationSpecificConfigs from the form.
        /// </summary>
        public event EventHandler SettingsApplied;
        private void BtnApply_Click(object sender, EventArgs e)
        {
            // For free users the notice appears only while the form is visible; otherwise the call
            // goes on to the save, which stores the "Gentle Free" values.
            if (!this._isProActivated && this.Visible) { MessageBox.Show("Applying settings is a PRO feature.", "PRO Feature", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            SaveGlobalSettingsFromUI();
            SettingsApplied?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Free users close with Cancel and nothing is saved; PRO users have the controls saved and
        /// close with OK.
        /// </summary>
        private void BtnOK_Click(object sender, EventArgs e)
        {
            if (!_isProActivated) { this.DialogResult = DialogResult.Cancel; return; }
            SaveGlobalSettingsFromUI(); this.DialogResult = DialogResult.OK;
        }

        #region Startup Registry Methods
        /// <summary>
        /// The product name is the value name under the Run key, so IsStartupEnabled, EnableStartup
        /// and DisableStartup all refer to the same entry.
        /// </summary>
        static string AppNameForRegistry => Application.ProductName;
        static string ExePath => Application.ExecutablePath;

        /// <summary>
        /// Checks only that the value exists, not which path it holds; any registry error counts as
        /// disabled.
        /// </summary>
        static bool IsStartupEnabled()
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(RunKey, false))
                {
                    return rk?.GetValue(AppNameForRegistry) != null;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The path is quoted so that a folder with spaces is read as one command. If the Run key
        /// cannot be opened, rk is null and nothing is written, with no message.
        /// </summary>
        static void EnableStartup()
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(RunKey, true))
                { rk?.SetValue(AppNameForRegistry, $"\"{ExePath}\""); }
            }
            catch (Exception ex) { MessageBox.Show("Failed to enable startup: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// DeleteValue is told not to throw when the value is absent, so disabling twice is
        /// harmless.
        /// </summary>
        static void DisableStartup()
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(RunKey, true))
                { rk?.DeleteValue(AppNameForRegistry, false); }
            }
            catch (Exception ex) { MessageBox.Show("Failed to disable startup: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
        #endregion

        /// <summary>
        /// One combo entry: a display name plus fixed settings, or null Settings for "Custom".
        /// </summary>
        private class Preset
        {
            public string Name { get; set; }
            public SmoothScrollSettings Settings { get; set; }
            /// <summary>
            /// Returns Name, so the preset reads by name in the combo even without DisplayMember.
            /// </summary>
            public override string ToString()
            {
                return Name;
            }
        }
    }
}
