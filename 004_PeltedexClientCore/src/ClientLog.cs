using UnityEngine;

namespace Peltedex.Client.Core
{
    /// <summary>
    /// Journalisation centralisée du client. Tag unique, aucun secret : les messages sont construits par les
    /// appelants à partir de données déjà nettoyées (pas de jeton, pas de mot de passe).
    /// </summary>
    public static class ClientLog
    {
        /// <summary>
        /// Only Info is gated by Verbose; warnings and errors are always written.
        /// </summary>
        public static bool Verbose { get; set; } = true;

        public static void Info(string message)
        {
            if (Verbose)
            {
                // Every line carries the same tag so client logs can be filtered from engine
                // output.
                Debug.Log("[Arkös] " + message);
            }
        }

        public static void Warning(string message)
        {
            Debug.LogWarning("[Arkös] " + message);
        }

        public static void Error(string message)
        {
            Debug.LogError("[Arkös] " + message);
        }
    }
}
