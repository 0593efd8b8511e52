using System;
using System.Collections.Generic;

namespace Peltedex.Client.Gameplay.Audio
{
    /// <summary>
    /// Met un bruitage au repos entre deux déclenchements. Sans cela, une salle garnie — dix casques
    /// qui se ferment le long du mur — fait dix claquements en même temps, et le bruit devient la
    /// salle elle-même. Un temps de repos entre deux déclenchements du même bruit suffit à l'oreille.
    /// </summary>
    public sealed class CueGate
    {
        /// <summary>
        /// Keys are compared ordinally and are never removed, so every distinct cue name stays in
        /// this table.
        /// </summary>
        private readonly Dictionary<string, float> _last = new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>Autorise-t-on ce déclenchement ? Enregistre l'instant si oui.</summary>
        public bool Allow(string cue, int cooldownMs, float nowSeconds)
        {
            // A cooldown of zero or less always allows the cue. Example: cooldown 250 ms, last
            // play at 1.00 s, now 1.20 s → refused.
            if (cooldownMs > 0
                && _last.TryGetValue(cue, out float last)
                && nowSeconds - last < cooldownMs / 1000f)
            {
                // A refusal leaves the stored time unchanged. The rest period therefore counts
                // from the last allowed play, not from the last attempt.
                return false;
            }

            _last[cue] = nowSeconds;
            return true;
        }
    }
}
