/*
 * Supplies a dark palette for ToolStrip menus. Each override returns a fixed RGB color that a
 * ToolStripProfessionalRenderer built on this table asks for when it paints drop-down backgrounds,
 * the image margin, selected and pressed items, borders, separators, grips and overflow buttons.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PririNix
{
    public class DarkMenuColorTable : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Color.FromArgb(35, 34, 31);
        /// <summary>
        /// Begin, middle and end share one value, so the image margin paints as a flat band instead
        /// of a gradient.
        /// </summary>
        public override Color ImageMarginGradientBegin => Color.FromArgb(44, 42, 38);
        public override Color ImageMarginGradientMiddle => Color.FromArgb(44, 42, 38);
        public override Color ImageMarginGradientEnd => Color.FromArgb(44, 42, 38);
        public override Color MenuItemSelected => Color.FromArgb(58, 54, 48);
        public override Color MenuItemSelectedGradientBegin => Color.FromArgb(58, 54, 48);
        public override Color MenuItemSelectedGradientEnd => Color.FromArgb(58, 54, 48);
        public override Color MenuItemBorder => Color.FromArgb(72, 67, 60);
        /// <summary>
        /// Pressed items reuse the border shade, one step lighter than the selected shade.
        /// </summary>
        public override Color MenuItemPressedGradientBegin => Color.FromArgb(72, 67, 60);
        public override Color MenuItemPressedGradientEnd => Color.FromArgb(72, 67, 60);
        public override Color MenuBorder => Color.FromArgb(72, 67, 60);
        public override Color SeparatorDark => Color.FromArgb(72, 67, 60);
        public override Color SeparatorLight => Color.FromArgb(48, 45, 41);
        /// <summary>
        /// The grips are light grays, outside the dark warm range used everywhere else.
        /// </summary>
        public override Color GripDark => Color.FromArgb(180, 180, 180);
        public override Color GripLight => Color.FromArgb(220, 220, 220);
        public override Color OverflowButtonGradientBegin => Color.FromArgb(58, 54, 48);
        public override Color OverflowButtonGradientMiddle => Color.FromArgb(58, 54, 48);
        public override Color OverflowButtonGradientEnd => Color.FromArgb(58, 54, 48);
    }
}
