namespace MMO.Shared.World
{
    using System;

    /// <summary>
    /// Les quatre orientations d'une entité, dans le sens horaire à partir du nord : 0 nord
    /// (0, -1), 1 est (1, 0), 2 sud (0, 1), 3 ouest (-1, 0). Un pas se fait toujours le long d'un
    /// de ces axes : jamais en diagonale.
    /// </summary>
    public static class Directions
    {
        public const int Count = 4;

        static readonly int[] Dx = { 0, 1, 0, -1 };
        static readonly int[] Dy = { -1, 0, 1, 0 };

        public static bool IsValid(int direction) => direction >= 0 && direction < Count;

        public static int OffsetX(int direction) => Dx[Checked(direction)];

        public static int OffsetY(int direction) => Dy[Checked(direction)];

        /// <summary>Orientation d'un pas unitaire (dx, dy) ; -1 si ce n'est pas un pas d'une case sur un axe.</summary>
        internal static int FromOffset(int dx, int dy)
        {
            for (int direction = 0; direction < Count; direction++)
            {
                if (Dx[direction] == dx && Dy[direction] == dy)
                {
                    return direction;
                }
            }
            return -1;
        }

        static int Checked(int direction)
        {
            if (!IsValid(direction))
            {
                throw new ArgumentOutOfRangeException(nameof(direction), direction, "A direction is 0 to 3.");
            }
            return direction;
        }
    }
}
