using System;
using Peltedex.Client.Net;

namespace Peltedex.Client.UI
{
    /// <summary>
    /// Le personnage montré derrière l'écran d'accueil : sa classe et son apparence.
    /// </summary>
    public static class MenuPreview
    {
        /// <summary>Classe affichée (vide = aucun personnage).</summary>
        public static string ClassId { get; private set; } = string.Empty;

        /// <summary>Apparence affichée (null = défaut de la classe).</summary>
        public static AppearanceDto Appearance { get; private set; }

        /// <summary>Vrai si une classe est affichée.</summary>
        public static bool HasCharacter => !string.IsNullOrEmpty(ClassId);

        public static event Action Changed;

        /// <summary>Montre ce personnage ; rien ne bouge s'il est déjà affiché.</summary>
        public static void Show(string classId, AppearanceDto appearance)
        {
            string id = classId ?? string.Empty;
            // An unchanged character does not fire Changed, so subscribers rebuild nothing when
            // Show is called again with the same values.
            if (id == ClassId && SameLook(appearance, Appearance)) return;
            ClassId = id;
            Appearance = appearance;
            Changed?.Invoke();
        }

        /// <summary>Retire le personnage affiché.</summary>
        public static void Clear() => Show(string.Empty, null);

        private static bool SameLook(AppearanceDto a, AppearanceDto b)
        {
            // When either value is null, they count as the same look only if both are null,
            // meaning both use the class default.
            if (a == null || b == null) return a == b;
            return a.Face == b.Face && a.Hair == b.Hair && a.SkinTone == b.SkinTone
                && a.HairColor == b.HairColor && a.OutfitColor == b.OutfitColor;
        }
    }
}
