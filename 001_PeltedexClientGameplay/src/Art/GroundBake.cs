using MMO.Shared.World;
using UnityEngine;
namespace Peltedex.Client.Gameplay.Art {
    /// <summary>
    /// Le sol « dessiné à la main » : une image cuite carte par carte, projetée
    /// sur les cases de la carte (<see cref="GroundMesh.BuildBaked"/>). Sans cuisson,
    /// le sol procédural sert toujours.
    /// </summary>
    public static class GroundBake {
        /// <summary>Dossier Resources des cuissons ; sans elles, les cartes retombent
        /// sur le sol procédural.</summary>
        public const string Folder = "Art/Ground/Maps/";

        /// <summary>Une cellule de marge autour de la carte, de chaque côté.</summary>
        public const int MarginCells = 1;

        /// <summary>Adresse Resources de la cuisson d'une carte.</summary>
        public static string PathOf(string mapId) { return Folder + mapId; }

        /// <summary>La cuisson de <paramref name="mapId"/>, ou <c>null</c> s'il n'y en a
        /// pas (l'appelant retombe alors sur le sol procédural). Le réglage
        /// d'import (Clamp / Bilinear / aniso) est appliqué à l'exécution.</summary>
        public static Texture2D Load(string mapId) {
            if (string.IsNullOrEmpty(mapId)) return null;
            var texture = Resources.Load<Texture2D>(PathOf(mapId));
            if (texture != null) {
                // Clamp stops the opposite edge of the image from bleeding into the margin cells
                // under bilinear filtering.
                texture.wrapMode = TextureWrapMode.Clamp; // hors de l'image, le bord s'étire
                texture.filterMode = FilterMode.Bilinear;
                // Max keeps any higher anisotropy level already set on the asset.
                texture.anisoLevel = Mathf.Max(texture.anisoLevel, 4); // l'horizon s'éteint doucement
            }
            return texture;
        }

        /// <summary>Empan en cellules d'une carte : la carte et sa marge de chaque côté.</summary>
        public static float SpanCells(int mapCells) { return Mathf.Max(1, mapCells) + 2f; }

        /// <summary>De la position du mesh (le centre de la cellule (0,0) est l'origine)
        /// à l'UV de la cuisson : (x, z) du monde couvre [-1, carte] + 1 cellule → [0, 1].
        /// Aucun flip vertical.</summary>
                public static Vector2 Uv(float worldX, float worldZ, int mapWidth, int mapHeight) {
            // +1 shifts the margin's outer edge to UV 0. Example: on a 30-wide map, worldX = -1
            // maps to 0 and worldX = 31 maps to 1.
            return new Vector2((worldX + 1f) / SpanCells(mapWidth), (worldZ + 1f) / SpanCells(mapHeight));
        }

        /// <summary>Vrai si la cuisson et la carte ont le même ratio (marges comprises),
        /// à 1 % près — sinon la côte ne tombe pas dessus et le sol procédural reste.
        /// Une cuisson de moins de 256 px de large retombe aussi sur le sol procédural.</summary>
        public static bool Covers(int textureWidth, int textureHeight, int mapWidth, int mapHeight) {
            if (textureWidth <= 0 || textureHeight <= 0) return false;
            // Example: a 30×14 map wants 32/16 = 2.0, so a 2048×1024 bake fits and 2048×1000
            // (2.048) does not.
            float wanted = SpanCells(mapWidth) / SpanCells(mapHeight);
            float actual = (float)textureWidth / textureHeight;
            return Mathf.Abs(wanted - actual) < 0.01f && textureWidth >= 256;
        }
    }
}
