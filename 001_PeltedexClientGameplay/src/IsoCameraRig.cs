using System.Collections.Generic;
using Peltedex.Client.Gameplay.Art;
using UnityEngine;

namespace Peltedex.Client.Gameplay {
    /// The fixed isometric camera: an orthographic Camera at a constant angle,
    /// tracking a target's position. The yaw/pitch/distance are the single
    /// source of truth for the projection convention.
    [RequireComponent(typeof(Camera))]
    public sealed class IsoCameraRig : MonoBehaviour {
        // Serialised; the defaults frame the 20×20 diorama:
        // yaw 45, pitch 30, distance 40, orthographicSize 6.
        [SerializeField, Range(20f, 60f)] float pitch = 30f;
        /// <summary>
        /// Together with pitch, this sets the fixed rotation built once in Awake; changing it at
        /// run time has no effect.
        /// </summary>
        [SerializeField] float yaw = 45f;
        [SerializeField] float distance = 40f;
        [SerializeField] float orthographicSize = 6f;
        [SerializeField] float followSpeed = 8f;
        /// <summary>
        /// World units added on each side of the framed extent, before dividing by aspect for the
        /// width.
        /// </summary>
        [SerializeField] float frameMargin = 0.8f;
        [SerializeField] Color background = new(0.08f, 0.10f, 0.16f);

        Camera _camera;
        Transform _target;
        Vector3 _focus;
        Quaternion _rotation;
        Vector3 _resting;
        /// <summary>
        /// Keeps one extra frame after shake ends so the camera is put back exactly on its resting
        /// position.
        /// </summary>
        bool _wasShaking;

        // The metres of fall that show as a legible ledge rather than a hole.
        public const float CliffFrameDepth = 1.8f;

        void Awake() {
            _camera = GetComponent<Camera>();
            _camera.orthographic = true;
            _camera.orthographicSize = orthographicSize;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = background;
            // Far enough to see the whole diorama from the fixed angle.
            _camera.nearClipPlane = 0.1f;
            // Three times the distance leaves room beyond the focus for the diorama's far side.
            _camera.farClipPlane = distance * 3f;
            // The backdrop and the ambiance grade travel with the gameplay camera.
            gameObject.AddComponent<WorldBackdrop>();
            gameObject.AddComponent<AmbianceGrade>();
            _rotation = Quaternion.Euler(pitch, yaw, 0f);
            transform.rotation = _rotation;
            // Cell (10, 10) is the middle of the 20×20 diorama, so the first frame is centred
            // before any target is set.
            _focus = GridMath.CellToWorld(10, 10);
            transform.position = PositionFor(_focus);
            // The resting position is what shake offsets are applied to; every place that moves
            // the camera must also update it.
            _resting = transform.position;
        }

        /// <summary>
        /// Without snap, the camera eases to the new target over the following frames in
        /// LateUpdate.
        /// </summary>
        public void SetTarget(Transform target, bool snap) {
            _target = target;
            if (snap && target != null) {
                _focus = target.position;
                transform.position = PositionFor(_focus);
                _resting = transform.position;
            }
        }

        /// One-shot framing: fits a set of points into the orthographic view at
        /// the fixed projection and stops following. Each point is also measured
        /// CliffFrameDepth lower, so a fall below the points stays in frame as a
        /// readable ledge instead of a hole.
        public void Frame(IReadOnlyList<Vector3> points) {
            if (points == null || points.Count == 0) {
                return;
            }
            // Clearing the target stops LateUpdate from pulling the camera away from the frame.
            _target = null;
            Vector3 min = points[0];
            Vector3 max = points[0];
            foreach (Vector3 p in points) {
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            // The focus is dropped 0.9, half of CliffFrameDepth, so the vertical band is centred
            // between the points and the surface below them.
            _focus = (min + max) * 0.5f + Vector3.down * 0.9f;
            Vector3 right = _rotation * Vector3.right;
            Vector3 upward = _rotation * Vector3.up;
            float halfWidth = 0f;
            float halfHeight = 0f;
            foreach (Vector3 p in points) {
                Vector3 offset = p - _focus;
                halfWidth = Mathf.Max(halfWidth, Mathf.Abs(Vector3.Dot(offset, right)));
                halfHeight = Mathf.Max(halfHeight, Mathf.Abs(Vector3.Dot(offset, upward)));
                // A surface CliffFrameDepth metres lower must fit as well, so the
                // frame keeps that much depth-band for the fall.
                halfHeight = Mathf.Max(halfHeight,
                    Mathf.Abs(Vector3.Dot(offset + Vector3.down * CliffFrameDepth, upward)));
            }
            // Falls back to 16:9 when the aspect is zero or unusable, such as before the first
            // render.
            float aspect = _camera.aspect > 0.01f ? _camera.aspect : 16f / 9f;
            // The size is a half-height, so the width constraint is divided by aspect. For
            // halfWidth 5, margin 0.8 and aspect 16/9, that gives 3.26.
            _camera.orthographicSize = Mathf.Max(halfHeight + frameMargin, (halfWidth + frameMargin) / aspect);
            transform.position = PositionFor(_focus);
            _resting = transform.position;
        }

        void LateUpdate() {
            if (_target != null) {
                // A frame-rate-independent exponential follow. At speed 8 and 1/60 s, each frame
                // closes about 12.5% of the gap.
                float t = 1f - Mathf.Exp(-followSpeed * Time.unscaledDeltaTime);
                _focus = Vector3.Lerp(_focus, _target.position, t);
                _resting = PositionFor(_focus);
                transform.position = _resting;
            }
            // Screen shake: the offset moves along the camera's own right/up so it
            // shakes on screen, then settles back.
            bool shaking = CameraShake.IsActive(Time.unscaledTime);
            if (!shaking && !_wasShaking) {
                return;
            }
            Vector2 offset = shaking ? CameraShake.Offset(Time.unscaledTime) : Vector2.zero;
            // Built from the rotated right and up axes, so the shake moves the image on screen
            // without changing depth.
            transform.position = _resting + transform.right * offset.x + transform.up * offset.y;
            _wasShaking = shaking;
        }

        Vector3 PositionFor(Vector3 focus) {
            // The camera sits `distance` behind the focus along its own forward axis.
            return focus + _rotation * Vector3.back * distance;
        }
    }
}
