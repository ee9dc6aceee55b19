using System.Collections.Generic;
using System.IO;
using Xunit;

namespace PririNix.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void OldConfigIsUpgradedOnceAndTheGlobalProfileReset()
        {
            // Old-format config: Steps/StepDelay values and a BlockedApps list instead of
            // GlobalSettings.
            TestSupport.FreshInstall(@"{
                ""Settings"": { ""Steps"": 12, ""StepDelay"": 9, ""AnimationSpeed"": 1, ""ScrollMultiplier"": 1 },
                ""BlockedApps"": [ ""game.exe"" ],
                ""AppConfigs"": { ""Editor.exe"": { ""CustomSmoothingProfile"": { ""Steps"": 10, ""StepDelay"": 15, ""AnimationSpeed"": 2, ""ScrollMultiplier"": 1.5 } } }
            }");

            var first = new SmoothScrollService();
            // The upgrade puts the global profile back to the defaults rather than converting it,
            // and reports that it did.
            Assert.True(first.GlobalProfileWasResetOnUpgrade);
            Assert.False(first.GetGlobalSettings().HasDifferentNativeParameters(new SmoothScrollSettings()));
            var apps = first.GetConfigObject().AppConfigs;
            // App keys are found in any case; the blocked app has become a fully excluded entry.
            Assert.True(apps["GAME.EXE"].IsFullyExcluded);
            Assert.Equal(6.0, apps["editor.exe"].CustomSmoothingProfile.DistancePerNotch);
            // The app's own profile is converted: 10 steps of 15 ms become 150 ms.
            Assert.Equal(150, apps["editor.exe"].CustomSmoothingProfile.SmoothnessMs);
            // The upgraded file is written back without the old list, so the upgrade runs only
            // once.
            Assert.DoesNotContain("BlockedApps\": [", File.ReadAllText(TestSupport.ConfigPath));

            // A second start finds nothing to upgrade, and the converted values are kept.
            var second = new SmoothScrollService();
            Assert.False(second.GlobalProfileWasResetOnUpgrade);
            Assert.Equal(6.0, second.GetConfigObject().AppConfigs["editor.exe"].CustomSmoothingProfile.DistancePerNotch);
        }

        [Fact]
        public void LoadedValuesAreClampedAndABadFileGivesTheDefaults()
        {
            // Every value is outside its range: 50 becomes 12, 5 becomes 20, -1 becomes 0 and 3
            // becomes 2.
            TestSupport.FreshInstall(@"{ ""GlobalSettings"": { ""DistancePerNotch"": 50, ""SmoothnessMs"": 5, ""Acceleration"": -1, ""Inertia"": 3 } }");
            var service = new SmoothScrollService();
            var s = service.GetGlobalSettings();
            Assert.Equal(new object[] { 12.0, 20, 0.0, 2.0 }, new object[] { s.DistancePerNotch, s.SmoothnessMs, s.Acceleration, s.Inertia });
            // A file already in the current format is not an upgrade.
            Assert.False(service.GlobalProfileWasResetOnUpgrade);

            // A file that can't be parsed gives the defaults, whose SmoothnessMs is 80.
            TestSupport.FreshInstall("{ not json");
            Assert.Equal(80, new SmoothScrollService().GetGlobalSettings().SmoothnessMs);
        }

        [Fact]
        public void SavedSettingsAndAppsAreThereAtTheNextStart()
        {
            TestSupport.FreshInstall();
            var service = new SmoothScrollService();
            service.SaveGlobalSettings(new SmoothScrollSettings { DistancePerNotch = 3.5, SmoothnessMs = 35 });
            // The second argument is saved as SmoothOnlyInSelectedApps.
            service.UpdateAppSpecificConfigs(new Dictionary<string, AppSpecificConfig>
            {
                ["game.exe"] = new AppSpecificConfig { IsFullyExcluded = true }
            }, true);

            var next = new SmoothScrollService().GetConfigObject();
            Assert.Equal(35, next.GlobalSettings.SmoothnessMs);
            // Saved as "game.exe", found again as "Game.exe" after a reload.
            Assert.True(next.AppConfigs["Game.exe"].IsFullyExcluded);
            Assert.True(next.SmoothOnlyInSelectedApps);
        }

        [Fact]
        public void FreeSmoothsEveryAppWithTheFreeProfile()
        {
            TestSupport.FreshInstall();
            var service = new SmoothScrollService();
            service.SaveGlobalSettings(new SmoothScrollSettings { SmoothnessMs = 145 });
            service.UpdateAppSpecificConfigs(new Dictionary<string, AppSpecificConfig>
            {
                ["game.exe"] = new AppSpecificConfig { IsFullyExcluded = true }
            }, true);

            Assert.False(service.IsProActivated);
            // Free ignores both the app's exclusion and the saved global 145 ms; every app gets
            // the free profile.
            var profile = service.ProfileFor("game.exe", false);
            Assert.Equal("linear", profile.Easing);
            Assert.Equal(80, service.ProfileFor("other.exe", false).SmoothnessMs);
            // With native zoom left on, Ctrl+wheel is not smoothed.
            Assert.Null(service.ProfileFor("other.exe", true));
        }

        [Fact]
        public void ProAppliesTheGlobalProfileAndEachAppsRule()
        {
            TestSupport.FreshInstall();
            var service = new SmoothScrollService();
            TestSupport.GrantPro(service);
            var custom = new SmoothScrollSettings { DistancePerNotch = 2, UseNativeZoomOnCtrlScroll = false };
            service.SaveGlobalSettings(new SmoothScrollSettings { SmoothnessMs = 145 });
            service.UpdateAppSpecificConfigs(new Dictionary<string, AppSpecificConfig>
            {
                ["game.exe"] = new AppSpecificConfig { IsFullyExcluded = true },
                ["editor.exe"] = new AppSpecificConfig { CustomSmoothingProfile = custom },
                ["notes.exe"] = new AppSpecificConfig()
            }, false);

            // Excluded apps get no profile, whatever the case of the name.
            Assert.Null(service.ProfileFor("Game.exe", false));
            Assert.Same(custom, service.ProfileFor("editor.exe", false));
            // The custom profile turns native zoom off, so Ctrl+wheel is smoothed there.
            Assert.Same(custom, service.ProfileFor("editor.exe", true));
            // Apps without a rule use the saved global profile, while Ctrl+wheel stays native
            // because the global profile keeps native zoom.
            Assert.Equal(145, service.ProfileFor("other.exe", false).SmoothnessMs);
            Assert.Null(service.ProfileFor("other.exe", true));

            // In selected-apps mode, unlisted apps get nothing, and a listed app with an empty
            // rule gets the global profile.
            service.UpdateAppSpecificConfigs(service.GetConfigObject().AppConfigs, true);
            Assert.Null(service.ProfileFor("other.exe", false));
            Assert.Equal(145, service.ProfileFor("notes.exe", false).SmoothnessMs);
        }

        [Fact]
        public void MenuPresetMatchesTheNativeValuesAndZoomButNotTheEasing()
        {
            var preset = new MenuPreset { Name = "Responsive", Settings = new SmoothScrollSettings { DistancePerNotch = 3.5, SmoothnessMs = 35, Acceleration = 0.6, Inertia = 0.3 } };
            // A tiny distance difference (3.5004 against 3.5) and a different Easing still match,
            // but SmoothnessMs and native zoom must agree exactly, and null never matches.
            Assert.True(preset.Matches(new SmoothScrollSettings { DistancePerNotch = 3.5004, SmoothnessMs = 35, Acceleration = 0.6, Inertia = 0.3, Easing = "linear" }));
            Assert.False(preset.Matches(new SmoothScrollSettings { DistancePerNotch = 3.5, SmoothnessMs = 36, Acceleration = 0.6, Inertia = 0.3 }));
            Assert.False(preset.Matches(new SmoothScrollSettings { DistancePerNotch = 3.5, SmoothnessMs = 35, Acceleration = 0.6, Inertia = 0.3, UseNativeZoomOnCtrlScroll = false }));
            Assert.False(preset.Matches(null));
        }
    }
}
