/*
 * Drives the client as a player would through NPC services and activities: each test enters the
 * world, then mixes clicks on world cells with UI commands and checks the lines on screen.
 * ClickCell turns a cell into screen coordinates by reading them from the world listing. Walk
 * waits until a walk's result is shown. Open chains both to reach an NPC and pick its first
 * dialogue choice. Several tests reach the Bois d'Aubépine map by walking to cell (11, 4) first.
 */
using System;
using System.Globalization;
using Peltedex.Player;
using Xunit;

namespace Peltedex.Client.Tests.Start
{
    /// <summary>The NPC services and activities, played through the player's clicks against the server stand-in.</summary>
    public sealed class ServiceTests : PlayerTest
    {
        /// <summary>Clicks the world at a cell: what stands on it (an NPC's marker) or else its ground.</summary>
        static void ClickCell(int x, int y)
        {
            // The prefix uses the cell's centre, so cell (1, 3) looks for "Repère (1.5, 0.02, 3.5)
            // screen ". Invariant formatting keeps the decimal point a dot whatever the culture.
            string marker = FormattableString.Invariant($"Repère ({x + 0.5}, 0.02, {y + 0.5}) screen ");
            string ground = FormattableString.Invariant($"Sol {x},{y} (");
            // A marker is preferred over the ground. A ground line counts only when it carries
            // screen coordinates, and if neither line is listed the assert below fails the test.
            string line = Commands.World().Find(l => l.StartsWith(marker)) ?? Commands.World().Find(l => l.StartsWith(ground) && l.Contains(" screen "));
            Assert.NotNull(line);
            // The coordinates follow the last " screen " (eight characters); the first two
            // space-separated values are the x and y the pointer is moved to.
            string[] screen = line.Substring(line.LastIndexOf(" screen ", StringComparison.Ordinal) + 8).Split(' ');
            Commands.Run("pointer " + screen[0] + " " + screen[1], out _);
            Commands.Run("mouse left", out _);
        }

        /// <summary>Clicks a cell, then frames until the screen shows the line (a walk takes a few seconds).</summary>
        static void Walk(int x, int y, string expected)
        {
            ClickCell(x, y);
            // The game keeps running frames until the line is displayed or the span of 15 runs
            // out; the assert then reports a walk that never got there.
            Frames(() => Commands.Displayed().Contains(expected), 15);
            Assert.Contains(expected, Commands.Displayed());
        }

        /// <summary>Walks near the NPC standing at (x, y), talks to it and opens its service.</summary>
        static void Open((int X, int Y) near, int x, int y, string service, string window)
        {
            string marker = FormattableString.Invariant($"Repère ({near.X + 0.5}, 0.02, {near.Y + 0.5})");
            ClickCell(near.X, near.Y);
            // Waits for the world to list a marker on the nearby cell before going on.
            Frames(() => Commands.World().Exists(line => line.StartsWith(marker)), 15);
            // The predicate never holds, so this just runs frames for half a unit as a pause.
            Frames(() => false, 0.5);
            // Clicking the NPC's own cell starts the dialogue. The service must be its first
            // choice, which is then clicked to open the window.
            Walk(x, y, "Button dlg-choices/1: " + service);
            Type(window, "click dlg-choices/1");
        }

        [Fact]
        public void Merchant_buys_sells_and_tells_what_the_purse_lacks()
        {
            EnterWorld();
            // Lacking 30 for a 150 sword means the purse starts at 120, so that row's buy button
            // is disabled.
            Open((1, 5), 1, 3, "Voir les marchandises", "Label shop-list/2/0: Épée de fer [Rare] — 150 Flouz · il te manque 30 Flouz");
            Assert.Contains("Button shop-list/2/1: Acheter (disabled)", Commands.Displayed());
            // Buying the first row takes the purse from 120 to 110. Selling the first bread row
            // then brings it to 115.
            Type("Label shop-flouz: 110 Flouz", "click shop-list/0/1");
            Type("Label shop-list/0/0: Pain de seigle ×6", "click shop-tab-sell");
            Type("Label shop-flouz: 115 Flouz", "click shop-list/0/1");
        }

        [Fact]
        public void A_spiral_run_wounds_and_the_healer_heals_for_a_price()
        {
            EnterWorld();
            Type("Button sp-body/4/0: Se téléporter au Parvis", "click btn-spiral");
            Type("Button sp-body/4/0: Entrer (1 clé)", "click sp-body/4/0");
            Type("Label sp-body/2: Étage 2 (prochain)", "click sp-body/4/0");
            Type("Label sp-body/9: Sève vive — Rend 5 points de vie par tour.", "click sp-body/6");
            // Closing the run's summary: one run, best floor 2, two keys left.
            Type("Label sp-subtitle: Clés : 2   ·   Meilleur étage : 2   ·   Parties : 1", "click sp-body/10");
            // The run leaves 32 of 50 HP. The healer prices the missing HP at 30 Flouz, taking the
            // purse from 150 to 120.
            Assert.Contains("Label hud-hp-text: PV 32 / 50", Commands.Displayed());
            Assert.Contains("Label hud-flouz: 150 Flouz", Commands.Displayed());
            Commands.Run("click sp-close", out _);
            Open((3, 3), 3, 1, "Me faire soigner", "Label shop-heal-text: 32 / 50 PV. Soin complet : 30 Flouz.");
            Type("Label hud-hp-text: PV 50 / 50", "click shop-heal-button");
            Assert.Contains("Label hud-flouz: 120 Flouz", Commands.Displayed());
        }

        [Fact]
        public void A_spell_variant_chosen_is_changed_and_the_points_reset_at_the_master()
        {
            EnterWorld();
            Type("Button spells-list/3/1/5/1/1: Choisir", "click btn-spells");
            Type("Label hud-toast: Variante de sort changée.", "click spells-list/3/1/5/1/1");
            Commands.Run("click spells-close", out _);
            Type("Button stats-rows/1/3: +5", "click btn-stats");
            // Spending the +5 leaves no points, and the master's reset has to give them back.
            Type("Label stats-points: Aucun point à répartir.", "click stats-rows/1/3");
            Commands.Run("click stats-close", out _);
            Open((5, 8), 6, 8, "Réinitialiser mes caractéristiques", "Button shop-variants/1/1: → Étendue (40 Flouz)");
            Type("Label shop-variants/1/0: Frappe du bouclier, rang 1 : Étendue", "click shop-variants/1/1");
            // The reset button takes two clicks: the first only asks for confirmation.
            Type("Button shop-heal-button: Confirmer la réinitialisation", "click shop-heal-button");
            Type("Label hud-toast: Caractéristiques réinitialisées : tes points sont à répartir.", "click shop-heal-button");
            Assert.Contains("Label hud-flouz: 30 Flouz", Commands.Displayed());
            // After the reset the row reads 12 and the 5 points are back to spend.
            Type("Label stats-rows/1/1: 12", "click btn-stats");
            Assert.Contains("Label stats-points: 5 points à répartir", Commands.Displayed());
        }

        [Fact]
        public void Workshop_crafts_from_the_bag_the_notebook_counts_it_then_the_bark_is_short_and_a_challenge_is_rerolled()
        {
            EnterWorld();
            Walk(11, 4, "Label hud-map: Bois d'Aubépine");
            Open((2, 3), 2, 1, "Utiliser l'atelier", "Label ws-list/0/0/1/0: Écorce de saule 3/2");
            // Crafting takes 2 of the 3 barks, leaving 1 of 2. The recipe can then no longer be
            // made, and filtering to craftable recipes shows none.
            Type("Label ws-list/0/0/1/0: Écorce de saule 1/2", "click ws-list/0/1");
            Assert.Contains("Button ws-list/0/1: Fabriquer (disabled)", Commands.Displayed());
            Assert.Contains("Label ws-profession: Bûcheron · niveau 1 — 10 / 50 XP", Commands.Displayed());
            Type("Label ws-empty: Aucune recette fabricable avec le contenu de ton sac.", "click ws-only-craftable");
            // The craft completes the notebook challenge, shown as 1 / 1 with its reward.
            Type("Label nb-body/4/0/1: 1 / 1   ·   +20 Flouz, +30 XP", "click ws-close", "click btn-notebook");
            Type("Label nb-body/5/0/1: 0 / 1   ·   +10 Flouz, +15 XP", "click nb-body/5/1"); // the spare challenge's own reward
        }

        [Fact]
        public void Auction_lists_an_item_finds_it_with_a_search_and_withdraws_it()
        {
            EnterWorld();
            Walk(11, 4, "Label hud-map: Bois d'Aubépine");
            Open((9, 2), 9, 1, "Consulter l'hôtel des ventes", "Label ah-count: Aucune annonce");
            Type("Label ah-form-item: En vente : Écorce de saule ×3", "click ah-tab-sell", "click ah-list/1");
            Type("Label ah-list/0/1/1: En vente · à l'unité", "type ah-form-price 30", "click ah-form-submit");
            // The search "ecorce", typed without the accent, still finds the player's own listing.
            // Choosing category 1 then hides it.
            Type("Label ah-list/0/4/0: Ton annonce", "click ah-tab-browse", "type ah-search ecorce");
            Type("Label ah-list/0: Aucune annonce pour ces filtres. Essaie un autre rayon ou un autre mot.", "click ah-cats/1");
            Type("Button ah-list/0/4/0: Retirer", "click ah-tab-mine");
            // Withdrawing returns the three barks, so the sell tab lists them again.
            Type("Label hud-toast: Annonce retirée : l'objet revient dans ton sac.", "click ah-list/0/4/0");
            Type("Button ah-list/1: Écorce de saule ×3", "click ah-tab-sell");
        }

        [Fact]
        public void The_floor_puzzle_opens_its_gate_when_the_echo_is_played_back()
        {
            EnterWorld();
            Walk(11, 4, "Label hud-map: Bois d'Aubépine");
            Walk(5, 9, "Label hud-map: Salle des Échos");
            // A wrong tile, (8, 4), right after the first correct one resets the sequence, and the
            // gate at (5, 9) stays shut.
            Walk(5, 5, "Label hud-toast: Dalle médiane sonne juste (1/3).");
            Walk(8, 4, "Label hud-toast: Fausse note : les dalles s'éteignent.");
            Walk(5, 9, "Label hud-toast: La herse est baissée : rejoue l'écho pour l'ouvrir.");
            // Replaying the echo in order, (5, 5), (2, 4) and then (8, 4), lifts the gate. Cell
            // (5, 9) then leads on to the next map.
            Walk(5, 5, "Label hud-toast: Dalle médiane sonne juste (1/3).");
            Walk(2, 4, "Label hud-toast: Dalle grave sonne juste (2/3).");
            Walk(8, 4, "Label hud-toast: La herse se lève : le passage est ouvert !");
            Walk(5, 9, "Label hud-map: Prairie des Saules");
        }
    }
}
