using System;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>
    /// Trois niveaux d’effets — Complets / Réduits / Minimaux — gardés dans les préférences, et les
    /// grandeurs que chaque système en déduit sans rien en garder.
    /// </summary>
    public static class EffectsQuality
    {
        public const string PrefKey = "peltedex.effects";

        /// <summary>Plafond de particules par système.</summary>
        public const int MaxParticlesPerSystem = 300;

        /// <summary>-1 : pas encore lu dans les préférences.</summary>
        private static int _level = -1;

        /// <summary>Le niveau courant, lu une fois dans les préférences.</summary>
        public static EffectsLevel Level
        {
            get
            {
                // The value saved is read on first access only; anything outside 0..2 falls back
                // to Full.
                if (_level < 0) _level = Clamp(PlayerPrefs.GetInt(PrefKey, 0));
                return (EffectsLevel)_level;
            }
        }

        /// <summary>Levé quand le niveau change.</summary>
        public static event Action<EffectsLevel> Changed;

        /// <summary>
        /// Out-of-range values, whether from the menu or corrupted preferences, map to 0, never to
        /// the nearest level.
        /// </summary>
        public static int Clamp(int raw) => raw >= 0 && raw <= 2 ? raw : 0;

        public static void Set(EffectsLevel level)
        {
            _level = Clamp((int)level);
            PlayerPrefs.SetInt(PrefKey, _level);
            Changed?.Invoke((EffectsLevel)_level);
        }

        /// <summary>Pour les tests : fixe le niveau sans l’enregistrer.</summary>
        public static void SetForTests(EffectsLevel level) => _level = (int)level;

        // --- le cycle du menu : 0 → 1 → 2 → 0

        public static EffectsLevel Next(EffectsLevel level) => (EffectsLevel)(((int)level + 1) % 3);

        public static string Label(EffectsLevel level)
        {
            switch (level)
            {
                case EffectsLevel.Reduced: return "Réduits";
                case EffectsLevel.Minimal: return "Minimaux";
                default: return "Complets";
            }
        }

        // --- les grandeurs, en fonction du niveau passé en argument

        /// <summary>Facteur appliqué au nombre de particules.</summary>
        public static float ParticleScaleOf(EffectsLevel level)
        {
            switch (level)
            {
                case EffectsLevel.Reduced: return 0.5f;
                case EffectsLevel.Minimal: return 0.2f;
                default: return 1f;
            }
        }

        /// <summary>Les effets de ressenti, au niveau complet seulement.</summary>
        public static bool FeelOf(EffectsLevel level) => level == EffectsLevel.Full;

        /// <summary>Les lumières d’effet, sauf au niveau minimal.</summary>
        public static bool LightsOf(EffectsLevel level) => level != EffectsLevel.Minimal;

        /// <summary>Le nombre maximal d’effets décoratifs.</summary>
        public static int MaxDecorativeOf(EffectsLevel level)
        {
            switch (level)
            {
                case EffectsLevel.Reduced: return 3;
                case EffectsLevel.Minimal: return 1;
                default: return 4;
            }
        }

        // --- raccourcis au niveau courant

        /// <summary>Le nombre maximal de cellules de zone.</summary>
        public static int MaxZoneCells => MaxZoneCellsOf(Level);
        public static int MaxZoneCellsOf(EffectsLevel level)
        {
            switch (level)
            {
                case EffectsLevel.Reduced: return 13;
                case EffectsLevel.Minimal: return 5;
                default: return 25;
            }
        }

        public static float ParticleScale => ParticleScaleOf(Level);

        public static bool Feel => FeelOf(Level);

        public static bool Lights => LightsOf(Level);

        public static int MaxDecorative => MaxDecorativeOf(Level);

        /// <summary>Compte de particules d’un système, entre 1 et le plafond.</summary>
        public static int Count(int baseCount) => Mathf.Clamp(Mathf.RoundToInt(baseCount * ParticleScale), 1, MaxParticlesPerSystem);
    }
}
