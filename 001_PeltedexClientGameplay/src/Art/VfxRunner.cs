using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>
    /// Le chef d'orchestre des effets. Un seul, partagé. Les projectiles, le
    /// lancer du tir de base, le premier coup des coups sur la durée, la pose
    /// des pièges, l'invocation — tout passe par là. Les rendez-vous sont
    /// simples et stables ; l'apparition continue entre deux.
    /// </summary>
    public sealed class VfxRunner : MonoBehaviour
    {
        /// <summary>Un déclenchement différé : dans <see cref="At"/> secondes, <see cref="Run"/>.</summary>
        private struct Timed
        {
            public float At;
            public Action Run;
        }

        private static VfxRunner _instance;

        private readonly List<Timed> _timed = new List<Timed>();
        private readonly List<Action> _due = new List<Action>();
        private int _reported;

        private static VfxRunner Instance
        {
            get
            {
                // The host is created lazily and hidden, so it survives scene loads and never
                // shows in the hierarchy.
                if (_instance == null)
                {
                    GameObject host = new GameObject("Effets — chef d'orchestre")
                    {
                        hideFlags = HideFlags.HideAndDontSave
                    };
                    _instance = host.AddComponent<VfxRunner>();
                }
                return _instance;
            }
        }

        /// <summary>Joue un rendez-vous dans <paramref name="seconds"/> secondes. 0 : immédiat.</summary>
        public static void After(float seconds, Action run)
        {
            if (run == null) return;
            // Outside play mode no Update runs, so a deferred action would never fire; it runs at
            // once instead.
            if (seconds <= 0f || !Application.isPlaying)
            {
                run();
                return;
            }
            // At is an absolute Time.time, so scaled game time drives the wait and a paused
            // timescale holds every pending action.
            Instance._timed.Add(new Timed { At = Time.time + seconds, Run = run });
        }

        private void Update()
        {
            if (_timed.Count == 0) return;
            float now = Time.time;
            _due.Clear();
            // Walking backwards lets RemoveAt drop items without skipping the next one.
            for (int i = _timed.Count - 1; i >= 0; i--)
            {
                if (_timed[i].At > now) continue;
                _due.Add(_timed[i].Run);
                _timed.RemoveAt(i);
            }
            // Due actions run only after the scan, so an action that calls After adds to _timed
            // without disturbing the loop; a new one fires next frame at the earliest.
            for (int i = _due.Count - 1; i >= 0; i--)
            {
                try
                {
                    _due[i]();
                }
                catch (Exception e)
                {
                    // At most five exceptions are logged over the runner's life; later ones are
                    // swallowed silently so one faulty action cannot flood the log.
                    if (_reported < 5)
                    {
                        _reported++;
                        Debug.LogException(e);
                    }
                }
            }
        }
    }
}
