using MMO.Shared.World;

namespace Peltedex.Client.Gameplay
{
    // One active move: the origin, every step up to the destination, the arrival offsets of the steps
    // and the time the move started. Positions and stamps go through the shared MovementRules.
    public sealed class PathPlayback
    {
        public PathPlayback(GridPoint start, GridPoint[] steps, long startTimeMs, int speedFactor = 1)
        {
            // Anything below 1 would stop the mover, so the default and a bad value both mean ×1.
            SpeedFactor = speedFactor < 1 ? 1 : speedFactor;
            Start = start;
            // A null path becomes an empty one, so Destination and CellAt fall back to Start.
            Steps = steps ?? System.Array.Empty<GridPoint>();
            // Offsets hold one arrival time per step, relative to StartTimeMs, in the order of
            // Steps.
            Offsets = MovementRules.ComputeArrivalOffsets(start, Steps, SpeedFactor);
            StartTimeMs = startTimeMs;
        }

        // The factor every step's offsets were computed with.
        public int SpeedFactor { get; }

        public GridPoint Start { get; }
        public GridPoint[] Steps { get; }
        public int[] Offsets { get; }

        // Monotonic millisecond timestamps.
        public long StartTimeMs { get; }
        /// <summary>
        /// With no steps the end is taken from empty offsets through TotalDurationMs.
        /// </summary>
        public long EndTimeMs => StartTimeMs + MovementRules.TotalDurationMs(Offsets);

        // Where the path ends.
        public GridPoint Destination => Steps.Length > 0 ? Steps[Steps.Length - 1] : Start;

        // Whether the given route is the one being played.
        public bool SameRouteAs(GridPoint start, GridPoint[] steps)
        {
            // Step by step comparison: same cells in the same order, a null route never matches.
            if (start != Start || steps == null || steps.Length != Steps.Length) return false;
            for (var i = 0; i < steps.Length; i++)
            {
                if (steps[i] != Steps[i]) return false;
            }
            return true;
        }

        public void Sample(double timeMs, out double x, out double y, out int facing)
        {
            MovementRules.Sample(Start, Steps, Offsets, timeMs - StartTimeMs, out x, out y, out facing);
        }

        // The last cell reached at the given time.
        public GridPoint CellAt(long timeMs)
        {
            var reached = MovementRules.CountReached(Offsets, timeMs - StartTimeMs);
            // Zero steps reached means the mover still stands on Start.
            return reached != 0 ? Steps[reached - 1] : Start;
        }

        // The next cell the mover heads for and when it gets there; past the end it is the destination
        // at the given time, standing still.
        public void NextOrigin(long timeMs, out GridPoint origin, out long originTimeMs, out bool moving)
        {
            var elapsed = timeMs - StartTimeMs;
            // Before the move starts the next origin is the start itself, at StartTimeMs.
            if (elapsed < 0)
            {
                origin = Start;
                originTimeMs = StartTimeMs;
                moving = true;
                return;
            }
            var reached = MovementRules.CountReached(Offsets, elapsed);
            if (reached >= Steps.Length)
            {
                origin = Destination;
                // Past the end the destination is reported at the asked time, so a caller
                // restarting from it does not rewind.
                originTimeMs = timeMs;
                moving = false;
                return;
            }
            origin = Steps[reached];
            // The time the mover arrives on that cell, as an absolute stamp.
            originTimeMs = StartTimeMs + Offsets[reached];
            moving = true;
        }
    }
}
