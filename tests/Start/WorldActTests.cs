using System;
using System.Linq;
using Peltedex.Player;
using UnityEngine;
using Xunit;

namespace Peltedex.Client.Tests.Start
{
    /// <summary>Acting in the world by pointer clicks: talking to Maëlle and gathering, against the zone stand-in.</summary>
    public sealed class WorldActTests : PlayerTest
    {
        /// <summary>The pointer commands that click what `show world` lists under that name (a cell: "Sol 6,2").</summary>
        internal static string[] Click(string name) => new[] { PointerOn(name), "mouse left" };

        /// <summary>Frames until the character's marker stands on the cell, then checks it stays there.</summary>
        static void StandsOn(int x, int y)
        {
            string marker = FormattableString.Invariant($"Repère ({x + 0.5}, 0.02, {y + 0.5})");
            Frames(() => Commands.World().Exists(line => line.StartsWith(marker)));
            Frames(() => false, 0.5);
            Assert.Contains(Commands.World(), line => line.StartsWith(marker));
        }

        /// <summary>Walks next to Maëlle and takes her quests: « Premiers pas », moved on by the first answer, then « Brins d'aubépine ».</summary>
        internal static void TakeMaellesQuests()
        {
            Run(Click("Sol 6,3"));
            StandsOn(6, 3);
            Type("Button dlg-choices/0: 1. Je vais t'aider à les retrouver.", Click("Sol 6,2"));
            Type("Button dlg-choices/0: 1. J'y vais.", "click dlg-choices/0");
            Type("Label quest-tracker/1/0/0: Brins d'aubépine", "click dlg-choices/0");
        }

        static void Toast(string start)
        {
            Frames(() => Commands.Displayed().Exists(line => line.StartsWith("Label hud-toast: " + start)));
            Assert.Contains(Commands.Displayed(), line => line.StartsWith("Label hud-toast: " + start));
        }

        [Fact]
        public void Maelle_refuses_from_far_talks_from_near_gives_her_quests_her_answer_moves_the_first_on_and_the_hawthorn_ends_the_second()
        {
            EnterWorld();
            Frames(() => Commands.Displayed().Exists(line => line.StartsWith("Label world-labels/") && line.EndsWith(": !")));
            Assert.Contains(Commands.Displayed(), line => line.StartsWith("Label world-labels/") && line.EndsWith(": !")); // a quest to give
            Assert.DoesNotContain(Commands.Displayed(), line => line.StartsWith("Label quest-tracker/0/0/0"));
            Type("Label hud-toast: Impossible d'approcher cette personne.", Click("Sol 6,2"));
            Run(Click("Sol 6,3"));
            StandsOn(6, 3);
            Type("Button dlg-choices/0: 1. Je vais t'aider à les retrouver.", Click("Sol 6,2"));
            StandsOn(6, 3); // a talk is no move
            Type("Label quest-tracker/0/0/1: Parler à Maëlle dans la Prairie des Saules");
            Type("Label fx-quest-title: Premiers pas"); // the new quest's banner
            Type("Label quest-tracker/0/0/1: Retrouver les moutons de Maëlle dans le Bois d'Aubépine", "click dlg-choices/0");
            Type("Label quest-tracker/1/0/0: Brins d'aubépine"); // given by her next line
            Frames(() => Commands.Displayed().Contains("Label fx-quest-kind: Étape accomplie"), 10); // after the first banner
            Assert.Contains("Label fx-quest-kind: Étape accomplie", Commands.Displayed());
            Assert.StartsWith("Label dlg-text: Merci ! Leurs traces partent vers l'est", Commands.Displayed().First(line => line.StartsWith("Label dlg-text")));
            Commands.Run("click dlg-close", out _);
            Frames(() => !Commands.Displayed().Exists(line => line.StartsWith("Label dlg-text")));
            Assert.DoesNotContain(Commands.Displayed(), line => line.StartsWith("Label dlg-text"));
            Type("Label dlg-text: Alors, tu as vu mes moutons ? Ils sont partis vers le Bois d'Aubépine, à l'est.", Click("Sol 6,2"));

            Type("Label onboarding-tip/0: Ta quête", "click dlg-close", "click onboarding-prologue/0/2/0");
            Type("Label onboarding-tip/0: La récolte", "click onboarding-tip/2/1"); // for the gathering quest taken
            Type("Label hud-map: Bois d'Aubépine", "click onboarding-tip/2/1", PointerOn("Sol 11,4"), "mouse left");
            Run(Click("Sol 4,8")); // the hawthorn ends « Brins d'aubépine »
            Frames(() => Commands.Displayed().Contains("Label fx-quest-kind: Quête terminée"), 15);
            Assert.Contains("Label fx-quest-kind: Quête terminée", Commands.Displayed());
            Type("Label onboarding-tip/0: Reviens demain", "click onboarding-tip/2/1"); // after the move tip, for the opening quest ended
        }

        [Fact]
        public void The_willow_is_walked_to_and_gathered_into_the_bag_the_oak_needs_a_higher_level_and_a_gathered_node_is_refused_until_it_grows_back()
        {
            EnterWorld();
            Type("Label hud-toast: Ton niveau de métier est trop bas pour cette ressource.", Click("Sol 2,6"));
            StandsOn(3, 7); // a near node is no move
            Type("Label hud-toast: +1 Écorce de saule · Bûcheron +10 XP", Click("Sol 1,8"));
            StandsOn(1, 8);
            Type("Label inv-bag/1/1: ×4", "key I");
            Commands.Run("key I", out _);
            Run(Click("Sol 2,8"));
            StandsOn(2, 8);
            Run(Click("Sol 1,8"));
            Toast("Déjà récolté : ");
        }
    }
}
