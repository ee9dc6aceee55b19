/*
 * Shows a fixed-size prompt with a label, a text box prefilled with a default value, and OK/Cancel
 * buttons, and keeps the typed text only when OK is used. Each control's position comes from the
 * padding and the bottom edge of the control above it, so the controls must be created top to
 * bottom.
 */
using System.Windows.Forms;

namespace PririNix
{
    public class InputDialogForm : Form
    {
        private TextBox txtInput;
        private Button btnOK;
        private Button btnCancelDialog;

        /// <summary>
        /// Null unless OK is clicked or Enter is pressed. Cancel and Escape leave it unset.
        /// </summary>
        public string UserInput { get; private set; }

        public InputDialogForm(string title, string prompt, string defaultValue = "")
        {
            this.Text = title;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new System.Drawing.Size(350, 130);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Padding = new Padding(10);

            Label lblPrompt = new Label() { Text = prompt, AutoSize = true, Location = new System.Drawing.Point(this.Padding.Left, this.Padding.Top) };
            
            // With a 350-pixel client width and 10-pixel padding on each side, the text box is 350
            // - 20 = 330 pixels wide.
            txtInput = new TextBox() { Text = defaultValue, Location = new System.Drawing.Point(this.Padding.Left, lblPrompt.Bottom + 5), Width = this.ClientSize.Width - this.Padding.Horizontal };
            
            // This right-aligns the OK button: x = 350 - 90 - 10 = 250.
            btnOK = new Button() { Text = "OK", DialogResult = DialogResult.OK, 
                Location = new System.Drawing.Point(this.ClientSize.Width - 90 - this.Padding.Right, txtInput.Bottom + 10), 
                Width = 90 };

            // Placed 5 pixels left of OK: 250 - 90 - 5 = 155.
            btnCancelDialog = new Button() { Text = "Cancel", DialogResult = DialogResult.Cancel, 
                Location = new System.Drawing.Point(btnOK.Left - 90 - 5, txtInput.Bottom + 10),
                Width = 90 };

            // Enter also arrives here through AcceptButton, so the text is captured before the
            // dialog closes with OK.
            btnOK.Click += (sender, e) => 
            { 
                UserInput = txtInput.Text;
            };
            // btnCancelDialog does not need a Click handler if DialogResult is set

            this.AcceptButton = btnOK;
            this.CancelButton = btnCancelDialog;

            this.Controls.AddRange(new Control[] { lblPrompt, txtInput, btnOK, btnCancelDialog });
        }
    }
}
