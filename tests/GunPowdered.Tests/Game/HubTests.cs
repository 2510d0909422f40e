/*
 * Checks the mod's page in the hub and the parts it is built from. Each game test calls
 * TestGame.Start, opens the hub with KyHub.Open and finds elements by name: the page under Mod,
 * its tabs as Mod plus "/settings" or "/example", and setting controls as "Section.Key". A control
 * is changed by setting its value, and the effect is read back through ModSettings, the config
 * file on disk and TestGame.Lab answers. DetailsView and ViewerOrbit are built and driven
 * directly, with no game running. Any test that changes a shared setting restores it in a finally
 * block, so later tests start from the defaults.
 */
using System.IO;
using System.Linq;
using GunPowdered.Configuration;
using GunPowdered.Features.Example.Infrastructure;
using GunPowdered.Ui;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace GunPowdered.Tests.Game
{
    /// <summary>N1 to N3: the mod's page in the hub, its example tab, and the viewer and details parts.</summary>
    public class HubTests
    {
        /// <summary>
        /// Name of the mod's page element in the hub; tab names are this string with "/settings" or
        /// "/example" appended.
        /// </summary>
        private const string Mod = "com.velvemex.GunPowdered";

        [Fact]
        public void Hub_HoldsTheModsTitleAndSettingsTab_BuiltFromTheConfigWhenOpened()
        {
            TestGame.Start();
            VisualElement page = KyHub.Open().Q(Mod);
            // The page's first child must be the title label.
            Assert.Equal("GunPowdered", ((Label)page[0]).text);
            VisualElement tab = page.Q(Mod + "/settings");
            // Headings carry the ky-heading class and must come out in exactly this order and no
            // others.
            Assert.Equal(new[] { "DebugLog", "General", "Musket" }, tab.Query<Label>(className: "ky-heading").ToList().Select(l => l.text));
            // Setting controls are named "Section.Key", so this is the Enable Musket entry of the
            // General section.
            Toggle musket = tab.Q<Toggle>("General.Enable Musket");
            Assert.True(musket.value);
            Assert.Equal("R", tab.Q<TextField>("Musket.Reload Key").value);
            // The tab must hold exactly 16 ky-row elements across all its sections.
            Assert.Equal(16, tab.Query<VisualElement>(className: "ky-row").ToList().Count);
            try
            {
                // Setting the toggle's value from code goes through the same change path as a
                // click, so the config entry, the saved file, the feature's running state and a
                // freshly opened hub must all follow it.
                musket.value = false;
                Assert.False(ModSettings.EnableMusket.Value);
                // Carriage returns are stripped so the check holds for either line ending; the
                // leading newline requires the key to start its line.
                Assert.Contains("\nEnable Musket = false", File.ReadAllText(TestGame.ConfigFile).Replace("\r", ""));
                Assert.Equal("False", TestGame.Lab("GunPowdered.featureRunning musket"));
                // A newly opened hub is built from the config again, so it shows the new value
                // rather than the old toggle's state.
                Assert.False(KyHub.Open().Q<Toggle>("General.Enable Musket").value);
            }
            finally { ModSettings.EnableMusket.Value = true; }
            // Once restored, a new hub shows the toggle on again.
            Assert.True(KyHub.Open().Q<Toggle>("General.Enable Musket").value);
        }

        [Fact]
        public void ExampleTab_SliderSendsTheValueThroughThePipeline_TheHooksClampAndRefuse()
        {
            TestGame.Start();
            ExampleFeature feature = ExampleFeature.Instance;
            // The feature's value before the test, put back in the finally block.
            float was = feature.Value;
            try
            {
                VisualElement page = KyHub.Open().Q(Mod);
                // The example tab must come before the settings tab among the page's children.
                Assert.True(page.IndexOf(page.Q(Mod + "/example")) < page.IndexOf(page.Q(Mod + "/settings")));
                Slider slider = page.Q(Mod + "/example").Q<Slider>();
                // The slider runs from 0 to 10 and starts at the feature's current value.
                Assert.Equal((0f, 10f, was), (slider.lowValue, slider.highValue, slider.value));
                slider.value = 7f;
                Assert.Equal(7f, feature.Value);
                Assert.Equal("7", TestGame.Lab("GunPowdered.example.value"));
                // Through the lab hook, 12 is clamped to the slider's top of 10 and reported "Ok
                // 10…", while NaN is refused and leaves the value at 10; a new hub's slider shows
                // 10 as well.
                Assert.StartsWith("Ok 10", TestGame.Lab("GunPowdered.example.set 12"));
                Assert.Equal("Rejected (not a number)", TestGame.Lab("GunPowdered.example.set NaN"));
                Assert.Equal(10f, feature.Value);
                Assert.Equal(10f, KyHub.Open().Q(Mod + "/example").Q<Slider>().value);

                // The example feature follows the master switch: its tab goes and comes back.
                ModSettings.EnableMod.Value = false;
                // The lab reports whether the example tab exists, which follows the master switch.
                Assert.Equal("False", TestGame.Lab("GunPowdered.exampleTab"));
                Assert.Null(KyHub.Open().Q(Mod + "/example"));
                ModSettings.EnableMod.Value = true;
                Assert.Equal("True", TestGame.Lab("GunPowdered.exampleTab"));
            }
            finally
            {
                ModSettings.EnableMod.Value = true;
                // InvariantCulture makes the restore command use a dot as its decimal point, so a
                // value such as 2.5 is read back correctly in any locale.
                TestGame.Lab("GunPowdered.example.set " + was.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        [Fact]
        public void DetailsView_BuildsHeadedRows_WithAMaxColumnOnlyInGroupsWhoseRowsScale()
        {
            // The Damage group has one row with two values (Pierce 50 and 62) and one with a
            // single value (Fire 5); the headless group has only Weight with a null second value.
            var damage = new DetailGroup("Damage");
            damage.Add("Pierce", "50", "62");
            damage.Add("Fire", "5");
            var other = new DetailGroup(null);
            other.Add("Weight", "4", null);
            VisualElement root = DetailsView.Build(new[] { damage, other }, "Quality 1", "Quality 4");
            // Labels show their text, and row elements show their cells joined by " | ". The empty
            // first header cell gives " | Quality 1 | Quality 4". The scaling Damage group gets
            // that header row, while the headless group, whose second value is null, gets no
            // header and no max column. Its empty heading appears as "".
            Assert.Equal(new[] { "Damage", " | Quality 1 | Quality 4", "Pierce | 50 | 62", "Fire | 5", "", "Weight | 4" },
                root.Children().Select(e => e is Label l ? l.text : string.Join(" | ", e.Children().Select(c => ((Label)c).text))));
            // Fire's single value cell grows to fill the row with its width left at 0, while
            // Pierce's cells hold a fixed width of 140 and never shrink.
            Label flexing = (Label)root[3][1], fixedCell = (Label)root[2][1];
            Assert.Equal((1f, 0f), (flexing.style.flexGrow.value, flexing.style.width.value.value));
            Assert.Equal((140f, 0f), (fixedCell.style.width.value.value, fixedCell.style.flexShrink.value));
            // Null groups give an empty root instead of failing.
            Assert.Equal(0, DetailsView.Build(null, "q", "m").childCount);
        }

        [Fact]
        public void Viewer_OrbitsWithinItsSettings()
        {
            // Each setting here is out of range or not a number: StartPitch 45 is over PitchLimit
            // 30, RotateSpeed is NaN and ZoomMax 50 is over its cap.
            var settings = new ViewerSettings { PitchLimit = 30f, StartPitch = 45f, RotateSpeed = float.NaN, ZoomMax = 50f };
            // Clamp reports how many fields it corrected: three here, giving StartPitch 30,
            // RotateSpeed 0.4 and ZoomMax 20.
            Assert.Equal(3, settings.Clamp());
            Assert.Equal((30f, 0.4f, 20f), (settings.StartPitch, settings.RotateSpeed, settings.ZoomMax));

            var orbit = new ViewerOrbit(settings);
            // The orbit starts at yaw 20 and at the clamped StartPitch 30, with zoom 1.
            Assert.Equal((20f, 30f, 1f), (orbit.Yaw, orbit.Pitch, orbit.Zoom));
            // A drag that changes nothing reports false. Pitch is already at the 30 limit, so a
            // downward 100 stays clamped, and a NaN drag is ignored.
            Assert.False(orbit.Drag(0f, 100f));
            Assert.False(orbit.Drag(float.NaN, 0f));
            // At RotateSpeed 0.4, dragging by 500 and -10 turns yaw from 20 to 20 - 500 × 0.4 =
            // -180 and pitch from 30 to 30 - 10 × 0.4 = 26.
            Assert.True(orbit.Drag(500f, -10f));
            Assert.Equal((-180f, 26f), (orbit.Yaw, orbit.Pitch));
            // One notch of wheel toward the viewer takes zoom from 1 to 1.2.
            Assert.True(orbit.Wheel(-1f));
            Assert.Equal(1.2f, orbit.Zoom, 4);
            // A large step is capped at ZoomMax 20. A further step then changes nothing and
            // reports false.
            Assert.True(orbit.StepZoom(100f));
            Assert.False(orbit.StepZoom(1f));
            Assert.Equal(20f, orbit.Zoom);
            // With a third argument of 0 the pan does not move. A huge pan is held to an offset of
            // length 0.8.
            Assert.False(orbit.Pan(10f, 0f, 0f));
            Assert.True(orbit.Pan(1e6f, 0f, 420f));
            Assert.Equal(0.8f, Mathf.Sqrt(orbit.PanX * orbit.PanX + orbit.PanY * orbit.PanY + orbit.PanZ * orbit.PanZ), 4);
            // Reset restores the start yaw, pitch and zoom and clears the pan. A second Reset has
            // nothing to change and reports false.
            Assert.True(orbit.Reset());
            Assert.Equal((20f, 30f, 1f, 0f), (orbit.Yaw, orbit.Pitch, orbit.Zoom, orbit.PanX));
            Assert.False(orbit.Reset());
        }
    }
}
