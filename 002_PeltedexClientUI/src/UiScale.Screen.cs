using UnityEngine;

namespace Peltedex.Client.UI
{
    public static partial class UiScale
    {
        /// <summary>
        /// Échelle de l'écran par rapport à <see cref="Reference"/>, comme le mode ScaleWithScreenSize :
        /// moyenne logarithmique des rapports de largeur et de hauteur, pondérée par <see cref="Match"/>.
        /// </summary>
        public static float ScreenScale(float width, float height)
        {
            float logWidth = Mathf.Log(width / Reference.x, 2f);
            float logHeight = Mathf.Log(height / Reference.y, 2f);
            return Mathf.Pow(2f, Mathf.Lerp(logWidth, logHeight, Match));
        }

        /// <summary>
        /// Résolution de référence qui donne à l'écran l'échelle ScreenScale × factor : l'échelle varie
        /// à l'inverse de la référence.
        /// </summary>
        public static Vector2Int ReferenceForExact(float factor) =>
            new Vector2Int(Mathf.RoundToInt(Reference.x / factor), Mathf.RoundToInt(Reference.y / factor));
    }
}
