#nullable enable

using Peltedex.Client.Net;

namespace Peltedex.Client.Core
{
    /// <summary>
    /// État de session simple, partagé entre les écrans. Pas de gestion de droits fine à ce stade :
    /// il ne porte qu'un message transitoire, le personnage sélectionné et le dernier personnage joué.
    /// </summary>
    public sealed class PlayerContext
    {
        /// <summary>
        /// Null until the player picks a character on the selection screen.
        /// </summary>
        public CharacterSummary? SelectedCharacter { get; set; }

        /// <summary>
        /// Dernier personnage réellement entré dans le monde, conservé après le déchargement de la scène
        /// monde. Distinct de <see cref="SelectedCharacter"/>, qui porte le choix en cours sur l'écran de
        /// sélection.
        /// </summary>
        public long LastPlayedCharacterId { get; set; }

        /// <summary>
        /// Holds at most one message; a later SetNotice overwrites an unread one.
        /// </summary>
        private string? notice;

        /// <summary>
        /// Message transitoire à afficher au prochain écran visité (ex: refus serveur reçu en plein jeu, session
        /// expirée), lu une seule fois via <see cref="ConsumeNotice"/>.
        /// </summary>
        public void SetNotice(string message)
        {
            notice = message;
        }

        /// <summary>
        /// Returns the message once and then null until a new one is set.
        /// </summary>
        public string? ConsumeNotice()
        {
            string? value = notice;
            notice = null;
            return value;
        }
    }
}
