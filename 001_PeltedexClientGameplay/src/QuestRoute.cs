using System.Collections.Generic;
using MMO.Shared.Protocol;
using MMO.Shared.World;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Itinéraire jusqu'au PNJ d'une quête, pur : A* sur la grille locale du joueur.
    /// </summary>
    public static class QuestRoute
    {
        /// <summary>
        /// Remplit <paramref name="result"/>, vidé d'abord : l'appelant réutilise sa liste.
        /// Le trajet mène à la cellule cible si elle est praticable, sinon à celle de ses
        /// huit voisines libres que le chemin le plus court atteint.
        /// </summary>
        public static bool TryBuild(PathFinder finder, GridPoint from,
            int goalX, int goalY, List<GridPoint> result)
        {
            // Cleared even when returning false, so a failed build leaves an empty route.
            result.Clear();
            if (finder == null || goalX < 0 || goalY < 0) return false;
            // Goals off the local grid, for instance on a neighbouring map, give no route.
            if (!finder.Grid.InBounds(goalX, goalY)) return false;
            var cell = new GridPoint(goalX, goalY);
            // Standing on the goal gives a one-point route, which callers treat as nothing to
            // draw.
            if (from == cell)
            {
                result.Add(from);
                return true;
            }
            if (finder.Grid.IsWalkable(cell))
            {
                // The path returned by the finder does not include the start, so it is inserted at
                // the front.
                if (!finder.TryFindPath(from, cell, result, true, 96)) return false;
                result.Insert(0, from);
                return true;
            }
            // On approche d'une cellule libre voisine (huit sens) : le personnage
            // s'arrête au pied du PNJ, pas sur lui.
            var best = new List<GridPoint>();
            var candidate = new List<GridPoint>();
            for (int d = 0; d < 8; d++)
            {
                var stop = new GridPoint(goalX + StepX[d], goalY + StepY[d]);
                if (!finder.Grid.IsWalkable(stop)) continue;
                // Already on a free neighbour of the goal: a one-point route, with no search.
                if (stop == from)
                {
                    result.Add(from);
                    return true;
                }
                if (!finder.TryFindPath(from, stop, candidate, true, 96)) continue;
                // Strictly shorter only, so on a tie the earlier direction in the step order is
                // kept.
                if (best.Count != 0 && candidate.Count >= best.Count) continue;
                best.Clear();
                best.AddRange(candidate);
            }
            if (best.Count == 0) return false;
            result.Add(from);
            result.AddRange(best);
            return true;
        }

        // Nord en premier : à égalité de longueur, la première direction trouvée l'emporte.
        private static readonly int[] StepX = { 0, 1, 1, 1, 0, -1, -1, -1 };
        private static readonly int[] StepY = { -1, -1, 0, 1, 1, 1, 0, -1 };
    }
}
