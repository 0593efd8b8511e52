namespace MMO.Shared.World
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Case de la grille : X vers l'est, Y vers le sud, (0, 0) au coin nord-ouest. Les deux
    /// coordonnées tiennent sur un short (4 octets en tout, copiés tels quels par MemoryPack) ; le
    /// constructeur tronque un int hors de cette plage, c'est donc à l'appelant de le borner.
    /// </summary>
    public readonly struct GridPoint : IEquatable<GridPoint>
    {
        public GridPoint(int x, int y)
        {
            X = (short)x;
            Y = (short)y;
        }

        public short X { get; }

        public short Y { get; }

        public bool Equals(GridPoint other) => X == other.X && Y == other.Y;

        public override bool Equals(object obj) => obj is GridPoint other && Equals(other);

        public override int GetHashCode() => (X << 16) | (ushort)Y;

        public override string ToString() =>
            "(" + X.ToString(CultureInfo.InvariantCulture) + ", " + Y.ToString(CultureInfo.InvariantCulture) + ")";

        public static bool operator ==(GridPoint left, GridPoint right) => left.Equals(right);

        public static bool operator !=(GridPoint left, GridPoint right) => !left.Equals(right);
    }
}
