/*
 * Drives the login, account, character list, world exit, credits and class backdrop screens
 * through typed commands. Each test starts on an empty data folder from the base class. This
 * class's Register first makes two failed submits, a mismatched confirmation and then an empty
 * password, before it succeeds on a list with zero characters. The backdrop test calls the base
 * class's Register, which succeeds at once.
 */
using System;
using Peltedex.Client.Core;
using Peltedex.Player;
using UnityEngine;
using Xunit;

namespace Peltedex.Client.Tests.Start
{
    /// <summary>The menu jobs, typed into the player as a person would, against the server stand-in on the development port.</summary>
    public sealed class MenuTests : PlayerTest
    {
        static void Register()
        {
            // There is no saved session yet, so boot must stop at Login.
            Start(AppState.Login);
            Type("Label error: Les deux mots de passe ne correspondent pas.",
                "click toggle-mode", "type email ana@exemple.fr", "type password motdepasse1", "type password-confirm autre-chose1", "click submit");
            // Typing into the password field with no text leaves it empty, so the submit is
            // refused as missing.
            Type("Label error: Le mot de passe est obligatoire.", "type password", "click submit");
            Type("Label account: 0 personnages", "type password motdepasse1", "type password-confirm motdepasse1", "click submit");
        }

        [Fact]
        public void Register_logout_and_login_with_the_server_messages()
        {
            Register();
            // Logging out returns to the login screen, which shows the environment label.
            Type("Label env: Développement", "click logout");
            Type("Label error: Adresse e-mail ou mot de passe incorrect.", "type password mauvais", "click submit");
            // Pressing Enter submits like the submit button.
            Type("Label account: 0 personnages", "type password motdepasse1", "key Enter");
            Assert.Equal(AppState.CharacterSelect, GameApp.Instance.State.Current);
        }

        [Fact]
        public void Characters_are_created_refused_deleted_and_played()
        {
            Register();
            Type("Label class-list/1/1: Archer", "click new-character");
            Type("Label card-class: Archer", "type character-name Ondine", "click class-list/1/1", "click appearance-list/1/3", "click create");
            // A second character with a name already taken is refused with the server's message.
            Type("Label error: Ce nom est déjà pris.", "click new-character", "type character-name Ondine", "click class-list/3/1", "click create");
            Type("Label card-class#2: Sorcier", "type character-name Bastien", "click create");
            // card-name#2 is the second card. The first delete click only asks for confirmation,
            // and the next step confirms it, leaving 1 character.
            Type("Button delete: Confirmer ?", "click card-name#2", "click delete");
            Type("Label account: 1 personnage", "click delete");
            Type("Label hud-name: Ondine", "click play");
            Assert.Equal(AppState.World, GameApp.Instance.State.Current);
        }

        [Fact]
        public void The_world_shows_the_hud_and_is_left_for_the_character_list_then_played_again()
        {
            Register();
            Type("Label card-name: Ondine", "click new-character", "type character-name Ondine", "click create");
            Type("Label hud-hp-text: PV 50 / 50", "click play");
            // The ping line appears only after some frames in the world, so the test waits for it
            // before checking the HUD.
            Frames(() => Commands.Displayed().Exists(line => line.StartsWith("Label hud-net: Ping : ")));
            Assert.Contains("Label hud-map: Prairie des Saules", Commands.Displayed());
            Assert.Contains(Commands.Displayed(), line => line.StartsWith("Label hud-net: Ping : "));
            // Leaving from the settings window goes back to the character list, where the preview
            // names the character.
            Type("Label preview-name: Ondine", "click btn-settings", "click settings-leave");
            Assert.Equal(AppState.CharacterSelect, GameApp.Instance.State.Current);
            Type("Label hud-name: Ondine", "click play");
        }

        [Fact]
        public void A_saved_session_is_restored_at_boot_and_the_credits_open_and_close()
        {
            Register();
            PlayerLoop.Quit();
            // The session saved by Register is restored at the next boot, so Start expects
            // character select instead of Login.
            Start(AppState.CharacterSelect);
            Type("Label account: 0 personnages");
            Type("Label env: Développement", "click logout");
            Type("Button credits-overlay/0/2: Fermer", "click credits");
            Commands.Run("key Escape", out _);
            // Escape closes the credits overlay. The test waits until no line of it is displayed.
            Frames(() => !Commands.Displayed().Exists(line => line.StartsWith("VisualElement credits-overlay")));
            Assert.DoesNotContain("VisualElement credits-overlay", Commands.Displayed());
            Type("Label notice: En développement, la page « Mon compte » n'existe que sur le serveur en ligne. Demande un code dans le panneau de contrôle.", "click forgot");
        }

        [Fact]
        public void The_backdrop_shows_the_character_of_the_selected_class_card()
        {
            // Called through PlayerTest because an unqualified Register() here resolves to this
            // class's version with its failed submits.
            PlayerTest.Register();
            Type("Label class-list/3/1: Sorcier", "click new-character");
            // Before any class is clicked, the backdrop holds chr_chevalier.
            Frames(() => Commands.World().Exists(line => line.StartsWith("chr_chevalier (")));
            Assert.Contains(Commands.World(), line => line.StartsWith("chr_chevalier ("));
            Commands.Run("click class-list/3/1", out _);
            Frames(() => Commands.World().Exists(line => line.StartsWith("chr_sorcier (")));
            Assert.DoesNotContain(Commands.World(), line => line.StartsWith("chr_chevalier ("));
            Assert.Contains(Commands.World(), line => line.StartsWith("chr_sorcier ("));
        }
    }
}
