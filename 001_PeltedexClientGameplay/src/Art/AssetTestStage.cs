using System.Collections.Generic;
using MMO.Shared.Protocol;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>
    /// Une scène d'essai des modèles du catalogue. Posez-la dans une scène vide et appuyez sur
    /// Play : chaque personnage, monstre et PNJ du catalogue est rendu côte à côte, puis joue tour
    /// à tour chacun des gestes du protocole. Une vue qui penche, glisse ou dépasse trop dit tout
    /// de suite ce qu'il y a à corriger dans le manifeste.
    /// </summary>
    public sealed class AssetTestStage : MonoBehaviour
    {
        /// <summary>
        /// Die comes last because after it the actors can no longer move. The stage rebuilds them
        /// instead of playing it.
        /// </summary>
        private static readonly ActorAnim[] Sequence =
        {
            ActorAnim.Attack, ActorAnim.Cast, ActorAnim.Hit, ActorAnim.Victory, ActorAnim.Die,
        };

        [SerializeField] private float secondsPerAnimation = 1.6f;

        /// <summary>L'apparence appliquée aux personnages de la scène.</summary>
        [SerializeField, Range(0, 1)] private int face;
        [SerializeField, Range(0, 2)] private int hair;
        [SerializeField, Range(0, 2)] private int skinTone;
        [SerializeField, Range(0, 5)] private int hairColor;
        [SerializeField, Range(0, 3)] private int outfitColor;

        private readonly List<ActorAnimator> _actors = new List<ActorAnimator>();
        private float _clock;
        private int _step;
        private AppearanceInfo _applied;

        private void Start() => Rebuild();

        [ContextMenu("Reconstruire")]
        public void Rebuild()
        {
            // Destroy is deferred, so the old children are still present until the end of the
            // frame.
            for (int i = transform.childCount - 1; i >= 0; i--)
                Destroy(transform.GetChild(i).gameObject);
            _actors.Clear();

            _applied = CurrentLook();
            var x = 0;
            foreach (System.Collections.Generic.KeyValuePair<string, ModelEntry> entry in ArtCatalog.Entries)
            {
                bool character = entry.Key.StartsWith("chr_", System.StringComparison.Ordinal);
                bool monsterOrNpc = entry.Key.StartsWith("mon_", System.StringComparison.Ordinal)
                    || entry.Key.StartsWith("npc_", System.StringComparison.Ordinal);
                // Only characters, monsters and NPCs are shown. Props, equipment, mounts and pets
                // are skipped.
                if (!character && !monsterOrNpc) continue;

                GameObject holder = new GameObject("Case " + entry.Key);
                holder.transform.SetParent(transform, false);
                holder.transform.localPosition = new Vector3(x * 2f, 0f, 0f);
                if ((character
                    ? ArtCatalog.TryAttachCharacter(holder.transform, entry.Key, _applied, out ActorAnimator animator)
                    : ArtCatalog.TryAttachModel(holder.transform, entry.Key, out animator)))
                {
                    _actors.Add(animator);
                }
                // The slot advances even when attaching fails, so an uncatalogued model leaves an
                // empty gap on the row.
                x++;
            }
        }

        /// <summary>L'apparence choisie dans l'inspecteur.</summary>
        private AppearanceInfo CurrentLook() => new AppearanceInfo
        {
            Face = (byte)face,
            Hair = (byte)hair,
            SkinTone = (byte)skinTone,
            HairColor = (byte)hairColor,
            OutfitColor = (byte)outfitColor,
        };

        private void Update()
        {
            // Curseurs du panneau : toute retouche reconstruit la scène entière.
            AppearanceInfo now = CurrentLook();
            // This relies on AppearanceInfo equality by value. Any change in the inspector
            // triggers a full rebuild and skips the gesture for that frame.
            if (!now.Equals(_applied)) { Rebuild(); return; }
            _clock += Time.deltaTime;
            if (_clock < secondsPerAnimation) return;

            _clock = 0f;
            ActorAnim anim = Sequence[_step % Sequence.Length];
            // The step counts every tick, so Sequence repeats in order every five ticks.
            _step++;

            if (anim == ActorAnim.Die) { Rebuild(); return; } // un mort ne se relève pas : on reconstruit

            foreach (ActorAnimator actor in _actors)
            {
                // Because _step was just incremented, movement alternates between gestures: on,
                // off, on, and so on.
                actor.SetMoving(_step % 2 == 0);
                actor.Play(anim);
            }
        }
    }
}
