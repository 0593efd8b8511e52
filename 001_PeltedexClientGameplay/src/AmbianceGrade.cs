using System;
using Peltedex.Client.Gameplay.Art;
using UnityEngine;
using UnityEngine.Rendering;

namespace Peltedex.Client.Gameplay {
    /// The shared ambiance, attached by IsoCameraRig next to the backdrop it
    /// relies on — the grade paints over the dark surround, so the two travel
    /// together.
    ///
    /// Built-in pipeline only: under a scriptable render pipeline the script
    /// disables itself.
    ///
    /// A change of look eases over FadeSeconds along a smoothstep.
    [RequireComponent(typeof(Camera))]
    public sealed class AmbianceGrade : MonoBehaviour {
        /// The operator's opt-out of the day-night clock.
        /// One PlayerPrefs int at this key; anything but 0 is on.
        public const string ClockPrefKey = "peltedex.ambiance.clock";
        const float FadeSeconds = 0.8f;

        /// The region's tag; "" is the overworld's ordinary look.
        public string Region => _region;

        /// <summary>
        /// False when Awake disabled the component, so callers can tell whether the grade is
        /// running.
        /// </summary>
        public bool Active => _material != null;

        Material _material;
        AmbianceLook _from = Ambiance.Base();
        AmbianceLook _target = Ambiance.Base();
        AmbianceLook _shown = Ambiance.Base();
        string _region = string.Empty;
        float _fade = 1f;
        /// <summary>
        /// Starting at 0 makes the first Update schedule the minute check at once.
        /// </summary>
        float _nextClock;

        // The hour the clock last tinted the look at; below zero while the clock
        // has not been applied.
        float _hour = -1f;

        // PhotoMode's tilt, eased toward the depth PhotoMode gives for the
        // current photo state and effects level.
        float _tilt;
        bool _photo;

        void Awake() {
            // Under a scriptable render pipeline the pass stays off.
            if (UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline != null) {
                enabled = false;
                return;
            }
            Shader shader = Resources.Load<Shader>("Shaders/PeltedexGrade");
            if (shader == null || !shader.isSupported) {
                enabled = false;
                return;
            }
            // The material is hidden and not saved, so OnDestroy has to destroy it.
            _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            // A change of effects level re-scales the look at once.
            EffectsQuality.Changed += OnLevelChanged;
            Retarget(immediate: true);
        }

        void OnDestroy() {
            EffectsQuality.Changed -= OnLevelChanged;
            if (_material != null) {
                Destroy(_material);
            }
        }

        /// A region's tag; "" is the overworld. The look fades to the new
        /// region's over FadeSeconds.
        public void SetRegion(string region) {
            // Null is stored as the overworld's empty tag, so For always receives a string.
            _region = region ?? string.Empty;
            Retarget(immediate: false);
        }

        public void SetPhoto(bool on) {
            _photo = on;
        }

        /// The eased tilt, 0..1 — read-only; PhotoMode feeds it through SetPhoto().
        public float Tilt => _tilt;

        void OnLevelChanged(EffectsLevel level) {
            Retarget(immediate: true);
        }

        void Retarget(bool immediate) {
            EffectsLevel level = EffectsQuality.Level;
            AmbianceLook target = Ambiance.For(_region);
            // The clock tints only at Full effects and while the pref is unset or nonzero;
            // otherwise _hour keeps its last value.
            if (level == EffectsLevel.Full && PlayerPrefs.GetInt(ClockPrefKey, 1) != 0) {
                _hour = (float)DateTime.Now.TimeOfDay.TotalHours;
                target = Ambiance.WithClock(target, _hour);
            }
            // A fade starts from what is on screen now, so a region change in mid-fade does not
            // jump.
            _from = immediate ? Ambiance.Scaled(target, level) : _shown;
            _target = Ambiance.Scaled(target, level);
            _fade = immediate ? 1f : 0f;
            // The shown values only jump when the change is immediate; otherwise
            // the fade walks from these exact values.
            _shown = immediate ? _target : _shown;
        }

        void Update() {
            float toTilt = PhotoMode.DepthFor(_photo, EffectsQuality.Level);
            // The tilt moves at most 1/0.4 per second, taking 0.4 s to cross 0 to 1 whatever the
            // frame rate.
            _tilt = Mathf.MoveTowards(_tilt, toTilt, Time.unscaledDeltaTime / 0.4f);
            if (_fade < 1f) {
                _fade = Mathf.Min(1f, _fade + Time.unscaledDeltaTime / FadeSeconds);
                // Smoothstep, 3t² − 2t³, starts and ends the fade with zero slope.
                _shown = AmbianceLook.Lerp(_from, _target, _fade * _fade * (3f - 2f * _fade));
            }
            float now = Time.unscaledTime;
            if (now >= _nextClock) {
                _nextClock = now + 60f;
                // Once a minute a settled look takes the clock's new hour.
                if (_fade >= 1f && _hour >= 0f) {
                    Retarget(immediate: true);
                }
            }
        }

        void OnRenderImage(RenderTexture source, RenderTexture destination) {
            if (_material == null) {
                // With no material the frame passes through unchanged.
                Graphics.Blit(source, destination);
                return;
            }
            AmbianceLook look = _shown;
            _material.SetColor("_Tint", look.Tint);
            _material.SetFloat("_Exposure", look.Exposure);
            _material.SetFloat("_Knee", look.Knee);
            _material.SetFloat("_Saturation", look.Saturation);
            _material.SetFloat("_Contrast", look.Contrast);
            _material.SetFloat("_Haze", look.Haze);
            _material.SetColor("_HazeColor", look.HazeColor);
            _material.SetFloat("_Vignette", look.Vignette);
            _material.SetFloat("_Grain", look.Grain);
            _material.SetFloat("_Tilt", _tilt);
            _material.SetFloat("_FocusBand", 0.12f);
            Graphics.Blit(source, destination, _material);
        }
    }
}
