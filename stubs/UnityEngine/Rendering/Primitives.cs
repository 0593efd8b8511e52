// Stand-in for the Unity engine (UnityEngine.dll): GameObject.CreatePrimitive and the built-in primitive meshes (coarse, of Unity's sizes).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad
    }

    public sealed partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_PrimitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        static Material s_DefaultMaterial;

        /// <summary>A GameObject with the primitive's mesh, a renderer with the default material and the primitive's collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = PrimitiveMesh(type);
            s_DefaultMaterial ??= new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = s_DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>();
                    break;
            }
            return go;
        }

        /// <summary>A prefab asset made of a primitive: in no scene (neither found, listed nor unloaded), for Instantiate to copy.</summary>
        internal static GameObject PrimitivePrefab(PrimitiveType type)
        {
            GameObject prefab = CreatePrimitive(type);
            PlayerLoop.Unregister(prefab);
            return prefab;
        }

        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            if (s_PrimitiveMeshes.TryGetValue(type, out Mesh mesh))
            {
                return mesh;
            }
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    // Only 8 shared corners, unlike Unity's cube, which has 24 vertices (4 per
                    // face) so that each face keeps flat normals of its own; here each normal
                    // computed below is shared by the three faces that meet at that corner.
                    for (int corner = 0; corner < 8; corner++)
                    {
                        vertices.Add(new Vector3((corner & 1) != 0 ? 0.5f : -0.5f, (corner & 2) != 0 ? 0.5f : -0.5f, (corner & 4) != 0 ? 0.5f : -0.5f));
                    }
                    triangles.AddRange(new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3 });
                    break;
                case PrimitiveType.Quad:
                    // 1 x 1 in the XY plane, facing -Z.
                    vertices.AddRange(new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) });
                    triangles.AddRange(new[] { 0, 3, 1, 3, 0, 2 });
                    break;
                case PrimitiveType.Plane:
                    // 10 x 10 in the XZ plane, facing up.
                    vertices.AddRange(new[] { new Vector3(-5f, 0f, -5f), new Vector3(5f, 0f, -5f), new Vector3(-5f, 0f, 5f), new Vector3(5f, 0f, 5f) });
                    triangles.AddRange(new[] { 0, 2, 3, 0, 3, 1 });
                    break;
                case PrimitiveType.Sphere:
                    Lathe(vertices, triangles, i => 0.5f * (float)Math.Sin(i * Math.PI / 6), i => -0.5f * (float)Math.Cos(i * Math.PI / 6), 7);
                    break;
                case PrimitiveType.Capsule:
                    // Radius 0.5, height 2: two half spheres on a cylinder of height 1.
                    Lathe(vertices, triangles, i => 0.5f * (float)Math.Sin(Math.Min(i, 7 - i) * Math.PI / 6),
                        i => i < 4 ? -0.5f - 0.5f * (float)Math.Cos(i * Math.PI / 6) : 0.5f + 0.5f * (float)Math.Cos((7 - i) * Math.PI / 6), 8);
                    break;
                case PrimitiveType.Cylinder:
                    // Radius 0.5, height 2.
                    Lathe(vertices, triangles, i => i == 0 || i == 3 ? 0f : 0.5f, i => i < 2 ? -1f : 1f, 4);
                    break;
            }
            // Only positions, triangles and normals are set, unlike Unity's primitive meshes,
            // which also carry UV coordinates.
            mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            s_PrimitiveMeshes[type] = mesh;
            return mesh;
        }

        /// <summary>A profile of rings (radius, height) from bottom to top, turned about Y in 12 steps.</summary>
        static void Lathe(List<Vector3> vertices, List<int> triangles, Func<int, float> radius, Func<int, float> height, int rings)
        {
            const int Segments = 12;
            for (int ring = 0; ring < rings; ring++)
            {
                for (int s = 0; s < Segments; s++)
                {
                    double angle = s * 2 * Math.PI / Segments;
                    vertices.Add(new Vector3((float)Math.Cos(angle) * radius(ring), height(ring), (float)Math.Sin(angle) * radius(ring)));
                }
            }
            for (int ring = 0; ring + 1 < rings; ring++)
            {
                for (int s = 0; s < Segments; s++)
                {
                    int a = ring * Segments + s;
                    int b = ring * Segments + (s + 1) % Segments;
                    triangles.AddRange(new[] { a, a + Segments, b, b, a + Segments, b + Segments });
                }
            }
        }
    }
}
