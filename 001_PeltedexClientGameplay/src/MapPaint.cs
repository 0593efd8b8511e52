/*
 * Draws minimap shapes onto a UI Toolkit Painter2D. Each primitive sets the fill colour, builds
 * one closed path and fills it, so calls can follow one another without shared path state. NPC
 * icons are made of these primitives, with a slightly larger dark outline shape painted first and
 * the coloured shape on top. DrawableCells lists the non-void cells of a map grid for the aerial
 * view to paint.
 */
using System.Collections.Generic;
using MMO.Shared.Protocol;
using MMO.Shared.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
	/// <summary>
	/// Dessin procédural pour les surfaces UI Toolkit de la mini-carte : losange, point, icône de PNJ,
	/// polygone plein.
	/// </summary>
	internal static class MapPaint
	{
		private static readonly Color Outline = new(0.04f, 0.05f, 0.07f);
		private static readonly Color DefaultNpcColor = new(0.40f, 0.68f, 1f);

		/// <param name="center">Centre dans l'élément de la vue.</param>
		/// <param name="width">Largeur horizontale de la case.</param>
		public static void Diamond(Painter2D painter, Vector2 center, float width, Color color)
		{
			// The diamond is twice as wide as it is tall, matching an isometric tile: width 32
			// gives vertices 16 units left and right of the centre and 8 above and below.
			float hw = width * 0.5f;
			float hh = width * 0.25f;
			painter.fillColor = color;
			painter.BeginPath();
			painter.MoveTo(new Vector2(center.x, center.y - hh));
			painter.LineTo(new Vector2(center.x + hw, center.y));
			painter.LineTo(new Vector2(center.x, center.y + hh));
			painter.LineTo(new Vector2(center.x - hw, center.y));
			painter.ClosePath();
			painter.Fill();
		}

		/// <param name="center">Centre dans l'élément de la vue.</param>
		public static void Dot(Painter2D painter, Vector2 center, float radius, Color color)
		{
			painter.fillColor = color;
			painter.BeginPath();
			painter.Arc(center, radius, Angle.Degrees(0f), Angle.Degrees(360f));
			painter.ClosePath();
			painter.Fill();
		}

		/// <summary>
		/// Any icon not listed, including future enum values, falls back to the default blue.
		/// </summary>
		public static Color NpcIconColor(NpcIcon icon) => icon switch
		{
			NpcIcon.Exclamation => new Color(1f, 0.82f, 0.25f),
			NpcIcon.Exchange => new Color(0.35f, 0.9f, 0.45f),
			NpcIcon.Mailbox => new Color(0.75f, 0.45f, 0.95f),
			NpcIcon.Forge => new Color(1f, 0.58f, 0.2f),
			NpcIcon.Gathering => new Color(0.3f, 0.9f, 0.95f),
			NpcIcon.Social => new Color(0.55f, 0.65f, 1f),
			NpcIcon.Merchant => new Color(0.85f, 0.2f, 0.3f),
			_ => DefaultNpcColor,
		};

		/// <summary>Icône du PNJ à son centre, dans l'élément de la vue.</summary>
		public static void DrawNpc(Painter2D painter, Vector2 center, float radius, NpcIcon icon)
		{
			// Every case paints the outline first and the ink over it; swapping the order would
			// hide the coloured shape under the dark one.
			Color ink = NpcIconColor(icon);
			float r = radius;
			switch (icon)
			{
				case NpcIcon.Exclamation:
					Dot(painter, center, r + 1f, Outline);
					Dot(painter, center, r, ink);
					// The darker inner dot gives the exclamation icon a centre and only reads if
					// it is drawn last.
					Dot(painter, center, r * 0.45f, new Color(0.65f, 0.45f, 0.05f));
					break;
				case NpcIcon.Exchange:
					Polygon(painter, Outline, Cross(center, r + 1f, r * 0.38f + 1f));
					Polygon(painter, ink, Cross(center, r, r * 0.38f));
					break;
				case NpcIcon.Mailbox:
					Polygon(painter, Outline, Quad(center, r + 1.5f, r + 1.5f));
					Polygon(painter, ink, Quad(center, r, r));
					break;
				case NpcIcon.Forge:
					Polygon(painter, Outline, Triangle(center, r + 1.5f));
					Polygon(painter, ink, Triangle(center, r));
					break;
				case NpcIcon.Gathering:
					Dot(painter, center, r + 1f, Outline);
					Dot(painter, center, r, ink);
					Dot(painter, center, r * 0.5f, Outline);
					break;
				case NpcIcon.Social:
					Polygon(painter, Outline, Star(center, r + 1.5f));
					Polygon(painter, ink, Star(center, r));
					break;
				case NpcIcon.Merchant:
					Polygon(painter, Outline, Box(center, r + 1f, r + 1f));
					Polygon(painter, ink, Box(center, r, r));
					// The dark inner box is shifted down by 0.2r, so it sits low inside the
					// coloured box.
					Polygon(painter, Outline, Box(new Vector2(center.x, center.y + r * 0.2f), r * 0.42f, r * 0.75f));
					break;
				// Unknown icons get a smaller dot at 0.75r, so they look less prominent than the
				// typed icons.
				default:
					Dot(painter, center, r * 0.75f + 1f, Outline);
					Dot(painter, center, r * 0.75f, ink);
					break;
			}
		}

		private static void Polygon(Painter2D painter, Color color, Vector2[] points)
		{
			painter.fillColor = color;
			painter.BeginPath();
			// The polygon needs at least one point, because the path starts at points[0].
			painter.MoveTo(points[0]);
			for (int i = 1; i < points.Length; i++)
				painter.LineTo(points[i]);
			painter.ClosePath();
			painter.Fill();
		}

		/// <summary>
		/// Box returns the corners of an axis-aligned rectangle, while Quad returns a diamond whose
		/// vertices lie on the axes.
		/// </summary>
		private static Vector2[] Box(Vector2 c, float halfW, float halfH) =>
			new[]
			{
				new Vector2(c.x - halfW, c.y - halfH), new Vector2(c.x + halfW, c.y - halfH),
				new Vector2(c.x + halfW, c.y + halfH), new Vector2(c.x - halfW, c.y + halfH),
			};

		private static Vector2[] Quad(Vector2 c, float halfW, float halfH) =>
			new[]
			{
				new Vector2(c.x, c.y - halfH), new Vector2(c.x + halfW, c.y),
				new Vector2(c.x, c.y + halfH), new Vector2(c.x - halfW, c.y),
			};

		/// <summary>
		/// UI Toolkit y grows downward, so c.y - r is the apex at the top and the base sits 0.8r
		/// below the centre.
		/// </summary>
		private static Vector2[] Triangle(Vector2 c, float r) =>
			new[] { new Vector2(c.x, c.y - r), new Vector2(c.x + r, c.y + r * 0.8f), new Vector2(c.x - r, c.y + r * 0.8f) };

		/// <summary>
		/// The twelve vertices trace a plus sign whose arms reach r from the centre and are 2w
		/// thick.
		/// </summary>
		private static Vector2[] Cross(Vector2 c, float r, float w) =>
			new[]
			{
				new Vector2(c.x - w, c.y - r), new Vector2(c.x + w, c.y - r), new Vector2(c.x + w, c.y - w),
				new Vector2(c.x + r, c.y - w), new Vector2(c.x + r, c.y + w), new Vector2(c.x + w, c.y + w),
				new Vector2(c.x + w, c.y + r), new Vector2(c.x - w, c.y + r), new Vector2(c.x - w, c.y + w),
				new Vector2(c.x - r, c.y + w), new Vector2(c.x - r, c.y - w), new Vector2(c.x - w, c.y - w),
			};

		private static Vector2[] Star(Vector2 c, float r)
		{
			var points = new Vector2[10];
			for (int i = 0; i < 10; i++)
			{
				// Even indices are outer tips at r and odd ones are inner notches at 0.45r, spaced
				// 36° apart to give five points.
				float rr = i % 2 == 0 ? r : r * 0.45f;
				// Starting at -90° puts the first tip straight above the centre: i = 0 gives (c.x,
				// c.y - r).
				float a = (-90f + i * 36f) * Mathf.Deg2Rad;
				points[i] = new Vector2(c.x + Mathf.Cos(a) * rr, c.y + Mathf.Sin(a) * rr);
			}

			return points;
		}

		/// <summary>Les cases à peindre de la vue aérienne : toutes celles qui ne sont pas vides.</summary>
		public static List<Vector2Int> DrawableCells(MapGrid grid)
		{
			var cells = new List<Vector2Int>();
			if (grid == null)
				return cells;
			// Cells are collected row by row, with y as the outer loop. A null grid gives an empty
			// list.
			for (int y = 0; y < grid.Height; y++)
			for (int x = 0; x < grid.Width; x++)
				if (grid.GetCell(x, y) != CellType.Void)
					cells.Add(new Vector2Int(x, y));

			return cells;
		}
	}
}
