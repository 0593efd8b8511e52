/*
 * Shows a tiered aura around a player or NPC as child particle systems. Create clamps the tier and
 * derives an aura colour from the element, plus a core colour blended toward white, then calls
 * Build. Build destroys the current layers and mounts one particle system per AuraLayer from
 * LayersOf. LayersOf decides from tier and effects level which layers exist and with what
 * settings. While enabled, the component rebuilds on every EffectsQuality.Changed event. Update
 * adds a pulsing light column every PulseSeconds, only at tier 5 and outside Minimal quality.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>
    /// LA LUEUR DE MAÎTRISE : la maîtrise gagnée se voit sur celui qui la porte, par degrés
    /// (lueur au sol, étincelles, lucioles, anneau runique, colonne lumineuse). Attachée à un
    /// joueur / PNJ : un enfant de son modèle, avec ses propres particules.
    ///
    /// L'intensité suit la qualité des effets (`EffectsQuality`) : en `Minimal`, pas de
    /// particules — juste la lueur au sol. Un changement de qualité reconstruit les couches.
    /// </summary>
    public sealed class RenownAura : MonoBehaviour
    {
        /// <summary>Période de la colonne pulsée et durée de vie des runes, en secondes.</summary>
        public const float PulseSeconds = 2.6f;

        /// <summary>
        /// Null becomes empty; otherwise the value is kept as given, and only the colour derived
        /// from it in Create affects the layers.
        /// </summary>
        public string Element { get; private set; } = string.Empty;
        /// <summary>
        /// Always 0..5 once Create sets it; 0 builds no layers.
        /// </summary>
        public int Tier { get; private set; }

        /// <summary>Attache la lueur de degré `tier` (0..5) à un joueur / PNJ (`parent` = son corps).</summary>
        public static RenownAura Create(Transform parent, int tier, string element, float sizeFactor)
        {
            var go = new GameObject("Lueur de maîtrise");
            go.transform.SetParent(parent, false);
            var aura = go.AddComponent<RenownAura>();
            // Out-of-range tiers are clamped, so 7 acts as 5 and -1 as 0.
            aura.Tier = Mathf.Clamp(tier, 0, 5);
            aura.Element = element ?? string.Empty;
            // Not clamped; it multiplies sizes, radii, the column speeds and the firefly height.
            aura._scale = sizeFactor;
            aura._color = ColorOf(aura.Element);
            // Core is 55% of the way to white: pure red (1, 0, 0) gives (1, 0.55, 0.55).
            aura._core = Color.Lerp(aura._color, Color.white, 0.55f);
            // LayersOf reads the colours and scale, so Build must follow their assignment.
            aura.Build();
            // The first column pulse waits 0.6 s after creation; later pulses come PulseSeconds
            // apart.
            aura._nextPulse = Time.time + 0.6f;
            return aura;
        }

        /// <summary>La couleur d'aura d'un élément — `neutre` / vide = lueur lumière.</summary>
        public static Color ColorOf(string element)
        {
            // Null, empty and "neutre" all map to the light colour; any other name goes to
            // ElementPalette.
            return string.IsNullOrEmpty(element) || element == "neutre"
                ? ElementPalette.LightColor
                : ElementPalette.ColorOf(element);
        }

        private void OnEnable()
        {
            // Subscribing here and unsubscribing in OnDisable stops a disabled or destroyed aura
            // from rebuilding, and avoids a double subscription on re-enable.
            EffectsQuality.Changed += OnLevelChanged;
        }

        private void OnDisable()
        {
            EffectsQuality.Changed -= OnLevelChanged;
        }

        private void OnLevelChanged(EffectsLevel level)
        {
            // Build reads the level from EffectsQuality.Level, not from this argument.
            Build();
        }

        private void Update()
        {
            if (Tier < 5 || EffectsQuality.Level == EffectsLevel.Minimal || Time.time < _nextPulse)
            {
                return;
            }
            // The next time is set from now rather than from the missed due time, so a late frame
            // delays later pulses instead of bunching them.
            _nextPulse = Time.time + PulseSeconds;
            // Same hue at alpha 0, so the column fades out instead of changing colour.
            var fade = new Color(_color.r, _color.g, _color.b, 0f);
            VfxParticles.Column(transform, transform.position, _core, fade, 0.45f * _scale, 3.4f * _scale, 1.1f, 26, true);
        }

        private void Build()
        {
            // Old layers go first so a rebuild replaces them rather than adding more. Destroy acts
            // at the end of the frame, so for that frame the old and new systems coexist.
            foreach (var layer in _layers)
            {
                if (layer != null)
                {
                    Destroy(layer);
                }
            }
            _layers.Clear();

            var specs = LayersOf(Tier, _color, _core, EffectsQuality.Level, _scale);
            foreach (var layer in specs)
            {
                // The offset is added in world space and is not turned by the body's rotation,
                // while each layer's rotation is applied on top of the body's.
                var ps = VfxParticles.Make(transform, layer.Name, transform.position + layer.Offset, transform.rotation * layer.Rotation, layer.Spec);
                // Layers that Make does not return are skipped, so _layers may hold fewer entries
                // than LayersOf gave.
                if (ps != null)
                {
                    _layers.Add(ps.gameObject);
                }
            }
        }

        /// <summary>Le nombre de couches d'aura à ce degré/qualité.</summary>
        public static int LayerCountOf(int tier, EffectsLevel level)
        {
            // Which layers exist does not depend on colours or scale. For example, tier 4 gives 4
            // layers, 1 in Minimal, and tier 0 gives 0.
            return LayersOf(tier, Color.white, Color.white, level, 1f).Count;
        }

        /// <summary>
        /// Les COUCHES de l'aura comme DONNÉES PURES : la visibilité par qualité (`Minimal` = la
        /// lueur au sol seule) et le comptage sont tenus ici ; `Build` ne fait que monter chaque
        /// `PartSpec` au monde.
        /// </summary>
        internal static List<AuraLayer> LayersOf(int tier, Color color, Color core, EffectsLevel level, float scale)
        {
            var layers = new List<AuraLayer>();
            // Tier 0 or below returns no layers, not even the ground glow.
            if (tier <= 0)
            {
                return layers;
            }
            // Scales the emission rate of every layer except the ground glow, whose rate stays 2.
            float densityFactor = EffectsQuality.ParticleScaleOf(level);
            var fade = new Color(color.r, color.g, color.b, 0f);

            // La lueur au sol (1) : une tache douce posée.
            float glowAlpha = tier >= 2 ? 0.55f : 0.32f;
            // Present at every tier from 1 and at every quality level. From tier 2 it is brighter
            // (alpha 0.55 against 0.32, intensity 1.5 against 1.1) and grows to 1.9 instead of 1.6
            // times scale.
            layers.Add(new AuraLayer
            {
                Name = "Lueur au sol",
                Offset = new Vector3(0f, 0.04f, 0f),
                Rotation = Quaternion.identity,
                Spec = new PartSpec
                {
                    Tex = VfxTex.Soft,
                    Count = 4,
                    Rate = 2f,
                    Life0 = 1.6f,
                    Life1 = 2.1f,
                    Size0 = 1.5f * scale,
                    Size1 = (tier >= 2 ? 1.9f : 1.6f) * scale,
                    From = new Color(color.r, color.g, color.b, glowAlpha),
                    To = fade,
                    Flat = true,
                    Grow = true,
                    Loop = true,
                    Duration = 2f,
                    Intensity = tier >= 2 ? 1.5f : 1.1f,
                },
            });

            // In Minimal the ground glow is the only layer, whatever the tier.
            if (level == EffectsLevel.Minimal)
            {
                return layers;
            }

            // Les étincelles (2) : un disque autour des pieds.
            layers.Add(new AuraLayer
            {
                Name = "Étincelles",
                Offset = new Vector3(0f, 0.15f, 0f),
                Rotation = Quaternion.Euler(-90f, 0f, 0f),
                Spec = new PartSpec
                {
                    Tex = VfxTex.Soft,
                    Count = 24,
                    Rate = (tier >= 2 ? 7f : 2.5f) * densityFactor,
                    Life0 = 1.2f,
                    Life1 = 1.9f,
                    Speed0 = 0.25f,
                    Speed1 = 0.6f,
                    Size0 = 0.05f * scale,
                    Size1 = 0.11f * scale,
                    From = new Color(core.r, core.g, core.b, 0.9f),
                    To = fade,
                    Shape = VfxShape.Disc,
                    Radius = 0.45f * scale,
                    Shrink = true,
                    Noise = 0.2f,
                    Loop = true,
                    Duration = 2f,
                    Intensity = 1.8f,
                },
            });

            // Each tier from 3 adds one layer to the lower ones. Outside Minimal, a tier of 2 to 5
            // therefore has as many layers as its tier, and tier 1 has two.
            if (tier >= 3)
            {
                // Les lucioles (3) : des particules flottantes en orbite.
                layers.Add(new AuraLayer
                {
                    Name = "Lucioles",
                    Offset = new Vector3(0f, 0.9f * scale, 0f),
                    Rotation = Quaternion.Euler(-90f, 0f, 0f),
                    Spec = new PartSpec
                    {
                        Tex = VfxTex.Soft,
                        Count = 30,
                        Rate = 6f * densityFactor,
                        Life0 = 2.4f,
                        Life1 = 3.4f,
                        Speed0 = 0.02f,
                        Speed1 = 0.12f,
                        Size0 = 0.09f * scale,
                        Size1 = 0.16f * scale,
                        From = new Color(core.r, core.g, core.b, 0.95f),
                        To = fade,
                        Shape = VfxShape.Edge,
                        Radius = 0.7f * scale,
                        Orbit = 1.3f,
                        Noise = 0.45f,
                        Loop = true,
                        Duration = 3f,
                        Intensity = 2f,
                    },
                });
            }

            // The rune lifetime equals PulseSeconds, the same period as the tier-5 column pulse in
            // Update.
            if (tier >= 4)
            {
                // L'anneau runique (4) : des runes tournent en cercle au sol.
                layers.Add(new AuraLayer
                {
                    Name = "Anneau runique",
                    Offset = new Vector3(0f, 0.06f, 0f),
                    Rotation = Quaternion.Euler(-90f, 0f, 0f),
                    Spec = new PartSpec
                    {
                        Tex = VfxTex.Rune,
                        Count = 10,
                        Rate = 3.5f * densityFactor,
                        Life0 = PulseSeconds,
                        Life1 = PulseSeconds,
                        Size0 = 0.32f * scale,
                        Size1 = 0.36f * scale,
                        From = new Color(color.r, color.g, color.b, 0.85f),
                        To = fade,
                        Shape = VfxShape.Edge,
                        Radius = 0.95f * scale,
                        Orbit = 0.7f,
                        Flat = true,
                        Loop = true,
                        Duration = 3f,
                        Intensity = 1.7f,
                    },
                });
            }

            if (tier >= 5)
            {
                // La colonne lumineuse (5) : une pluie qui monte.
                layers.Add(new AuraLayer
                {
                    Name = "Colonne de lumière",
                    Offset = new Vector3(0f, 0.05f, 0f),
                    Rotation = Quaternion.Euler(-90f, 0f, 0f),
                    Spec = new PartSpec
                    {
                        Tex = VfxTex.Beam,
                        Count = 40,
                        Rate = 16f * densityFactor,
                        Life0 = 0.9f,
                        Life1 = 1.3f,
                        Speed0 = 2.2f * scale,
                        Speed1 = 3.2f * scale,
                        Size0 = 0.22f * scale,
                        Size1 = 0.34f * scale,
                        From = new Color(core.r, core.g, core.b, 0.7f),
                        To = fade,
                        Shape = VfxShape.Tube,
                        Radius = 0.35f * scale,
                        Shrink = true,
                        Loop = true,
                        Duration = 2f,
                        Intensity = 2.2f,
                    },
                });
            }

            // Order is ground glow, sparks, fireflies, runes, column, and Build mounts them in
            // this order.
            return layers;
        }

        /// <summary>
        /// Mounted particle objects, kept so the next Build can destroy them.
        /// </summary>
        private readonly List<GameObject> _layers = new List<GameObject>();
        /// <summary>
        /// The aura colour from ColorOf, used for the ground glow, the runes and every fade target.
        /// </summary>
        private Color _color;
        /// <summary>
        /// The lighter tint used for sparks, fireflies and both columns.
        /// </summary>
        private Color _core;
        /// <summary>
        /// Create overwrites this with sizeFactor.
        /// </summary>
        private float _scale = 1f;
        /// <summary>
        /// The Time.time from which Update may emit the next column.
        /// </summary>
        private float _nextPulse;
    }
}
