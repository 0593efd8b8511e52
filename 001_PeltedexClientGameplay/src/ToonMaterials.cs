using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Peltedex.Client.Gameplay.Art;
using UnityEngine;
using UnityEngine.Rendering;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Registre des matériaux toon partagés. L'art du monde (personnages, monstres,
    /// PNJ, décors) l'utilise : un même matériau par combinaison de couleur, texture et options
    /// est mis en cache pour que les rendus le partagent.
    /// </summary>
    public static class ToonMaterials
    {
        const string ShaderPath = "Shaders/PeltedexToon";

        static readonly Dictionary<Key, Material> Cache = new Dictionary<Key, Material>();

        static Shader _shader;
        static bool _resolved;

        static readonly int LightDirId = Shader.PropertyToID("_PeltedexLightDir");
        static readonly int LightColorId = Shader.PropertyToID("_PeltedexLightColor");
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        static readonly int OutlineWidthId = Shader.PropertyToID("_OutlineWidth");
        static readonly int RecolorId = Shader.PropertyToID("_Recolor");
        static readonly int RecolorGainId = Shader.PropertyToID("_RecolorGain");
        static readonly int VertexColorId = Shader.PropertyToID("_VertexColor");
        static readonly int CutoffId = Shader.PropertyToID("_Cutoff");
        static readonly int CoverageId = Shader.PropertyToID("_A2C");
        static readonly int LiftId = Shader.PropertyToID("_Lift");

        /// <summary>Gain RGB du recolor d'un personnage.</summary>
        public const float RecolorGain = 2.5f;

        /// <summary>Vrai si le shader toon est chargé et supporté.</summary>
        public static bool Available
        {
            get
            {
                // Loads the shader lazily on first access; after that this is only a null check.
                Resolve();
                return _shader != null;
            }
        }

        public static Material GetOrCreate(Color color, Material fallbackSource)
        {
            return GetOrCreate(color, null, outline: true, fallbackSource);
        }

        public static Material GetOrCreate(
            Color color, Texture texture, bool outline, Material fallbackSource = null)
        {
            return GetOrCreate(color, texture, outline, recolor: false, fallbackSource);
        }

        public static Material GetOrCreate(
            Color color, Texture texture, bool outline, bool recolor, Material fallbackSource)
        {
            return GetOrCreate(color, texture, outline, recolor, false, fallbackSource);
        }

        /// <summary>
        /// Matériau avec recolor d'une texture monochrome et couleurs de sommet, sans
        /// relèvement des ombres.
        /// </summary>
        public static Material GetOrCreate(
            Color color, Texture texture, bool outline, bool recolor, bool vertexColor,
            Material fallbackSource)
        {
            return GetOrCreate(color, texture, outline, recolor, vertexColor, 0f, fallbackSource);
        }

        /// <summary>
        /// Variante complète : <paramref name="lift"/> relève les ombres. Le recolor ne
        /// s'applique qu'avec une texture ; la découpe alpha suit le matériau de secours.
        /// </summary>
        public static Material GetOrCreate(
            Color color, Texture texture, bool outline, bool recolor, bool vertexColor,
            float lift, Material fallbackSource)
        {
            Resolve();

            if (_shader != null)
            {
                return Shared(
                    color, texture, outline, recolor && texture != null, vertexColor,
                    IsCutout(fallbackSource), lift);
            }

            // Secours sans shader toon : une copie du matériau de secours, jamais null.
            Material clone = fallbackSource != null
                ? new Material(fallbackSource)
                : new Material(Shader.Find("Sprites/Default"));
            if (clone.HasProperty("_BaseColor"))
            {
                clone.SetColor(BaseColorId, color);
            }

            if (clone.HasProperty("_Color"))
            {
                // Sets the same color through the legacy _Color property for shaders that use it
                // instead of _BaseColor.
                clone.color = color;
            }

            return clone;
        }

        /// <summary>
        /// Applique un matériau toon partagé sans texture à un rendu ; sans shader toon, teinte
        /// son propre matériau.
        /// </summary>
        public static void Apply(Renderer renderer, Color color)
        {
            if (renderer == null)
            {
                return;
            }

            Resolve();
            if (_shader == null)
            {
                // renderer.material instantiates a per-renderer copy, unlike the shared material
                // used on the toon path.
                renderer.material.color = color;
                return;
            }

            renderer.sharedMaterial = Shared(color, null, outline: true);
        }

        /// <summary>
        /// Texture portée par un matériau (_BaseMap des toon, _MainTex du sprite), pour
        /// réutiliser la texture d'un prefab sur les parties procédurales d'une zone.
        /// </summary>
        public static Texture TextureOf(Material material)
        {
            if (material == null)
            {
                return null;
            }

            if (material.HasProperty("_BaseMap"))
            {
                Texture byBase = material.GetTexture("_BaseMap");
                if (byBase != null)
                {
                    return byBase;
                }
            }

            return material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null;
        }

        /// <summary>Pousse la direction et la couleur du soleil de la scène aux shaders.</summary>
        public static void UpdateLight()
        {
            Light sun = RenderSettings.sun;
            if (sun == null)
            {
                // Fallback when no sun is set in RenderSettings: the first enabled directional
                // light among active objects, in unspecified order.
                foreach (Object found in Object.FindObjectsByType(
                    typeof(Light), FindObjectsInactive.Exclude))
                {
                    if (found is Light candidate && candidate.type == LightType.Directional
                        && candidate.enabled)
                    {
                        sun = candidate;
                        break;
                    }
                }
            }

            if (sun == null)
            {
                // A zero direction tells the shaders there is no sun; the color falls back to
                // white.
                Shader.SetGlobalVector(LightDirId, Vector4.zero);
                Shader.SetGlobalColor(LightColorId, Color.white);
                return;
            }

            // Le soleil va de la source vers la scène : le vecteur utile est son opposé.
            Vector3 toward = -sun.transform.forward;
            Shader.SetGlobalVector(LightDirId, new Vector4(toward.x, toward.y, toward.z, 0f));
            Shader.SetGlobalColor(LightColorId, sun.color);
        }

        /// <summary>
        /// Vrai si le matériau est découpé à l'alpha : mot-clé ou file AlphaTest, ou feuillage au
        /// sol (feuille, fleur) texturé.
        /// </summary>
        public static bool IsCutout(Material material)
        {
            if (material == null)
            {
                return false;
            }

            // Mot-clé de découpe alpha, ou file de rendu AlphaTest (avant la file transparente).
            if (material.IsKeywordEnabled("_ALPHATEST_ON")
                || (material.renderQueue >= (int)RenderQueue.AlphaTest
                    && material.renderQueue < (int)RenderQueue.Transparent))
            {
                return true;
            }

            // Foliage counts as cutout only if it carries a texture; without one there is no alpha
            // to cut out.
            string category = FoliageRules.CategoryOf(material.name);
            return (category == "leaf" || category == "flower") && TextureOf(material) != null;
        }

        static Material Shared(
            Color color, Texture texture, bool outline, bool recolor = false,
            bool vertexColor = false, bool cutout = false, float lift = 0f)
        {
            Key key = new Key(color, texture, outline, recolor, vertexColor, cutout, lift);
            // A destroyed material compares equal to null in Unity, so a stale entry is rebuilt
            // and replaces the old one.
            if (!Cache.TryGetValue(key, out Material material) || material == null)
            {
                material = new Material(_shader)
                {
                    name = "Peltedex/Toon " + ColorUtility.ToHtmlStringRGB(color),
                    hideFlags = HideFlags.HideAndDontSave
                };
                material.SetColor(BaseColorId, color);
                if (texture != null)
                {
                    material.SetTexture(MainTexId, texture);
                }

                if (recolor)
                {
                    material.SetFloat(RecolorId, 1f);
                    material.SetFloat(RecolorGainId, RecolorGain);
                }

                if (vertexColor)
                {
                    material.SetFloat(VertexColorId, 1f);
                }

                // Découpe alpha au seuil 0.5, avec alpha-to-coverage.
                if (cutout)
                {
                    material.SetFloat(CutoffId, 0.5f);
                    // Sans MSAA, l'alpha-to-coverage est sans effet : découpe dure.
                    material.SetFloat(CoverageId,
                        QualitySettings.antiAliasing > 1 ? 1f : 0f);
                }

                if (lift > 0f)
                {
                    material.SetFloat(LiftId, lift);
                }

                if (!outline)
                {
                    material.SetFloat(OutlineWidthId, 0f);
                }

                Cache[key] = material;
            }

            return material;
        }

        /// <summary>
        /// Charge une seule fois le shader depuis Resources/ ; absent ou non supporté, les
        /// matériaux par défaut prennent le relais.
        /// </summary>
        static void Resolve()
        {
            if (_resolved)
            {
                return;
            }

            _resolved = true;
            Shader candidate = Resources.Load<Shader>(ShaderPath);
            _shader = candidate != null && candidate.isSupported ? candidate : null;
            if (_shader == null)
            {
                Debug.LogWarning(
                    "[Arkös] Shader toon indisponible (Resources/" + ShaderPath + ") : matériaux par défaut.");
            }
        }

        /// <summary>
        /// Clé de cache : la couleur sans alpha, la référence de texture, les options (silhouette,
        /// recolor, vertex, cutout) et le relèvement arrondi au millième.
        /// </summary>
        readonly struct Key : System.IEquatable<Key>
        {
            readonly int _lift;
            readonly bool _recolor;
            readonly bool _vertexColor;
            readonly bool _cutout;
            readonly Color32 _color;
            readonly Texture _texture;
            readonly bool _outline;

            public Key(
                Color color, Texture texture, bool outline, bool recolor, bool vertexColor,
                bool cutout, float lift = 0f)
            {
                // Lift is rounded to a thousandth to give a stable key: 0.2504 and 0.2496 both
                // give 250. Negative values count as 0.
                _lift = Mathf.RoundToInt(Mathf.Max(0f, lift) * 1000f);
                _recolor = recolor;
                _vertexColor = vertexColor;
                _cutout = cutout;
                // Converting to Color32 quantizes to 8 bits per channel, so colors within 1/255 of
                // each other share a material. Alpha is stored but never compared.
                _color = color;
                // Unity's overloaded != maps a destroyed texture to a real null, so a dead texture
                // gets the same key as having no texture.
                _texture = texture != null ? texture : null;
                _outline = outline;
            }

            public bool Equals(Key other)
            {
                return _color.r == other._color.r && _color.g == other._color.g
                    && _color.b == other._color.b
                    && ReferenceEquals(_texture, other._texture) && _outline == other._outline
                    && _recolor == other._recolor && _vertexColor == other._vertexColor
                    && _cutout == other._cutout && _lift == other._lift;
            }

            public override bool Equals(object obj)
            {
                return obj is Key other && Equals(other);
            }

            public override int GetHashCode()
            {
                // Must stay consistent with Equals: alpha is left out here too, and the texture is
                // hashed by reference.
                int colorHash = _color.r << 16 | _color.g << 8 | _color.b; // alpha ignoré à la comparaison
                int textureHash = _texture != null ? RuntimeHelpers.GetHashCode(_texture) : 0;
                return ((((((colorHash * 397) ^ textureHash) * 397 ^ (_outline ? 1 : 0))
                    * 31 + (_recolor ? 1 : 0)) * 31 + (_vertexColor ? 1 : 0)) * 31 + (_cutout ? 1 : 0))
                    * 31 + _lift;
            }
        }
    }
}
