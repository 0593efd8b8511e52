using System;
using System.Collections.Generic;

namespace Peltedex.Client.Net
{
    /// <summary>
    /// Échec d'un appel de l'API : transport (réseau, délai), réponse illisible ou erreur HTTP
    /// décodée depuis un document <c>application/problem+json</c>.
    /// </summary>
    public sealed class ApiException : Exception
    {
        /// <summary>
        /// Shared empty map so ValidationErrors is never null and no allocation happens per
        /// exception.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string[]> NoErrors = new Dictionary<string, string[]>();

        public ApiException(ApiFailureKind kind, long httpStatus, string code, string title, string detail,
                            IReadOnlyDictionary<string, string[]> validationErrors = null)
            : base(BuildMessage(kind, httpStatus, code, title, detail))
        {
            // Null strings are normalised to empty so callers can compare Code, Title and Detail
            // without null checks.
            Kind = kind;
            HttpStatus = httpStatus;
            Code = code ?? string.Empty;
            Title = title ?? string.Empty;
            Detail = detail ?? string.Empty;
            ValidationErrors = validationErrors ?? NoErrors;
        }

        /// <summary>Nature de l'échec.</summary>
        public ApiFailureKind Kind { get; }

        /// <summary>Code de statut HTTP ; <c>0</c> si l'appel n'a pas abouti.</summary>
        public long HttpStatus { get; }

        /// <summary>Code d'erreur de l'API, vide s'il n'y en a pas.</summary>
        public string Code { get; }

        /// <summary>Titre court de l'erreur.</summary>
        public string Title { get; }

        /// <summary>Détail de l'erreur, vide s'il n'y en a pas.</summary>
        public string Detail { get; }

        /// <summary>Erreurs de validation par champ ; jamais null.</summary>
        public IReadOnlyDictionary<string, string[]> ValidationErrors { get; }

        /// <summary>
        /// L'échec peut disparaître en réessayant : réseau, délai, erreur serveur (5xx) ou
        /// limitation de débit (429).
        /// </summary>
        public bool IsTransient =>
            Kind == ApiFailureKind.Network
            || Kind == ApiFailureKind.Timeout
            || (Kind == ApiFailureKind.Http && (HttpStatus >= 500 || HttpStatus == 429));

        /// <summary>La session n'est plus utilisable : il faut se reconnecter.</summary>
        public bool IsSessionLost =>
            Code == "auth.invalid_refresh_token" || Code == "client.not_signed_in";

        /// <summary>Compare le code d'erreur de l'API (comparaison ordinale).</summary>
        public bool HasCode(string code)
        {
            // Ordinal comparison: API codes are machine identifiers, so "Auth.X" and "auth.x"
            // count as different.
            return string.Equals(Code, code, StringComparison.Ordinal);
        }

        /// <summary>Premier message de validation du champ donné (casse ignorée), null s'il n'y en a pas.</summary>
        public string FirstValidationMessage(string field)
        {
            foreach (KeyValuePair<string, string[]> entry in ValidationErrors)
            {
                // Entries with a null or empty message array are skipped rather than returning
                // null early, so a later matching key can still answer.
                if (string.Equals(entry.Key, field, StringComparison.OrdinalIgnoreCase)
                    && entry.Value != null && entry.Value.Length != 0)
                    return entry.Value[0];
            }
            return null;
        }

        /// <summary>Premier message de validation, tous champs confondus, null s'il n'y en a pas.</summary>
        public string FirstValidationMessage()
        {
            foreach (KeyValuePair<string, string[]> entry in ValidationErrors)
            {
                if (entry.Value != null && entry.Value.Length != 0)
                    return entry.Value[0];
            }
            return null;
        }

        private static string BuildMessage(ApiFailureKind kind, long status, string code, string title, string detail)
        {
            // A status of 0 means no HTTP reply, so the failure kind names the prefix instead, for
            // example "Timeout [code] : detail" versus "HTTP 404 : detail".
            string prefix = status > 0 ? $"HTTP {status}" : kind.ToString();
            // Detail wins over title when both are present; title is the fallback when detail is
            // empty.
            string text = !string.IsNullOrEmpty(detail) ? detail : title;
            string codePart = string.IsNullOrEmpty(code) ? string.Empty : " [" + code + "]";
            return prefix + codePart + " : " + text;
        }
    }
}
