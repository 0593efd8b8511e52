/*
 * Loads per-map edge data from JSON under Resources and turns each valid loop into geometry: a
 * flat strip (the lip) and a wall built from stacked rings of points (the cliff). Parse and Load
 * return null when there is no text or no loops. Both builders run every loop through Problem
 * first and skip failing loops without reporting them. Vertices from all loops go into one shared
 * list, so each loop's indices are offset by the vertex count at the moment it starts.
 */
using System;
using System.Collections.Generic;
using MMO.Shared.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>Ce que fait Blender de l'île et de ses bords, bâti en marchant dans son repère.</summary>
    public static class IslandMesh
    {
        public const string EdgesFolder = "Art/Ground/Edges/";
        public const string CliffsFolder = "Art/Ground/Cliffs/";
        /// <summary>
        /// Every lip vertex is placed at this Y, slightly below zero, whatever height the loop's
        /// points might otherwise suggest.
        /// </summary>
        public const float LipHeight = -0.004f;

        public static EdgeFile Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;
            var file = JsonUtility.FromJson<EdgeFile>(json);
            // A file that parses but has no loops is treated the same as no file, so callers only
            // have to check for null.
            if (file == null || file.loops == null || file.loops.Length == 0)
                return null;
            return file;
        }

        public static EdgeFile Load(string mapId)
        {
            if (string.IsNullOrEmpty(mapId))
                return null;
            // The asset path is the folder plus the map id, e.g. "Art/Ground/Edges/" + mapId; an
            // absent asset yields null rather than an exception.
            var text = Resources.Load<TextAsset>(EdgesFolder + mapId);
            return text != null ? Parse(text.text) : null;
        }

        /// <summary>Pourquoi une boucle ne peut pas servir. Null si elle va.</summary>
        public static string Problem(EdgeLoop loop)
        {
            if (loop == null || loop.top == null || loop.inner == null || loop.u == null || loop.rings == null)
                return "tableau manquant";
            // top and inner hold interleaved x,z pairs. With top of length 8, n = 4, u must have 5
            // entries and each ring's p must hold 15 floats.
            int n = loop.top.Length / 2;
            if (n < 3 || loop.top.Length % 2 != 0) return "contour trop court";
            if (loop.inner.Length != loop.top.Length) return "inner ≠ top";
            // The extra u entry is the seam column that BuildCliff emits twice, so the texture can
            // wrap around without its coordinates jumping back.
            if (loop.u.Length != n + 1) return "u doit avoir un point de plus que top";
            // CliffNormal reads ring 1 when it handles ring 0, so fewer than two rings would index
            // out of range.
            if (loop.rings.Length < 2) return "moins de deux anneaux";
            for (int r = 0; r < loop.rings.Length; r++)
                if (loop.rings[r] == null || loop.rings[r].p == null || loop.rings[r].p.Length != (n + 1) * 3)
                    return "anneau de mauvaise taille";
            return null;
        }

        /// <summary>
        /// La lisière : une bande plate entre le contour et son bord intérieur, posée à LipHeight,
        /// texturée aux coordonnées du sol cuit, normales vers le haut.
        /// </summary>
        public static Mesh BuildLip(EdgeFile file, int mapWidth, int mapHeight)
        {
            var v = new List<Vector3>();
            var uv0 = new List<Vector2>();
            var tri = new List<int>();
            foreach (var loop in file.loops)
            {
                if (Problem(loop) != null)
                    continue;
                int n = loop.top.Length / 2;
                // b is the base index for this loop inside the shared vertex list.
                int b = v.Count;
                for (int i = 0; i < n; i++)
                {
                    Vector3 dehors = new Vector3(loop.top[2 * i], IslandMesh.LipHeight, loop.top[2 * i + 1]);
                    Vector3 dedans = new Vector3(loop.inner[2 * i], IslandMesh.LipHeight, loop.inner[2 * i + 1]);
                    v.Add(dehors);
                    v.Add(dedans);
                    uv0.Add(GroundBake.Uv(dehors.x, dehors.z, mapWidth, mapHeight));
                    uv0.Add(GroundBake.Uv(dedans.x, dedans.z, mapWidth, mapHeight));
                }
                // Les quadrilatères sont deux triangles.
                for (int i = 0; i < n; i++)
                {
                    int a = b + 2 * i, aIn = a + 1;
                    // The modulo closes the ring: with n = 4, quad i = 3 joins vertices 6 and 7
                    // back to 0 and 1.
                    int c = b + 2 * ((i + 1) % n), cIn = c + 1;
                    tri.Add(a); tri.Add(aIn); tri.Add(cIn);
                    tri.Add(a); tri.Add(cIn); tri.Add(c);
                }
            }
            // 32-bit indices let all the loops together exceed 65535 vertices in a single mesh.
            var mesh = new Mesh { name = "Lisière", indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv0);
            var normals = new Vector3[v.Count];
            for (int i = 0; i < normals.Length; i++) normals[i] = Vector3.up;
            mesh.normals = normals;
            mesh.SetTriangles(tri, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        public static Mesh BuildCliff(EdgeFile file)
        {
            var v = new List<Vector3>();
            var uv0 = new List<Vector2>();
            var normals = new List<Vector3>();
            var tri = new List<int>();
            foreach (var loop in file.loops)
            {
                if (Problem(loop) != null)
                    continue;
                int n = loop.top.Length / 2;
                // Each ring stores n + 1 points; the last one is the seam, which carries its own
                // u.
                int cols = n + 1;                   // le point de couture compte deux fois
                int rings = loop.rings.Length;
                int b = v.Count;
                for (int r = 0; r < rings; r++)
                for (int i = 0; i < cols; i++)
                {
                    v.Add(Point(loop, r, i));
                    uv0.Add(new Vector2(loop.u[i], loop.rings[r].v));
                    // i % n gives the seam column the same normal as column 0, so shading matches
                    // on both sides of the seam.
                    normals.Add(CliffNormal(loop, r, i % n, n));
                }
                for (int r = 0; r < rings - 1; r++)
                for (int i = 0; i < n; i++)
                {
                    // Vertex (r, i) lives at b + r*cols + i. With cols = 5, r = 0 and i = 2, this
                    // gives bas 2, basD 3, haut 8 and hautG 7.
                    int bas = b + r * cols + i, basD = bas + 1;
                    int haut = bas + cols + 1, hautG = bas + cols;
                    tri.Add(bas); tri.Add(basD); tri.Add(haut);
                    tri.Add(bas); tri.Add(haut); tri.Add(hautG);
                }
            }
            var mesh = new Mesh { name = "Falaise", indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv0);
            mesh.SetNormals(normals);
            mesh.SetTriangles(tri, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Vector3 Point(EdgeLoop loop, int ring, int index)
        {
            float[] p = loop.rings[ring].p;
            return new Vector3(p[3 * index], p[3 * index + 1], p[3 * index + 2]);
        }

        /// <summary>
        /// La normale du talus : produit de la tangente le long de l'anneau et de la direction d'un
        /// anneau à l'autre. Vers le haut si ce produit est dégénéré.
        /// </summary>
        public static Vector3 CliffNormal(EdgeLoop loop, int r, int i, int n)
        {
            // Central difference along the ring, wrapping modulo n so the duplicate seam point
            // never enters the tangent.
            var tangent = Point(loop, r, (i + 1) % n) - Point(loop, r, (i - 1 + n) % n);
            int last = loop.rings.Length - 1;
            // The outer rings use a one-sided difference and inner rings a central one, so every
            // ring gets a direction without reading past the array.
            Vector3 across = r == 0
                ? Point(loop, 1, i) - Point(loop, 0, i)
                : r == last
                    ? Point(loop, last, i) - Point(loop, last - 1, i)
                    : Point(loop, r + 1, i) - Point(loop, r - 1, i);
            var normal = Vector3.Cross(tangent, across);
            return normal.sqrMagnitude > 1e-12f ? normal.normalized : Vector3.up;
        }
    }
}
