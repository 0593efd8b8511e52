using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art {
    /// <summary>
    /// Motifs procéduraux des vêtements du havre de départ. Une texture par
    /// motif et par couple de couleurs (<c>_Color</c> et <c>_Accent</c>), filtrée en
    /// <c>Bilinear</c> et mise en cache. <see cref="Pixel"/> est pur.
    /// </summary>
    public static class GarmentTextures {
        /// <summary>Résolution de chaque motif : un vêtement est petit à l'écran.</summary>
        public const int Size = 128;

        /// <summary>Position verticale du disque du soleil sur la surcotte.</summary>
        public const float SunCentreV = 0.22f;

        /// <summary>Les motifs reconnus. Tout autre code tombe sur la teinte seule,
        /// le repli des matériaux art — un code serveur inconnu ne casse rien.</summary>
        public static readonly string[] Kinds = { "robe", "bodice", "cloth", "hat", "plate", "tabard", "linen", "leather", "surcot" };

        /// <summary>
        /// Keyed by kind plus both colours as RRGGBB hex, so alpha is ignored and two colours that
        /// differ only in alpha share one texture.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Cache = new Dictionary<string, Texture2D>();

        /// <summary>Vrai si <paramref name="kind"/> a un motif dédié.</summary>
        public static bool IsKnown(string kind) { return Array.IndexOf(Kinds, kind) >= 0; }

        /// <summary>
        /// La texture du motif <paramref name="kind"/> tintée par les deux couleurs
        /// reçues. Même couple ⇒ même instance ; un motif non reconnu rend
        /// <c>null</c>, ce qui laisse jouer le matériau de repli et la seule teinte.
        /// </summary>
        public static Texture2D Get(string kind, Color baseColor, Color accent) {
            if (!IsKnown(kind)) return null;
            // Example key: "robe" followed by six hex digits for the base colour and six for the
            // accent; the kind names carry no hex digits, so keys stay unambiguous.
            string key = kind + ColorUtility.ToHtmlStringRGB(baseColor) + ColorUtility.ToHtmlStringRGB(accent);
            // A cached texture that Unity has destroyed compares equal to null, and it is rebuilt
            // here rather than returned dead.
            if (!Cache.TryGetValue(key, out Texture2D texture) || texture == null) {
                texture = Make(kind, baseColor, accent);
                Cache[key] = texture;
            }
            return texture;
        }

        /// <summary>
        /// Construit la texture en la remplissant ligne à ligne ; v croît avec y
        /// (0 bas, 1 haut).
        /// </summary>
        public static Texture2D Make(string kind, Color baseColor, Color accent) {
            var pixels = new Color32[Size * Size];
            for (int y = 0; y < Size; y++) {
                // v divides by Size - 1 so the top row reaches exactly 1 and the bands near v =
                // 0.985 can be hit.
                float v = y / (float)(Size - 1);
                for (int x = 0; x < Size; x++) {
                    // u divides by Size, so u stays below 1 and column 127 does not repeat column
                    // 0 when the texture wraps along U.
                    float u = x / (float)Size;
                    pixels[y * Size + x] = Pixel(kind, u, v, x, y, baseColor, accent);
                }
            }

            // Mipmaps are on, but the pixels stay readable (makeNoLongerReadable false), so the
            // texture keeps a CPU copy.
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, mipChain: true);
            texture.name = "Vetement/" + kind;
            texture.wrapModeU = TextureWrapMode.Repeat; // les volants et les manches bouclent
            texture.wrapModeV = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            // HideAndDontSave keeps the texture alive across scene loads, and it is never written
            // into a scene; the static cache owns it.
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixels32(pixels);
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            return texture;
        }

        /// <summary>
        /// Couleur d'un pixel. u, v ∈ [0, 1] : u fait le tour du vêtement, v va du bas
        /// du vêtement (0) à son haut (1).
        /// </summary>
        public static Color32 Pixel(string kind, float u, float v, int x, int y, Color baseColor, Color accent) {
            if (kind == "plate") return PlatePixel(u, v, x, y, baseColor, accent);
            if (kind == "leather") return LeatherPixel(v, x, y, baseColor, accent);

            // Toile tissée : la trame ondule le long de u, légèrement tordue selon v.
            int warp = kind == "hat" ? 4 : 6;
            // The inner sine bends the weave lines along v, so the stripes are not perfectly
            // straight.
            float weave = Mathf.Sin(u * Mathf.PI * 2f * warp + Mathf.Sin(v * 4f) * 0.8f);
            float amount = kind is "linen" or "surcot" or "tabard" ? 0.24f : 0.38f;
            // shade ranges over [1 - amount, 1]. For linen, 0.76 at a weave trough and 1 at a
            // crest.
            float shade = 1f - amount * (0.5f - 0.5f * weave);
            // Le bas s'assombrit (× 0,93), le haut garde la teinte pleine.
            shade *= 0.93f + 0.07f * v;
            // Per-pixel noise of ±4 %: a hash of 0 gives ×0.96 and a hash of 1 gives ×1.04.
            shade *= 1f + (Hash(x, y) - 0.5f) * 0.08f;
            Color pixel = baseColor * shade;
            pixel.a = 1f;

            bool robeOrBodice = kind == "robe" || kind == "bodice";
            bool cloth = kind == "linen" || kind == "tabard" || kind == "surcot";
            // The branch order sets priority: the top band wins over the sun, the emblem, the hat
            // band and the stars.
            if (robeOrBodice && v > 0.86f) {
                // rembord : bande d'accent, liseré fondu de part et d'autre
                pixel = v > 0.9f && v < 0.985f ? accent : Color.Lerp(pixel, accent * 0.6f, 0.5f);
                pixel.a = 1f;
            } else if (cloth && v > 0.8f) {
                // cadre d'étoffe uni au col
                pixel = v < 0.985f ? accent : Color.Lerp(pixel, accent, 0.5f);
            } else if (kind == "surcot" && SunAt(u, v)) {
                pixel = accent; // le soleil sur le devant
            } else if (kind == "tabard" && EmblemAt(u, v)) {
                pixel = accent; // bande verticale au poitrail, croisée d'une bande d'épaule
            } else if (kind == "hat" && v < 0.19f) {
                // bonnet : bande d'accent au bord, assombrie au-dessus
                pixel = v < 0.15f ? accent : accent * 0.55f;
                pixel.a = 1f;
            } else {
            // Semis d'étoiles sur la robe, le corsage et le bonnet.
            if ((kind == "robe" || kind == "bodice" || kind == "hat") && StarAt(u, v, kind))
                    pixel = accent;
                else if (kind == "cloth" && v < 0.04f)
                    pixel = Color.Lerp(pixel, accent, 0.7f); // ourlet du bas
                    }
            return pixel;
        }

        /// <summary>Le disque du soleil et ses rayons, en coordonnées polaires autour
        /// de son centre ; ce qui est dehors vaut false.</summary>
                public static bool SunAt(float u, float v) {
            // u is squeezed by 0.45 because u wraps around the garment; the sun stays round over
            // its width, about u ∈ [0.23, 0.77] for the disc.
            float x = (u - 0.5f) * 0.45f;
            float y = v - SunCentreV;
            float dist = Mathf.Sqrt(x * x + y * y);
            if (dist < 0.12f) return true;                     // le disque
            if (dist < 0.145f || dist > 0.24f) return false;   // l'intervalle, puis au-delà des rayons
            // The angle is split into 8 sectors, and the first 35 % of each is a ray. Example: an
            // angle of π/4 gives 1.0, which repeats to 0, so it is a ray.
            return Mathf.Repeat(Mathf.Atan2(y, x) / (Mathf.PI * 2f) * 8f, 1f) < 0.35f;
        }

        /// <summary>L'écu sur la poitrine des livrées : une bande verticale et une
        /// bande d'épaule.</summary>
                public static bool EmblemAt(float u, float v) {
            bool verticalBand = u > 0.4f && u < 0.6f && v > 0.06f && v < 0.7f;
            // The shoulder band reuses SunCentreV (0.22) as its left bound in u.
            bool epaule = v > 0.18f && v < 0.34f && u > SunCentreV && u < 0.78f;
            return verticalBand || epaule;
        }

        /// <summary>
        /// Cuir tanné : un grain à demi-résolution, une couture pointillée
        /// d'accent, le tranchant assombri en haut.
        /// </summary>
        private static Color32 LeatherPixel(float v, int x, int y, Color baseColor, Color accent) {
            // x/2 and y/2 make the grain cells 2×2 pixels; the offsets keep this noise apart from
            // the weave noise.
            float grain = 0.8f + 0.2f * Hash(x / 2 + 31, y / 2 + 17);
            Color pixel = baseColor * grain;
            // The stitch alternates every 3 pixels: columns 0–2 are on and 3–5 are off.
            if (v > 0.86f && v < 0.9f && (x / 3) % 2 == 0) pixel = accent;          // la couture
            else if (v >= 0.92f) pixel = baseColor * 0.55f;                         // le tranchant
            pixel.a = 1f;
            return (Color32)pixel;
        }

        /// <summary>
        /// Plaque : un reflet vertical centré vers le bas, un grain léger, une
        /// rangée d'encoches et un rembord d'accent en haut.
        /// </summary>
        private static Color32 PlatePixel(float u, float v, int x, int y, Color baseColor, Color accent) {
            // The highlight peaks at v = 0.3 and fades to ×0.74 by |v - 0.3| ≥ 0.67.
            float shade = 0.74f + 0.26f * Mathf.Clamp01(1f - Mathf.Abs(v - 0.3f) * 1.5f);
            shade *= 1f + (Hash(x / 2, y) - 0.5f) * 0.1f;
            Color pixel = baseColor * shade;
            // dix encoches sur le tour, chacune centrée dans sa colonne
            float across = u * 10f - Mathf.Floor(u * 10f);
            if (v > 0.8f && v < 0.87f && Mathf.Abs(across - 0.5f) < 0.12f) pixel = baseColor * 0.55f;
            // This is checked after the notches, so the rim overwrites anything above v = 0.9.
            if (v > 0.9f) pixel = accent; // le rembord d'acier
            pixel.a = 1f;
            return (Color32)pixel;
        }

        /// <summary>Vrai où une étoile en croix sert l'ornement.</summary>
        private static bool StarAt(float u, float v, string kind) {
            if (kind == "hat" && v < 0.24f) return false;     // pas sur la bande du bord
            if (kind == "bodice" && v > 0.8f) return false;   // le serrage de taille
            if (kind == "robe" && (v < 0.1f || v > 0.8f)) return false;
            const float cellCount = 4f;
            float fu = u * cellCount, fv = v * cellCount;
            int ix = Mathf.FloorToInt(fu), iy = Mathf.FloorToInt(fv);
            // Each 4×4 cell is empty when its hash is below 0.42, so about 58 % of cells get a
            // star.
            if (Hash(ix * 7 + 3, iy * 13 + 5) < 0.42f) return false; // une partie des cases reste vide
            // The star centre is jittered within [0.3, 0.7] of the cell, so it never crosses into
            // a neighbouring cell.
            float cu = fu - ix - (0.3f + 0.4f * Hash(ix + 11, iy + 2));
            float cv = fv - iy - (0.3f + 0.4f * Hash(ix + 5, iy + 17));
            float du = Mathf.Abs(cu), dv = Mathf.Abs(cv);
            // A plus shape: two bars with a half-width of 0.11 and an arm length of 0.3, in cell
            // units.
            return (du < 0.11f && dv < 0.3f) || (dv < 0.11f && du < 0.3f);
        }

        /// <summary>Bruit entier stable, rendu dans [0, 1].</summary>
        private static float Hash(int x, int y) {
            // Int overflow wraps (the project is unchecked by default), which is what mixes the
            // bits here.
            int h = x * 374761393 + y * 668265263;
            h = (h ^ (h >> 13)) * 1274126177;
            // Only the low 16 bits are kept, so the result is exactly in [0, 1] whatever the sign
            // of h.
            return ((h ^ (h >> 16)) & 0xFFFF) / 65535f;
        }
    }
}
