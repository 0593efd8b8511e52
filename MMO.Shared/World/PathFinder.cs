namespace MMO.Shared.World
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Plus court chemin sur les cases praticables d'une grille (A*, pas de quatre voisins, sans
    /// diagonale, coût 1 par pas). À égalité de longueur, l'ordre des Directions départage, si bien
    /// que client et serveur trouvent le même chemin. Réutilise ses tableaux d'un appel à l'autre :
    /// pas thread-safe.
    /// </summary>
    public sealed class PathFinder
    {
        readonly int[] _cost;
        readonly int[] _parent;
        readonly int[] _stamp;
        readonly List<Node> _open = new List<Node>();
        int _search;

        public PathFinder(MapGrid grid)
        {
            Grid = grid ?? throw new ArgumentNullException(nameof(grid));
            int count = grid.Width * grid.Height;
            _cost = new int[count];
            _parent = new int[count];
            _stamp = new int[count];
        }

        public MapGrid Grid { get; }

        /// <summary>
        /// Vide result puis y écrit le chemin de from vers to : chaque case après from, to comprise.
        /// Faux si to n'est pas praticable ou hors d'atteinte en maxSteps pas ou moins. from == to
        /// rend un chemin vide, vrai si sameCellReachable. La case de départ n'a pas à être praticable.
        /// </summary>
        public bool TryFindPath(GridPoint from, GridPoint to, List<GridPoint> result,
            bool sameCellReachable = false, int maxSteps = int.MaxValue)
        {
            if (result is null)
            {
                throw new ArgumentNullException(nameof(result));
            }
            result.Clear();
            if (from == to)
            {
                return sameCellReachable;
            }
            if (maxSteps <= 0 || !Grid.InBounds(from.X, from.Y) || !Grid.IsWalkable(to))
            {
                return false;
            }

            NextSearch();
            int width = Grid.Width;
            int start = from.Y * width + from.X;
            int goal = to.Y * width + to.X;
            int order = 0;
            Visit(start, 0, -1);
            Push(new Node(start, Heuristic(from, to), 0, order++));

            while (_open.Count > 0)
            {
                Node node = Pop();
                if (node.Cost != _cost[node.Index])
                {
                    continue; // entrée périmée : la case a été rejointe plus court depuis
                }
                if (node.Index == goal)
                {
                    Build(goal, start, result);
                    return true;
                }
                int x = node.Index % width;
                int y = node.Index / width;
                int next = node.Cost + 1;
                for (int direction = 0; direction < Directions.Count; direction++)
                {
                    int nx = x + Directions.OffsetX(direction);
                    int ny = y + Directions.OffsetY(direction);
                    if (!Grid.IsWalkable(nx, ny))
                    {
                        continue;
                    }
                    var cell = new GridPoint(nx, ny);
                    int estimate = next + Heuristic(cell, to);
                    if (estimate > maxSteps)
                    {
                        continue;
                    }
                    int index = ny * width + nx;
                    if (_stamp[index] == _search && _cost[index] <= next)
                    {
                        continue;
                    }
                    Visit(index, next, node.Index);
                    Push(new Node(index, estimate, next, order++));
                }
            }
            return false;
        }

        static int Heuristic(GridPoint a, GridPoint b) => Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y);

        void NextSearch()
        {
            _open.Clear();
            _search++;
            if (_search == int.MaxValue)
            {
                // The stamps would wrap: start the counting again from clean arrays.
                Array.Clear(_stamp, 0, _stamp.Length);
                _search = 1;
            }
        }

        void Visit(int index, int cost, int parent)
        {
            _stamp[index] = _search;
            _cost[index] = cost;
            _parent[index] = parent;
        }

        void Build(int goal, int start, List<GridPoint> result)
        {
            int width = Grid.Width;
            for (int index = goal; index != start; index = _parent[index])
            {
                result.Add(new GridPoint(index % width, index / width));
            }
            result.Reverse();
        }

        // Binary min-heap on (estimate, cost descending, insertion order): among equal estimates the
        // node closest to the goal comes first, then the oldest, which keeps the result stable.
        void Push(Node node)
        {
            _open.Add(node);
            int child = _open.Count - 1;
            while (child > 0)
            {
                int parent = (child - 1) / 2;
                if (!Before(_open[child], _open[parent]))
                {
                    break;
                }
                (_open[child], _open[parent]) = (_open[parent], _open[child]);
                child = parent;
            }
        }

        Node Pop()
        {
            Node top = _open[0];
            int last = _open.Count - 1;
            _open[0] = _open[last];
            _open.RemoveAt(last);
            int parent = 0;
            while (true)
            {
                int left = parent * 2 + 1;
                if (left >= _open.Count)
                {
                    break;
                }
                int best = left + 1 < _open.Count && Before(_open[left + 1], _open[left]) ? left + 1 : left;
                if (!Before(_open[best], _open[parent]))
                {
                    break;
                }
                (_open[best], _open[parent]) = (_open[parent], _open[best]);
                parent = best;
            }
            return top;
        }

        static bool Before(Node a, Node b)
        {
            if (a.Estimate != b.Estimate)
            {
                return a.Estimate < b.Estimate;
            }
            if (a.Cost != b.Cost)
            {
                return a.Cost > b.Cost;
            }
            return a.Order < b.Order;
        }

        readonly struct Node
        {
            public Node(int index, int estimate, int cost, int order)
            {
                Index = index;
                Estimate = estimate;
                Cost = cost;
                Order = order;
            }

            public int Index { get; }
            public int Estimate { get; }
            public int Cost { get; }
            public int Order { get; }
        }
    }
}
