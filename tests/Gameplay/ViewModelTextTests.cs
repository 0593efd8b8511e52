/*
 * Checks the text and ordering helpers behind the gameplay view models. It covers parsing and
 * applying a saved spell bar order, moving a spell by one slot, sorting the grimoire, the
 * experience gauge and the quest step line. Each test builds its input inline and asserts the
 * exact output, so the expected strings fix the displayed wording.
 */
using System.Linq;
using MMO.Shared.Protocol;
using Peltedex.Client.Gameplay.ViewModels;
using Xunit;

namespace Peltedex.Client.Tests.Gameplay
{
    public sealed class ViewModelTextTests
    {
        [Fact]
        public void Spell_bar_order_reads_positive_ids_once_and_ranks_them_before_the_server_order()
        {
            // Empty, non-numeric and negative entries are dropped, and the repeated 4 is kept
            // once, leaving 4 then 7.
            SpellBarOrder order = SpellBarOrder.Parse("4,,x,-2,7,4");
            Assert.Equal(new[] { 4, 7 }, order.Ids);
            Assert.Equal("4,7", order.ToText());

            // Saved ids present in the server list come first (7), while the absent 3 is ignored.
            // The remaining ids keep the server order, 1 then 9.
            Assert.Equal(new[] { 7, 1, 9 }, new SpellBarOrder(new[] { 7, 3 }).Arrange(new[] { 1, 7, 9 }, id => id));
        }

        [Fact]
        public void Moving_a_spell_swaps_it_one_step_and_refuses_the_edges()
        {
            var order = new SpellBarOrder();
            // A delta of -5 still moves 3 by just one slot, swapping it with 2.
            Assert.True(order.Move(new[] { 1, 2, 3 }, 3, -5));
            Assert.Equal(new[] { 1, 3, 2 }, order.Ids);
            // Moving the first id left, or moving an id that is not in the list, returns false.
            Assert.False(order.Move(new[] { 1, 2, 3 }, 1, -1));
            Assert.False(order.Move(new[] { 1, 2, 3 }, 4, 1));
        }

        [Fact]
        public void Grimoire_sorts_class_spells_by_unlock_level_then_id()
        {
            var model = new CharacterViewModel();
            model.Update(new CharacterSheet
            {
                Spells = new[]
                {
                    new SpellBookEntry { SpellId = 9, UnlockLevel = 5 },
                    new SpellBookEntry { SpellId = 4, UnlockLevel = 1 },
                    new SpellBookEntry { SpellId = 2, UnlockLevel = 5 },
                }
            });

            SpellGroup group = Assert.Single(model.SpellGroups());
            // Level 1 comes first; the two level 5 spells tie and fall back to id order, 2 before
            // 9.
            Assert.Equal(new[] { 4, 2, 9 }, group.Entries.Select(s => s.SpellId));
        }

        [Fact]
        public void Experience_gauge_is_the_share_of_the_level_and_full_at_the_top()
        {
            // With level bounds 100 and 300, the value 250 is 150 of 200 into the level, so the
            // ratio is 0.75. A value below the lower bound gives 0.
            Assert.Equal(0.75f, CharacterViewModel.ExperienceRatio(250, 100, 300));
            Assert.Equal(0f, CharacterViewModel.ExperienceRatio(50, 100, 300));
            Assert.Equal("150 / 200 XP", CharacterViewModel.ExperienceText(250, 100, 300));
            // Equal bounds mean the top level: the gauge is full and the text becomes the
            // max-level label.
            Assert.Equal(1f, CharacterViewModel.ExperienceRatio(900, 300, 300));
            Assert.Equal("Niveau maximum", CharacterViewModel.ExperienceText(900, 300, 300));
        }

        [Fact]
        public void Quest_step_counts_from_one_and_shows_progress_only_with_a_goal()
        {
            var quest = new QuestInfo { StepIndex = 0, StepCount = 3, StepText = "Cueillir", Goal = 5, Progress = 2, Ready = true };
            // StepIndex 0 is shown as step 1. The progress part needs a nonzero Goal, and the
            // hand-in suffix needs Ready.
            Assert.Equal("Étape 1/3 : Cueillir (2/5) — à rendre", QuestLogText.Step(quest));
            quest.Goal = 0;
            quest.Ready = false;
            Assert.Equal("Étape 1/3 : Cueillir", QuestLogText.Step(quest));
            Assert.Equal("Journal : en attente du serveur…", QuestLogText.Header(null));
        }
    }
}
