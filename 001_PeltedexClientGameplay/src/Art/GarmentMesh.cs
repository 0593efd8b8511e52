/*
 * Collects a mesh as three lists: vertices, UVs and triangle indices. Each Add appends a vertex
 * and its UV and returns the vertex's index, which Tri and Quad then take. Append merges another
 * mesh by shifting its indices, and MakeDoubleSided copies everything with reversed winding.
 * ToMesh turns the lists into a Unity Mesh, so all building must be done before calling it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    // A triangle mesh under construction. Plain data until ToMesh, so building is testable
    // without instantiating anything.
    public sealed class GarmentMesh
    {
        /// <summary>
        /// Vertices and Uvs stay parallel because Add appends to both, so index i means the same
        /// point in each.
        /// </summary>
        public readonly List<Vector3> Vertices = new List<Vector3>();
        public readonly List<int> Triangles = new List<int>();
        public readonly List<Vector2> Uvs = new List<Vector2>();

        public int VertexCount { get { return Vertices.Count; } }
        public int TriangleCount { get { return Triangles.Count / 3; } }

        public int Add(Vector3 vertex)
        {
            return Add(vertex, Vector2.zero);
        }

        public int Add(Vector3 vertex, Vector2 uv)
        {
            Vertices.Add(vertex);
            Uvs.Add(uv);
            return Vertices.Count - 1;
        }

        public void ScaleUv(float su, float sv)
        {
            // Only UVs already present are scaled. For example, su 2 and sv 0.5 turn (0.5, 1) into
            // (1, 0.5).
            for (int i = 0; i < Uvs.Count; i++) Uvs[i] = new Vector2(Uvs[i].x * su, Uvs[i].y * sv);
        }

        public void Tri(int a, int b, int c)
        {
            Triangles.Add(a);
            Triangles.Add(b);
            Triangles.Add(c);
        }

        // Two triangles, a-b-c and a-c-d.
        public void Quad(int a, int b, int c, int d)
        {
            Tri(a, b, c);
            Tri(a, c, d);
        }

        public void Append(GarmentMesh other, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            // The other mesh's index t becomes start + t. With 10 vertices here, its triangle
            // (0,1,2) becomes (10,11,12).
            int start = Vertices.Count;
            foreach (Vector3 v in other.Vertices)
                Vertices.Add(position + rotation * Vector3.Scale(v, scale));
            // Each vertex is scaled, then rotated, then moved. UVs are copied unchanged.
            Uvs.AddRange(other.Uvs);
            foreach (int t in other.Triangles) Triangles.Add(start + t);
        }

        public void Append(GarmentMesh other, Vector3 position)
        {
            Append(other, position, Quaternion.identity, Vector3.one);
        }

        // Adds a copy of every triangle with the opposite winding, so both sides are drawn.
        public void MakeDoubleSided()
        {
            int vertexCount = Vertices.Count;
            int triangleCount = Triangles.Count;
            // Vertices are copied, not shared, so RecalculateNormals does not average the front
            // and back faces into each other.
            for (int i = 0; i < vertexCount; i++)
            {
                Vertices.Add(Vertices[i]);
                Uvs.Add(Uvs[i]);
            }
            for (int i = 0; i < triangleCount; i += 3)
            {
                // Swapping the last two indices reverses the winding. With 4 vertices, (0,1,2)
                // becomes (4,6,5).
                Triangles.Add(vertexCount + Triangles[i]);
                Triangles.Add(vertexCount + Triangles[i + 2]);
                Triangles.Add(vertexCount + Triangles[i + 1]);
            }
        }

        public Bounds Bounds()
        {
            if (Vertices.Count == 0) return new Bounds(Vector3.zero, Vector3.zero);
            // Starting from the first vertex keeps the origin out of the box unless a vertex lies
            // there.
            Bounds b = new Bounds(Vertices[0], Vector3.zero);
            foreach (Vector3 v in Vertices) b.Encapsulate(v);
            return b;
        }

        public bool IsValid()
        {
            foreach (Vector3 v in Vertices)
                if (float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z) ||
                    float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z)) return false;
            foreach (int t in Triangles) if (t < 0 || t >= Vertices.Count) return false;
            return Triangles.Count % 3 == 0 && Uvs.Count == Vertices.Count;
        }

        public Mesh ToMesh(string name)
        {
            Mesh m = new Mesh();
            m.name = name;
            // 16-bit indices can address at most 65535 vertices, so larger meshes switch to
            // 32-bit.
            m.indexFormat = Vertices.Count > 65000
                ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            m.SetVertices(Vertices);
            m.SetUVs(0, Uvs);
            m.SetTriangles(Triangles, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}
