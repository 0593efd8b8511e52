// Stand-in for the Unity engine (UnityEngine.dll): Texture, Texture2D (pixels kept as set) and RenderTexture (never drawn into).
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
        Mirror,
        MirrorOnce
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Default = 7
    }

    public class Texture : Object
    {
        TextureWrapMode m_WrapU;
        TextureWrapMode m_WrapV;

        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;

        /// <summary>Reads the U mode; setting it sets both directions.</summary>
        public TextureWrapMode wrapMode
        {
            get => m_WrapU;
            set
            {
                m_WrapU = value;
                m_WrapV = value;
            }
        }

        public TextureWrapMode wrapModeU
        {
            get => m_WrapU;
            set => m_WrapU = value;
        }

        public TextureWrapMode wrapModeV
        {
            get => m_WrapV;
            set => m_WrapV = value;
        }
    }

    public sealed class Texture2D : Texture
    {
        Color32[] m_Pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            m_Pixels = new Color32[width * height];
        }

        public TextureFormat format { get; }

        /// <summary>False once Apply has released the pixels from script.</summary>
        bool m_Readable = true;

        public Color32[] GetPixels32()
        {
            Readable();
            return (Color32[])m_Pixels.Clone();
        }

        /// <summary>Copies from the active render target; nothing is drawn here, so its pixels are clear.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Readable();
            for (int y = 0; y < (int)source.height && destY + y < height; y++)
            {
                for (int x = 0; x < (int)source.width && destX + x < width; x++)
                {
                    m_Pixels[(destY + y) * width + destX + x] = default;
                }
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            Readable();
            if (colors.Length != m_Pixels.Length)
            {
                throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data to be written.");
            }
            Array.Copy(colors, m_Pixels, colors.Length);
        }

        /// <summary>Nothing is uploaded here; makeNoLongerReadable closes the pixels to script, as in Unity.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            Readable();
            if (makeNoLongerReadable)
            {
                m_Readable = false;
            }
        }

        void Readable()
        {
            if (!m_Readable)
            {
                throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
            }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public int depth { get; }

        public RenderTextureFormat format { get; }

        /// <summary>The target that ReadPixels reads; null is the screen.</summary>
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture(width, height, depthBuffer, format);

        public static void ReleaseTemporary(RenderTexture temp) => temp?.Release();

        /// <summary>Nothing was allocated here, so nothing is freed.</summary>
        public void Release()
        {
        }
    }

    /// <summary>The engine's error for a misuse, such as reading a texture closed to script.</summary>
    public class UnityException : Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }
}
