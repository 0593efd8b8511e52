using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Calque d'étiquettes en coordonnées panneau au-dessus de la vue monde.
    /// <para>Étiquette : <c>world-label</c>.</para>
    /// </summary>
    public sealed class WorldLabels
    {
        /// <summary>
        /// The layer's children are the labels that get spread; Create adds every label here.
        /// </summary>
        private readonly VisualElement _layer;
        private Camera _camera;
        /// <summary>
        /// Both lists are reused every frame to avoid allocations, and are kept index-aligned:
        /// _spreadRects[i] is the rect of _spreadItems[i].
        /// </summary>
        private readonly List<VisualElement> _spreadItems = new List<VisualElement>();
        private readonly List<Rect> _spreadRects = new List<Rect>();

        public WorldLabels(VisualElement layer)
        {
            _layer = layer;
            // Étalement des étiquettes en conflit : chaque frame, les étiquettes qui se recouvrent
            // sont écartées verticalement par translation CSS pure
            // (jamais de réécriture de left/top : pas d'oscillation).
            _layer.schedule.Execute(SpreadOverlaps).Every(0);
        }

        public VisualElement Layer
        {
            get { return _layer; }
        }

        public Camera Camera
        {
            // The camera is looked up lazily and cached. Camera.main is preferred, otherwise the
            // first camera found; it stays null while no camera exists.
            get
            {
                if (_camera == null)
                {
                    _camera = Camera.main != null ? Camera.main : (Camera.allCamerasCount > 0 ? Camera.allCameras[0] : null);
                }
                return _camera;
            }
        }

        /// <returns>false sans caméra ni panneau, ou si le point du monde est derrière la caméra.</returns>
        public bool TryProject(Vector3 world, out Vector2 panelPoint)
        {
            panelPoint = default(Vector2);
            Camera camera = Camera;
            IPanel panel = _layer.panel;
            if (camera == null || panel == null) return false;
            // A viewport z of zero or less means the point is at or behind the camera plane, where
            // the projection would mirror onto the screen.
            if (camera.WorldToViewportPoint(world).z <= 0f) return false;
            panelPoint = RuntimePanelUtils.CameraTransformWorldToPanel(panel, world, camera);
            return true;
        }

        /// <summary>
        /// Runs every frame from the schedule set in the constructor. It only writes translate, so
        /// the next frame reads the same left/top and the offsets do not feed back into themselves.
        /// </summary>
        private void SpreadOverlaps()
        {
            _spreadItems.Clear();
            _spreadRects.Clear();
            foreach (VisualElement child in _layer.Children())
            {
                if (child.style.display == DisplayStyle.None) continue;
                // Les étiquettes glissantes (floaters) ne sont pas écartées.
                if (child.ClassListContains("floater")) continue;
                // Les marqueurs ne sont pas écartés non plus.
                if (child.ClassListContains("world-label--marker")) continue;
                StyleLength left = child.style.left;
                StyleLength top = child.style.top;
                StyleLength width = child.style.width;
                StyleLength height = child.style.height;
                // Only labels whose left, top, width and height all hold inline values, as Place
                // sets them, can give a rect. Others are left where they are.
                if (left.keyword != StyleKeyword.Undefined || top.keyword != StyleKeyword.Undefined ||
                    width.keyword != StyleKeyword.Undefined || height.keyword != StyleKeyword.Undefined) continue;
                _spreadItems.Add(child);
                _spreadRects.Add(new Rect(left.value.value, top.value.value,
                    width.value.value, height.value.value));
            }
            // With fewer than two labels nothing can overlap, so any translate left from an
            // earlier frame stays as it is.
            if (_spreadItems.Count < 2) return;
            // dy is read by index up to _spreadItems.Count, so Resolve must return one offset per
            // rect, in the same order.
            float[] dy = LabelSpread.Resolve(_spreadRects);
            for (int i = 0; i < _spreadItems.Count; i++)
            {
                _spreadItems[i].style.translate = new Translate(new Length(0f), new Length(dy[i]));
            }
        }

        /// <summary>Crée une étiquette disponible (sans position) et la place dans le calque.</summary>
        public Label Create(string cssClass)
        {
            // Labels ignore picking so they never catch clicks meant for the world under them.
            // Rich text is off, so names are shown literally.
            var label = new Label { pickingMode = PickingMode.Ignore };
            label.enableRichText = false;
            label.AddToClassList("world-label");
            if (!string.IsNullOrEmpty(cssClass))
            {
                label.AddToClassList(cssClass);
            }
            _layer.Add(label);
            return label;
        }

        /// <summary>Positionne et dimensionne une étiquette au-dessus d'un point panneau.</summary>
        public static void Place(VisualElement element, Vector2 point, float width, float height, float offsetY)
        {
            // Centres the label horizontally on the point and puts its bottom edge at the point.
            // Example: point (200, 300), 80x20, offsetY -10 gives left 160 and top 270.
            element.style.width = width;
            element.style.height = height;
            element.style.left = point.x - width / 2f;
            element.style.top = point.y - height + offsetY;
        }
    }
}
