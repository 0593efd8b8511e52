namespace MMO.Shared.Net
{
    /// <summary>Constantes partagées par le client et le serveur de zone.</summary>
    public static class ProtocolInfo
    {
        /// <summary>Clé de connexion du transport UDP (AcceptIfKey côté serveur). Distincte du ticket.</summary>
        public const string ConnectionKey = "mmo-shared-v37";

        /// <summary>Version envoyée dans HandshakeRequest ; le serveur refuse toute autre valeur.</summary>
        public const int ProtocolVersion = 37;

        /// <summary>Nombre de canaux ouverts des deux côtés ; tout canal de la table Opcodes est inférieur.</summary>
        public const int ChannelCount = 4;
    }
}
