namespace PririNix
{
    /// <summary>
    /// A global preset offered in the tray's Global Profile submenu.
    /// </summary>
    internal class MenuPreset
    {
        public string Name { get; set; }
        public SmoothScrollSettings Settings { get; set; }

        /// <summary>
        /// Compared as SettingsWindow.MatchedPresetName compares: the native parameters and the
        /// Ctrl-zoom flag, not the easing, so the tray and the settings window tick the same preset.
        /// </summary>
        public bool Matches(SmoothScrollSettings settings)
        {
            return settings != null
                && !Settings.HasDifferentNativeParameters(settings)
                && Settings.UseNativeZoomOnCtrlScroll == settings.UseNativeZoomOnCtrlScroll;
        }
    }
}
