/*
 * Exercises three world helpers: grid pathfinding on a small text map, label overlap spreading and
 * chat command parsing. On the shared map, '#' walls and the 'o' low obstacle cannot be reached as
 * targets, and '.' cells are open. The asserts fix the step order, the step limits, the same-cell
 * rule and the parser's exact error wording.
 */
using System.Collections.Generic;
using MMO.Shared.Protocol;
using MMO.Shared.World;
using Peltedex.Client.Gameplay;
using Xunit;

namespace Peltedex.Client.Tests.Gameplay
{
    public sealed class WorldRulesTests
    {
        /// <summary>
        /// Rows are y from the top and characters are x, so (0, 3) is the 'o' cell, read back as
        /// LowObstacle.
        /// </summary>
        static readonly MapGrid Map = MapGrid.FromRows(new[]
        {
            ".....",
            ".###.",
            "...#.",
            "o#...",
        });

        [Fact]
        public void The_path_goes_around_obstacles_one_step_at_a_time()
        {
            var path = new List<GridPoint>();

            // Going straight down from (0, 2) hits the 'o' at (0, 3), so the route runs right
            // along row 2. The returned path leaves out the start and ends on the target.
            Assert.True(new PathFinder(Map).TryFindPath(new GridPoint(0, 2), new GridPoint(2, 3), path));

            Assert.Equal(new[] { new GridPoint(1, 2), new GridPoint(2, 2), new GridPoint(2, 3) }, path);
            Assert.Equal(CellType.LowObstacle, Map.GetCell(0, 3));
            // Coordinates outside the grid read as Void.
            Assert.Equal(CellType.Void, Map.GetCell(9, 9));
        }

        [Fact]
        public void Blocked_far_or_same_cell_targets_follow_the_callers_rules()
        {
            var finder = new PathFinder(Map);
            var path = new List<GridPoint>();

            // (1, 1) is a wall and (0, 3) is the low obstacle, so both targets fail.
            Assert.False(finder.TryFindPath(new GridPoint(0, 0), new GridPoint(1, 1), path));
            Assert.False(finder.TryFindPath(new GridPoint(0, 0), new GridPoint(0, 3), path));
            // The shortest route from (0, 0) to (4, 3) runs across row 0 and then down column 4,
            // which is 7 steps. A limit of 6 fails; a limit of 7 succeeds with all seven cells
            // listed.
            Assert.False(finder.TryFindPath(new GridPoint(0, 0), new GridPoint(4, 3), path, maxSteps: 6));
            Assert.True(finder.TryFindPath(new GridPoint(0, 0), new GridPoint(4, 3), path, maxSteps: 7));
            Assert.Equal(7, path.Count);
            // With sameCellReachable, a start equal to the target succeeds and the path is cleared
            // to empty.
            Assert.True(finder.TryFindPath(new GridPoint(2, 2), new GridPoint(2, 2), path, sameCellReachable: true));
            Assert.Empty(path);
        }

        [Fact]
        public void A_label_pushed_onto_one_placed_before_it_is_pushed_past_that_one_too()
        {
            // Each Rect is x, y, width, height, and each result is that label's shift. The fourth
            // rect overlaps the third and also the already shifted second. Its shift of 19
            // therefore clears the second's new position, not just the third.
            float[] shifts = LabelSpread.Resolve(new[]
            {
                new UnityEngine.Rect(0f, 0f, 100f, 10f),
                new UnityEngine.Rect(50f, 1f, 100f, 10f),
                new UnityEngine.Rect(200f, 2f, 100f, 10f),
                new UnityEngine.Rect(120f, 3f, 100f, 7f),
            });

            Assert.Equal(new[] { 0f, 10f, 0f, 19f }, shifts);
        }

        [Fact]
        public void Chat_commands_pick_the_channel_the_target_or_an_error()
        {
            // The command word ignores case, the target ends at the first space, and the extra
            // spaces before the message are dropped.
            ChatCommand whisper = ChatInput.Parse("/w Bob  salut toi", ChatChannel.Party);
            Assert.Equal((ChatCommandKind.Say, ChatChannel.Whisper, "Bob", "salut toi"), (whisper.Kind, whisper.Channel, whisper.Target, whisper.Text));

            Assert.Equal(ChatChannel.Guild, ChatInput.Parse("/GU bonsoir", ChatChannel.Say).Channel);
            // Text without a slash goes to the current channel that is passed in.
            Assert.Equal(ChatChannel.Zone, ChatInput.Parse("bonjour", ChatChannel.Zone).Channel);
            Assert.Equal(ChatCommandKind.None, ChatInput.Parse("   ", ChatChannel.Say).Kind);
            Assert.Equal((ChatCommandKind.TradeInvite, "Ondine"), (ChatInput.Parse("/échange Ondine", ChatChannel.Say).Kind, ChatInput.Parse("/échange Ondine", ChatChannel.Say).Target));
            // A whisper without a message returns the usage text. An unknown command echoes its
            // word in lower case.
            Assert.Equal("Usage : /w nom message", ChatInput.Parse("/w Bob", ChatChannel.Say).Error);
            Assert.Equal("Commande inconnue : /danse", ChatInput.Parse("/DANSE", ChatChannel.Say).Error);
        }
    }
}
