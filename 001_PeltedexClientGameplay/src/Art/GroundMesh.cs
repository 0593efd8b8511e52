/*
 * Builds flat ground meshes with one quad per grid cell, each placed around the cell centre given
 * by GridMath.CellToWorld. Build gives each vertex a UV from its world position, so a texture
 * tiles across the ground. BuildBaked instead projects one baked image over the whole map through
 * GroundBake.Uv. Both lay cell i out the same way: vertices from i*4, triangle indices from i*6,
 * all normals up. Neither keeps state, and each call returns a new Mesh.
 */
using System.Collections.Generic;
using MMO.Shared.World;
using UnityEngine;
using UnityEngine.Rendering;
namespace Peltedex.Client.Gameplay.Art {
    /// <summary>
    /// Meshes du sol : un quad par case, UV tirées du monde ou de la cuisson.
    /// </summary>
    public static class GroundMesh {
                /// <summary>
                /// UV grows linearly with world position, so tiling 0.25 repeats the texture every
                /// 4 units; world x = 2 gives u = 0.5.
                /// </summary>
                public static Vector2 WorldUv(float worldX, float worldZ, float tiling) {
            return new Vector2(worldX * tiling, worldZ * tiling);
        }
        /// <summary>Un quad par case, deux triangles, UV suivant le monde ; l'ordre des
        /// cases n'importe pas.</summary>
        public static Mesh Build(IReadOnlyList<GridPoint> cells, float size, float tiling) {
            // 32-bit indices are needed because 16-bit ones stop at 65535 vertices, which is about
            // 16383 cells at four vertices each.
            var mesh = new Mesh { name = "Sol texturé", indexFormat = IndexFormat.UInt32 };
            // A null cell list gives an empty mesh instead of an exception.
            int count = cells?.Count ?? 0;
            var vertices = new Vector3[count * 4];
            var uv = new Vector2[count * 4];
            var normals = new Vector3[count * 4];
            var triangles = new int[count * 6];
            // A size of 1 gives half = 0.5, so neighbouring quads touch. Smaller sizes leave gaps
            // and 1.2 overlaps each neighbour by 0.1.
            float half = Mathf.Clamp(size, 0.05f, 1.2f) / 2f;

            for (int i = 0; i < count; i++) {
                var center = GridMath.CellToWorld(cells[i].X, cells[i].Y);
                int v = i * 4, t = i * 6;
                // Corner order is (−,−), (−,+), (+,+), (+,−) in x and z. Triangles 0-1-2 and 0-2-3
                // run clockwise seen from above, which Unity treats as the front face.
                vertices[v] = new Vector3(center.x - half, 0f, center.z - half);
                vertices[v + 1] = new Vector3(center.x - half, 0f, center.z + half);
                vertices[v + 2] = new Vector3(center.x + half, 0f, center.z + half);
                vertices[v + 3] = new Vector3(center.x + half, 0f, center.z - half);
                for (int k = 0; k < 4; k++) {
                    uv[v + k] = WorldUv(vertices[v + k].x, vertices[v + k].z, tiling);
                    normals[v + k] = Vector3.up;
                }
                triangles[t] = v;
                triangles[t + 1] = v + 1;
                triangles[t + 2] = v + 2;
                triangles[t + 3] = v;
                triangles[t + 4] = v + 2;
                triangles[t + 5] = v + 3;
            }

            // Vertices are assigned before triangles because Unity checks the indices against the
            // current vertex count. RecalculateBounds keeps culling correct.
            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.normals = normals;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            return mesh;
        }
        /// <summary>
        /// Le sol CUIT : un quad par case, UV tirées de la projection
        /// <see cref="GroundBake.Uv"/> sur toute la carte, pour que l'image se pose
        /// d'un seul tenant ; l'ordre des cases n'importe pas.
        /// </summary>
        public static Mesh BuildBaked(IReadOnlyList<GridPoint> cells, int mapWidth, int mapHeight) {
            var mesh = new Mesh { name = "Sol cuit", indexFormat = IndexFormat.UInt32 };
            int count = cells?.Count ?? 0;
            var vertices = new Vector3[count * 4];
            var uv = new Vector2[count * 4];
            var normals = new Vector3[count * 4];
            var triangles = new int[count * 6];
            // Each quad covers the full cell so the baked image runs across neighbouring cells
            // without gaps.
            const float half = 0.5f; // une case pleine
            for (int i = 0; i < count; i++) {
                var center = GridMath.CellToWorld(cells[i].X, cells[i].Y);
                int v = i * 4, t = i * 6;
                vertices[v] = new Vector3(center.x - half, 0f, center.z - half);
                vertices[v + 1] = new Vector3(center.x - half, 0f, center.z + half);
                vertices[v + 2] = new Vector3(center.x + half, 0f, center.z + half);
                vertices[v + 3] = new Vector3(center.x + half, 0f, center.z - half);
                for (int k = 0; k < 4; k++) {
                    // Example: on a 10-wide map the span is 12, so world x = −0.5 gives u = 0.5 /
                    // 12 ≈ 0.042 and x = 9.5 gives u = 0.875.
                    uv[v + k] = GroundBake.Uv(vertices[v + k].x, vertices[v + k].z, mapWidth, mapHeight);
                    normals[v + k] = Vector3.up;
                }
                triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2;
                triangles[t + 3] = v; triangles[t + 4] = v + 2; triangles[t + 5] = v + 3;
            }
            mesh.vertices = vertices; mesh.uv = uv; mesh.normals = normals; mesh.triangles = triangles;
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
