using System.Text.RegularExpressions;

namespace Peltedex.Client.Core
{
    /// <summary>
    /// Validation cliente minimale des formulaires.
    ///
    /// Deux règles : les champs vides, mal formés ou hors norme sont refusés AVANT tout appel API ; le
    /// serveur reste l'unique autorité et les refus serveur ne passent pas par ce filtre.
    ///
    /// Ces regex n'attrapent que les saisies évidentes, elles ne remplacent jamais l'autorité.
    /// </summary>
    public static class InputValidation
    {
        /// <summary>
        /// These bounds are also used to build the error text, so changing them updates the message
        /// too.
        /// </summary>
        public const int PasswordMinLength = 10;
        public const int PasswordMaxLength = 128;
        public const int NameMinLength = 3;
        public const int NameMaxLength = 20;

        // Bon sens, pas la RFC complète.
        private static readonly Regex EmailPattern = new Regex(
            @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
            RegexOptions.CultureInvariant);

        // Lettres accentuées, un seul trait d'union.
        private static readonly Regex NamePattern = new Regex(
            @"^[A-Za-zÀ-ÖØ-öø-ÿŒœŸ]+(?:-[A-Za-zÀ-ÖØ-öø-ÿŒœŸ]+)?$",
            RegexOptions.CultureInvariant);

        private static readonly Regex TripleLetterPattern = new Regex(
            @"(\p{L})\1\1",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Retourne le premier message d'erreur, ou null si l'e-mail est acceptable.</summary>
        public static string ValidateEmail(string email)
        {
            // Surrounding spaces are ignored for e-mails and names, but passwords are checked
            // untrimmed.
            string normalized = (email ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                return "L'adresse e-mail est obligatoire.";
            }
            // 254 is the length cap applied before the pattern; one "@" and at least one dot after
            // it are required.
            if (normalized.Length > 254 || !EmailPattern.IsMatch(normalized))
            {
                return "Adresse e-mail invalide.";
            }
            return null;
        }

        /// <summary>
        /// La politique de mots de passe n'est appliquée qu'à la création de compte ; la connexion ne
        /// valide que la présence (un ancien mot de passe plus faible doit rester utilisable).
        /// </summary>
        public static string ValidatePassword(string password, bool enforcePolicy)
        {
            string secret = password ?? string.Empty;
            if (secret.Length == 0)
            {
                return "Le mot de passe est obligatoire.";
            }
            if (!enforcePolicy)
            {
                return null;
            }
            // Length is checked before the whitespace-only test, so ten spaces fail here with the
            // whitespace message rather than the length one.
            if (secret.Length < PasswordMinLength || secret.Length > PasswordMaxLength)
            {
                return $"Le mot de passe doit contenir entre {PasswordMinLength} et {PasswordMaxLength} caractères.";
            }
            if (string.IsNullOrWhiteSpace(secret))
            {
                return "Le mot de passe ne peut pas être composé uniquement d'espaces.";
            }
            return null;
        }

        public static string ValidateCharacterName(string name)
        {
            string normalized = (name ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                return "Le nom est obligatoire.";
            }
            // The length check runs before the pattern, so "A-B" (3 characters) passes length and
            // the pattern; "Jo" fails on length.
            if (normalized.Length < NameMinLength || normalized.Length > NameMaxLength)
            {
                return $"Le nom doit contenir entre {NameMinLength} et {NameMaxLength} caractères.";
            }
            if (!NamePattern.IsMatch(normalized))
            {
                return "Lettres uniquement (accents autorisés), avec au plus un trait d'union entre deux lettres.";
            }
            // Case-insensitive, so "Annna" and "AnNna" are both refused; "Anna" is allowed.
            if (TripleLetterPattern.IsMatch(normalized))
            {
                return "Pas plus de deux lettres identiques à la suite.";
            }
            return null;
        }
    }
}
