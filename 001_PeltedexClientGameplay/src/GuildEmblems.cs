/*
 * Maps guild emblem indices to display names and colours, and guild ranks to their titles. Each
 * index lookup clamps out-of-range values to the nearest end of its table.
 */
using MMO.Shared.Protocol;
using UnityEngine;

namespace Peltedex.Client.Gameplay
{
    // L'emblème d'une guilde : un symbole et une couleur, et les noms des
    // rangs.
    public static class GuildEmblems
    {
        private static readonly string[] SymbolNames =
        {
            "Étoile", "Soleil", "Lune", "Tour", "Feuille", "Flamme", "Cristal", "Lanterne",
        };

        private static readonly string[] ColorNames =
        {
            "Or", "Corail", "Menthe", "Acier", "Lin", "Laiton", "Améthyste", "Rose",
        };

        // La palette des emblèmes, dans l'ordre des noms de couleur.
        private static readonly Color[] Colors =
        {
            new Color(0.961f, 0.780f, 0.302f),
            new Color(0.898f, 0.376f, 0.302f),
            new Color(0.424f, 0.796f, 0.624f),
            new Color(0.298f, 0.522f, 0.922f),
            new Color(0.949f, 0.933f, 0.894f),
            new Color(0.690f, 0.553f, 0.341f),
            new Color(0.608f, 0.482f, 0.847f),
            new Color(0.898f, 0.541f, 0.690f),
        };

        /// <summary>
        /// The three tables each have eight entries and share positions. Example: index -1 gives
        /// Étoile, Or and the first colour, and index 99 gives Lanterne, Rose and the last colour.
        /// </summary>
        public static string SymbolName(int index) => SymbolNames[Mathf.Clamp(index, 0, SymbolNames.Length - 1)];

        public static string ColorName(int index) => ColorNames[Mathf.Clamp(index, 0, ColorNames.Length - 1)];

        public static Color ColorOf(int index) => Colors[Mathf.Clamp(index, 0, Colors.Length - 1)];

        /// <summary>
        /// Leader and Officer have their own titles, and every other rank value reads "Membre".
        /// </summary>
        public static string RankName(GuildRank rank)
        {
            switch (rank)
            {
                case GuildRank.Leader: return "Meneur";
                case GuildRank.Officer: return "Officier";
                default: return "Membre";
            }
        }
    }
}
