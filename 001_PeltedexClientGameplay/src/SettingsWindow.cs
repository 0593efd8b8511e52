/*
 * A settings window whose constructor wires each control to a static setting: three volume
 * sliders, UI scale buttons, effects-quality and motion buttons, and a read-only shortcut list.
 * BindTips and BindFeedback attach outside callbacks later and do nothing if their element or a
 * callback is absent; a missing volume slider is skipped the same way. Labels are set again right
 * after each change so they match the stored value, while the scale label follows UiScale.Changed,
 * which Dispose unsubscribes. SetEntities replaces the visible-entity list whenever it is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Peltedex.Client.Gameplay.ViewModels;
using Peltedex.Client.UI;
using MMO.Shared.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// Fenêtre Réglages : volumes musique / son / effets, leviers d'accessibilité et entités visibles.
    public sealed class SettingsWindow
    {
        private readonly WorldHud _hud;
        private readonly VisualElement _window;
        private readonly Label _entitiesTitle;
        private readonly VisualElement _entities;
        private readonly Label _scaleValue;

        public SettingsWindow(WorldHud hud, Action onLeave)
        {
            _hud = hud ?? throw new ArgumentNullException(nameof(hud));
            _window = hud.Windows.Load("Settings", "win-settings");
            _entitiesTitle = _window.Require<Label>("settings-entities-title");
            _entities = _window.Require<VisualElement>("settings-entities");

            _window.Require<Button>("settings-close").clicked += () => _hud.Windows.Hide(_window);
            // onLeave may be null, in which case the click does nothing.
            _window.Require<Button>("settings-leave").clicked += () => onLeave?.Invoke();

            // The last argument turns on a click preview; only the sfx slider gets it, so the
            // player hears the new level.
            BindVolume("settings-volume-master", "settings-volume-master-value", Audio.AudioVolume.Master, Audio.AudioVolume.SetMaster, false);
            BindVolume("settings-volume-music", "settings-volume-music-value", Audio.AudioVolume.Music, Audio.AudioVolume.SetMusic, false);
            BindVolume("settings-volume-sfx", "settings-volume-sfx-value", Audio.AudioVolume.Sfx, Audio.AudioVolume.SetSfx, true);

            _scaleValue = _window.Require<Label>("settings-ui-value");
            // Each press moves the factor by 0.05 from its current value, for example from 1.00 to
            // 0.95; any limits are left to UiScale.Set.
            _window.Require<Button>("settings-ui-smaller").clicked += () => UiScale.Set(UiScale.Factor - 0.05f);
            _window.Require<Button>("settings-ui-larger").clicked += () => UiScale.Set(UiScale.Factor + 0.05f);
            _window.Require<Button>("settings-ui-reset").clicked += () => UiScale.Set(1f);
            UiScale.Changed += OnScaleChanged;
            // Called once by hand to fill the label before any change event.
            OnScaleChanged(UiScale.Factor);

            var effectsValue = _window.Require<Label>("settings-fx-value");
            effectsValue.text = Art.EffectsQuality.Label(Art.EffectsQuality.Level);
            _window.Require<Button>("settings-fx-next").clicked += () =>
            {
                // Computes the next level from the current one and labels that same value, so the
                // label matches what was set.
                Art.EffectsLevel next = Art.EffectsQuality.Next(Art.EffectsQuality.Level);
                Art.EffectsQuality.Set(next);
                effectsValue.text = Art.EffectsQuality.Label(next);
            };

            var motionValue = _window.Require<Label>("settings-motion-value");
            motionValue.text = UiMotion.Label(UiMotion.Enabled);
            _window.Require<Button>("settings-motion-next").clicked += () =>
            {
                // Flips the flag, then reads it back for the label.
                UiMotion.Set(!UiMotion.Enabled);
                motionValue.text = UiMotion.Label(UiMotion.Enabled);
            };

            VisualElement shortcuts = _window.Require<VisualElement>("settings-shortcuts");
            foreach (string[] line in ShortcutTable.All)
            {
                // Reads indexes 0 and 1, so each table entry needs at least two strings.
                shortcuts.Add(UiBuild.MakeLabel(line[0] + " — " + line[1], "hint"));
            }
        }

        /// <summary>
        /// Uses Q rather than Require, so a missing slider skips the whole binding and a missing
        /// value label only skips the text. The current value is applied without notify, so setup
        /// neither calls set nor plays the preview.
        /// </summary>
        private void BindVolume(string sliderName, string valueName, float current, Action<float> set, bool preview)
        {
            var slider = _window.Q<Slider>(sliderName);
            var value = _window.Q<Label>(valueName);
            if (slider == null)
            {
                return;
            }

            slider.SetValueWithoutNotify(current);
            if (value != null)
            {
                // Shown as a rounded percentage: 0.42 becomes "42 %".
                value.text = Mathf.RoundToInt(current * 100f) + " %";
            }

            slider.RegisterValueChangedCallback(evt =>
            {
                set(evt.newValue);
                if (value != null)
                {
                    value.text = Mathf.RoundToInt(evt.newValue * 100f) + " %";
                }

                if (preview)
                {
                    // Plays only after set has stored the new value.
                    Audio.AudioService.Play("ui.click");
                }
            });
        }

        public VisualElement Window => _window;

        public void Toggle() => _hud.Windows.Toggle(_window);

        public void BindTips(Func<bool> isEnabled, Action<bool> setEnabled, Action reset)
        {
            var toggle = _window.Q<Toggle>("settings-tips");
            var reveal = _window.Q<Button>("settings-tips-reset");
            // All five must be present, otherwise nothing is bound.
            if (toggle == null || reveal == null || isEnabled == null || setEnabled == null || reset == null)
            {
                return;
            }

            // The initial state is set without notify, so setup doesn't call setEnabled.
            toggle.SetValueWithoutNotify(isEnabled());
            toggle.RegisterValueChangedCallback(evt => setEnabled(evt.newValue));
            reveal.clicked += () =>
            {
                reset();
                // Without notify, the toggle shows as on without calling setEnabled; putting the
                // state back is left to reset.
                toggle.SetValueWithoutNotify(true);
                _hud.Windows.Hide(_window);
            };
        }

        public void BindFeedback(Action open)
        {
            var button = _window.Q<Button>("settings-feedback");
            if (button == null || open == null)
            {
                return;
            }

            button.clicked += () =>
            {
                // The settings window is hidden first, then open runs.
                _hud.Windows.Hide(_window);
                open();
            };
        }

        public void Dispose() => UiScale.Changed -= OnScaleChanged;

        private void OnScaleChanged(float factor) =>
            _scaleValue.text = UiScale.Percent(factor);

        /// <summary>Liste les entités visibles par le serveur (diagnostic multijoueur).</summary>
        public void SetEntities(IEnumerable<EntityInfo> entities, long selfId)
        {
            _entities.Clear();
            int count = 0;
            // Counted during the single pass, so entities is enumerated only once.
            foreach (EntityInfo entity in entities)
            {
                count++;
                // Tags the line whose id equals selfId.
                string self = entity.EntityId == selfId ? " (toi)" : string.Empty;
                // Coordinates use the invariant culture, so they read the same under any locale.
                _entities.Add(UiBuild.MakeLabel(
                    $"{entity.Name}{self} — case {entity.CellX.ToString(CultureInfo.InvariantCulture)}, {entity.CellY.ToString(CultureInfo.InvariantCulture)}",
                    "entity-line"));
            }

            // Singular only for exactly one; zero and larger counts use the plural, for example "0
            // entités visibles".
            _entitiesTitle.text = count == 1
                ? "1 entité visible"
                : count.ToString(CultureInfo.InvariantCulture) + " entités visibles";
        }
    }
}
