/*
 * Spins a set of tinted spheres around its parent: Create reads the aura style for the key and
 * makes Count spheres under a host object, then Place moves each sphere to its orbit position for
 * the current time, scaled by the size factor.
 */
using System.Collections.Generic;
using Peltedex.Client.Gameplay.ViewModels;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>
    /// L'apparat esthétique visible : des sphères teintes selon <see cref="AestheticStyles.Aura"/>,
    /// qui tournent autour du porteur, reconstruites à partir de la clé reçue.
    /// </summary>
    public sealed class CosmeticAura : MonoBehaviour
    {
        public string Key { get; private set; } = string.Empty;
        private AuraStyle _style;
        private readonly List<Transform> _orbs = new List<Transform>();
        private float _scale = 1f;

        public static CosmeticAura Create(Transform parent, string key, float sizeFactor)
        {
            GameObject host = new GameObject("Apparat");
            host.transform.SetParent(parent, false);
            CosmeticAura aura = host.AddComponent<CosmeticAura>();
            aura.Key = key ?? string.Empty;
            aura._style = AestheticStyles.Aura(aura.Key);
            aura._scale = sizeFactor;

            for (int i = 0; i < aura._style.Count; i++)
            {
                // Colors cycle through the palette, so with three colors sphere 4 takes color 1.
                string hex = aura._style.Colors[i % aura._style.Colors.Length];
                // Every third sphere, starting at index 0, is 25% larger, so with Size 0.1 spheres
                // 0 and 3 measure 0.125.
                float size = aura._style.Size * (i % 3 == 0 ? 1.25f : 1f);
                aura._orbs.Add(AestheticParts.Make(PrimitiveType.Sphere, "Bulle " + i, host.transform, Vector3.zero,
                    Vector3.one * size, AestheticParts.Hex(hex)));
            }
            // Placing the spheres right away keeps them from showing at the host origin until the
            // first Update.
            aura.Place(Time.time);
            return aura;
        }

        private void Update() => Place(Time.time);

        private void Place(float time)
        {
            for (int i = 0; i < _orbs.Count; i++)
            {
                if (_orbs[i] == null) continue;
                _orbs[i].localPosition = AestheticStyles.Orbit(_style, i, time) * _scale;
            }
        }
    }
}
