/*
 * Checks PuzzleDisplay, which turns a PuzzleState into lit plates, labels, gate pairs, per-cell
 * tooltips and a timed replay of the echo demo. It also checks which spell variant switches
 * CharacterViewModel offers. Echo builds three plates whose third is a valve, a GateCells array of
 * odd length and a demo that names a plate that does not exist.
 */
using System.Collections.Generic;
using MMO.Shared.Protocol;
using Peltedex.Client.Gameplay.ViewModels;
using Xunit;

namespace Peltedex.Client.Tests.Gameplay
{
    public sealed class PuzzleAndVariantRulesTests
    {
        private static PuzzleState Echo(int lit, bool solved = false) => new PuzzleState
        {
            MapId = "salle", Kind = PuzzleKind.Echo, Title = "L'écho", LitMask = lit, Progress = 1, Total = 2, Solved = solved,
            GateCells = new[] { 5, 9, 6 },
            Plates = new[]
            {
                new PuzzlePlateInfo { Name = "A", X = 1, Y = 1 },
                new PuzzlePlateInfo { Name = "B", X = 2, Y = 1 },
                new PuzzlePlateInfo { Name = "Cloche", X = 3, Y = 1, Role = PuzzlePlateRole.Valve },
            },
            Demo = new[] { 1, 7, 0 },
        };

        [Fact]
        public void Puzzle_lights_by_mask_all_once_solved_never_the_valve_and_replays_the_echo_in_order()
        {
            // Bit i of LitMask lights plate i, so 0b010 lights plate 1 only.
            Assert.True(PuzzleDisplay.IsLit(Echo(lit: 0b010), 1));
            Assert.False(PuzzleDisplay.IsLit(Echo(lit: 0b010), 0));
            // Once solved, a plate is lit even with mask 0, but the valve plate stays dark even
            // when its bit is set.
            Assert.True(PuzzleDisplay.IsLit(Echo(lit: 0, solved: true), 0));
            Assert.False(PuzzleDisplay.IsLit(Echo(lit: 0b111, solved: true), 2));
            // A default state with no plates counts as having no puzzle.
            Assert.False(PuzzleDisplay.HasPuzzle(new PuzzleState()));
            // The label shows Progress/Total, or "résolue" once the puzzle is solved.
            Assert.Equal("L'écho · 1/2", PuzzleDisplay.Label(Echo(0)));
            Assert.Equal("L'écho · résolue", PuzzleDisplay.Label(Echo(0, solved: true)));
            // Gate cells are read in pairs, and the trailing 6 has no partner, so only (5, 9) is
            // left.
            Assert.Equal(new List<(int, int)> { (5, 9) }, PuzzleDisplay.Gates(Echo(0)));
            // Tooltips are found by cell: plate A sits at (1, 1) and is lit by 0b001, and an empty
            // cell such as (4, 4) gives null.
            Assert.StartsWith("A — Allumée.", PuzzleDisplay.Tooltip(Echo(0b001), 1, 1));
            Assert.Null(PuzzleDisplay.Tooltip(Echo(0), 4, 4));

            // Plate 7 does not exist: the notes left keep their even spacing.
            List<PuzzleNote> notes = PuzzleDisplay.Schedule(Echo(0));
            // Demo entry 7 is dropped, so the notes play plates 1 and then 0.
            Assert.Equal(new[] { 1, 0 }, notes.ConvertAll(note => note.Plate));
            // Nothing sounds before DemoDelay. The first note plays from DemoDelay for NoteLength,
            // silence follows for NoteGap, and then the second note starts.
            Assert.Equal(-1, PuzzleDisplay.Sounding(notes, 0.5f));
            Assert.Equal(1, PuzzleDisplay.Sounding(notes, PuzzleDisplay.DemoDelay));
            Assert.Equal(-1, PuzzleDisplay.Sounding(notes, PuzzleDisplay.DemoDelay + PuzzleDisplay.NoteLength));
            Assert.Equal(0, PuzzleDisplay.Sounding(notes, PuzzleDisplay.DemoDelay + PuzzleDisplay.NoteLength + PuzzleDisplay.NoteGap));
        }

        [Fact]
        public void Only_a_reached_chosen_tier_of_two_options_is_switched_to_the_other_one_when_paid()
        {
            SpellVariantOptionInfo[] two = { new SpellVariantOptionInfo { Name = "Concentrée" }, new SpellVariantOptionInfo { Name = "Étendue" } };
            var character = new CharacterViewModel();
            character.Update(new CharacterSheet
            {
                Spells = new[]
                {
                    new SpellBookEntry
                    {
                        SpellId = 4, Name = "Étincelle", Known = true,
                        Variants = new[]
                        {
                            new SpellVariantTierInfo { Rank = 1, Reached = true, Chosen = 2, Options = two },
                            new SpellVariantTierInfo { Rank = 2, Reached = true, Chosen = 0, Options = two },
                            new SpellVariantTierInfo { Rank = 3, Reached = false, Chosen = 1, Options = two },
                        }
                    },
                    new SpellBookEntry { SpellId = 5, Known = false, Variants = new[] { new SpellVariantTierInfo { Reached = true, Chosen = 1, Options = two } } },
                }
            });

            // The 40 is the switch price shown on the button, and CanAfford is false with 30 and
            // true with 40. Only Étincelle's rank 1 qualifies: rank 2 has Chosen 0, rank 3 is not
            // reached, and spell 5 is not known.
            IReadOnlyList<VariantSwitchRow> rows = character.VariantSwitchRows(40, 30);
            VariantSwitchRow row = Assert.Single(rows);
            // Rank 1 comes out as tier 0, and the text names the current choice Étendue (Chosen 2)
            // while the button offers the other option.
            Assert.Equal((4, (byte)0, (byte)1), (row.SpellId, row.Tier, row.Option));
            Assert.Equal("Étincelle, rang 1 : Étendue", row.Text);
            Assert.Equal("Concentrée (" + ItemText.Flouz(40) + ")", row.ButtonText);
            Assert.False(row.CanAfford);
            Assert.True(character.VariantSwitchRows(40, 40)[0].CanAfford);
        }
    }
}
