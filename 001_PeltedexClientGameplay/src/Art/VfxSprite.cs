using UnityEngine;
using UnityEngine.Rendering;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>
    /// Un élément d'effet : un disque tourbillonnant, un éclat, une flamme, une
    /// lame. Il gonfle, se retourne, tombe, tourne, puis s'éteint — ce qu'une
    /// particule d'un ciel monte en un seul objet. Le plan est celui du sol :
    /// il regarde devant lui là où les lames doivent se poser comme au sol.
    /// </summary>
    internal sealed class VfxSprite : MonoBehaviour
    {
        private static Mesh _quad;

        private Renderer _renderer;
        private MaterialPropertyBlock _block;
        private Color _color;
        private float _size0;
        private float _size1;
        private float _seconds;
        private float _spin;
        private float _roll;
        private bool _flat;
        private Vector3 _drift;
        private Vector3 _origin;
        private float _clock;

        /// <summary>
        /// Pose un élément d'effet. Il naît avec son parent : c'est le seul
        /// moyen de le garder au rythme d'une tête qui avance.
        /// </summary>
        public static void Spawn(Transform parent, Vector3 position, VfxTex tex, Color color,
                                 float size0, float size1, float seconds, bool flat = false,
                                 float rotationDeg = 0f, float spinDegPerSec = 0f, Vector3 movedir = default)
        {
            if (parent == null) return;
            GameObject host = new GameObject("Sprite " + tex);
            // Parented with worldPositionStays false, then placed in world space on the next line,
            // so it follows a moving parent from there on.
            host.transform.SetParent(parent, false);
            host.transform.position = position;
            // One shared quad mesh serves every sprite; it is built once and never destroyed.
            host.AddComponent<MeshFilter>().sharedMesh = Quad();
            // Un élément d'effet ne porte ni ne reçoit d'ombre.
            MeshRenderer renderer = host.AddComponent<MeshRenderer>();
            // The shared material is not touched per sprite; colour goes through the property
            // block so sprites batch.
            renderer.sharedMaterial = VfxParticles.MaterialOf(tex, true, 1.7f);
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            VfxSprite sprite = host.AddComponent<VfxSprite>();
            sprite._renderer = renderer;
            sprite._block = new MaterialPropertyBlock();
            sprite._color = color;
            sprite._size0 = size0;
            sprite._size1 = size1;
            sprite._seconds = Mathf.Max(0.05f, seconds);
            sprite._spin = spinDegPerSec;
            sprite._roll = rotationDeg;
            sprite._flat = flat;
            sprite._drift = movedir;
            sprite._origin = host.transform.localPosition;
            // Applying at t = 0 sets size, pose and alpha before the first render, avoiding a
            // one-frame flash at default scale.
            sprite.Apply(0f);
        }

        /// <summary>Le quad commun à tous les éléments : deux triangles orientés dehors.</summary>
        private static Mesh Quad()
        {
            if (_quad != null) return _quad;
            _quad = new Mesh { name = "Peltedex quad d'effet", hideFlags = HideFlags.HideAndDontSave };
            _quad.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f),
                new Vector3( 0.5f, -0.5f, 0f),
                new Vector3(-0.5f,  0.5f, 0f),
                new Vector3( 0.5f,  0.5f, 0f)
            };
            _quad.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f)
            };
            // Dans le sens qui regarde l'avant dans l'atmosphère (-Z), comme les
            // particules : le plan du sol se pose donc lame vers le haut.
            _quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            _quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            _quad.RecalculateBounds();
            return _quad;
        }

        private void Update()
        {
            _clock += Time.deltaTime;
            float t = _clock / _seconds;
            if (t >= 1f)
            {
                Destroy(gameObject);
                return;
            }
            Apply(t);
        }

        private void Apply(float t)
        {
            // L'éclat gonfle vite puis ralentit.
            float eased = 1f - (1f - t) * (1f - t);
            float size = Mathf.Lerp(_size0, _size1, eased);
            transform.localScale = new Vector3(size, size, size);
            // Position is rebuilt each frame from _origin, kept in the parent's space, so the
            // sprite follows a parent that moves after spawn; drift is added in world space.
            transform.position = transform.parent.TransformPoint(_origin) + _drift * eased;
            // Spin is in degrees per second on top of the starting roll.
            float roll = _roll + _spin * _clock;
            if (_flat)
            {
                // Tilted 90 degrees about X so the quad lies on the ground, with roll turning it
                // around the vertical.
                transform.rotation = Quaternion.Euler(90f, roll, 0f);
            }
            else
            {
                Camera cam = VfxParticles.ViewCamera();
                // Copying the camera rotation keeps the quad parallel to the view plane; without a
                // camera it falls back to a fixed pose.
                Quaternion faceCam = cam != null ? cam.transform.rotation : Quaternion.identity;
                transform.rotation = faceCam * Quaternion.Euler(0f, 0f, roll);
            }
            // Fondu d'entrée et de sortie : l'élément n'est jamais dur.
            float alpha = Mathf.Clamp01(t / 0.12f) * Mathf.Clamp01((1f - t) / 0.45f);
            Color tint = new Color(_color.r, _color.g, _color.b, _color.a * alpha);
            // Under both names, as ContactShadow does: _Tint for our shader, _Color for Sprites/Default.
            _block.SetColor("_Tint", tint);
            _block.SetColor("_Color", tint);
            _renderer.SetPropertyBlock(_block);
        }
    }
}
