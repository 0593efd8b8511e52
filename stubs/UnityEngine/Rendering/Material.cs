// Stand-in for the Unity engine (UnityEngine.dll): Shader, Material and MaterialPropertyBlock; properties are kept as set, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum RenderQueue
    {
        Background = 1000,
        Geometry = 2000,
        AlphaTest = 2450,
        GeometryLast = 2500,
        Transparent = 3000,
        Overlay = 4000
    }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly List<string> s_Names = new List<string>();
        static readonly Dictionary<int, object> s_Globals = new Dictionary<int, object>();
        static readonly Dictionary<string, Shader> s_BuiltIn = new Dictionary<string, Shader>();

        /// <summary>The engine's own shaders Find knows, with the properties they declare.</summary>
        static readonly Dictionary<string, string[]> s_BuiltInProperties = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic", "_EmissionColor", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" },
            ["Sprites/Default"] = new[] { "_MainTex", "_Color" },
            ["Unlit/Color"] = new[] { "_Color" },
            ["Unlit/Texture"] = new[] { "_MainTex" },
        };

        readonly HashSet<string> m_Properties;

        Shader(string name, IEnumerable<string> properties, int renderQueue)
        {
            this.name = name;
            m_Properties = new HashSet<string>(properties);
            this.renderQueue = renderQueue;
        }

        /// <summary>Always true here: a shader that exists can be used.</summary>
        public bool isSupported => true;

        internal int renderQueue { get; }

        internal bool Declares(string property) => m_Properties.Contains(property);

        /// <summary>One of the engine's shaders by name, or null (shader assets of the project are not loaded here).</summary>
        public static Shader Find(string name)
        {
            if (name == null || !s_BuiltInProperties.TryGetValue(name, out string[] properties))
            {
                return null;
            }
            if (!s_BuiltIn.TryGetValue(name, out Shader shader))
            {
                int queue = name.StartsWith("Sprites/", StringComparison.Ordinal) ? (int)RenderQueue.Transparent : (int)RenderQueue.Geometry;
                shader = new Shader(name, properties, queue);
                s_BuiltIn[name] = shader;
            }
            return shader;
        }

        /// <summary>The same id for the same name, for the whole run.</summary>
        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id))
                {
                    id = s_Names.Count;
                    s_Ids[name] = id;
                    s_Names.Add(name);
                }
                return id;
            }
        }

        internal static string NameOf(int id)
        {
            lock (s_Ids)
            {
                return id >= 0 && id < s_Names.Count ? s_Names[id] : null;
            }
        }

        public static void SetGlobalVector(int nameID, Vector4 value) => s_Globals[nameID] = value;

        public static void SetGlobalColor(int nameID, Color value) => s_Globals[nameID] = value;

    }

    public class Material : Object
    {
        readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();
        int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        /// <summary>A copy of the source: shader, name, properties and queue.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_Values = new Dictionary<string, object>(source.m_Values);
            m_RenderQueue = source.m_RenderQueue;
        }

        internal Shader shader { get; }

        /// <summary>The shader's queue until one is set; -1 sets it back to the shader's.</summary>
        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : shader?.renderQueue ?? (int)RenderQueue.Geometry;
            set => m_RenderQueue = value;
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        /// <summary>Whether the shader declares the property (a value set on the material does not add it).</summary>
        public bool HasProperty(string name) => shader != null && shader.Declares(name);

        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));

        public void SetColor(string name, Color value) => m_Values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public void SetFloat(string name, float value) => m_Values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public void SetTexture(string name, Texture value) => m_Values[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);

        /// <summary>A colour the shader declares and nobody set reads white, as the engine's shaders default it.</summary>
        public Color GetColor(string name) => m_Values.TryGetValue(name, out object v) && v is Color c ? c : HasProperty(name) ? Color.white : Color.clear;
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        public Texture GetTexture(string name) => m_Values.TryGetValue(name, out object v) ? v as Texture : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));

        /// <summary>No shader keyword is ever enabled here: nothing in the client enables one.</summary>
        public bool IsKeywordEnabled(string keyword) => false;
    }

    /// <summary>Per-renderer values laid over the shared material's; kept as set.</summary>
    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();

        public void Clear() => m_Values.Clear();

        public void SetColor(string name, Color value) => m_Values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public void SetFloat(string name, float value) => m_Values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public void SetVector(string name, Vector4 value) => m_Values[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.NameOf(nameID), value);

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            m_Values.Clear();
            foreach (KeyValuePair<string, object> pair in other.m_Values)
            {
                m_Values[pair.Key] = pair.Value;
            }
        }
    }
}
