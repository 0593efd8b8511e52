/*
 * Starts the player on each bench scene and drives it through its text commands, with no server.
 * The constructor points PELTEDEX_DATA at a fresh temporary folder. Dispose quits the player loop,
 * restores the synchronization context and the variable, and deletes the folder. Each bench is
 * checked through the PlayerTest helpers against printed world and GUI lines. Tests in the
 * "Player" collection never run at the same time.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Peltedex.Client.Gameplay.Art;
using Peltedex.Client.UI;
using Peltedex.Player;
using UnityEngine;
using Xunit;
using static Peltedex.Client.Tests.Start.PlayerTest;

namespace Peltedex.Client.Tests.Start
{
    /// <summary>The check benches, each started on its own scene (-scene NAME) and driven by the player's commands; no server.</summary>
    [Collection("Player")]
    public sealed class BenchTests : IDisposable
    {
        readonly string _data = Path.Combine(Path.GetTempPath(), "peltedex-bench-" + Guid.NewGuid().ToString("N"));
        readonly string _previousData = Environment.GetEnvironmentVariable("PELTEDEX_DATA");
        /// <summary>
        /// Captured so Dispose can restore it after the player run.
        /// </summary>
        readonly SynchronizationContext _previousContext = SynchronizationContext.Current;

        public BenchTests()
        {
            Environment.SetEnvironmentVariable("PELTEDEX_DATA", _data);
        }

        public void Dispose()
        {
            PlayerLoop.Quit();
            SynchronizationContext.SetSynchronizationContext(_previousContext);
            Environment.SetEnvironmentVariable("PELTEDEX_DATA", _previousData);
            if (Directory.Exists(_data))
            {
                Directory.Delete(_data, true);
            }
        }

        [Fact]
        public void The_asset_stage_builds_every_catalogued_actor_and_plays_their_gestures()
        {
            Startup.Run("AssetTestStage");
            // Counts the catalogue keys with the character, monster and NPC prefixes; the stage
            // should print one world line per actor.
            int actors = ArtCatalog.Entries.Keys.Count(key => key.StartsWith("chr_") || key.StartsWith("mon_") || key.StartsWith("npc_"));
            Frames(() => Commands.World().Count == actors);
            Assert.Equal(actors, Commands.World().Count);
            // The first actor starts at its rest position (0, 1, 0).
            Assert.Contains("chr_chevalier (0, 1, 0)", Commands.World()[0]);

            // The first gesture (an attack) comes after secondsPerAnimation and moves the model off its rest pose.
            Frames(() => !Commands.World()[0].Contains("(0, 1, 0)"));
            Assert.DoesNotContain("(0, 1, 0)", Commands.World()[0]);
        }

        [Fact]
        public void The_bestiary_keeps_walking_across_a_zone_switch_turns_and_cycles_the_effects_level()
        {
            Startup.Run("BestiaryTestStage");
            Type("GUI Toggle: Prairie [x]");
            Assert.Contains("GUI Label: gloutine", Commands.Displayed());

            Type("GUI Toggle: Marche [x]", "click Marche");
            Type("GUI Label: braisillon", "click Sylve et Marais");
            bool walking = false;
            // A monster counts as walking once its line no longer has 1 as the middle coordinate.
            Frames(() => walking = Commands.World().Exists(line => line.StartsWith("mon_braisillon (") && !line.Contains(", 1, ")));
            Assert.True(walking, "the new zone's monsters walk");
            Assert.Contains("GUI Toggle: Sylve et Marais [x]", Commands.Displayed());
            Assert.DoesNotContain("GUI Label: gloutine", Commands.Displayed());

            Type("GUI Toggle: Tourner [x]", "click Tourner");
            // The effects button shows the current level, and clicking it moves to the level Next
            // returns.
            string next = EffectsQuality.Label(EffectsQuality.Next(EffectsQuality.Level));
            Type("GUI Button: Effets : " + next, "click Effets : " + EffectsQuality.Label(EffectsQuality.Level));
        }

        [Fact]
        public void The_spell_stage_lists_its_recipes_and_plays_one_then_all()
        {
            Startup.Run("SpellVfxTestStage");
            // The header lists four recipes and no last cast yet.
            Type("GUI Label: Effets de sorts — 4 fiches. Dernier : —");
            int before = Commands.World().Count;

            Type("GUI Label: Effets de sorts — 4 fiches. Dernier : 2 · Flèche vive", "click 2 · Flèche vive  (projectile, R)");
            Assert.True(Commands.World().Count > before, "the cast adds its effect objects");
            // Play all switches the button to its busy label.
            Type("GUI Button: En cours…", "click Tout jouer");
        }

        [Fact]
        public void The_interface_gallery_reports_the_scale_follows_its_settings_and_captures_the_screen()
        {
            Startup.Run("InterfaceGallery");
            // The first label reports the scale for a 1920x1080 screen from the current factor and
            // the auto floor.
            Type("Label InterfaceGallery/0/0: " + InterfaceGallery.Report(1920, 1080, UiScale.Factor, UiScale.AutoFloor));

            float factor = UiScale.Factor;
            // This control changes the UI scale factor, which the report then reflects.
            Commands.Run("click InterfaceGallery/0/2/1", out _);
            Assert.NotEqual(factor, UiScale.Factor);
            Type("Label InterfaceGallery/0/0: " + InterfaceGallery.Report(1920, 1080, UiScale.Factor, UiScale.AutoFloor));
            Type("Button InterfaceGallery/0/2/3: Capture", "click InterfaceGallery/0/2/3");
            // Exactly one capture is written under captures in the data folder, as a png named
            // with the resolution.
            string capture = Assert.Single(Directory.GetFiles(Path.Combine(_data, "captures"), "galerie-1920x1080-*.png"));
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(capture).Take(4));
        }
    }
}
