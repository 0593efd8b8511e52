using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    // The primitives garments and props are built from, all in the parent's local space with
    // the element at the parent's origin.
    public static class GarmentShapes
    {
        // Facets around a full turn.
        public const int DefaultSegments = 16;
        // Rows from top to hem.
        public const int DefaultRings = 7;
        public const int BowSamples = 9;
        public const int BowSides = 4;

        // ---------------------------------------------------------------- revolution

        // A surface of revolution: each point is a radius and a height, swept around the axis;
        // `segments` is the facets around the full turn. Faces within `slitHalfDegrees` of the
        // seam are left out.
        public static GarmentMesh Lathe(IList<Vector2> profile, int segments, float slitHalfDegrees)
        {
            GarmentMesh m = new GarmentMesh();
            // Fewer than two profile points or three segments gives an empty mesh.
            if (profile == null || profile.Count < 2 || segments < 3) return m;
            int n = profile.Count;
            // One extra column at j = segments duplicates the seam so the U coordinate can run
            // from 0 to 1 without wrapping.
            int[,] index = new int[n, segments + 1];
            for (int i = 0; i < n; i++)
                for (int j = 0; j <= segments; j++)
                {
                    float angle = (float)j / segments * Mathf.PI * 2f;
                    index[i, j] = m.Add(
                        new Vector3(Mathf.Sin(angle) * profile[i].x, profile[i].y, Mathf.Cos(angle) * profile[i].x),
                        new Vector2((float)j / segments, (float)i / (n - 1)));
                }
            for (int i = 0; i < n - 1; i++)
                for (int j = 0; j < segments; j++)
                {
                    float centre = (j + 0.5f) / segments * 360f;
                    // Angle of the face centre from the seam at angle 0 (+z), measured either way.
                    float fromSeam = Mathf.Min(centre, 360f - centre);
                    // With 16 segments and 20 degrees, faces centred at 11.25 and 348.75 degrees
                    // are dropped, opening a slit at +z.
                    if (slitHalfDegrees > 0f && fromSeam < slitHalfDegrees) continue;
                    m.Quad(index[i, j], index[i, j + 1], index[i + 1, j + 1], index[i + 1, j]);
                }
            return m;
        }

        // A skirt from `topRadius` to `bottomRadius` over `length` down. `flare` curves the
        // widening; `wave` and `waves` lift and ripple the hem. `ringCount` is at least two, the
        // top and the bottom rim.
        public static GarmentMesh Skirt(float topRadius, float bottomRadius, float length, float flare,
                                        int segments, float slitHalfDegrees, float wave, int waves,
                                        int ringCount = DefaultRings)
        {
            // At least two rings, so rings - 1 is never zero in the divisions below.
            int rings = Mathf.Max(2, ringCount);
            GarmentMesh m = new GarmentMesh();
            int[,] index = new int[rings, segments + 1];
            for (int i = 0; i < rings; i++)
            {
                float t = (float)i / (rings - 1);
                // Flare 0 widens linearly; flare 1 uses t², keeping the top narrow and widening
                // toward the hem. Negative flare is treated as 0.
                float eased = Mathf.Pow(t, 1f + Mathf.Max(0f, flare));
                float radius = Mathf.Lerp(topRadius, bottomRadius, eased);
                float y = -length * t;
                for (int j = 0; j <= segments; j++)
                {
                    float angle = (float)j / segments * Mathf.PI * 2f;
                    // The ripple grows with t², so the top rim stays round and the hem carries the
                    // full wave.
                    float ripple = wave > 0f && waves > 0 ? 1f + wave * t * t * Mathf.Cos(angle * waves) : 1f;
                    index[i, j] = m.Add(
                        new Vector3(Mathf.Sin(angle) * radius * ripple,
                                    y + wave * 0.5f * t * t * Mathf.Sin(angle * waves),
                                    Mathf.Cos(angle) * radius * ripple),
                        new Vector2((float)j / segments, t));
                }
            }
            for (int i = 0; i < rings - 1; i++)
                for (int j = 0; j < segments; j++)
                {
                    float centre = (j + 0.5f) / segments * 360f;
                    float fromSeam = Mathf.Min(centre, 360f - centre);
                    // The slit narrows to 85% of its half-width toward the hem, so lower rows keep
                    // a few more faces.
                    if (slitHalfDegrees > 0f && fromSeam < slitHalfDegrees * (1f - (float)i / (rings - 1) * 0.15f))
                        continue;
                    m.Quad(index[i, j], index[i, j + 1], index[i + 1, j + 1], index[i + 1, j]);
                }
            return m;
        }

        // A belt or hem band about the vertical axis, from height y down by `height`.
        public static GarmentMesh Band(float radiusTop, float radiusBottom, float y, float height,
                                       int segments, float slitHalfDegrees)
        {
            return Lathe(new[] { new Vector2(radiusTop, y), new Vector2(radiusBottom, y - height) },
                         segments, slitHalfDegrees);
        }

        // A hat: a brim where HasBrim says so, and a tapering crown bent by `bend`. `droop`
        // lowers the brim's lip.
        public static GarmentMesh Hat(float brimRadius, float crownRadius, float height,
                                      float bend, float droop, int segments)
        {
            GarmentMesh m = new GarmentMesh();
            if (HasBrim(brimRadius, crownRadius, droop))
            {
                GarmentMesh brim = Lathe(new[]
                {
                    new Vector2(brimRadius, -droop),
                    new Vector2(Mathf.Min(crownRadius * 1.6f, brimRadius), -droop * 0.3f),
                    new Vector2(crownRadius, 0f)
                }, segments, 0f);
                // The lip rises and falls twice around the brim.
                for (int i = 0; i < brim.Vertices.Count; i++)
                {
                    Vector3 v = brim.Vertices[i];
                    // Radial position as a 0..1 fraction of the brim radius; the floor avoids a
                    // divide by zero for a zero brim.
                    float t = Mathf.Clamp01(new Vector2(v.x, v.z).magnitude / Mathf.Max(0.001f, brimRadius));
                    float angle = Mathf.Atan2(v.x, v.z);
                    // Cos(2 × angle) lifts the lip front and back and lowers it at the sides,
                    // strongest at the rim.
                    v.y += droop * 0.9f * t * t * Mathf.Cos(angle * 2f);
                    brim.Vertices[i] = v;
                }
                m.Append(brim, Vector3.zero);
            }
            Vector2[] profile = new Vector2[8];
            for (int i = 0; i < 8; i++)
            {
                float t = i / 7f;
                // The radius never reaches zero, so the apex stays a tiny ring rather than
                // collapsing to one point.
                profile[i] = new Vector2(Mathf.Max(0.004f, crownRadius * Mathf.Pow(1f - t, 0.7f)),
                                         height * t);
            }
            GarmentMesh crown = Lathe(profile, segments, 0f);
            // Bend the crown's upper part back along -z and a little to the side.
            for (int i = 0; i < crown.Vertices.Count; i++)
            {
                Vector3 v = crown.Vertices[i];
                // A zero height gives no bend rather than a divide by zero.
                float t = height > 0f ? v.y / height : 0f;
                v.z -= bend * t * t;
                v.x += height * 0.07f * t * t;
                crown.Vertices[i] = v;
            }
            m.Append(crown, Vector3.zero);
            return m;
        }

        // Whether Hat builds a brim: one wider than the crown, or any droop.
        public static bool HasBrim(float brimRadius, float crownRadius, float droop)
        {
            // A brim must exceed the crown by more than 2% to count as wider.
            return brimRadius > crownRadius * 1.02f || droop > 0.002f;
        }

        // ---------------------------------------------------------------- panels

        // A vertically draped panel: `topWidth` wide at the top edge, `bottomWidth` at the hem,
        // `length` down, pushed back at its middle by `bulge` and folded `folds` times with
        // `ripple`.
        public static GarmentMesh Panel(float topWidth, float bottomWidth, float length,
                                        int columns, int rows, float bulge, float ripple,
                                        int folds)
        {
            GarmentMesh m = new GarmentMesh();
            // Fewer than one column or row gives an empty mesh.
            if (columns < 1 || rows < 1) return m;
            int[,] index = new int[rows + 1, columns + 1];
            for (int i = 0; i <= rows; i++)
            {
                float t = (float)i / rows;
                // The full width at this row: x runs from -width/2 to +width/2.
                float width = Mathf.Lerp(topWidth, bottomWidth, t);
                for (int j = 0; j <= columns; j++)
                {
                    float u = (float)j / columns;
                    // The bulge is zero at top and hem and deepest mid-length; the folds grow from
                    // nothing at the top to full ripple at the hem.
                    float z = -bulge * Mathf.Sin(t * Mathf.PI) +
                              ripple * t * Mathf.Sin(u * Mathf.PI * 2f * Mathf.Max(1, folds));
                    index[i, j] = m.Add(new Vector3((u - 0.5f) * width, -length * t, z),
                                        new Vector2(u, t));
                }
            }
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < columns; j++)
                    m.Quad(index[i, j], index[i, j + 1], index[i + 1, j + 1], index[i + 1, j]);
            return m;
        }

        // ---------------------------------------------------------------- props

        // A straight prism, radius stepping from bottom to top, each end optionally capped.
        // `sides` is the facets around the turn.
        public static GarmentMesh Prism(int sides, float radiusBottom, float radiusTop, float height,
                                        bool capBottom, bool capTop)
        {
            GarmentMesh m = new GarmentMesh();
            // Fewer than three sides gives an empty mesh. Sides share vertices across faces, so
            // normals are smoothed around the prism.
            if (sides < 3) return m;
            int[] lower = new int[sides];
            int[] upper = new int[sides];
            for (int i = 0; i < sides; i++)
            {
                float angle = (float)i / sides * Mathf.PI * 2f;
                lower[i] = m.Add(new Vector3(Mathf.Sin(angle) * radiusBottom, 0f, Mathf.Cos(angle) * radiusBottom));
                upper[i] = m.Add(new Vector3(Mathf.Sin(angle) * radiusTop, height, Mathf.Cos(angle) * radiusTop));
            }
            for (int i = 0; i < sides; i++)
            {
                int j = (i + 1) % sides;
                m.Quad(lower[i], lower[j], upper[j], upper[i]);
            }
            if (capBottom)
            {
                int centre = m.Add(Vector3.zero);
                // The bottom cap's order is reversed from the top cap's, so each cap faces
                // outward.
                for (int i = 0; i < sides; i++) m.Tri(centre, lower[(i + 1) % sides], lower[i]);
            }
            if (capTop)
            {
                int centre = m.Add(new Vector3(0f, height, 0f));
                for (int i = 0; i < sides; i++) m.Tri(centre, upper[i], upper[(i + 1) % sides]);
            }
            return m;
        }

        // A half-dome. `rings` is the latitudes between rim and pole.
        public static GarmentMesh Dome(float radius, float height, int rings, int segments)
        {
            // Rings must be at least one; zero divides by zero and gives a NaN profile.
            Vector2[] profile = new Vector2[rings + 1];
            for (int i = 0; i <= rings; i++)
            {
                float t = (float)i / rings * Mathf.PI * 0.5f;
                // The pole radius is clamped to 0.003, so the pole is a tiny ring, not a point.
                profile[i] = new Vector2(Mathf.Max(0.003f, Mathf.Cos(t) * radius),
                                         Mathf.Sin(t) * height);
            }
            // From the pole down to the rim.
            Array.Reverse(profile);
            return Lathe(profile, segments, 0f);
        }

        // Rows of leaves fanned over `arcDegrees` around the back, hanging down. Each leaf is a
        // quad bent outward; sizes and angles are jittered by `seed`.
        public static GarmentMesh Leaves(int rows, int perRow, float arcDegrees, float radius,
                                         float length, float rowStep, int seed)
        {
            GarmentMesh m = new GarmentMesh();
            System.Random rng = new System.Random(seed);
            for (int row = 0; row < rows; row++)
            {
                // Rows after the second hold one leaf fewer, and every row has at least three
                // leaves.
                int n = Mathf.Max(3, perRow - (row > 1 ? 1 : 0));
                for (int i = 0; i < n; i++)
                {
                    float jitter = ((float)rng.NextDouble() - 0.5f) * 0.25f;
                    // Leaves spread evenly from -0.5 to +0.5 of the arc, centred on 180 degrees,
                    // which is -z.
                    float along = n == 1 ? 0f : (float)i / (n - 1) - 0.5f;
                    float angle = (180f + (along + jitter * 0.3f) * arcDegrees) * Mathf.Deg2Rad;
                    // Each lower row sits 0.012 further out so rows do not intersect.
                    float rowRadius = radius + row * 0.012f;
                    Vector3 root = new Vector3(Mathf.Sin(angle) * rowRadius, -row * rowStep, Mathf.Cos(angle) * rowRadius);
                    float leafLength = length * (0.85f + (float)rng.NextDouble() * 0.3f);
                    float leafWidth = leafLength * 0.5f;
                    Vector3 outward = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                    Vector3 across = Vector3.Cross(Vector3.up, outward).normalized;
                    // The widest point of the leaf sits 40% down its length.
                    Vector3 tip = root + -Vector3.up * leafLength * 0.4f + outward * 0.012f;
                    int a = m.Add(root);
                    int b = m.Add(tip + across * leafWidth * 0.5f);
                    int c = m.Add(root + -Vector3.up * leafLength + outward * 0.02f);
                    int d = m.Add(tip - across * leafWidth * 0.5f);
                    m.Quad(a, b, c, d);
                }
            }
            return m;
        }

        // A doubly pointed gem, `sides` around, pointing up and down.
        public static GarmentMesh Gem(float radius, float height, int sides)
        {
            // The points are tiny rings of radius 0.002, not single vertices. Fewer than three
            // sides is raised to three.
            return Lathe(new[] { new Vector2(0.002f, height * 0.5f), new Vector2(radius, 0f),
                                 new Vector2(0.002f, -height * 0.5f) }, Mathf.Max(3, sides), 0f);
        }

        // A bow: a tube bellying toward +z, thickest at the grip and tapering to the tips.
        // `height` is the bow's length, `belly` how far it bellies, `gripRadius` the
        // half-thickness at the grip, `tipRadius` at the tips.
        public static GarmentMesh Bow(float height, float belly, float gripRadius, float tipRadius)
        {
            GarmentMesh m = new GarmentMesh();
            const int rings = BowSamples;
            const int sides = BowSides;
            int[,] index = new int[rings, sides];
            for (int i = 0; i < rings; i++)
            {
                // u runs from -1 at the bottom tip to +1 at the top, with 0 at the grip.
                float u = i / (float)(rings - 1) * 2f - 1f;
                float along = u * height * 0.5f;
                // Parabolic belly: full at the grip, zero at both tips.
                float bend = belly * (1f - u * u);
                // The curve's direction, and an axis across it for the ring.
                Vector3 tangent = new Vector3(0f, height * 0.5f, belly * -2f * u);
                Vector3 across = Vector3.Cross(tangent.normalized, Vector3.right).normalized;
                // With tip 0.01 and grip 0.03, u = ±0.5 gives 0.02.
                float radius = Mathf.Lerp(tipRadius, gripRadius, 1f - Mathf.Abs(u));
                for (int j = 0; j < sides; j++)
                {
                    float angle = j / (float)sides * Mathf.PI * 2f;
                    Vector3 offset = (Vector3.right * Mathf.Cos(angle) + across * Mathf.Sin(angle)) * radius;
                    index[i, j] = m.Add(new Vector3(0f, along, bend) + offset);
                }
            }
            for (int i = 0; i < rings - 1; i++)
                for (int j = 0; j < sides; j++)
                {
                    int next = (j + 1) % sides;
                    m.Quad(index[i, j], index[i, next], index[i + 1, next], index[i + 1, j]);
                }
            return m;
        }

        // A flat star in the xy plane: a fan of triangles from the centre to points alternating
        // between the outer and inner radius.
        public static GarmentMesh Star(float outerRadius, float innerRadius, int points)
        {
            GarmentMesh m = new GarmentMesh();
            if (points < 3) return m;
            int centre = m.Add(Vector3.zero);
            int n = points * 2;
            int[] rim = new int[n];
            for (int i = 0; i < n; i++)
            {
                float angle = (float)i / n * Mathf.PI * 2f;
                float r = i % 2 == 0 ? outerRadius : innerRadius;
                rim[i] = m.Add(new Vector3(Mathf.Sin(angle) * r, Mathf.Cos(angle) * r, 0f));
            }
            // Points start at the top (+y) and run clockwise seen from +z; this winding faces the
            // star toward -z.
            for (int i = 0; i < n; i++) m.Tri(centre, rim[(i + 1) % n], rim[i]);
            return m;
        }

        // A sun: a star whose points reach `rayLength` beyond the core, one point per ray.
        public static GarmentMesh Sun(float coreRadius, float rayLength, int rays)
        {
            GarmentMesh m = new GarmentMesh();
            // Fewer than three rays is raised to three.
            m.Append(Star(coreRadius + rayLength, coreRadius, Mathf.Max(3, rays)), Vector3.zero);
            return m;
        }
    }
}
