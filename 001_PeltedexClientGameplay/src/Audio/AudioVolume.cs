using UnityEngine;

namespace Peltedex.Client.Gameplay.Audio
{
    /// <summary>
    /// Les réglages que le joueur touche : son principal, musique, bruitages.
    ///
    /// Le curseur est en pourcentage, mais l'oreille écoute des décibels : passer de 80 à 40 %
    /// ne baisse pas de moitié ce qu'on entend, cela enlève en fait presque tout d'un coup.
    /// Le volume est donc une courbe logarithmique — chaque pas du curseur fait une différence
    /// sensible du début à la fin — tenue jusqu'à un plancher à -40 dB, pour que le curseur
    /// puisse réellement aller vers zéro et non s'arrêter à un souffle que rien ne coupe jamais.
    ///
    /// Trois niveaux, qui se multiplient : principal × musique ou bruitages × volume propre de
    /// l'entrée.
    /// </summary>
    public static class AudioVolume
    {
        /// <summary>
        /// PlayerPrefs keys. Renaming one drops the value a player already saved under it and falls
        /// back to the default.
        /// </summary>
        public const string MasterKey = "peltedex.audio.master";
        public const string MusicKey = "peltedex.audio.music";
        public const string SfxKey = "peltedex.audio.sfx";

        public const float DefaultMaster = 0.8f;
        public const float DefaultMusic = 0.6f;
        public const float DefaultSfx = 0.8f;

        /// <summary>Plancher de la courbe : curseur à zéro, c'est du silence et pas un murmure.</summary>
        public const float FloorDb = -40f;

        /// <summary>Signalé aux sources déjà en cours, pas seulement aux suivantes.</summary>
        public static event System.Action Changed;

        /// <summary>
        /// The getters read PlayerPrefs once, on first access, because the fields start at -1.
        /// After that they serve the cached value, which is already clamped to 0-1.
        /// </summary>
        public static float Master => _master >= 0f ? _master : _master = Load(MasterKey, DefaultMaster);
        public static float Music => _music >= 0f ? _music : _music = Load(MusicKey, DefaultMusic);
        public static float Sfx => _sfx >= 0f ? _sfx : _sfx = Load(SfxKey, DefaultSfx);

        public static void SetMaster(float value) => Set(MasterKey, ref _master, value);
        public static void SetMusic(float value) => Set(MusicKey, ref _music, value);
        public static void SetSfx(float value) => Set(SfxKey, ref _sfx, value);

        /// <summary>Curseur 0-1 → gain 0-1, courbe logarithmique.</summary>
        public static float ToGain(float slider)
        {
            // Worked values: slider 1 gives gain 1 (0 dB), and slider 0.5 gives 10^(-20/20) = 0.1.
            // Anything at or below 0.0001 is cut to exact silence rather than about 0.01.
            float s = Mathf.Clamp01(slider);
            if (s <= 0.0001f) return 0f;
            return Mathf.Pow(10f, FloorDb * (1f - s) / 20f);
        }

        /// <summary>Le gain final d'un bruitage : les deux curseurs et la propre part de l'entrée.</summary>
        public static float SfxGain(float entryVolume)
        {
            // The gains multiply. With master 0.8 (0.40), sfx 0.8 (0.40) and entry 1, the result
            // is about 0.16.
            return ToGain(Master) * ToGain(Sfx) * Mathf.Clamp01(entryVolume);
        }

        public static float MusicGain(float entryVolume)
        {
            return ToGain(Master) * ToGain(Music) * Mathf.Clamp01(entryVolume);
        }

        /// <summary>Tests : pose des valeurs sans toucher PlayerPrefs.</summary>
        public static void SetForTests(float master, float music, float sfx)
        {
            // This writes the cache fields directly. It never saves to PlayerPrefs and never
            // raises Changed.
            _master = Mathf.Clamp01(master);
            _music = Mathf.Clamp01(music);
            _sfx = Mathf.Clamp01(sfx);
        }

        private static float Load(string key, float fallback) =>
            Mathf.Clamp01(PlayerPrefs.GetFloat(key, fallback));

        /// <summary>
        /// The value is clamped before it is stored, so the saved value and the cached value always
        /// match. Changed fires after both are updated, so listeners see the new value.
        /// </summary>
        private static void Set(string key, ref float field, float value)
        {
            field = Mathf.Clamp01(value);
            PlayerPrefs.SetFloat(key, field);
            Changed?.Invoke();
        }

        // -1 : pas encore lu depuis PlayerPrefs.
        private static float _master = -1f;
        /// <summary>
        /// Any negative value means "not loaded yet". Set and Load never store a negative, so this
        /// sentinel is safe to test with &gt;= 0.
        /// </summary>
        private static float _music = -1f;
        private static float _sfx = -1f;
    }
}
