using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PririNix
{
    // Colours and DWM dark-title-bar helper shared by the embedded WinForms dialogs.
    internal static class Theme
    {
        // ---- Background & surface colours ----
        public static readonly Color FormBackground  = Color.FromArgb(45, 45, 48);
        public static readonly Color InputBackground = Color.FromArgb(60, 60, 63);
        public static readonly Color PanelInset      = Color.FromArgb(55, 55, 58);

        // ---- Text & border colours ----
        public static readonly Color Text           = Color.FromArgb(220, 220, 220);
        public static readonly Color SubduedText    = Color.FromArgb(150, 150, 150);
        public static readonly Color Border         = Color.FromArgb(85, 85, 88);

        // ---- Accent/button colours ----
        public static readonly Color Accent              = Color.FromArgb(110, 80, 220);  // purple
        public static readonly Color PrimaryButton       = Color.FromArgb(90, 75, 225);
        public static readonly Color PrimaryButtonHover  = Color.FromArgb(110, 95, 245);
        public static readonly Color SecondaryButton     = Color.FromArgb(80, 80, 83);
        public static readonly Color SecondaryButtonHover = Color.FromArgb(100, 100, 103);
        public static readonly Color UpgradeButton       = Color.FromArgb(40, 167, 69);   // green
        public static readonly Color UpgradeButtonHover  = Color.FromArgb(33, 136, 56);

        // Force the dark title bar + button glyphs on a form. Works on Win10
        // 2004+ and Win11; silently skipped elsewhere.
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// Requires the handle and creates it if needed. The returned HRESULT is ignored, so an
        /// unsupported attribute fails quietly; the catch covers a missing DLL or entry point.
        /// </summary>
        public static void ApplyDarkTitleBar(Form form)
        {
            try
            {
                int value = 1;
                // The value is passed by reference with its size in bytes (4).
                DwmSetWindowAttribute(form.Handle, 20 /* DWMWA_USE_IMMERSIVE_DARK_MODE */, ref value, sizeof(int));
            }
            catch { /* pre-20H1 or unsupported */ }
        }

        // Size a non-scaling modal form so its CLIENT area is exactly the base
        // pixel size at the monitor's current DPI, then cap it to the work area
        // and centre it there.
        public static void SizeFixedClientToDpi(Form form, int baseWidth, int baseHeight, int dpi)
        {
            // Example: at 144 DPI the scale is 1.5, so a 460×340 base becomes a 690×510 client
            // area.
            float scale = dpi / 96f;
            int clientW = (int)Math.Round(baseWidth * scale);
            int clientH = (int)Math.Round(baseHeight * scale);
            form.ClientSize = new Size(clientW, clientH);

            // Measured after the first resize, so the border and title-bar sizes are those at this
            // DPI.
            int chromeW = form.Width  - form.ClientSize.Width;
            int chromeH = form.Height - form.ClientSize.Height;
            Rectangle wa = Screen.FromControl(form).WorkingArea;
            // The 360 floor keeps the form usable on a tiny work area, even if it then overflows
            // it.
            int maxW = Math.Max(360, wa.Width  - chromeW);
            int maxH = Math.Max(360, wa.Height - chromeH);
            form.ClientSize = new Size(Math.Min(clientW, maxW), Math.Min(clientH, maxH));

            // Centred by outer size. Max(0, …) pins the corner to the work area's top-left when
            // the form is larger.
            form.Location = new Point(
                wa.Left + Math.Max(0, (wa.Width  - form.Width)  / 2),
                wa.Top  + Math.Max(0, (wa.Height - form.Height) / 2));
        }

        // Shrink (never grow) a sizable form to its monitor's work area, then pull
        // it fully on-screen.
        public static void EnsureFitsWorkArea(Form form)
        {
            Rectangle wa = Screen.FromControl(form).WorkingArea;
            // Only shrinks; a form smaller than the work area keeps its size.
            int w = Math.Min(form.Width, wa.Width);
            int h = Math.Min(form.Height, wa.Height);
            if (w != form.Width || h != form.Height)
                form.Size = new Size(w, h);

            // After the shrink above the form fits, so clamping between the left edge and Right −
            // Width always lands inside the work area.
            int x = Math.Min(Math.Max(form.Left, wa.Left), wa.Right - form.Width);
            int y = Math.Min(Math.Max(form.Top, wa.Top), wa.Bottom - form.Height);
            if (x != form.Left || y != form.Top)
                form.Location = new Point(x, y);
        }

        // Window icon from the app resource. Clone() first because an Icon
        // backed by the app resource is shared and disposing the Form must never
        // dispose it. Best effort with fallbacks — an icon problem should never
        // block a dialog.
        public static Icon GetAppIcon()
        {
            try
            {
                Icon embedded = Properties.Resources.app_icon;
                // The clone is owned by the caller, like the other two return paths. Callers may
                // dispose it.
                if (embedded != null) return (Icon)embedded.Clone();
            }
            catch { }
            try
            {
                string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app_icon.ico");
                if (System.IO.File.Exists(path)) return new Icon(path);
            }
            catch { }
            return (Icon)SystemIcons.Application.Clone();
        }

        // The app icon at the given size as a PNG data URI for HTML pages;
        // "" when it can't be rendered.
        public static string GetAppIconDataUri(int size)
        {
            try
            {
                // GetAppIcon returns a new icon, so disposing it here leaves the resource alone.
                // The Bitmap step forces exactly size×size when the icon has no image of that
                // size.
                using (Icon icon = GetAppIcon())
                using (Icon sized = new Icon(icon, new Size(size, size)))
                using (Bitmap unscaled = sized.ToBitmap())
                using (Bitmap bmp = new Bitmap(unscaled, new Size(size, size)))
                using (MemoryStream ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                }
            }
            catch { return ""; }
        }
    }
}
