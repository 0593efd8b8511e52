/*
 * Checks the settings, the feedback form, the onboarding prologue and tips, photo mode and the
 * cursor in the world. Music() takes the first looping audio source that is playing. Restart quits
 * and boots again on the same data folder, enters the world and lets a second of frames run. The
 * settings test reads the saved playerprefs.json after a restart, then reopens the window to see
 * the same values shown.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Peltedex.Client.Core;
using Peltedex.Client.Gameplay;
using Peltedex.Client.Gameplay.Audio;
using Peltedex.Player;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Peltedex.Client.Tests.Start
{
    /// <summary>The settings, the feedback form, the tips, the photo mode and the cursor, played against the server stand-in.</summary>
    public sealed class SettingsTests : PlayerTest
    {
        static AudioSource Music() =>
            PlayerLoop.Objects.Select(go => go.GetComponent<AudioSource>()).First(source => source != null && source.loop && source.isPlaying);

        static void Restart()
        {
            PlayerLoop.Quit();
            Start(AppState.CharacterSelect);
            Type("Label quest-tracker/0: Prochaine quête principale : niveau 3", "click play"); // the quest log is in
            // One second of frames runs so the world is in place before the assertions.
            Frames(() => false, 1);
        }

        [Fact]
        public void Settings_are_applied_and_kept_across_a_restart()
        {
            EnterWorld();
            // Half a second of frames lets the zone's music start before its clip is read.
            Frames(() => false, 0.5);
            Assert.Equal("music.prairie", Music().clip.name);
            Type("Label settings-volume-music-value: 30 %", "click btn-settings", "type settings-volume-music 0.3");
            Frames(() => false, 2); // the zone music's fade-in
            Assert.Equal(AudioVolume.MusicGain(1f), Music().volume, 4);
            Type("Label settings-ui-value: 105 %", "click settings-ui-larger");
            // The larger UI scale shows in the panel settings' reference resolution.
            Assert.Equal(new Vector2Int(1829, 1029), PlayerLoop.Objects.Select(go => go.GetComponent<UIDocument>()).First(d => d != null).panelSettings.referenceResolution);
            Type("Label settings-fx-value: Réduits", "click settings-fx-next");
            Type("Label settings-motion-value: Coupés", "click settings-motion-next");
            // Motion set to Coupés adds the ui-still class to the HUD's root.
            Assert.True(PlayerLoop.Objects.Select(go => go.GetComponent<WorldHud>()).First(hud => hud != null).Root.ClassListContains("ui-still"));
            Restart();
            JObject saved = JObject.Parse(File.ReadAllText(Path.Combine(Application.persistentDataPath, "playerprefs.json")));
            // The saved file holds the music at 0.3 and the UI scale at 1.05. Motion Coupés is
            // saved as 0 and effects Réduits as 1.
            Assert.Equal(0.3, (double)saved["peltedex.audio.music"], 4);
            Assert.Equal(1.05, (double)saved["peltedex.ui.scale"], 4);
            Assert.Equal(0, (int)saved["peltedex.ui.motion"]);
            Assert.Equal(1, (int)saved["peltedex.effects"]);
            Type("Label settings-fx-value: Réduits", "click btn-settings");
            // The values shown after the restart match the ones chosen before it.
            Assert.Contains("Label settings-volume-music-value: 30 %", Commands.Displayed());
            Assert.Contains("Label settings-ui-value: 105 %", Commands.Displayed());
            Assert.Contains("Label settings-motion-value: Coupés", Commands.Displayed());
        }

        [Fact]
        public void Feedback_is_refused_too_short_accepted_then_throttled()
        {
            EnterWorld();
            // A two-word message is refused as too short.
            Type("Label fb-status: Ton message est trop court.", "key F8", "type fb-text Bug court", "click fb-send");
            Type("Label fb-status: Merci ! Le bug est noté, avec ta position et ta quête.", "type fb-text La porte du moulin reste fermée.", "click fb-send");
            // A second message sent soon after, here through the settings entry and as an idea, is
            // throttled with a 30-second wait.
            Type("Label fb-status: Un message vient de partir : réessaie dans 30 s.",
                "click fb-close", "click btn-settings", "click settings-feedback", "click fb-kind-idea", "type fb-text Une carte plus grande serait pratique.", "click fb-send");
        }

        [Fact]
        public void A_new_characters_prologue_and_tip_are_dismissed_for_good()
        {
            EnterWorld();
            Type("Label onboarding-prologue/0/1: 1 / 3");
            // The prologue starts on page 1 of 3. Its button closes it and brings up the first
            // tip.
            Type("Label onboarding-tip/0: Se déplacer", "click onboarding-prologue/0/2/0");
            Assert.DoesNotContain(Commands.Displayed(), line => line.StartsWith("VisualElement onboarding-prologue"));
            Commands.Run("click onboarding-tip/2/1", out _);
            Restart();
            // After dismissing the tip and restarting, no onboarding element is displayed, so both
            // dismissals were saved.
            Assert.DoesNotContain(Commands.Displayed(), line => line.StartsWith("VisualElement onboarding-"));
        }

        [Fact]
        public void Photo_mode_captures_a_picture_of_twice_the_screen_and_its_hint_goes_when_it_is_left()
        {
            EnterWorld();
            // F10 enters photo mode and F12 captures.
            Commands.Run("key F10", out _);
            Frames(() => false, 0.1);
            Commands.Run("key F12", out _);
            Frames(() => false, 0.1);
            string[] files = Directory.GetFiles(Path.Combine(Application.persistentDataPath, "Captures"), "peltedex-*.png");
            // Assert.Single fails unless exactly one capture was written.
            byte[] png = File.ReadAllBytes(Assert.Single(files));
            Assert.Equal(new byte[] { 0, 0, 15, 0, 0, 0, 8, 112 }, png.Skip(16).Take(8)); // 3840 x 2160
            Commands.Run("key F10", out _);
            Frames(() => false, 0.1);
            // Pressing F10 again leaves photo mode, and its hint label gets the photo-hint--gone
            // class.
            Assert.True(PlayerLoop.Objects.Select(go => go.GetComponent<WorldHud>()).First(hud => hud != null).Root.Q<Label>(className: "photo-hint").ClassListContains("photo-hint--gone"));
        }

        [Fact]
        public void The_cursor_changes_over_a_monster_group_and_an_exit()
        {
            EnterWorld();
            // The cell centres of (9,7), where the rabbit group stands, and (11,4), which leads to
            // Bois d'Aubépine, are projected to the screen with the main camera.
            foreach ((Vector3 cell, CursorKind kind) in new[] { (new Vector3(9.5f, 0f, 7.5f), CursorKind.Attack), (new Vector3(11.5f, 0f, 4.5f), CursorKind.Exit) })
            {
                Vector3 screen = Camera.main.WorldToScreenPoint(cell);
                // Pixel positions are rounded to whole numbers and formatted with the invariant
                // culture.
                Commands.Run(FormattableString.Invariant($"pointer {screen.x:0} {screen.y:0}"), out _);
                // Up to 2 seconds of frames run for the cursor to change kind.
                Frames(() => GameCursor.Current == kind, 2);
                Assert.Equal(kind, GameCursor.Current);
            }
        }
    }
}
