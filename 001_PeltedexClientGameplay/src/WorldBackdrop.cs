using UnityEngine;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Fond de la scène de jeu : dégradé vertical du ciel, lueur centrale et vignette,
    /// sur un quad placé au fond du champ de la caméra.
    /// Alpha 1 : le fond est opaque.
    /// </summary>
    public sealed class WorldBackdrop : MonoBehaviour
    {
        public const int TextureSize = 128;
        private static readonly Color Top = new Color(0.075f, 0.105f, 0.2f);
        private static readonly Color Bottom = new Color(0.04f, 0.055f, 0.115f);
        private static readonly Color Glow = new Color(0.3f, 0.36f, 0.52f);
        private Camera _camera;
        private Transform _quad;
        private Texture2D _texture;
        private Material _material;

        /// <summary>Couleur du fond à la position (u, v) en [0..1]² ; v croît vers le
        /// haut de l'écran. Pur.</summary>
        public static Color Sample(float u, float v)
        {
            // Gradient from the bottom colour at v=0 to the top colour at v=1.
            Color color = Color.Lerp(Bottom, Top, Mathf.Clamp01(v));
            // x is stretched by 1.25 so the glow is narrower across than up and down.
            float x = (u - 0.5f) * 1.25f;
            float y = v - 0.5f;
            float distance = Mathf.Sqrt(x * x + y * y);
            // Glow fades to zero at a distance of 0.78 from the centre; squaring it below makes
            // the falloff softer.
            float glow = Mathf.Clamp01(1f - distance / 0.78f);
            color = Color.Lerp(color, Glow, glow * glow * 0.8f);
            // Vignette : les bords s'assombrissent.
            float vignette = 1f - Mathf.Clamp01(distance - 0.35f) * 0.55f;
            color *= vignette;
            color.a = 1f;
            return color;
        }

        /// <summary>Couleur unie du voile de profondeur, prise dans le bas du fond.</summary>
        public static Color FogColor => Sample(0.5f, 0.22f);

        private void Awake()
        {
            _camera = GetComponent<Camera>();
            var shader = Resources.Load<Shader>("Shaders/PeltedexDecorGhost");
            // The component disables itself, so LateUpdate and the texture are never used without
            // a supported shader.
            if (_camera == null || shader == null || !shader.isSupported)
            {
                // Sans caméra ni shader utilisable, pas de fond.
                enabled = false;
                return;
            }
            _texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave
            };
            var pixels = new Color32[TextureSize * TextureSize];
            for (int y = 0; y < TextureSize; y++)
                for (int x = 0; x < TextureSize; x++)
                    pixels[y * TextureSize + x] = Sample((x + 0.5f) / TextureSize,
                        (y + 0.5f) / TextureSize);
            _texture.SetPixels32(pixels);
            // Pixel data is released from CPU memory after upload; the texture cannot be read or
            // edited afterwards.
            _texture.Apply(false, true);
            _material = new Material(shader)
            {
                mainTexture = _texture, color = Color.white, hideFlags = HideFlags.DontSave
            };
            _material.SetFloat("_Alpha", 1f);
            _material.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.LessEqual);
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "Fond du monde";
            // The collider is removed so the backdrop never takes part in physics queries or
            // clicks.
            Destroy(quad.GetComponent<Collider>());
            _quad = quad.transform;
            _quad.SetParent(transform, false);
            quad.GetComponent<MeshRenderer>().sharedMaterial = _material;
            quad.GetComponent<MeshRenderer>().shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private void LateUpdate()
        {
            if (_quad == null || _camera == null) return;
            // Sized from the orthographic size with a 5% overscan so the edges never show; a
            // perspective camera would not be covered.
            float height = _camera.orthographicSize * 2f * 1.05f;
            float width = height * _camera.aspect;
            // Set to 95% of the far plane so it stays inside the clip range, behind everything
            // else.
            _quad.localPosition = new Vector3(0f, 0f, _camera.farClipPlane * 0.95f);
            _quad.localRotation = Quaternion.identity;
            _quad.localScale = new Vector3(width, height, 1f);
        }

        /// <summary>
        /// Material and texture were created at runtime with DontSave, so they are destroyed here
        /// by hand.
        /// </summary>
        private void OnDestroy()
        {
            if (_material != null) Destroy(_material);
            if (_texture != null) Destroy(_texture);
        }
    }
}
