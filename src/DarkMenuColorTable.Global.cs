/*
 * Supplies a dark, warm-toned palette for Windows Forms tool strips by overriding
 * ProfessionalColorTable properties. A ToolStripProfessionalRenderer built with this table paints
 * drop-down menus, selections, borders, separators and overflow buttons in these colors instead of
 * the system defaults.
 */
using System.Drawing;
using System.Windows.Forms;

public class DarkMenuColorTable : ProfessionalColorTable
{
    public override Color ToolStripDropDownBackground => Color.FromArgb(35, 34, 31);

    /// <summary>
    /// Begin, middle and end share one value, so the image margin beside menu items is a flat fill
    /// rather than a gradient.
    /// </summary>
    public override Color ImageMarginGradientBegin => Color.FromArgb(44, 42, 38);

    public override Color ImageMarginGradientMiddle => Color.FromArgb(44, 42, 38);

    public override Color ImageMarginGradientEnd => Color.FromArgb(44, 42, 38);

    /// <summary>
    /// Kept equal to the two gradient stops below, so the hover highlight stays one flat color.
    /// </summary>
    public override Color MenuItemSelected => Color.FromArgb(58, 54, 48);

    public override Color MenuItemSelectedGradientBegin => Color.FromArgb(58, 54, 48);

    public override Color MenuItemSelectedGradientEnd => Color.FromArgb(58, 54, 48);

    /// <summary>
    /// This value also colors pressed items, the menu outline and dark separator lines.
    /// </summary>
    public override Color MenuItemBorder => Color.FromArgb(72, 67, 60);

    public override Color MenuItemPressedGradientBegin => Color.FromArgb(72, 67, 60);

    public override Color MenuItemPressedGradientEnd => Color.FromArgb(72, 67, 60);

    public override Color MenuBorder => Color.FromArgb(72, 67, 60);

    public override Color SeparatorDark => Color.FromArgb(72, 67, 60);

    public override Color SeparatorLight => Color.FromArgb(48, 45, 41);

    /// <summary>
    /// The grip colors are light grays, unlike the rest of the palette.
    /// </summary>
    public override Color GripDark => Color.FromArgb(180, 180, 180);

    public override Color GripLight => Color.FromArgb(220, 220, 220);

    public override Color OverflowButtonGradientBegin => Color.FromArgb(58, 54, 48);

    public override Color OverflowButtonGradientMiddle => Color.FromArgb(58, 54, 48);

    public override Color OverflowButtonGradientEnd => Color.FromArgb(58, 54, 48);
}
