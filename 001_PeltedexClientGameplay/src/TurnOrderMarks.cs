using System.Collections.Generic;
using MMO.Shared.Combat;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Marques du tracker d'ordre de tour du HUD de combat : longueur des noms affichés
    /// et rangée de l'acteur suivant.
    /// </summary>
    public static class TurnOrderMarks
    {
        /// <summary>
        /// Nombre de caractères affichés pour un nom dans une rangée du tracker.
        /// </summary>
        public const int NameLength = 14;

        /// <summary>
        /// Rangée qui suit celle de l'acteur actif dans l'ordre serveur, en revenant à la première
        /// après la dernière rangée visible. <c>shown</c> borne l'ordre aux rangées réellement
        /// affichées. Renvoie -1 si l'acteur n'est pas visible ou si moins de deux rangées le sont.
        /// </summary>
        public static int NextIndex(
            IReadOnlyList<FighterView> order, int shown, int activeId)
        {
            // With fewer than two visible rows there is no "next" row distinct from the active
            // one.
            if (order == null || shown < 2)
            {
                return -1;
            }

            // Rows past what is shown are ignored. For example, order of 6 with shown 4 gives
            // visible 4: an active actor at index 3 gives 0, and one at index 5 gives -1.
            int visible = shown < order.Count ? shown : order.Count;
            for (int i = 0; i < visible; i++)
            {
                if (order[i].Id == activeId)
                {
                    return (i + 1) % visible;
                }
            }

            return -1;
        }
    }
}
