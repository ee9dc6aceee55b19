using System;
using System.Collections.Generic;

namespace PririNix
{
    /// <summary>
    /// Scroll settings class (no singleton state).
    /// </summary>
    public class SmoothScrollSettings
    {
        /// <summary>
        /// Distance per wheel notch.
        /// </summary>
        public double DistancePerNotch { get; set; } = 8.0;

        /// <summary>
        /// Smoothness time constant (ms, 20–200).
        /// </summary>
        public int SmoothnessMs { get; set; } = 80;

        /// <summary>
        /// Acceleration parameter (0–2).
        /// </summary>
        public double Acceleration { get; set; } = 1.0;

        /// <summary>
        /// Inertia parameter (0–2).
        /// </summary>
        public double Inertia { get; set; } = 0.5;

        // Easing profile name, e.g. "proportional_iterative" or "linear".
        public string Easing { get; set; } = "proportional_iterative";

        public bool UseNativeZoomOnCtrlScroll { get; set; } = true;

        // ---- Legacy fields kept only for JSON back-compat ----
        public int Steps { get; set; }

        public int StepDelay { get; set; }

        public double AnimationSpeed { get; set; }

        public double ScrollMultiplier { get; set; }

        /// <summary>
        /// Newtonsoft.Json honours ShouldSerialize methods. Legacy fields are still read from old
        /// files but never written back.
        /// </summary>
        public bool ShouldSerializeSteps() => false;

        public bool ShouldSerializeStepDelay() => false;

        public bool ShouldSerializeAnimationSpeed() => false;

        public bool ShouldSerializeScrollMultiplier() => false;

        /// <summary>
        /// Gets the fixed settings used by the free tier.
        /// </summary>
        public static SmoothScrollSettings GetFreeTierDefaults()
        {
            return new SmoothScrollSettings
            {
                DistancePerNotch = 8.0,
                SmoothnessMs = 80,
                Acceleration = 1.0,
                Inertia = 0.5,
                Easing = "linear",
                UseNativeZoomOnCtrlScroll = true
            };
        }

        /// <summary>
        /// Upgrades configs that still use Steps/StepDelay/AnimationSpeed/ScrollMultiplier.
        /// </summary>
        public void MigrateLegacyFields()
        {
            // Migration runs only when some legacy field is positive. Configs already in the new
            // format keep their values.
            if (Steps <= 0 && StepDelay <= 0 && AnimationSpeed <= 0
                && ScrollMultiplier <= 0)
                return;

            // Example: AnimationSpeed 2 and ScrollMultiplier 1.5 give 2 × 1.5 × 2.0 = 6.0. If
            // either factor is 0, the result clamps up to MinDistance, 0.5.
            DistancePerNotch =
                Clamp(AnimationSpeed * ScrollMultiplier * LegacyDistanceScale, MinDistance, MaxDistance);
            // Example: 10 steps × 15 ms = 150 ms. 40 × 10 = 400 is cut to 200.
            SmoothnessMs = (int)Clamp(Steps * StepDelay, MinSmoothnessMs, MaxSmoothnessMs);
            Acceleration = Clamp(Acceleration, 0, MaxAcceleration);
            Inertia = Clamp(Inertia, 0, MaxInertia);

            // Zeroing the legacy fields makes a repeated call a no-op.
            Steps = 0;
            StepDelay = 0;
            AnimationSpeed = 0;
            ScrollMultiplier = 0;
        }

        /// <summary>
        /// Only the four numeric values are clamped. Easing and UseNativeZoomOnCtrlScroll are left
        /// as loaded.
        /// </summary>
        public void ClampToSliderRanges()
        {
            DistancePerNotch = Clamp(DistancePerNotch, MinDistance, MaxDistance);
            SmoothnessMs = (int)Clamp(SmoothnessMs, MinSmoothnessMs, MaxSmoothnessMs);
            Acceleration = Clamp(Acceleration, 0, MaxAcceleration);
            Inertia = Clamp(Inertia, 0, MaxInertia);
        }

        /// <summary>
        /// A NaN input fails both comparisons and is returned unchanged.
        /// </summary>
        private static double Clamp(double v, double lo, double hi) =>
            v < lo ? lo : (v > hi ? hi : v);

        /// <summary>
        /// Every value is replaced by the free profile rather than clamped. The free profile uses
        /// "linear" easing, whereas a new instance defaults to "proportional_iterative".
        /// </summary>
        public void ClampToFreeTierLimits()
        {
            var freeDefaults = GetFreeTierDefaults();
            DistancePerNotch = freeDefaults.DistancePerNotch;
            SmoothnessMs = freeDefaults.SmoothnessMs;
            Acceleration = freeDefaults.Acceleration;
            Inertia = freeDefaults.Inertia;
            Easing = freeDefaults.Easing;
            UseNativeZoomOnCtrlScroll = freeDefaults.UseNativeZoomOnCtrlScroll;
        }

        /// <summary>
        /// Returns true when the engine must restart to re-read native settings.
        /// </summary>
        public bool HasDifferentNativeParameters(SmoothScrollSettings other)
        {
            // A missing previous settings object always forces a restart.
            if (other == null)
                return true;

            // A tolerance of 0.001 keeps tiny floating-point drift from triggering a restart.
            // Easing and UseNativeZoomOnCtrlScroll are not compared, so changing only those
            // returns false.
            return
                Math.Abs(DistancePerNotch - other.DistancePerNotch) > 0.001
                || SmoothnessMs != other.SmoothnessMs
                || Math.Abs(Acceleration - other.Acceleration) > 0.001
                || Math.Abs(Inertia - other.Inertia) > 0.001;
        }

        /// <summary>
        /// These limits are shared by MigrateLegacyFields and ClampToSliderRanges. Acceleration and
        /// Inertia are bounded below by 0.
        /// </summary>
        public const double MinDistance = 0.5;
        public const double MaxDistance = 12.0;
        public const int MinSmoothnessMs = 20; public const int MaxSmoothnessMs = 200;
        public const double MaxAcceleration = 2.0; public const double MaxInertia = 2.0;

        internal const double LegacyDistanceScale = 2.0;
    }

    /// <summary>
    /// Full settings schema stored in the config file.
    /// </summary>
    public class SmoothScrollConfig
    {
        /// <summary>
        /// Global scroll settings.
        /// </summary>
        public SmoothScrollSettings GlobalSettings { get; set; } = new SmoothScrollSettings();
        
        /// <summary>
        /// When enabled, smoothing runs only in selected apps.
        /// </summary>
        public bool SmoothOnlyInSelectedApps { get; set; } = false;

        /// <summary>
        /// Per-app configs keyed by app name (case-insensitive).
        /// </summary>
        public Dictionary<string, AppSpecificConfig> AppConfigs { get; set; } = new Dictionary<string, AppSpecificConfig>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Legacy single-settings property. Kept for deserialization compatibility (migration from old config format).
        /// Do not use for new logic; use GlobalSettings instead.
        /// </summary>
        [Obsolete("Used for migration from old config format only. Use GlobalSettings instead.")]
        public SmoothScrollSettings Settings { get; set; }

        /// <summary>
        /// Legacy Global blacklist property. Kept for deserialization compatibility (migration from old config format).
        /// Do not use for new logic; AppConfigs now handles per-app exclusions.
        /// </summary>
        [Obsolete("Used for migration from old config format only. AppConfigs now handles exclusions.")]
        public HashSet<string> BlockedApps { get; set; }
    }

    /// <summary>
    /// Dictionary record value configuring a specific application's scroll parameters and state.
    /// </summary>
    public class AppSpecificConfig
    {
        /// <summary>
        /// Whether this application is completely excluded from scroll smoothing.
        /// </summary>
        public bool IsFullyExcluded { get; set; }

        /// <summary>
        /// Custom smoothing profile. If null, this app uses GlobalSettings.
        /// </summary>
        public SmoothScrollSettings CustomSmoothingProfile { get; set; }
    }
}
