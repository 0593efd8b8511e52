namespace MMO.Shared.Combat
{
    using System;
    using System.Collections.Generic;
    using MMO.Shared.Protocol;
    using MMO.Shared.World;

    /// <summary>
    /// Les calculs de grille du combat, les mêmes pour le serveur qui tranche et pour le client qui
    /// montre ce qui est permis. On se déplace d'une case à la fois le long des axes (1 PM par case,
    /// pas de diagonale) ; les distances de portée se comptent de même.
    /// </summary>
    public static class FightGeometry
    {
        /// <summary>Distance de portée : le nombre de pas sans diagonale (|dx| + |dy|).</summary>
        public static int Distance(GridPoint a, GridPoint b) => Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y);

        /// <summary>Les deux cases sont sur la même ligne ou la même colonne.</summary>
        public static bool InLine(GridPoint a, GridPoint b) => a.X == b.X || a.Y == b.Y;

        /// <summary>
        /// Ligne de vue entre deux cases : aucune case Obstacle sur le segment qui joint leurs
        /// centres, les deux extrémités exceptées. Un segment qui passe exactement par un coin n'est
        /// arrêté que si les deux cases de ce coin sont des obstacles.
        /// </summary>
        public static bool HasLineOfSight(MapGrid grid, GridPoint from, GridPoint to)
        {
            if (grid is null)
            {
                throw new ArgumentNullException(nameof(grid));
            }
            int x = from.X;
            int y = from.Y;
            int dx = Math.Abs(to.X - from.X);
            int dy = Math.Abs(to.Y - from.Y);
            int sx = Math.Sign(to.X - from.X);
            int sy = Math.Sign(to.Y - from.Y);
            // Walks the cells the segment crosses; error compares how far the segment is through
            // the current column and row (scaled by 2·dx·dy so it stays integral).
            int error = dx - dy;
            int steps = dx + dy;
            dx *= 2;
            dy *= 2;
            while (steps > 0)
            {
                if (error > 0)
                {
                    x += sx;
                    error -= dy;
                    steps--;
                }
                else if (error < 0)
                {
                    y += sy;
                    error += dx;
                    steps--;
                }
                else
                {
                    // Exactly through a corner: blocked only when both side cells block.
                    if (BlocksSight(grid, x + sx, y) && BlocksSight(grid, x, y + sy))
                    {
                        return false;
                    }
                    x += sx;
                    y += sy;
                    error += dx - dy;
                    steps -= 2;
                }
                if (steps > 0 && BlocksSight(grid, x, y))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Distance à pied de from vers chaque case, rangées ligne par ligne (index = y × Width + x) :
        /// 0 pour from, -1 pour une case hors d'atteinte en mp pas ou moins. Une case se traverse si
        /// elle est praticable et que blocked (facultatif) ne la refuse pas.
        /// </summary>
        public static int[] ReachableDistances(MapGrid grid, GridPoint from, int mp, Func<GridPoint, bool> blocked)
        {
            if (grid is null)
            {
                throw new ArgumentNullException(nameof(grid));
            }
            var distances = new int[grid.Width * grid.Height];
            Array.Fill(distances, -1);
            if (!grid.InBounds(from.X, from.Y))
            {
                return distances;
            }
            Walk(grid, from, mp, blocked, distances, null);
            return distances;
        }

        /// <summary>
        /// Vide path puis y écrit le plus court trajet à pied de from vers to, to compris, from
        /// exclu : sa longueur est son coût en PM. Faux si to est from ou hors d'atteinte en maxMp pas.
        /// </summary>
        public static bool TryFindPath(MapGrid grid, GridPoint from, GridPoint to, Func<GridPoint, bool> blocked,
            int maxMp, List<GridPoint> path)
        {
            if (grid is null)
            {
                throw new ArgumentNullException(nameof(grid));
            }
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }
            path.Clear();
            if (from == to || !grid.InBounds(from.X, from.Y) || !grid.InBounds(to.X, to.Y))
            {
                return false;
            }
            var distances = new int[grid.Width * grid.Height];
            Array.Fill(distances, -1);
            var parents = new int[distances.Length];
            Walk(grid, from, maxMp, blocked, distances, parents);
            int width = grid.Width;
            int goal = to.Y * width + to.X;
            if (distances[goal] <= 0)
            {
                return false;
            }
            int start = from.Y * width + from.X;
            for (int index = goal; index != start; index = parents[index])
            {
                path.Add(new GridPoint(index % width, index / width));
            }
            path.Reverse();
            return true;
        }

        /// <summary>
        /// Vide into puis y met les cases de la zone d'un sort visant target depuis origin, limitées
        /// aux cases praticables. Cross : target et quatre bras de size cases ; Circle : les cases à
        /// distance size ou moins ; Line : size cases (au moins une) à partir de target, dans l'axe
        /// principal d'origin vers target ; Single : target seule.
        /// </summary>
        public static void AreaCells(MapGrid grid, FightAreaShape shape, int size, GridPoint target, GridPoint origin,
            List<GridPoint> into)
        {
            if (grid is null)
            {
                throw new ArgumentNullException(nameof(grid));
            }
            if (into is null)
            {
                throw new ArgumentNullException(nameof(into));
            }
            into.Clear();
            switch (shape)
            {
                case FightAreaShape.Cross:
                    AddCell(grid, into, target.X, target.Y);
                    for (int arm = 1; arm <= size; arm++)
                    {
                        AddCell(grid, into, target.X + arm, target.Y);
                        AddCell(grid, into, target.X - arm, target.Y);
                        AddCell(grid, into, target.X, target.Y + arm);
                        AddCell(grid, into, target.X, target.Y - arm);
                    }
                    break;
                case FightAreaShape.Circle:
                    for (int dy = -size; dy <= size; dy++)
                    {
                        int half = size - Math.Abs(dy);
                        for (int dx = -half; dx <= half; dx++)
                        {
                            AddCell(grid, into, target.X + dx, target.Y + dy);
                        }
                    }
                    break;
                case FightAreaShape.Line:
                {
                    int dx = target.X - origin.X;
                    int dy = target.Y - origin.Y;
                    int stepX;
                    int stepY;
                    if (dx == 0 && dy == 0)
                    {
                        stepX = 1;
                        stepY = 0;
                    }
                    else if (Math.Abs(dx) >= Math.Abs(dy))
                    {
                        stepX = Math.Sign(dx);
                        stepY = 0;
                    }
                    else
                    {
                        stepX = 0;
                        stepY = Math.Sign(dy);
                    }
                    int length = Math.Max(1, size);
                    for (int step = 0; step < length; step++)
                    {
                        AddCell(grid, into, target.X + stepX * step, target.Y + stepY * step);
                    }
                    break;
                }
                default:
                    AddCell(grid, into, target.X, target.Y);
                    break;
            }
        }

        static bool BlocksSight(MapGrid grid, int x, int y) => grid.GetCell(x, y) == CellType.Obstacle;

        static void AddCell(MapGrid grid, List<GridPoint> into, int x, int y)
        {
            if (grid.IsWalkable(x, y))
            {
                into.Add(new GridPoint(x, y));
            }
        }

        // Breadth-first walk from 'from' along the Directions order, up to maxSteps steps. Fills
        // distances (and parents when given) for every cell reached.
        static void Walk(MapGrid grid, GridPoint from, int maxSteps, Func<GridPoint, bool> blocked,
            int[] distances, int[] parents)
        {
            int width = grid.Width;
            int start = from.Y * width + from.X;
            distances[start] = 0;
            var queue = new Queue<int>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                int index = queue.Dequeue();
                int distance = distances[index];
                if (distance >= maxSteps)
                {
                    continue;
                }
                int x = index % width;
                int y = index / width;
                for (int direction = 0; direction < Directions.Count; direction++)
                {
                    int nx = x + Directions.OffsetX(direction);
                    int ny = y + Directions.OffsetY(direction);
                    if (!grid.IsWalkable(nx, ny))
                    {
                        continue;
                    }
                    int next = ny * width + nx;
                    if (distances[next] >= 0 || (blocked != null && blocked(new GridPoint(nx, ny))))
                    {
                        continue;
                    }
                    distances[next] = distance + 1;
                    if (parents != null)
                    {
                        parents[next] = index;
                    }
                    queue.Enqueue(next);
                }
            }
        }
    }
}
