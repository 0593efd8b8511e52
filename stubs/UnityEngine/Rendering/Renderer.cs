// Stand-in for the Unity engine (UnityEngine.dll): Renderer, MeshRenderer, SkinnedMeshRenderer, MeshFilter and the colliders; they keep what is set and draw nothing.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        readonly MaterialPropertyBlock m_Block = new MaterialPropertyBlock();
        bool m_Instanced;

        public bool enabled { get; set; } = true;

        /// <summary>Nothing is drawn here, so no camera ever sees a renderer.</summary>
        public bool isVisible => false;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0)
                {
                    m_Materials = new Material[1];
                }
                m_Materials[0] = value;
                m_Instanced = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set
            {
                m_Materials = (Material[])(value ?? new Material[0]).Clone();
                m_Instanced = false;
            }
        }

        /// <summary>The first time it is read, the shared materials are replaced by this renderer's own copies, as in Unity.</summary>
        public Material material
        {
            get
            {
                Instance();
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }

        void Instance()
        {
            if (m_Instanced)
            {
                return;
            }
            for (int i = 0; i < m_Materials.Length; i++)
            {
                if (m_Materials[i] != null)
                {
                    m_Materials[i] = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" };
                }
            }
            m_Instanced = true;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(m_Block);

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                m_Block.Clear();
            }
            else
            {
                m_Block.CopyFrom(properties);
            }
        }

        /// <summary>The world box around what the renderer would draw; a point at its position when it has no mesh.</summary>
        public virtual Bounds bounds => WorldBounds(null);

        internal Bounds WorldBounds(Mesh mesh)
        {
            if (mesh == null)
            {
                return new Bounds(transform.position, Vector3.zero);
            }
            Bounds local = mesh.bounds;
            Vector3 min = local.min;
            Vector3 max = local.max;
            Bounds world = new Bounds(transform.TransformPoint(min), Vector3.zero);
            for (int corner = 1; corner < 8; corner++)
            {
                world.Encapsulate(transform.TransformPoint(new Vector3(
                    (corner & 1) != 0 ? max.x : min.x,
                    (corner & 2) != 0 ? max.y : min.y,
                    (corner & 4) != 0 ? max.z : min.z)));
            }
            return world;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds => WorldBounds(GetComponent<MeshFilter>()?.sharedMesh);
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>The mesh in its bind pose (bones do not move here).</summary>
        public override Bounds bounds => WorldBounds(sharedMesh);
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class BoxCollider : Collider
    {
    }

    public sealed class SphereCollider : Collider
    {
    }

    public sealed class CapsuleCollider : Collider
    {
    }

    public sealed class MeshCollider : Collider
    {
    }
}
