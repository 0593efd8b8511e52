namespace MMO.Shared.World
{
    using System;

    /// <summary>
    /// Cadence d'un déplacement, la même pour le serveur et pour le client qui l'anime : un pas
    /// dure StepMs divisé par le facteur de vitesse (1 à pied, plus en selle), et les instants
    /// d'arrivée se comptent en ms depuis le départ du chemin.
    /// </summary>
    public static class MovementRules
    {
        /// <summary>Durée d'un pas d'une case à pied.</summary>
        public const int StepMs = 300;

        /// <summary>
        /// Instant d'arrivée sur chaque pas (ms depuis le départ), dans l'ordre de steps. Un facteur
        /// inférieur à 1 compte pour 1 ; un pas ne dure jamais moins de 1 ms.
        /// </summary>
        public static int[] ComputeArrivalOffsets(GridPoint start, GridPoint[] steps, int speedFactor)
        {
            if (steps is null || steps.Length == 0)
            {
                return Array.Empty<int>();
            }
            int stepMs = StepDuration(speedFactor);
            var offsets = new int[steps.Length];
            long at = 0;
            for (int i = 0; i < steps.Length; i++)
            {
                at += stepMs;
                offsets[i] = (int)Math.Min(at, int.MaxValue);
            }
            return offsets;
        }

        /// <summary>Durée totale : l'arrivée sur le dernier pas, 0 sans pas.</summary>
        public static long TotalDurationMs(int[] offsets) =>
            offsets is null || offsets.Length == 0 ? 0L : offsets[offsets.Length - 1];

        /// <summary>Nombre de pas atteints après elapsedMs (0 avant le premier, tous à la fin).</summary>
        public static int CountReached(int[] offsets, long elapsedMs)
        {
            if (offsets is null)
            {
                return 0;
            }
            int reached = 0;
            while (reached < offsets.Length && offsets[reached] <= elapsedMs)
            {
                reached++;
            }
            return reached;
        }

        /// <summary>
        /// Position (en cases, fractionnaire pendant un pas) et orientation après elapsedMs. Avant le
        /// départ, ou sans pas, l'entité est sur start et facing vaut -1 (« inchangé ») ; pendant un
        /// pas, facing est la direction de ce pas ; après l'arrivée, celle du dernier pas. Un pas
        /// qui n'est pas d'une case sur un axe donne aussi -1.
        /// </summary>
        public static void Sample(GridPoint start, GridPoint[] steps, int[] offsets, double elapsedMs,
            out double x, out double y, out int facing)
        {
            x = start.X;
            y = start.Y;
            facing = -1;
            int count = Math.Min(steps?.Length ?? 0, offsets?.Length ?? 0);
            if (count == 0 || !(elapsedMs > 0))
            {
                return;
            }

            GridPoint from = start;
            double leftAt = 0;
            for (int i = 0; i < count; i++)
            {
                GridPoint to = steps[i];
                facing = Directions.FromOffset(to.X - from.X, to.Y - from.Y);
                double arriveAt = offsets[i];
                if (elapsedMs < arriveAt)
                {
                    double t = arriveAt > leftAt ? (elapsedMs - leftAt) / (arriveAt - leftAt) : 1.0;
                    x = from.X + (to.X - from.X) * t;
                    y = from.Y + (to.Y - from.Y) * t;
                    return;
                }
                from = to;
                leftAt = arriveAt;
            }
            x = from.X;
            y = from.Y;
        }

        static int StepDuration(int speedFactor) => Math.Max(1, StepMs / Math.Max(1, speedFactor));
    }
}
