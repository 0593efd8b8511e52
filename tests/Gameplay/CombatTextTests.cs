/*
 * Checks the French strings CombatText builds for the fight screen, and the SpellCooldowns counter
 * kept per spell id. The Spell helper builds spell 7 costing 3 PA with line of sight, and only its
 * range varies.
 */
using MMO.Shared.Protocol;
using Peltedex.Client.Gameplay.ViewModels;
using Xunit;

namespace Peltedex.Client.Tests.Gameplay
{
    public sealed class CombatTextTests
    {
        static FightSpellInfo Spell(int min, int max) => new FightSpellInfo
        {
            SpellId = 7, Name = "Braise", ApCost = 3, MinRange = min, MaxRange = max, LineOfSight = true
        };

        [Fact]
        public void Range_reads_self_one_number_or_a_span()
        {
            FightSpellInfo self = Spell(0, 0);
            self.Target = FightTargetKind.Self;
            // A self-targeted spell reads "sur soi" whatever its range.
            Assert.Equal("sur soi", CombatText.RangeText(self));
            // When the minimum and maximum range are equal, a single number is shown; otherwise
            // the two are joined by a dash.
            Assert.Equal("portée 3", CombatText.RangeText(Spell(3, 3)));
            Assert.Equal("portée 1-5", CombatText.RangeText(Spell(1, 5)));
            // The button's index is shown 1-based, so 0 becomes "1", and cost and range go on a
            // second line.
            Assert.Equal("1 · Braise\n3 PA · portée 1-5", CombatText.SpellButton(0, Spell(1, 5)));
        }

        [Fact]
        public void Spell_panel_capitalises_the_limits_and_tells_the_turns_left()
        {
            FightSpellInfo spell = Spell(1, 4);
            spell.Cooldown = 2;
            spell.MaxPerTurn = 1;
            spell.LineOfSight = false;

            // Line one adds "sans ligne de vue" because LineOfSight is false. Line two gives the
            // cooldown and the per-turn cap. Line three uses the turns-left argument of 1 and
            // keeps "tour" singular.
            Assert.Equal(
                new[] { "3 PA · portée 1-4 · sans ligne de vue", "Relance 2 tours · 1 fois par tour", "Disponible dans 1 tour" },
                CombatText.SpellLines(spell, 1));
        }

        [Fact]
        public void Banner_puts_the_end_before_placement_before_the_turn()
        {
            // The end of the fight beats placement, and placement beats the turn line. On a turn,
            // the player's own turn and another's named turn read differently, and a null name
            // shows an ellipsis.
            Assert.Equal("Combat terminé", CombatText.Banner(true, true, 4, true, "Lise"));
            Assert.Equal("Placement", CombatText.Banner(false, true, 4, true, "Lise"));
            Assert.Equal("Tour 4 · À toi de jouer", CombatText.Banner(false, false, 4, true, "Lise"));
            Assert.Equal("Tour 4 · Tour de Lise", CombatText.Banner(false, false, 4, false, "Lise"));
            Assert.Equal("Tour 4 · …", CombatText.Banner(false, false, 4, false, null));
        }

        [Fact]
        public void A_death_with_a_respawn_map_is_a_defeat_and_without_one_a_knock_down()
        {
            var ended = new FightEnded { Victory = false, Hp = 0, MaxHp = 40, RespawnMapId = "m_0_0" };
            // A loss with a respawn map is a defeat that names the map in parentheses and ends
            // with the hit-point line. Clearing the map id turns the same loss into a knock-down.
            Assert.StartsWith("Défaite…", CombatText.Result(ended));
            Assert.EndsWith("(m_0_0).\n0/40 PV", CombatText.Result(ended));
            ended.RespawnMapId = string.Empty;
            Assert.StartsWith("À terre…", CombatText.Result(ended));
        }

        [Fact]
        public void Cooldowns_start_at_the_cast_and_count_down_on_own_turns_to_zero()
        {
            var cooldowns = new SpellCooldowns();
            FightSpellInfo spell = Spell(1, 1);
            spell.Cooldown = 2;
            FightSpellInfo free = Spell(1, 1);
            free.SpellId = 8;

            // Casting spell 7 with cooldown 2 sets 2 turns left, while spell 8 keeps its default
            // cooldown and stays at 0.
            cooldowns.OnCast(spell);
            cooldowns.OnCast(free);
            Assert.Equal(2, cooldowns.Left(7));
            Assert.Equal(0, cooldowns.Left(8));
            // Three own turns against a cooldown of 2 stop at 0 rather than going negative.
            cooldowns.OnOwnTurnStarted();
            cooldowns.OnOwnTurnStarted();
            cooldowns.OnOwnTurnStarted();
            Assert.Equal(0, cooldowns.Left(7));
            // Casting again after it expires restarts the full cooldown of 2.
            cooldowns.OnCast(spell);
            Assert.Equal(2, cooldowns.Left(7));
        }
    }
}
