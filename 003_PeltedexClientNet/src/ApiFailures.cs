namespace Peltedex.Client.Net
{
    /// <summary>Nature détaillée d'un échec d'API, lisible par l'interface et les tests.</summary>
    public enum ApiFailureKind
    {
        /// <summary>Aucune réponse reçue (réseau coupé, hôte injoignable).</summary>
        Network,
        /// <summary>Délai dépassé sans réponse.</summary>
        Timeout,
        /// <summary>Réponse d'erreur du serveur (code et message exposables).</summary>
        Http,
        /// <summary>Réponse reçue mais illisible.</summary>
        InvalidResponse
    }

    /// <summary>Phase de la connexion temps réel.</summary>
    public enum ConnectionPhase
    {
        /// <summary>
        /// Values are implicit from 0, so default(ConnectionPhase) is Disconnected. Inserting a
        /// member shifts every later value.
        /// </summary>
        Disconnected,
        Connecting,
        Handshaking,
        Authenticated,
        InWorld
    }
}
