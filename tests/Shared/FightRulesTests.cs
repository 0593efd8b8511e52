/*
 * Checks the shared fight geometry and the client-side fight view. On the board, '#' walls stop
 * sight, while the 'o' low obstacle lets sight through but cannot be walked on. The tests assert
 * line of sight, step distance, straight-line checks, paths that detour around an occupied cell
 * within a movement budget, and the reachable-distance table. The last test feeds the view batches
 * of server events and checks turns, points, cooldowns, deaths and summons after each batch.
 */
using System.Collections.Generic;
using MMO.Shared.Combat;
using MMO.Shared.Protocol;
using MMO.Shared.World;
using Xunit;

namespace Peltedex.Client.Tests.Shared
{
    public sealed class FightRulesTests
    {
        static readonly MapGrid Board = MapGrid.FromRows(new[]
        {
            "......",
            ".#o...",
            "......",
            "..#...",
            "...#..",
        });

        [Fact]
        public void Sight_is_stopped_by_obstacles_only_and_through_a_corner_only_by_both_sides()
        {
            // The line from (0, 1) to (2, 1) crosses the wall at (1, 1).
            Assert.False(FightGeometry.HasLineOfSight(Board, new GridPoint(0, 1), new GridPoint(2, 1)));
            // Sight passes over the low obstacle at (2, 1).
            Assert.True(FightGeometry.HasLineOfSight(Board, new GridPoint(2, 0), new GridPoint(2, 2)));
            // The line starts on the wall at (1, 1) and still succeeds, since only the cells in
            // between block.
            Assert.True(FightGeometry.HasLineOfSight(Board, new GridPoint(1, 1), new GridPoint(4, 1)));
            // The line crosses the wall at (2, 3).
            Assert.False(FightGeometry.HasLineOfSight(Board, new GridPoint(0, 2), new GridPoint(4, 4)));
            // The diagonal corner has the wall (2, 3) on one side only, so sight passes.
            Assert.True(FightGeometry.HasLineOfSight(Board, new GridPoint(1, 3), new GridPoint(2, 4)));
            // Both sides of this corner, (2, 3) and (3, 4), are walls, so sight is blocked.
            Assert.False(FightGeometry.HasLineOfSight(Board, new GridPoint(2, 4), new GridPoint(3, 3)));
            Assert.True(FightGeometry.HasLineOfSight(Board, new GridPoint(2, 2), new GridPoint(4, 4)));
        }

        [Fact]
        public void Range_counts_steps_without_diagonals_and_paths_cost_their_length_around_fighters()
        {
            // Distance is the sum of the axis offsets: 3 + 2 = 5.
            Assert.Equal(5, FightGeometry.Distance(new GridPoint(1, 4), new GridPoint(4, 2)));
            Assert.True(FightGeometry.InLine(new GridPoint(1, 4), new GridPoint(1, 0)));
            Assert.False(FightGeometry.InLine(new GridPoint(1, 4), new GridPoint(2, 3)));

            var path = new List<GridPoint>();
            // Marks (4, 2) as occupied by a fighter.
            bool Fighter(GridPoint cell) => cell == new GridPoint(4, 2);
            // The direct two steps pass through the occupied (4, 2), and the detour through row 1
            // or row 3 costs 4, so a budget of 3 fails.
            Assert.False(FightGeometry.TryFindPath(Board, new GridPoint(3, 2), new GridPoint(5, 2), Fighter, 3, path));
            Assert.True(FightGeometry.TryFindPath(Board, new GridPoint(3, 2), new GridPoint(5, 2), Fighter, 4, path));
            // The path lists the four steps without the start and ends on the target.
            Assert.Equal(4, path.Count);
            Assert.Equal(new GridPoint(5, 2), path[^1]);

            // Distances from (3, 2) within 2 steps, indexed y * width + x, with -1 for unreachable
            // cells. (4, 2) holds the fighter; (4, 1) costs 2 via (3, 1); (2, 1) is the low
            // obstacle; (3, 4) is a wall. (5, 2) needs 4 steps, over the budget of 2.
            int[] reach = FightGeometry.ReachableDistances(Board, new GridPoint(3, 2), 2, Fighter);
            int width = Board.Width;
            Assert.Equal((-1, 2, -1, -1, -1), (reach[2 * width + 4], reach[1 * width + 4], reach[1 * width + 2], reach[4 * width + 3], reach[2 * width + 5]));
        }

        [Fact]
        public void The_view_follows_turns_points_deaths_and_summons_as_the_server_announces_them()
        {
            // Fighter 1 is the player; the view starts in Placement with no one's turn active.
            var view = new FightView(new FightStarted
            {
                FightId = 7, YourFighterId = 1, TurnOrder = new[] { 1, 2 },
                Fighters = new[]
                {
                    new FightFighterInfo { FighterId = 1, Name = "Ondine", ActionPoints = 6, MovementPoints = 3, Hp = 50, MaxHp = 50, CellX = 0, CellY = 2 },
                    new FightFighterInfo { FighterId = 2, Name = "Lapin", Team = 1, ActionPoints = 4, MovementPoints = 3, Hp = 16, MaxHp = 16, CellX = 4, CellY = 2 },
                },
                Spells = new[] { new FightSpellInfo { SpellId = 1, ApCost = 3, MaxRange = 4, Cooldown = 2 } },
            });
            FightSpellInfo spell = view.FindSpell(1);
            Assert.Equal(FightPhase.Placement, view.Phase);
            Assert.False(view.IsMyTurn);

            Apply(view, new FightEvent { Kind = FightEventKind.Placed, ActorId = 1, CellX = 1, CellY = 2 },
                new FightEvent { Kind = FightEventKind.FightBegan },
                new FightEvent { Kind = FightEventKind.TurnStarted, ActorId = 1, Value = 6, Value2 = 3, Value3 = 1 });
            Assert.True(view.IsMyTurn);
            Assert.True(view.CanAffordSpell(spell));
            // Placed moved the player to (1, 2), and FighterAt returns the same object as Self.
            Assert.Same(view.Self, view.FighterAt(new GridPoint(1, 2)));

            // Moved takes its Value of 2 from 3 MP and ends on the last listed cell. SpellCast
            // takes its 3 from 6 AP. The damage lowers the target from 16 to 6.
            Apply(view, new FightEvent { Kind = FightEventKind.Moved, ActorId = 1, Value = 2, Cells = new[] { new GridPoint(1, 3), new GridPoint(2, 3) } },
                new FightEvent { Kind = FightEventKind.SpellCast, ActorId = 1, SpellId = 1, Value = 3, CellX = 4, CellY = 2 },
                new FightEvent { Kind = FightEventKind.ElementalDamage, ActorId = 1, TargetId = 2, Value = 10 });
            Assert.Equal((new GridPoint(2, 3), 1, 3), (view.Self.Cell, view.Self.MovementPoints, view.Self.ActionPoints));
            Assert.Equal(6, view.FighterAt(new GridPoint(4, 2)).Hp);
            Assert.False(view.CanAffordSpell(spell)); // waits for its cooldown though 3 AP are left

            // Summoned appends fighter 3 to the turn order. Died removes fighter 2 from the board,
            // but TurnOrder still lists it.
            Apply(view, new FightEvent { Kind = FightEventKind.TurnStarted, ActorId = 2, Value = 4, Value2 = 3, Value3 = 1 },
                new FightEvent { Kind = FightEventKind.Summoned, ActorId = 2, CellX = 5, CellY = 2, Fighter = new FightFighterInfo { FighterId = 3, Team = 1, CellX = 5, CellY = 2, Hp = 5 } },
                new FightEvent { Kind = FightEventKind.Died, TargetId = 2 });
            Assert.False(view.IsMyTurn);
            Assert.Equal(new[] { 1, 2, 3 }, view.TurnOrder);
            Assert.Null(view.FighterAt(new GridPoint(4, 2)));
            Assert.Equal(3, view.FighterAt(new GridPoint(5, 2)).Id);

            // Value3 rises 1, 2, 3 across the player's turns. The spell cast at 1 with cooldown 2
            // is still blocked at 2 and usable again at 3.
            Apply(view, new FightEvent { Kind = FightEventKind.TurnStarted, ActorId = 1, Value = 6, Value2 = 3, Value3 = 2 });
            Assert.False(view.CanAffordSpell(spell));
            Apply(view, new FightEvent { Kind = FightEventKind.TurnStarted, ActorId = 1, Value = 6, Value2 = 3, Value3 = 3 });
            Assert.True(view.CanAffordSpell(spell));
            // Ending the fight clears the turn flag.
            view.End(new FightEnded { Victory = true });
            Assert.False(view.IsMyTurn);
        }

        /// <summary>
        /// Wraps the events in a batch stamped with the view's own fight id.
        /// </summary>
        static void Apply(FightView view, params FightEvent[] events) =>
            view.Apply(new FightEvents { FightId = view.FightId, Events = events });
    }
}
