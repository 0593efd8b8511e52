namespace Peltedex.Client.Gameplay.Audio
{
    /// <summary>
    /// Décide quel thème tourne, sans Unity ni souris. Deux entrées seulement : la zone où l'on se
    /// trouve et l'état de combat.
    ///
    /// La zone reste mémorisée quand le joueur part pour un combat : en sortant, on retrouve le
    /// thème de la zone. Le combat prend le dessus jusqu'à ce que sa fin soit signalée.
    /// </summary>
    public sealed class MusicDirector
    {
        /// <summary>
        /// Until a zone is set, the menu theme is what you hear.
        /// </summary>
        private string _zone = "music.menu";
        private bool _combat;

        public string Current => _combat ? "music.combat" : _zone;

        /// <summary>Signale le thème de la zone. Rend <c>true</c> si le thème à entendre a changé.</summary>
        public bool SetZone(string cue)
        {
            // A cue that is not music is ignored, and the stored zone stays as it was.
            if (!AudioCues.IsMusic(cue)) return false;
            string before = Current;
            // The zone is stored even during combat. In that case the call returns false, because
            // combat still hides the zone theme, and the new zone plays once combat ends.
            _zone = cue;
            return Current != before;
        }

        /// <summary>Entrée ou sortie de combat. Rend <c>true</c> si le thème à entendre a changé.</summary>
        public bool SetCombat(bool inCombat)
        {
            string before = Current;
            _combat = inCombat;
            return Current != before;
        }
    }
}
