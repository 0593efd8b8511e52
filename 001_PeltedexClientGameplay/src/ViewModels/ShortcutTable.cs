/*
 * Holds the fixed rows of the keyboard help shown by the "?" form. There is no logic here, only
 * data.
 */
namespace Peltedex.Client.Gameplay.ViewModels
{
    /// <summary>
    /// table des raccourcis clavier pour le formulaire "?" : la liste des
    /// touches et ce qu'elles ouvrent, en texte pur.
    /// </summary>
    public static class ShortcutTable
    {
        /// <summary>
        /// Each row is a pair of strings: the key or gesture label, then what it does. There are
        /// sixteen rows. Readonly fixes only the array reference, so every caller shares the same
        /// row arrays.
        /// </summary>
        public static readonly string[][] All =
        {
            new[] { "I", "Inventaire et équipement" },
            new[] { "C", "Caractéristiques et points" },
            new[] { "S", "Sorts" },
            new[] { "J", "Journal de quêtes" },
            new[] { "M", "Carte de la zone" },
            new[] { "G", "Liens : amis, guilde et groupe" },
            new[] { "Clic sur un joueur", "Message, groupe, échange, ami, guilde" },
            new[] { "Entrée", "Écrire dans le chat (Entrée envoie)" },
            new[] { "Échap", "Fermer la fenêtre du dessus / annuler un sort" },
            new[] { "1 à 0, Maj + 1 à 0", "Choisir un sort en combat (deux rangées)" },
            new[] { "Espace", "Prêt (placement) / fin de tour (combat)" },
            new[] { "Clic droit", "Annuler le sort choisi en combat" },
            new[] { "F3", "Informations techniques (ping, état de la connexion)" },
            new[] { "F8", "Signaler un bug ou donner un avis" },
            new[] { "F10", "Mode photo : masque l'interface (F10 pour revenir)" },
            new[] { "F12", "Capture d'écran en mode photo (dossier Captures)" }
        };
    }
}
