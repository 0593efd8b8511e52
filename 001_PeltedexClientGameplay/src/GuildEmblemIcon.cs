/*
 * Renders a guild emblem as a UI Toolkit element that draws itself with Painter2D whenever it
 * repaints. Set clamps and stores a symbol index and a colour index, and asks for a repaint only
 * when either one changes. The static Draw callback reads those two fields back from the element
 * being painted. Every shape is placed in fractions of the content rect's width and height, so the
 * emblem scales with its layout.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay {
    /// Draws a guild's emblem cartouche: a shield in the guild's chosen color
    /// holding its symbol. Stateless Painter2D vector art — no textures to
    /// upscale and no asset per emblem. Eight symbols over eight colors.
    public sealed class GuildEmblemIcon : VisualElement {
        /// <summary>
        /// Dark fill shared by the shield body, the moon's cutting disc and the leaf's stem, so
        /// those cut-outs match the shield behind them.
        /// </summary>
        static readonly Color Shield = new(0.063f, 0.078f, 0.125f, 0.92f);

        /// <summary>
        /// Both indices start at 0, so an element that is never given Set draws symbol 0, the star,
        /// in colour 0.
        /// </summary>
        int _symbol;
        int _color;

        public GuildEmblemIcon() {
            // Ignoring picks lets pointer events pass through to whatever lies under the icon.
            pickingMode = PickingMode.Ignore;
            AddToClassList("guild-emblem");
            // Draw runs whenever UI Toolkit regenerates this element's visual content, which the
            // MarkDirtyRepaint call in Set requests.
            generateVisualContent += Draw;
        }

        public void Set(int symbol, int color) {
            // Out-of-range values are pinned to the ends rather than rejected: symbol 12 becomes
            // 7, the lantern, and colour -3 becomes 0.
            symbol = Mathf.Clamp(symbol, 0, 7);
            color = Mathf.Clamp(color, 0, 7);
            // The comparison happens after clamping, so Set(9, x) followed by Set(7, x) changes
            // nothing, because both store 7.
            if (symbol == _symbol && color == _color) {
                return;
            }
            _symbol = symbol;
            _color = color;
            MarkDirtyRepaint();
        }

        static void Draw(MeshGenerationContext context) {
            // The callback is static and shared, so it recovers the element from the context; any
            // other element type draws nothing.
            GuildEmblemIcon self = context.visualElement as GuildEmblemIcon;
            if (self is null) {
                return;
            }
            Rect r = self.contentRect;
            float w = r.width;
            float h = r.height;
            // A content rect that is two pixels or less in either width or height draws nothing at
            // all.
            if (w <= 2f || h <= 2f) {
                return;
            }
            // The one colour index picks the hue used for the shield's outline and for the whole
            // symbol.
            Color hue = GuildEmblems.ColorOf(self._color);
            Painter2D p = context.painter2D;
            p.lineJoin = LineJoin.Round;
            p.lineCap = LineCap.Round;
            // Shield: flat top, straight sides, tapering to a point.
            p.fillColor = Shield;
            p.strokeColor = hue;
            // The outline is 7% of the width and never thinner than one pixel: a 40-pixel icon
            // gets 2.8, and a 10-pixel one gets 1.
            p.lineWidth = Mathf.Max(1f, w * 0.07f);
            p.BeginPath();
            // The outline starts at the top-left corner, runs across and down the right side to
            // 48% height, then two mirrored Bézier curves meet at the point (50%, 96%).
            p.MoveTo(new Vector2(w * 0.08f, h * 0.06f));
            p.LineTo(new Vector2(w * 0.92f, h * 0.06f));
            p.LineTo(new Vector2(w * 0.92f, h * 0.48f));
            p.BezierCurveTo(new Vector2(w * 0.92f, h * 0.74f),
                            new Vector2(w * 0.70f, h * 0.88f),
                            new Vector2(w * 0.50f, h * 0.96f));
            p.BezierCurveTo(new Vector2(w * 0.30f, h * 0.88f),
                            new Vector2(w * 0.08f, h * 0.74f),
                            new Vector2(w * 0.08f, h * 0.48f));
            p.ClosePath();
            // Fill comes before stroke, so the coloured outline is drawn over the dark fill and is
            // not half hidden by it.
            p.Fill();
            p.Stroke();
            // Symbol, centred on the shield's body.
            Vector2 c = new(w * 0.50f, h * 0.45f);
            // Each symbol reaches roughly s to 1.2·s from c, so on a 40×40 icon, where s is 10.4,
            // it stays within about 12.5 pixels of the centre.
            float s = Mathf.Min(w, h) * 0.26f;
            p.fillColor = hue;
            p.strokeColor = hue;
            p.lineWidth = Mathf.Max(1f, w * 0.06f);
            // Indices 0 to 6 pick a symbol, and any other value falls to the lantern; Set's clamp
            // keeps that value at 7.
            switch (self._symbol) {
                case 0: Star(p, c, s); break;
                case 1: Sun(p, c, s); break;
                case 2: Moon(p, c, s); break;
                case 3: Tower(p, c, s); break;
                case 4: Leaf(p, c, s); break;
                case 5: Flame(p, c, s); break;
                case 6: Crystal(p, c, s); break;
                default: Lantern(p, c, s); break;
            }
        }

        static void Star(Painter2D p, Vector2 c, float s) {
            p.BeginPath();
            // Ten vertices 36° apart alternate between an outer radius of 1.1·s and an inner
            // radius of 0.45·s. They start at −90°, and because y grows downward in UI space, the
            // first point sits straight up.
            for (int i = 0; i < 10; i++) {
                float radius = i % 2 == 0 ? s * 1.1f : s * 0.45f;
                float angle = (-90f + i * 36f) * Mathf.Deg2Rad;
                Vector2 point = new(c.x + Mathf.Cos(angle) * radius,
                                    c.y + Mathf.Sin(angle) * radius);
                if (i == 0) {
                    p.MoveTo(point);
                } else {
                    p.LineTo(point);
                }
            }
            p.ClosePath();
            p.Fill();
        }

        static void Sun(Painter2D p, Vector2 c, float s) {
            p.BeginPath();
            // The disc has radius 0.5·s and the eight rays run from 0.72·s to 1.08·s, so a gap
            // separates the rays from the disc; all the rays are stroked together as one path.
            p.Arc(c, s * 0.5f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
            p.Fill();
            p.BeginPath();
            for (int i = 0; i < 8; i++) {
                float angle = i * 45f * Mathf.Deg2Rad;
                Vector2 dir = new(Mathf.Cos(angle), Mathf.Sin(angle));
                p.MoveTo(c + dir * s * 0.72f);
                p.LineTo(c + dir * s * 1.08f);
            }
            p.Stroke();
        }

        static void Moon(Painter2D p, Vector2 c, float s) {
            // A crescent: full disc, then the shield color cut a second disc away.
            p.BeginPath();
            p.Arc(c, s, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
            p.Fill();
            // The hue is saved and put back so the painter's fill is left as Draw set it.
            Color hue = p.fillColor;
            p.fillColor = Shield;
            p.BeginPath();
            // The cutting disc sits up and to the right of centre with radius 0.85·s, which leaves
            // the crescent on the lower-left side.
            p.Arc(c + new Vector2(s * 0.45f, -s * 0.25f), s * 0.85f,
                  Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
            p.Fill();
            p.fillColor = hue;
        }

        static void Tower(Painter2D p, Vector2 c, float s) {
            // A three-crenel keep: wall outline with notches along the top edge.
            float left = c.x - s * 0.7f;
            float right = c.x + s * 0.7f;
            // The wall is 1.4·s wide and 2·s tall. The notches, 0.3·s deep, span from 0.3·s to
            // 0.15·s on each side of centre, which leaves three raised crenels.
            float top = c.y - s;
            float bottom = c.y + s;
            float notch = s * 0.30f;
            p.BeginPath();
            p.MoveTo(new Vector2(left, bottom));
            p.LineTo(new Vector2(left, top));
            p.LineTo(new Vector2(left + s * 0.4f, top));
            p.LineTo(new Vector2(left + s * 0.4f, top + notch));
            p.LineTo(new Vector2(c.x - s * 0.15f, top + notch));
            p.LineTo(new Vector2(c.x - s * 0.15f, top));
            p.LineTo(new Vector2(c.x + s * 0.15f, top));
            p.LineTo(new Vector2(c.x + s * 0.15f, top + notch));
            p.LineTo(new Vector2(right - s * 0.4f, top + notch));
            p.LineTo(new Vector2(right - s * 0.4f, top));
            p.LineTo(new Vector2(right, top));
            p.LineTo(new Vector2(right, bottom));
            p.ClosePath();
            p.Fill();
        }

        static void Leaf(Painter2D p, Vector2 c, float s) {
            // The curves bow out to ±1.3·s below the centre and ±0.6·s near the top, so the leaf
            // is widest in its lower half and narrows to its tip.
            Vector2 tip = new(c.x, c.y - s * 1.1f);
            Vector2 bottom = new(c.x, c.y + s * 1.1f);
            p.BeginPath();
            p.MoveTo(bottom);
            p.BezierCurveTo(new Vector2(c.x - s * 1.3f, c.y + s * 0.2f),
                            new Vector2(c.x - s * 0.6f, c.y - s * 1.0f),
                            tip);
            p.BezierCurveTo(new Vector2(c.x + s * 0.6f, c.y - s * 1.0f),
                            new Vector2(c.x + s * 1.3f, c.y + s * 0.2f),
                            bottom);
            p.ClosePath();
            p.Fill();
            // A stem in the shield color so the leaf reads against its fill.
            Color hue = p.strokeColor;
            p.strokeColor = Shield;
            p.BeginPath();
            p.MoveTo(new Vector2(c.x, c.y + s * 0.95f));
            p.LineTo(new Vector2(c.x, c.y - s * 0.55f));
            p.Stroke();
            p.strokeColor = hue;
        }

        static void Flame(Painter2D p, Vector2 c, float s) {
            // The tip sits 0.15·s right of centre and the right curve bulges further than the
            // left, so the flame leans.
            Vector2 tip = new(c.x + s * 0.15f, c.y - s * 1.2f);
            p.BeginPath();
            p.MoveTo(tip);
            p.BezierCurveTo(new Vector2(c.x + s * 1.1f, c.y - s * 0.2f),
                            new Vector2(c.x + s * 0.9f, c.y + s * 1.05f),
                            new Vector2(c.x, c.y + s * 1.05f));
            p.BezierCurveTo(new Vector2(c.x - s * 0.9f, c.y + s * 1.05f),
                            new Vector2(c.x - s * 1.0f, c.y),
                            tip);
            p.ClosePath();
            p.Fill();
        }

        static void Crystal(Painter2D p, Vector2 c, float s) {
            p.BeginPath();
            // The widest point is 0.2·s above centre, so the lower facet, at 1.35·s, is longer
            // than the upper one at 0.95·s.
            p.MoveTo(new Vector2(c.x, c.y - s * 1.15f));
            p.LineTo(new Vector2(c.x + s * 0.7f, c.y - s * 0.2f));
            p.LineTo(new Vector2(c.x, c.y + s * 1.15f));
            p.LineTo(new Vector2(c.x - s * 0.7f, c.y - s * 0.2f));
            p.ClosePath();
            p.Fill();
        }

        static void Lantern(Painter2D p, Vector2 c, float s) {
            // Handle ring, body, base.
            p.BeginPath();
            // The handle is only stroked, so it shows as a ring with the shield visible through
            // it. It sits above the body with a small gap between them.
            p.Arc(new Vector2(c.x, c.y - s * 1.0f), s * 0.22f,
                  Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
            p.Stroke();
            p.BeginPath();
            p.MoveTo(new Vector2(c.x - s * 0.55f, c.y - s * 0.55f));
            p.LineTo(new Vector2(c.x + s * 0.55f, c.y - s * 0.55f));
            p.LineTo(new Vector2(c.x + s * 0.7f, c.y + s * 0.65f));
            p.LineTo(new Vector2(c.x + s * 0.4f, c.y + s * 1.05f));
            p.LineTo(new Vector2(c.x - s * 0.4f, c.y + s * 1.05f));
            p.LineTo(new Vector2(c.x - s * 0.7f, c.y + s * 0.65f));
            p.ClosePath();
            p.Fill();
        }
    }
}
