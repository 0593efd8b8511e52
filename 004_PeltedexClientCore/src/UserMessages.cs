/*
 * Converts API errors, movement, dialogue and handshake refusals, and network disconnects into
 * French text for the player. For(ApiException) first looks for a known server code and falls back
 * to ForFailure, which checks the failure kind and then the HTTP status. For a rejected
 * disconnect, the handshake overload supplies the text. A null error or disconnect gets generic
 * text instead of an exception.
 */
#nullable enable

using Peltedex.Client.Net;
using MMO.Shared.Protocol;

namespace Peltedex.Client.Core
{
    /// <summary>
    /// Messages affichés à l'utilisateur. Aucun affichage d'exception technique, de token ou de détail réseau
    /// brut.
    /// </summary>
    public static class UserMessages
    {
        public static string For(ApiException? error)
        {
            if (error is null)
            {
                return "Erreur inconnue.";
            }

            // A known code wins over the status. A 429 with code "rate_limited" gets that code's
            // text; a 429 with any other code reaches ForFailure's 429 branch.
            switch (error.Code)
            {
                case "auth.invalid_credentials":
                    return "Adresse e-mail ou mot de passe incorrect.";
                case "account.email_taken":
                    return "Un compte existe déjà avec cette adresse e-mail.";
                // GameApp.OnSessionExpired builds an error with this code to get the
                // session-expired text.
                case "auth.invalid_refresh_token":
                case "client.not_signed_in":
                    return "Ta session a expiré. Reconnecte-toi.";
                case "character.name_taken":
                    return "Ce nom est déjà pris.";
                case "character.limit_reached":
                    return "Tu as atteint le nombre maximal de personnages.";
                case "character.not_found":
                    return "Ce personnage n'existe plus.";
                case "session.active":
                    return "Ce compte est déjà en jeu. Patiente quelques secondes ou ferme l'autre session.";
                case "account.banned":
                    return "Ce compte est banni du jeu.";
                case "rate_limited":
                    return "Trop de tentatives. Patiente un instant avant de réessayer.";
                default:
                    return ForFailure(error);
            }
        }

        public static string For(MoveRejectReason reason)
        {
            switch (reason)
            {
                case MoveRejectReason.Blocked:
                    return "On ne peut pas aller là.";
                case MoveRejectReason.NoPath:
                    return "Aucun chemin vers cette case.";
                case MoveRejectReason.OutOfRange:
                    return "Cette case est trop loin.";
                case MoveRejectReason.NotAlive:
                    return "Impossible de bouger pour l'instant.";
                // An unlisted reason yields an empty string rather than a generic sentence.
                default:
                    return string.Empty;
            }
        }

        public static string For(DialogueRejectReason reason)
        {
            switch (reason)
            {
                case DialogueRejectReason.OutOfRange:
                    return "Impossible d'approcher cette personne.";
                case DialogueRejectReason.InCombat:
                    return "Impossible de parler pendant un combat.";
                case DialogueRejectReason.NothingToSay:
                    return "Cette personne n'a rien à dire pour l'instant.";
                case DialogueRejectReason.TargetMissing:
                case DialogueRejectReason.NotOnNpc:
                    return "Personne ici.";
                default:
                    // An unlisted reason yields an empty string, as for movement.
                    return string.Empty;
            }
        }

        public static string For(HandshakeRejectReason reason)
        {
            switch (reason)
            {
                case HandshakeRejectReason.ProtocolMismatch:
                    // A protocol mismatch is treated as an outdated client.
                    return UpdateRequired;
                case HandshakeRejectReason.InvalidTicket:
                    return "Ticket de connexion invalide.";
                case HandshakeRejectReason.ExpiredTicket:
                    return "Ticket de connexion expiré.";
                case HandshakeRejectReason.ReplayedTicket:
                    return "Ticket de connexion déjà utilisé.";
                case HandshakeRejectReason.WrongZone:
                    return "Ce personnage n'est pas sur cette zone.";
                case HandshakeRejectReason.AccountAlreadyConnected:
                    return "Ce compte est déjà en jeu.";
                case HandshakeRejectReason.AuthenticationTimeout:
                    return "Le serveur n'a pas reçu la demande de connexion à temps.";
                case HandshakeRejectReason.CharacterMissing:
                    return "Ce personnage n'existe plus.";
                case HandshakeRejectReason.AppSkewTooOld:
                    // Reuses UpdateRequired and adds a hint to retry shortly.
                    return UpdateRequired + " Si tu viens de le faire, réessaie dans quelques instants : le serveur est peut-être en cours de redémarrage.";
                default:
                    // Any unlisted handshake reason falls back to a generic refusal.
                    return "Le serveur a refusé la connexion.";
            }
        }

        /// <summary>
        /// Message affiché quand la version du client est trop ancienne : le joueur relance le jeu par son
        /// raccourci, qui le met à jour.
        /// </summary>
        public const string UpdateRequired = "Une nouvelle version du jeu est disponible. Ferme le jeu puis relance-le avec le raccourci Arkös : il se met à jour tout seul.";

        public static string For(NetworkDisconnect? disconnect)
        {
            if (disconnect is null)
            {
                // With no disconnect details, the text is the same as the default case.
                return "Connexion interrompue.";
            }

            switch (disconnect.Kind)
            {
                case NetworkFailureKind.UserRequested:
                    return "Déconnecté.";
                case NetworkFailureKind.ConnectFailed:
                case NetworkFailureKind.ConnectTimeout:
                    return "Impossible de joindre le serveur de jeu.";
                case NetworkFailureKind.Rejected:
                    // Only this kind consults RejectReason; every other kind ignores it.
                    return For(disconnect.RejectReason);
                case NetworkFailureKind.TransportRejected:
                    return "Connexion refusée : version incompatible ou serveur complet.";
                case NetworkFailureKind.ConnectionLost:
                case NetworkFailureKind.KeepAliveTimeout:
                    return "Connexion au serveur perdue.";
                case NetworkFailureKind.ServerClosed:
                    return "Le serveur a fermé la connexion.";
                default:
                    return "Connexion interrompue.";
            }
        }

        /// <summary>
        /// The Network, Timeout and InvalidResponse kinds return before any status check. Every
        /// other kind is classified by HTTP status. For example, status 503 reaches the
        /// server-problem text, while 404 falls through to the generic refusal.
        /// </summary>
        private static string ForFailure(ApiException error)
        {
            switch (error.Kind)
            {
                case ApiFailureKind.Network:
                    return "Serveur injoignable. Vérifie ta connexion ou réessaie dans un instant.";
                case ApiFailureKind.Timeout:
                    return "Le serveur ne répond pas. Réessaie dans un instant.";
                case ApiFailureKind.InvalidResponse:
                    return "Réponse inattendue du serveur.";
            }

            // A 400 shows the server's first validation message when it is non-empty; otherwise it
            // shows a generic invalid-input text.
            if (error.HttpStatus == 400)
            {
                // Le message du serveur est déjà formulé pour l'utilisateur : on le réutilise plutôt que de
                // le retraduire ici et de diverger du reste de l'application.
                string? validation = error.FirstValidationMessage();
                if (!string.IsNullOrEmpty(validation))
                {
                    // Safe to mark non-null here because IsNullOrEmpty was checked just above.
                    return validation!;
                }
                return "Les informations saisies sont invalides.";
            }
            if (error.HttpStatus == 429)
            {
                return "Trop de requêtes. Patiente un instant avant de réessayer.";
            }
            // Covers every status from 500 upward.
            if (error.HttpStatus >= 500)
            {
                return "Le serveur rencontre un problème. Réessaie dans un instant.";
            }
            return "Requête refusée par le serveur.";
        }
    }
}
