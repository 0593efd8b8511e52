using System.Collections.Generic;
using MMO.Shared.Protocol;

namespace Peltedex.Client.Gameplay.ViewModels
{
    /// <summary>
    /// cooldowns de sorts : un délai en tours, posé quand un sort est lancé,
    /// qui baisse d'un cran à chaque début de ton tour ; à 0 le sort redevient disponible.
    /// Tenu localement pendant le combat : le serveur tient la vérité, ce compteur n'est
    /// que l'affichage de l'attente.
    /// </summary>
    public sealed class SpellCooldowns
    {
        /// <summary>
        /// Maps a spell id to the turns left. Once an entry is set it stays at 0 instead of being
        /// removed, until Clear is called.
        /// </summary>
        private readonly Dictionary<int, int> _left = new Dictionary<int, int>();

        /// <summary>Efface tous les délais en cours.</summary>
        public void Clear()
        {
            _left.Clear();
        }

        /// <summary>Un sort lancé avec un délai se met en attente pour ce nombre de tours.</summary>
        public void OnCast(FightSpellInfo spell)
        {
            // A missing spell or a cooldown of zero or less leaves the map unchanged. Casting
            // again resets the count to the full cooldown.
            if (spell != null && spell.Cooldown > 0)
            {
                _left[spell.SpellId] = spell.Cooldown;
            }
        }

        /// <summary>
        /// Ton tour revient : les sorts en attente baissent d'un cran ; ceux qui tombent à 0
        /// repassent dans la liste des choisissables.
        /// </summary>
        public void OnOwnTurnStarted()
        {
            // Loops over a copy of the keys because changing values while enumerating the
            // dictionary directly would throw.
            foreach (var id in new List<int>(_left.Keys))
            {
                // Stops at 0 so a spell that is ready never goes negative: with a cooldown of 2,
                // after two own turns Left returns 0.
                _left[id] = _left[id] > 0 ? _left[id] - 1 : 0;
            }
        }

        /// <summary>Tours à attendre avant de relancer le sort (0 = prêt).</summary>
        public int Left(int spellId)
        {
            // A spell that was never cast counts as ready.
            return _left.TryGetValue(spellId, out var left) ? left : 0;
        }
    }
}
