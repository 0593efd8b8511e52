/*
 * Plays a fight in the prairie: the knight walks onto the rabbits, forfeits, then walks back and
 * wins over two turns. Ground cells are turned into pointer commands with PointerOn. Music reads
 * which looping audio sources are playing, to check the zone and combat themes. Logged searches
 * the combat log by content, not by row.
 */
using System.Linq;
using Peltedex.Player;
using UnityEngine;
using Xunit;

namespace Peltedex.Client.Tests.Start
{
    /// <summary>The fight job, typed into the player: the rabbits of the prairie, forfeited once, then beaten.</summary>
    public sealed class FightTests : PlayerTest
    {
        /// <summary>The pointer command onto a ground cell, at the screen position that show world gives it now.</summary>
        static string At(int x, int y) => PointerOn($"Sol {x},{y}");

        static void Walk(int x, int y, string expected)
        {
            // Clicking a cell walks the character there. The wait allows 15 seconds, since
            // reaching the group and starting the fight takes a walk.
            Run(At(x, y), "mouse left");
            Frames(() => Commands.Displayed().Contains(expected), 15);
            Assert.Contains(expected, Commands.Displayed());
        }

        /// <summary>Frames until the music sources that play hold that one theme (a cross-fade plays two), then checks it.</summary>
        static void Music(string theme)
        {
            // This local function is evaluated again on every frame. During a cross-fade it
            // returns two clip names, so the match with one theme holds only once the old theme
            // stops.
            string[] Playing() => PlayerLoop.Objects.Select(go => go.GetComponent<AudioSource>())
                .Where(source => source != null && source.loop && source.isPlaying).Select(source => source.clip.name).ToArray();
            Frames(() => Playing().SequenceEqual(new[] { theme }));
            Assert.Equal(new[] { theme }, Playing());
        }

        /// <summary>
        /// Log rows are numbered paths, so a message is found by its prefix and its text wherever
        /// it sits.
        /// </summary>
        static bool Logged(string text) => Commands.Displayed().Exists(line => line.StartsWith("Label combat-log/") && line.Contains(text));

        [Fact]
        public void The_rabbits_are_fought_forfeited_once_then_beaten()
        {
            const string Victory = "Label combat-result-title: Victoire !";
            EnterWorld();
            Walk(9, 7, "Label combat-order/2/2: Lapin des sau…");
            Music("music.combat");
            Type("Button combat-ready: Fin de tour", "click combat-ready");
            Type("Label tooltip-title: Cri de défi · rang 1", "hover combat-spells/1");
            Type("Label combat-ap-text: 4", "key 2"); // on the knight himself
            // Forfeit is clicked twice before the defeat result shows.
            Type("Label combat-result-title: Défaite…", "click combat-forfeit", "click combat-forfeit");
            Assert.Contains(Commands.Displayed(), line => line.StartsWith("Label combat-result-text: Tu es ramené au point de départ (prairie)."));
            Run("click combat-result-close");
            // After the result closes, the test waits for the rabbit group's name label to show
            // again on the prairie.
            Frames(() => Commands.Displayed().Exists(line => line.EndsWith("Lapin des saules niv. 2")));
            Assert.Contains("Label hud-map: Prairie des Saules", Commands.Displayed());
            Music("music.prairie");

            Walk(9, 7, "Button combat-ready: Prêt");
            // While the button still reads Prêt, cell (4,4) is clicked before readying. Fin de
            // tour then shows that the fight has begun.
            Type("Button combat-ready: Fin de tour", At(4, 4), "mouse left", "click combat-ready");
            Type("Label combat-mp-text: 1", At(5, 5), "mouse left");
            // Spell 1 aimed at (10,8) is out of range, so only the toast appears, and the AP stay
            // unchanged for the cast at the next step.
            Type("Label combat-toast: Hors de portée : vise une case bleue (clic droit pour annuler).", "key 1", At(10, 8), "mouse left");
            Type("Label combat-ap-text: 3", At(9, 5), "mouse left");
            Assert.True(Logged("Lapin des saules perd"));
            // A second cast at the same cell spends the last AP and defeats the rabbit named in
            // the log.
            Type("Label combat-ap-text: 0", "key 1", At(9, 5), "mouse left");
            Assert.True(Logged("Lapin des saules est vaincu."));

            Run("click combat-ready");
            // Ending the turn lets the rabbits act. The player's second turn starts with 6 AP and
            // 3 MP.
            Frames(() => Logged("Tour 2 : à toi (6 PA, 3 PM)."));
            Assert.True(Logged("Tour 1 : Lapin des saules.") && Logged("Lapin des saules se déplace de 3 cases."));
            Type("Label combat-mp-text: 2", At(6, 5), "mouse left");
            Run("key 1", At(10, 5), "mouse left");
            // The cast at (10,5) may or may not finish the fight. If the AP read 3 instead of the
            // victory title, one more cast is made. Both cases end at the victory.
            Frames(() => Commands.Displayed().Contains("Label combat-ap-text: 3") || Commands.Displayed().Contains(Victory));
            if (Commands.Displayed().Contains("Label combat-ap-text: 3"))
                Type(Victory, "key 1", At(10, 5), "mouse left");
            Frames(() => Commands.Displayed().Contains(Victory));
            Assert.Contains(Victory, Commands.Displayed());
            Assert.Contains("Label hud-level: 2", Commands.Displayed());
            Assert.Contains("Label fx-level: Niveau 2", Commands.Displayed()); // the level-up celebration
            // After the victory, no rabbit group label is left on the map.
            Assert.DoesNotContain(Commands.Displayed(), line => line.Contains("Lapin des saules niv."));
        }
    }
}
