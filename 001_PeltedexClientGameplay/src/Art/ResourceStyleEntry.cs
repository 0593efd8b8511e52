using System;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>
    /// Une entrée sérialisable du style visuel d'un NŒUD de ressource : sa clé, sa silhouette,
    /// sa couleur principale, sa couleur d'accent et un éventuel éclat.
    /// </summary>
    [Serializable]
    public sealed class ResourceStyleEntry
    {
        /// <summary>
        /// The key, shape, main and accent fields map to ResourceStyle, whose Shape must match one
        /// of the NodeShapes switch keys; anything else draws the default sphere.
        /// </summary>
        public string key;
        // Silhouette : "tuft", "reed", "flower", "rock", "crystal", "log", "branch", "fish", "ear", "root", "gourd", "pepper".
        public string shape;
        public string main;
        public string accent;
        public bool glow;
    }
}
