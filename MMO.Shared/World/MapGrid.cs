namespace MMO.Shared.World
{
    using System;

    /// <summary>
    /// Grille d'une carte : Width × Height cases rangées ligne par ligne (index = y × Width + x),
    /// chacune un CellType. Lecture seule une fois construite.
    /// </summary>
    public sealed class MapGrid
    {
        readonly byte[] _cells;

        /// <summary>cells : un octet CellType par case, ligne par ligne ; il en faut exactement width × height.</summary>
        public MapGrid(int width, int height, byte[] cells)
        {
            if (width < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(width), width, "The width cannot be negative.");
            }
            if (height < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(height), height, "The height cannot be negative.");
            }
            if (cells is null)
            {
                throw new ArgumentNullException(nameof(cells));
            }
            if (cells.Length != (long)width * height)
            {
                throw new ArgumentException(
                    $"{cells.Length} cells given for a {width}x{height} grid.", nameof(cells));
            }
            Width = width;
            Height = height;
            _cells = (byte[])cells.Clone();
        }

        public int Width { get; }

        public int Height { get; }

        /// <summary>
        /// Grille écrite en texte, une chaîne par ligne du nord au sud : '.' sol, '#' obstacle,
        /// 'o' obstacle bas, ' ' vide, ou directement la valeur du CellType ('0' à '3'). Tout autre
        /// caractère est vide, et les lignes plus courtes que la plus longue sont complétées de vide.
        /// </summary>
        public static MapGrid FromRows(string[] rows)
        {
            if (rows is null)
            {
                throw new ArgumentNullException(nameof(rows));
            }
            int width = 0;
            foreach (string row in rows)
            {
                width = Math.Max(width, row?.Length ?? 0);
            }
            int height = rows.Length;
            var cells = new byte[width * height];
            for (int y = 0; y < height; y++)
            {
                string row = rows[y] ?? string.Empty;
                for (int x = 0; x < row.Length; x++)
                {
                    cells[y * width + x] = (byte)Parse(row[x]);
                }
            }
            return new MapGrid(width, height, cells);
        }

        public bool InBounds(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height;

        /// <summary>Nature de la case ; Void hors de la grille.</summary>
        public CellType GetCell(int x, int y) => InBounds(x, y) ? (CellType)_cells[y * Width + x] : CellType.Void;

        public bool IsWalkable(int x, int y) => GetCell(x, y) == CellType.Walkable;

        public bool IsWalkable(GridPoint cell) => IsWalkable(cell.X, cell.Y);

        /// <summary>Copie des cases, au format de MapLayout.Cells.</summary>
        public byte[] CopyCells() => (byte[])_cells.Clone();

        /// <summary>
        /// Empreinte de la grille (FNV-1a 32 bits sur la largeur, la hauteur puis chaque case), celle
        /// que porte MapLayout.Hash : deux grilles égales ont la même.
        /// </summary>
        public uint ComputeHash()
        {
            const uint OffsetBasis = 2166136261;
            const uint Prime = 16777619;

            uint hash = OffsetBasis;
            hash = Mix(hash, Width);
            hash = Mix(hash, Height);
            foreach (byte cell in _cells)
            {
                hash = (hash ^ cell) * Prime;
            }
            return hash;

            static uint Mix(uint value, int number)
            {
                for (int shift = 0; shift < 32; shift += 8)
                {
                    value = (value ^ (byte)(number >> shift)) * Prime;
                }
                return value;
            }
        }

        static CellType Parse(char c)
        {
            switch (c)
            {
                case '.':
                case '1':
                    return CellType.Walkable;
                case '#':
                case '2':
                    return CellType.Obstacle;
                case 'o':
                case '3':
                    return CellType.LowObstacle;
                default:
                    return CellType.Void;
            }
        }
    }
}
