/*
 * Drives the inventory, mount, stats, spell, quest, map and renown windows through typed commands.
 * Each test first enters the world with a new character through the PlayerTest helpers. Shows
 * waits for a displayed line to appear or to vanish. Restart quits and boots again on the same
 * data folder, which tests that the spell bar and the discovered maps persist.
 */
using System;
using Peltedex.Client.Core;
using Peltedex.Client.Gameplay;
using Peltedex.Player;
using Peltedex.Stubs.GameServer;
using UnityEngine;
using Xunit;

namespace Peltedex.Client.Tests.Start
{
    /// <summary>The character windows' jobs, typed into the player against the server stand-in.</summary>
    public sealed class CharacterWindowTests : PlayerTest
    {
        /// <summary>Runs the commands, then frames until a displayed line ends with the text.</summary>
        static void Shows(string end, bool shown, params string[] commands)
        {
            Run(commands);
            // Frames stops as soon as the line's presence matches the wanted value, or after its
            // default 5 seconds, so the assert below reports the outcome either way.
            Frames(() => Commands.Displayed().Exists(line => line.EndsWith(end)) == shown);
            Assert.Equal(shown, Commands.Displayed().Exists(line => line.EndsWith(end)));
        }

        /// <summary>Quits the player and starts it again on the same saved data, back in the world.</summary>
        static void Restart()
        {
            PlayerLoop.Quit();
            // The data folder is unchanged, so the saved session takes boot straight to character
            // select rather than to Login.
            Start(AppState.CharacterSelect);
            Type("Label hud-name: Ondine", "click play");
        }

        [Fact]
        public void Inventory_equips_and_unequips_eats_destroys_after_confirming_and_tells_refusals()
        {
            EnterWorld();
            Type("Label tooltip-title: Pain de seigle ×5", "key I", "hover inv-bag/0");
            Type("Label inv-gear: +10 Vitalité\n+2 Force\n+2 Sagesse", "click icon#4", "click inv-equip");
            Type("Label stats-rows/0/1: 20", "key C");
            Type("Label inv-gear: +2 Force", "key I", "click inv-equip");
            Type("Label hud-toast: Ton niveau est trop bas pour cet objet.", "click icon#5", "click inv-equip");
            // Gets the server's own Character object through a ticket, so its HP can be lowered
            // without going through the client.
            State.TryIssueTicket(1, 1, out string ticket, out _, out _);
            State.TryRedeemTicket(ticket, out Character character, out _);
            // Lowering HP below the maximum lets the next step's eating show up as a change in the
            // HUD's HP line.
            lock (State.Sync) character.Hp = 20;
            Type("Label hud-hp-text: PV 45 / 50", "click icon#2", "click inv-use");
            // The first destroy click only turns the button into a confirmation. The second click,
            // in the next step, destroys the item, and the stack in bag slot 1 then shows ×2.
            Type("Button inv-destroy: Confirmer ?", "click icon#3", "click inv-destroy");
            Type("Label inv-bag/1/1: ×2", "click inv-destroy");
        }

        [Fact]
        public void The_mount_is_ridden_from_the_inventory_and_left_with_its_key()
        {
            EnterWorld();
            // Before any mount is equipped, the Ctrl+L key only draws this refusal toast.
            Type("Label hud-toast: Cet objet n'est plus dans ton sac.", "key Ctrl+L");
            Type("Button inv-mount-toggle: Monter", "key I", "click icon#6", "click inv-equip");
            Type("Button inv-mount-toggle: Descendre", "click inv-mount-toggle");
            // While riding, the world listing holds an object whose name starts with
            // MonturePlaceholder.
            Assert.Contains(Commands.World(), line => line.StartsWith("MonturePlaceholder"));
            Type("Button inv-mount-toggle: Monter", "key Ctrl+L");
        }

        [Fact]
        public void Stats_spend_points_at_their_cost_until_none_is_left_and_the_window_closes_with_escape()
        {
            EnterWorld();
            Type("Label stats-points: 5 points à répartir", "key C");
            // Worked costs: points start at 5. Row 1 costs one point and goes to 13, row 5 takes
            // the count from 4 to 1, and row 0 spends the last point.
            Type("Label stats-rows/1/1: 13", "click stats-rows/1/2");
            Type("Label stats-points: 1 point à répartir", "click stats-rows/5/2");
            Type("Label stats-points: Aucun point à répartir.", "click stats-rows/0/2");
            // With no points left, the +1 buttons turn disabled.
            Assert.Contains("Button stats-rows/0/2: +1 (disabled)", Commands.Displayed());
            Shows("win-stats", false, "key Escape");
        }

        [Fact]
        public void The_spell_bar_order_is_kept_for_the_character_across_a_restart()
        {
            EnterWorld();
            Type("Label spells-list/4/1/0/0: Cri de défi", "key S");
            Type("Label spells-list/3/2/0: 2", "click spells-list/3/2/2");
            Restart();
            // The same label reads 2 after the restart, so the order set at the previous step was
            // saved for this character.
            Type("Label spells-list/3/2/0: 2", "key S");
        }

        [Fact]
        public void Tracking_a_quest_moves_the_guide_and_untracking_it_moves_it_back()
        {
            EnterWorld();
            // Accepts quests with the WorldActTests helper, so the journal has a quest to track.
            WorldActTests.TakeMaellesQuests();
            Type("Label quests-list/3: Brins d'aubépine (niv. 1)", "key J");
            Shows("Ta quête passe par ici", true, "click quest-flag-q04");
            // The same flag click turns tracking off, and the guide line must then vanish.
            Shows("Ta quête passe par ici", false, "click quest-flag-q04");
        }

        [Fact]
        public void The_map_shows_both_tabs_and_keeps_the_discovered_maps_across_a_restart()
        {
            EnterWorld();
            Type("Label map-legend: Blanc : toi · Bleu : PNJ · Rouge : monstres · Ambre : sortie · Bleu sombre : eau ou obstacle bas", "key M");
            Type("Label map-name: Carte du monde", "click map-tab-world");
            Shows("win-map", false, "key Escape");
            // A fixed screen position is clicked, and the wait below allows 10 seconds for the HUD
            // map to read Bois d'Aubépine.
            Commands.Run("pointer 1408 809", out _);
            Commands.Run("mouse left", out _);
            Frames(() => Commands.Displayed().Contains("Label hud-map: Bois d'Aubépine"), 10);
            Restart();
            Type("Label hud-map: Bois d'Aubépine");
            // Discovered maps are kept in PlayerPrefs under MapDiscovery.KeyFor(1), as a list
            // joined by semicolons; after this visit the list holds both maps.
            Assert.Equal("bois;prairie", PlayerPrefs.GetString(MapDiscovery.KeyFor(1), string.Empty));
        }

        [Fact]
        public void Wearing_a_renown_shows_its_glow_and_its_banner()
        {
            EnterWorld();
            Type("Button rn-body/1/2/0: Arborer", "click btn-renown");
            // Wearing a renown names it in the subtitle with its mastery. The line after waits for
            // its banner.
            Type("Label rn-subtitle: Lueur arborée : Frappe du bouclier · Maîtrise 22 (40,0 %)", "click rn-body/1/2/0");
            Type("Label fx-quest-title: Frappe du bouclier");
        }
    }
}
