using System;
using System.Collections.Generic;
using System.Globalization;
using MMO.Shared.World;
using UnityEngine;

namespace Peltedex.Client.Gameplay
{
	/// <summary>
	/// Un seuil de sortie (vue aérienne) : ses cases, la direction de sortie (depuis la première
	/// ligne extérieure) et le centre de la porte. Classe, comme Door : l'instance est celle du
	/// seuil qu'on a franchi, une de ses cases suffit à le retrouver.
	/// </summary>
	public sealed class ExitThreshold
	{
		public readonly List<GridPoint> Cells = new();
		public int OutX;     // -1, 0 ou 1
		public int OutY;     // -1, 0 ou 1
		public double CenterX;
		public double CenterY;
		public string Target = string.Empty;

		public bool Contains(GridPoint cell)
		{
			foreach (var c in Cells)
				if (c.X == cell.X && c.Y == cell.Y)
					return true;
			return false;
		}

		public int DistanceTo(GridPoint cell)
		{
			// With no cells this returns int.MaxValue, which is larger than any real distance.
			int best = int.MaxValue;
			foreach (var c in Cells)
			{
				// Chebyshev distance: diagonal steps count as 1, the same as the 8-neighbour
				// grouping in Build.
				int d = Math.Max(Math.Abs(c.X - cell.X), Math.Abs(c.Y - cell.Y));
				if (d < best)
					best = d;
			}

			return best;
		}
	}

	/// <summary>
	/// Seuils de sortie d'une carte : composantes de cases voisines menant à la même destination,
	/// orientées vers les cases extérieures (walkable=0 ou hors grille) de la vue aérienne.
	/// </summary>
	public static class ExitThresholdLayout
	{
		/// <summary>Portée (cases) du panneau de destination — au-delà, rien.</summary>
		public const int SignRange = 4;

		public static List<ExitThreshold> Build(int width, int height, byte[] cells,
			IEnumerable<KeyValuePair<GridPoint, string>> exits)
		{
			var result = new List<ExitThreshold>();
			if (exits == null)
				return result;
			var left = new Dictionary<GridPoint, string>();
			foreach (var kv in exits)
				left[kv.Key] = kv.Value ?? string.Empty;
			var keys = new List<GridPoint>(left.Keys);
			// Row-major order (y, then x) makes the order of the thresholds and of their cells
			// independent of the input enumeration.
			keys.Sort(Compare);
			foreach (var start in keys)
			{
				// Cells already absorbed by an earlier flood fill are skipped, so each cell
				// belongs to exactly one threshold.
				if (!left.TryGetValue(start, out string target))
					continue;
				var threshold = new ExitThreshold { Target = target };
				var stack = new Stack<GridPoint>();
				stack.Push(start);
				left.Remove(start);
				while (stack.Count > 0)
				{
					GridPoint cell = stack.Pop();
					threshold.Cells.Add(cell);
					for (int dy = -1; dy <= 1; dy++)
					for (int dx = -1; dx <= 1; dx++)
					{
						if (dx == 0 && dy == 0)
							continue;
						var next = new GridPoint(cell.X + dx, cell.Y + dy);
						// Neighbours are 8-connected, but a cell joins only if it has the same
						// destination; adjacent exits to different maps stay separate thresholds.
						if (left.TryGetValue(next, out string nextTarget) && nextTarget == target)
						{
							// Removal at push time keeps a cell from being pushed twice by two
							// neighbours.
							left.Remove(next);
							stack.Push(next);
						}
					}
				}

				threshold.Cells.Sort(Compare);
				Finish(threshold, width, height, cells);
				result.Add(threshold);
			}

			return result;
		}

		private static int Compare(GridPoint a, GridPoint b) => a.Y == b.Y ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y);

		private static void Finish(ExitThreshold threshold, int width, int height, byte[] cells)
		{
			double sumX = 0, sumY = 0;
			int votesX = 0, votesY = 0;
			foreach (var c in threshold.Cells)
			{
				sumX += c.X;
				sumY += c.Y;
				// Chaque voisin extérieur d'une case du seuil vote pour son côté.
				if (IsOutside(c.X - 1, c.Y, width, height, cells)) votesX--;
				if (IsOutside(c.X + 1, c.Y, width, height, cells)) votesX++;
				if (IsOutside(c.X, c.Y - 1, width, height, cells)) votesY--;
				if (IsOutside(c.X, c.Y + 1, width, height, cells)) votesY++;
			}

			// Cells is never empty here, because the seed cell is always added, so the division is
			// safe.
			threshold.CenterX = sumX / threshold.Cells.Count;
			threshold.CenterY = sumY / threshold.Cells.Count;
			// With no outside neighbour, or opposing votes that cancel, the direction falls back
			// to the side of the map centre the door lies on.
			if (votesX == 0 && votesY == 0)
			{
				votesX = Math.Sign(threshold.CenterX - (width - 1) / 2.0);
				votesY = Math.Sign(threshold.CenterY - (height - 1) / 2.0);
				if (votesX == 0 && votesY == 0)
					votesY = 1; // seuil au centre exact de la carte : au sud
			}

			// La perpendiculaire à la largeur de la porte : cases en x → sortie en y, et inversement.
			if (Math.Abs(votesX) > Math.Abs(votesY) ||
			    Math.Abs(votesX) == Math.Abs(votesY) && SpanY(threshold) >= SpanX(threshold))
			{
				threshold.OutX = Math.Sign(votesX);
				threshold.OutY = 0;
			}
			else
			{
				threshold.OutX = 0;
				threshold.OutY = Math.Sign(votesY);
			}
		}

		private static int SpanX(ExitThreshold t)
		{
			int min = int.MaxValue, max = int.MinValue;
			foreach (var c in t.Cells) { min = Math.Min(min, c.X); max = Math.Max(max, c.X); }
			return max - min;
		}

		private static int SpanY(ExitThreshold t)
		{
			int min = int.MaxValue, max = int.MinValue;
			foreach (var c in t.Cells) { min = Math.Min(min, c.Y); max = Math.Max(max, c.Y); }
			return max - min;
		}

		public static bool IsOutside(int x, int y, int width, int height, byte[] cells)
		{
			if (x < 0 || y < 0 || x >= width || y >= height)
				return true;
			int index = y * width + x;
			// A null or too-short cell array counts as outside, so a missing grid treats every
			// neighbour as exterior.
			return cells == null || index >= cells.Length || cells[index] == 0;
		}

		/// <summary>Nom du panneau d'une porte : Atlas de la destination, sinon son identifiant.</summary>
		public static string DestinationName(WorldAtlas atlas, string mapId)
		{
			if (atlas != null && !string.IsNullOrEmpty(mapId) &&
			    atlas.TryGetNode(mapId, out AtlasNode node) && node != null && !string.IsNullOrEmpty(node.name))
				return node.name;
			return mapId ?? string.Empty;
		}

		/// <summary>Plage de niveaux du panneau : "Niv. 1 à 10", "Niv. 6"; "Lieu paisible" pour une
		/// zone sans ennemis. Chaîne vide sans nœud.</summary>
		public static string LevelText(AtlasNode node)
		{
			if (node == null)
				return string.Empty;
			if (node.levelMax <= 0)
				return "Lieu paisible";
			// A missing minimum collapses to the maximum, which shows a single level such as "Niv.
			// 6".
			int lo = node.levelMin > 0 ? node.levelMin : node.levelMax;
			return lo == node.levelMax
				? string.Format(CultureInfo.InvariantCulture, "Niv. {0}", lo)
				: string.Format(CultureInfo.InvariantCulture, "Niv. {0} à {1}", lo, node.levelMax);
		}

		/// <summary>Seuil que vise le guide de quête sur cette carte — null si le guide n'est pas sur
		/// cette carte, s'il ne mène pas vers une autre carte, ou si sa case n'est sur aucun seuil.</summary>
		public static ExitThreshold QuestThreshold(IReadOnlyList<ExitThreshold> thresholds, string currentMapId,
			string guideMapId, string guideTargetMapId, int goalX, int goalY)
		{
			// Exits that lead back to the current map, and negative goal cells, are never
			// highlighted.
			if (thresholds == null || string.IsNullOrEmpty(currentMapId) || guideMapId != currentMapId || goalX < 0 || goalY < 0 ||
			    string.IsNullOrEmpty(guideTargetMapId) || guideTargetMapId == currentMapId)
				return null;
			var cell = new GridPoint(goalX, goalY);
			foreach (var t in thresholds)
				if (t.Contains(cell))
					return t;
			return null;
		}

		/// <summary>Lumière dominante d'une carte : la couleur de sa région dans l'Atlas, ravivée et
		/// adoucie vers une lumière chaude neutre ; sans nœud, une lumière chaude par défaut.</summary>
		public static Color LightOf(WorldAtlas atlas, string mapId)
		{
			Color neutral = new(1f, 0.93f, 0.74f);
			if (atlas == null || string.IsNullOrEmpty(mapId) || !atlas.TryGetNode(mapId, out AtlasNode node) || node == null)
				return new Color(1f, 0.84f, 0.48f);
			AtlasRegion region = atlas.RegionOf(node);
			Color c = Peltedex.Client.Gameplay.Art.GroundStyles.ParseColor(region?.color, new Color(1f, 0.84f, 0.48f));
			Color.RGBToHSV(c, out float h, out float s, out float v);
			// Saturation is raised 15% and brightness floored at 0.85, so dark region colours
			// still give usable light before blending 35% toward neutral.
			Color tinted = Color.HSVToRGB(h, Mathf.Clamp01(s * 1.15f), Mathf.Max(v, 0.85f));
			return Color.Lerp(tinted, neutral, 0.35f);
		}
	}
}
