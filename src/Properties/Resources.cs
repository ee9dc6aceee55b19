using System.Drawing;

namespace PririNix.Properties
{
    /// <summary>
    /// The program's embedded resources (Resources/app_icon.ico).
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// A new Icon on every read, as a designer-made resource class gives; callers may dispose
        /// it.
        /// </summary>
        internal static Icon app_icon
        {
            get
            {
                using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("PririNix.Resources.app_icon.ico"))
                    return new Icon(stream);
            }
        }
    }
}
