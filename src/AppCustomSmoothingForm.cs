/*
 * Edits a copy of a smooth-scroll settings object in a fixed-size modal dialog. The constructor
 * copies the given settings, or creates a default object when none is given. It then builds the
 * controls by hand and pushes the copy's values into them, clamping each value to its control's
 * range. Only the OK button's click handler writes control values back into the copy, so Cancel
 * leaves it as loaded. The caller's easing-name array fills the drop-down and also supplies the
 * fallback name on save.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PririNix
{
    public class AppCustomSmoothingForm : Form
    {
        private NumericUpDown numSteps;
        private NumericUpDown numStepDelay;
        private NumericUpDown numScrollMultiplier;
        private NumericUpDown numAnimationSpeed;
        private ComboBox cmbEasing;
        private Button btnOKAppSettings;
        private Button btnCancelAppSettings;
        /// <summary>
        /// Holds the working copy, never the caller's object, so edits reach the caller only
        /// through this property.
        /// </summary>
        public SmoothScrollSettings AppSpecificScrollSettings { get; private set; }
        /// <summary>
        /// Kept by reference as passed. InitializeComponentManual reads it to fill the drop-down,
        /// and SaveAppSettingsFromUI reads it again as a fallback when nothing is selected.
        /// </summary>
        private readonly string[] _easingOptionsRef;

        public AppCustomSmoothingForm(SmoothScrollSettings currentAppSettings, string[] easingOptions)
        {
            if (currentAppSettings == null)
            {
                this.AppSpecificScrollSettings = new SmoothScrollSettings(); // Defaults
            }
            else
            {
                // Copies all six properties. UseNativeZoomOnCtrlScroll has no control on this
                // form, so it passes through to the result unchanged.
                this.AppSpecificScrollSettings = new SmoothScrollSettings {
                    Steps = currentAppSettings.Steps, StepDelay = currentAppSettings.StepDelay,
                    AnimationSpeed = currentAppSettings.AnimationSpeed, ScrollMultiplier = currentAppSettings.ScrollMultiplier,
                    Easing = currentAppSettings.Easing, UseNativeZoomOnCtrlScroll = currentAppSettings.UseNativeZoomOnCtrlScroll
                };
            }
            // The order here matters: the array must be stored before the controls are built,
            // because building fills the drop-down from it. The controls must exist before
            // LoadAppSettingsToUI sets their values.
            _easingOptionsRef = easingOptions;
            InitializeComponentManual();
            LoadAppSettingsToUI();
            this.Text = "Custom App Smoothing Profile";
        }

        private void InitializeComponentManual() {
            this.FormBorderStyle = FormBorderStyle.FixedDialog; this.StartPosition = FormStartPosition.CenterParent;
            // Set before the buttons are built, because their x positions come from
            // ClientSize.Width: OK at 480-100-15=365 and Cancel at 365-100-5=260.
            this.ClientSize = new Size(480, 280); 
            this.MaximizeBox = false; this.MinimizeBox = false; this.ShowInTaskbar = false;
            this.Padding = new Padding(15); 
            this.BackColor = SystemColors.Window;
            // verticalSpacingBetweenRows is the row pitch: the 23-pixel control height plus a
            // 12-pixel gap, giving 35 pixels per row. Labels sit 3 pixels lower so their text lines
            // up with the input boxes.
            int labelXStart = 15; int controlLeft = 190; int currentY = 20; int comboBoxHeight = 23; int verticalSpacingBetweenRows = comboBoxHeight + 12;
            // Help labels start at 190+80+8=278, just right of the numeric boxes. Rows fall at
            // y=20, 55, 90, 125 and 160.
            int numControlWidth = 80; int descriptionXStart = controlLeft + numControlWidth + 8; int inputControlWidth = 200;

            var lblSteps = new Label{Text="Smoothness (Steps):",Location=new Point(labelXStart,currentY+3),AutoSize=true}; 
            numSteps=new NumericUpDown{Location=new Point(controlLeft,currentY),Width=numControlWidth,Minimum=1,Maximum=100,Height=comboBoxHeight}; 
            var lblStepsHelp = new Label{Text="More steps = smoother glide.",Location=new Point(descriptionXStart,currentY+3),AutoSize=true,ForeColor=SystemColors.GrayText}; currentY+=verticalSpacingBetweenRows;
            
            var lblDelay=new Label{Text="Update Rate (ms):",Location=new Point(labelXStart,currentY+3),AutoSize=true}; 
            numStepDelay=new NumericUpDown{Location=new Point(controlLeft,currentY),Width=numControlWidth,Minimum=1,Maximum=100,Height=comboBoxHeight}; 
            var lblDelayHelp = new Label{Text="Lower = higher FPS.",Location=new Point(descriptionXStart,currentY+3),AutoSize=true,ForeColor=SystemColors.GrayText}; currentY+=verticalSpacingBetweenRows;

            var lblMulti=new Label{Text="Scroll Distance:",Location=new Point(labelXStart,currentY+3),AutoSize=true}; 
            numScrollMultiplier=new NumericUpDown{Location=new Point(controlLeft,currentY),Width=numControlWidth,DecimalPlaces=1,Increment=0.1m,Minimum=0.1m,Maximum=10.0m,Height=comboBoxHeight}; 
            var lblMultiHelp = new Label{Text="Overall lines per tick.",Location=new Point(descriptionXStart,currentY+3),AutoSize=true,ForeColor=SystemColors.GrayText}; currentY+=verticalSpacingBetweenRows;

            var lblSpeed=new Label{Text="Animation Speed:",Location=new Point(labelXStart,currentY+3),AutoSize=true}; 
            numAnimationSpeed=new NumericUpDown{Location=new Point(controlLeft,currentY),Width=numControlWidth,DecimalPlaces=1,Increment=0.1m,Minimum=0.1m,Maximum=10.0m,Height=comboBoxHeight}; 
            var lblSpeedHelp = new Label{Text="Responsiveness.",Location=new Point(descriptionXStart,currentY+3),AutoSize=true,ForeColor=SystemColors.GrayText}; currentY+=verticalSpacingBetweenRows;

            var lblEasing=new Label{Text="Easing Algorithm:",Location=new Point(labelXStart,currentY+3),AutoSize=true}; 
            cmbEasing=new ComboBox{Location=new Point(controlLeft,currentY),Width=inputControlWidth,DropDownStyle=ComboBoxStyle.DropDownList,Height=comboBoxHeight}; 
            // A null or empty array leaves the drop-down with no items, so LoadAppSettingsToUI
            // selects nothing.
            if(_easingOptionsRef!=null && _easingOptionsRef.Length > 0)cmbEasing.Items.AddRange(_easingOptionsRef); 
            // The extra 10 pixels put the buttons at y=205, so their bottom edge (235) stays
            // inside the 280-pixel client height.
            currentY+=verticalSpacingBetweenRows; currentY+=10;
            
            btnOKAppSettings=new Button{Text="OK",DialogResult=DialogResult.OK,Location=new Point(ClientSize.Width-100-15,currentY),Width=100,Height=30,BackColor=Color.FromArgb(0,122,204),ForeColor=Color.White,FlatStyle=FlatStyle.Flat}; 
            btnCancelAppSettings=new Button{Text="Cancel",DialogResult=DialogResult.Cancel,Location=new Point(ClientSize.Width-100-15-100-5,currentY),Width=100,Height=30,FlatStyle=FlatStyle.Flat}; 
            
            this.AcceptButton=btnOKAppSettings; this.CancelButton=btnCancelAppSettings; 
            // Click runs before the DialogResult closes the form, so values are saved only on OK.
            // Enter reaches this handler too, because AcceptButton performs OK's click.
            btnOKAppSettings.Click+=(s,e)=>SaveAppSettingsFromUI();
            this.Controls.AddRange(new Control[]{ lblSteps, numSteps, lblStepsHelp, lblDelay, numStepDelay, lblDelayHelp, lblMulti, numScrollMultiplier, lblMultiHelp, lblSpeed, numAnimationSpeed, lblSpeedHelp, lblEasing, cmbEasing, btnOKAppSettings, btnCancelAppSettings });
            // Runs after every control is added and styles the form's direct children, including
            // labels and buttons, with a 9-point font.
            foreach (Control ctl in this.Controls) StyleControl(ctl);
        }

        private void StyleControl(Control ctl) {
            ctl.Font = new Font("Segoe UI", 9F); 
            if (ctl is NumericUpDown nud)
            {
                nud.BackColor = SystemColors.Window; 
                nud.ForeColor = SystemColors.ControlText;
            }
            else if (ctl is ComboBox cb)
            {
                cb.BackColor = SystemColors.Window; 
                cb.ForeColor = SystemColors.ControlText; 
                cb.FlatStyle = FlatStyle.System;
            }
        }
        private void LoadAppSettingsToUI() {
            // Clamping first avoids the exception that NumericUpDown raises for a Value outside
            // Minimum..Maximum; for example, a stored 150 steps loads as 100 and 0 loads as 1.
            numSteps.Value = Math.Max(numSteps.Minimum, Math.Min(numSteps.Maximum, AppSpecificScrollSettings.Steps));
            numStepDelay.Value = Math.Max(numStepDelay.Minimum, Math.Min(numStepDelay.Maximum, AppSpecificScrollSettings.StepDelay));
            // The double is converted to decimal before clamping, so a multiplier of 12.5 shows as
            // 10.0 and 0.05 shows as 0.1.
            numScrollMultiplier.Value = Math.Max(numScrollMultiplier.Minimum, Math.Min(numScrollMultiplier.Maximum, (decimal)AppSpecificScrollSettings.ScrollMultiplier));
            numAnimationSpeed.Value = Math.Max(numAnimationSpeed.Minimum, Math.Min(numAnimationSpeed.Maximum, (decimal)AppSpecificScrollSettings.AnimationSpeed));
            bool itemSelected = false;
            if (cmbEasing.Items.Count > 0) {
                // Match the stored name against the items case-insensitively, so "Linear" selects
                // an item "linear".
                if (!string.IsNullOrEmpty(AppSpecificScrollSettings.Easing)) {
                    for (int i = 0; i < cmbEasing.Items.Count; i++) if (cmbEasing.Items[i].ToString().Equals(AppSpecificScrollSettings.Easing, StringComparison.OrdinalIgnoreCase)) { cmbEasing.SelectedIndex = i; itemSelected = true; break; }
                }
                // With no stored name or no match, prefer the "proportional_iterative" item when
                // the list has one. Otherwise fall back to the first item.
                if (!itemSelected) { 
                    int defaultEasingIndex = -1; 
                    for(int i=0; i<cmbEasing.Items.Count; ++i) if(cmbEasing.Items[i].ToString().Equals("proportional_iterative", StringComparison.OrdinalIgnoreCase)) { defaultEasingIndex = i; break; }
                    if(defaultEasingIndex != -1) cmbEasing.SelectedIndex = defaultEasingIndex; else if (cmbEasing.Items.Count > 0) cmbEasing.SelectedIndex = 0; 
                }
            }
        }
        private void SaveAppSettingsFromUI() {
            // The int casts truncate any fraction of the decimal values. The double casts carry
            // the one-decimal values, such as 0.1m becoming 0.1.
            AppSpecificScrollSettings.Steps = (int)numSteps.Value; AppSpecificScrollSettings.StepDelay = (int)numStepDelay.Value;
            AppSpecificScrollSettings.ScrollMultiplier = (double)numScrollMultiplier.Value; AppSpecificScrollSettings.AnimationSpeed = (double)numAnimationSpeed.Value;
            // Without a selection, the same preference as on load applies:
            // "proportional_iterative" from the options, else the first option. With no options at
            // all, that literal name is stored.
            if (cmbEasing.SelectedItem != null) AppSpecificScrollSettings.Easing = cmbEasing.SelectedItem.ToString();
            else if (_easingOptionsRef != null && _easingOptionsRef.Length > 0) AppSpecificScrollSettings.Easing = _easingOptionsRef.FirstOrDefault(s => s.Equals("proportional_iterative", StringComparison.OrdinalIgnoreCase)) ?? _easingOptionsRef[0]; 
            else AppSpecificScrollSettings.Easing = "proportional_iterative"; 
        }
    }
}
