/*
 * Renders a spinning 3D model of a mount into a 256-pixel RenderTexture, which is used as the
 * background image of a UI element. Show first tears down any earlier stage. It then builds a
 * stage far from the world that holds a pivot, the model (or a cube when the model can't be
 * attached) and a dedicated camera; an empty model only tears down. A scheduled UI callback
 * enables the camera and rotates the pivot only while the host has a visible width. Teardown
 * releases the texture and destroys the stage, and Dispose relies on it.
 */
using System;
using Peltedex.Client.Gameplay.Art;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Mini aperçu 3D d'une monture dans la fenêtre Montures.
    /// Une scène lointaine héberge l'instance, qui tourne sur elle-même, rendue
    /// dans une RenderTexture montrée en fond du conteneur : rendu seulement tant que la
    /// fenêtre est ouverte.
    /// </summary>
    public sealed class MountPreview : IDisposable
    {
        private const int TextureSize = 256;

        // Une scène hors de toute caméra réelle, très loin du monde.
        private static readonly Vector3 StagePosition = new Vector3(4000f, 0f, 4000f);

        private readonly VisualElement _host;
        private GameObject _stage;
        private Camera _camera;
        private RenderTexture _texture;
        private Transform _pivot;
        private IVisualElementScheduledItem _spin;
        /// <summary>
        /// Last requested model key; empty means no preview.
        /// </summary>
        private string _model = string.Empty;

        public MountPreview(VisualElement host)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>Affiche la monture <paramref name="model"/> ; vide = aperçu effacé (monture démontée).</summary>
        public void Show(string model)
        {
            if (model == null)
            {
                model = string.Empty;
            }

            // Skips work when the model is unchanged and the stage exists exactly when it should:
            // the same non-empty model with a stage, or an empty model without one, returns here,
            // while a non-empty model with no stage is rebuilt.
            if (string.Equals(model, _model, StringComparison.Ordinal)
                && (_stage != null) == model.Length > 0)
            {
                return;
            }

            _model = model;
            // Tears down before building, so each preview holds at most one stage, camera and
            // texture.
            Teardown();
            if (model.Length == 0)
            {
                return;
            }

            _stage = new GameObject("MountPreviewStage") { hideFlags = HideFlags.DontSave };
            _stage.transform.position = StagePosition;

            _pivot = new GameObject("Pivot").transform;
            _pivot.SetParent(_stage.transform, false);
            // The out value is discarded; a null result leads to the cube below.
            GameObject instance = MountFit.Attach(_pivot, ArtCatalog.MountKey(model), out _)?.gameObject;
            if (instance == null)
            {
                // Modèle introuvable : cube provisoire.
                var proxy = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // Removing the collider leaves the cube purely visual.
                UnityEngine.Object.Destroy(proxy.GetComponent<Collider>());
                proxy.transform.SetParent(_pivot, false);
                proxy.transform.localPosition = new Vector3(0f, 0.5f, 0f);
                proxy.transform.localScale = new Vector3(0.7f, 0.9f, 1.6f);
            }

            // A 16-bit depth buffer lets the model's faces sort correctly in the preview.
            _texture = new RenderTexture(TextureSize, TextureSize, 16, RenderTextureFormat.ARGB32)
            {
                name = "MountPreview",
                hideFlags = HideFlags.DontSave,
            };

            var cameraGo = new GameObject("Camera");
            cameraGo.transform.SetParent(_stage.transform, false);
            cameraGo.transform.localPosition = new Vector3(2.4f, 1.6f, -3.2f);
            // Aims at a point 0.7 units above the stage origin, in world space.
            cameraGo.transform.LookAt(_stage.transform.position + new Vector3(0f, 0.7f, 0f));
            _camera = cameraGo.AddComponent<Camera>();
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = new Color(0.10f, 0.12f, 0.16f, 1f);
            _camera.fieldOfView = 32f;
            _camera.targetTexture = _texture;
            // A low depth makes this camera render before cameras with a higher depth; it draws
            // only into the texture.
            _camera.depth = -50;
            _camera.allowHDR = false;
            _camera.allowMSAA = false;

            _host.style.backgroundImage = new StyleBackground(
                Background.FromRenderTexture(_texture));

            _spin?.Pause();
            // Runs about every 16 ms, which is close to once per frame at 60 fps.
            _spin = _host.schedule.Execute(() =>
            {
                // Hors fenêtre (conteneur display:none) : pas de rendu, pas d'animation inutile.
                bool shown = _host.layout.width > 1f;
                if (_camera != null)
                {
                    _camera.enabled = shown;
                }

                if (shown && _pivot != null)
                {
                    // 40 degrees per second of unscaled time, so the spin goes on while game time
                    // is paused or slowed; at 60 fps this is about 0.67 degrees per tick.
                    _pivot.Rotate(0f, 40f * Time.unscaledDeltaTime, 0f);
                }
            }).Every(16);
        }

        public void Dispose()
        {
            Teardown();
            // Resets the key, so Dispose leaves the same state as Show with an empty model.
            _model = string.Empty;
        }

        private void Teardown()
        {
            _spin?.Pause();
            _spin = null;
            // The UI stops referencing the texture before it is released and destroyed.
            _host.style.backgroundImage = StyleKeyword.None;
            if (_camera != null)
            {
                // Detached before release so the camera no longer targets the texture.
                _camera.targetTexture = null;
            }

            if (_texture != null)
            {
                _texture.Release();
                UnityEngine.Object.Destroy(_texture);
                _texture = null;
            }

            if (_stage != null)
            {
                // Destroying the stage also destroys its children (the camera, the pivot and the
                // model), so only the references are cleared afterwards.
                UnityEngine.Object.Destroy(_stage);
                _stage = null;
            }

            _camera = null;
            _pivot = null;
        }
    }
}
