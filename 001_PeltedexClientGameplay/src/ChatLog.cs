/*
 * Keeps received chat as a list of display-ready ChatLine values, capped at MaxLines, and turns
 * server messages and rejection packets into French text. Add(ChatMessage) rewrites whisper
 * senders from the local player's point of view, and AddSystem appends lines with no sender. Both
 * go through the private Add, which drops the oldest line once the cap is passed. The static Label
 * and Format build the shown string for a line. The Describe overloads map each rejection or
 * trade-end reason to a sentence, falling back to a generic one for reasons they don't list.
 * Instance state is only the line list and the local name; the static methods use neither.
 */
using System;
using System.Collections.Generic;
using MMO.Shared.Protocol;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Une ligne du journal de chat, prête à afficher (testable, hors Unity).
    /// </summary>
    public readonly struct ChatLine
    {
        /// <summary>
        /// Null sender or text becomes an empty string, so Format never concatenates null.
        /// </summary>
        public ChatLine(ChatChannel channel, string sender, string text)
        {
            Channel = channel;
            Sender = sender ?? string.Empty;
            Text = text ?? string.Empty;
        }

        public ChatChannel Channel { get; }

        /// <summary>Vide pour les lignes système.</summary>
        public string Sender { get; }

        public string Text { get; }
    }

    /// <summary>
    /// Journal borné du chat : conserve les dernières lignes reçues et
    /// formate les raisons de rejet en français. Aucun effet de bord sur
    /// l'interface, pour être testé sans Unity.
    /// </summary>
    public sealed class ChatLog
    {
        /// <summary>
        /// When the 101st line arrives, the oldest is removed, so Lines holds at most 100 entries.
        /// </summary>
        public const int MaxLines = 100;

        /// <summary>
        /// Compared with whisper senders, ignoring case, to decide between "à" and "de" wording.
        /// </summary>
        private readonly string _selfName;
        private readonly List<ChatLine> _lines = new List<ChatLine>();

        /// <param name="selfName">Nom du personnage local, pour distinguer
        /// les chuchotements envoyés de ceux reçus.</param>
        public ChatLog(string selfName)
        {
            _selfName = selfName ?? string.Empty;
        }

        /// <summary>
        /// Returns the live list itself, so a caller sees later additions, trimming and Clear
        /// without asking again.
        /// </summary>
        public IReadOnlyList<ChatLine> Lines
        {
            get { return _lines; }
        }

        public void Add(ChatMessage message)
        {
            // A null message throws rather than adding an empty line.
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            string sender = message.SenderName;
            // For whispers, a sender equal to _selfName, ignoring case, is shown as "à " plus
            // message.Target, and any other sender as "de " plus the name. With self "Lina", a
            // whisper from "lina" to "Bob" shows "à Bob", while one from "Bob" shows "de Bob".
            if (message.Channel == ChatChannel.Whisper)
            {
                sender = string.Equals(sender, _selfName, StringComparison.OrdinalIgnoreCase)
                    ? "à " + message.Target
                    : "de " + sender;
            }

            // Other channels keep SenderName unchanged; the ChatLine constructor turns a null into
            // an empty string.
            Add(new ChatLine(message.Channel, sender, message.Text));
        }

        public void AddSystem(string text)
        {
            // System lines carry an empty sender, and Format prints only their text.
            Add(new ChatLine(ChatChannel.System, string.Empty, text));
        }

        public void Clear()
        {
            _lines.Clear();
        }

        /// <summary>
        /// System and any channel not listed both show as "Info".
        /// </summary>
        public static string Label(ChatChannel channel)
        {
            switch (channel)
            {
                case ChatChannel.Say:
                    return "Local";
                case ChatChannel.Zone:
                    return "Zone";
                case ChatChannel.Party:
                    return "Groupe";
                case ChatChannel.Whisper:
                    return "Privé";
                case ChatChannel.Guild:
                    return "Guilde";
                case ChatChannel.System:
                    return "Info";
                default:
                    return "Info";
            }
        }

        /// <summary>Met en forme une ligne pour l'affichage.</summary>
        public static string Format(ChatLine line)
        {
            // System lines are shown bare; every other line gets a channel label, for example
            // "[Groupe] Bob : salut".
            if (line.Channel == ChatChannel.System)
            {
                return line.Text;
            }

            return "[" + Label(line.Channel) + "] " + line.Sender + " : " + line.Text;
        }

        public static string Describe(ChatRejected rejected)
        {
            if (rejected == null) throw new ArgumentNullException("rejected");

            // The wait is rounded up to whole seconds: RetryAfterMs 1500 gives 1.5 and then "
            // Réessaie dans 2 s.", while 0 or a negative value adds nothing. Only the two limit
            // reasons below append this suffix.
            string retry = rejected.RetryAfterMs > 0
                ? " Réessaie dans " + Math.Ceiling(rejected.RetryAfterMs / 1000.0) + " s."
                : string.Empty;

            switch (rejected.Reason)
            {
                case ChatRejectReason.ChatRejectEmpty:
                    return "Message vide.";
                case ChatRejectReason.ChatRejectTooLong:
                    return "Message trop long.";
                case ChatRejectReason.ChatRejectInvalid:
                    return "Caractères non autorisés.";
                case ChatRejectReason.ChatRejectRateLimited:
                    return "Tu écris trop vite." + retry;
                case ChatRejectReason.ChatRejectChannelLimited:
                    return "Trop de messages sur ce canal." + retry;
                case ChatRejectReason.ChatRejectNoParty:
                    return "Tu n'es pas dans un groupe.";
                case ChatRejectReason.ChatRejectPlayerNotFound:
                    return "Joueur introuvable (il doit être connecté).";
                case ChatRejectReason.ChatRejectSelfTarget:
                    return "Tu ne peux pas t'écrire à toi-même.";
                case ChatRejectReason.ChatRejectNoGuild:
                    return "Tu n'es dans aucune guilde.";
                // Reasons not listed here, including ones added to the enum later, fall back to a
                // generic refusal.
                default:
                    return "Message refusé.";
            }
        }

        /// <summary>
        /// Maps party refusals to text the same way, with "Demande refusée." for reasons it does
        /// not list.
        /// </summary>
        public static string Describe(PartyRejected rejected)
        {
            if (rejected == null) throw new ArgumentNullException("rejected");

            switch (rejected.Reason)
            {
                case PartyRejectReason.PartyRejectPlayerNotFound:
                    return "Joueur introuvable (il doit être connecté).";
                case PartyRejectReason.PartyRejectSelfTarget:
                    return "Tu ne peux pas te viser toi-même.";
                case PartyRejectReason.PartyRejectTargetInParty:
                    return "Ce joueur est déjà dans un groupe.";
                case PartyRejectReason.PartyRejectInviteExists:
                    return "Ce joueur a déjà une invitation en attente.";
                case PartyRejectReason.PartyRejectFull:
                    return "Le groupe est complet.";
                case PartyRejectReason.PartyRejectNotLeader:
                    return "Seul le chef du groupe peut faire cela.";
                case PartyRejectReason.PartyRejectNoParty:
                    return "Tu n'es pas dans un groupe.";
                case PartyRejectReason.PartyRejectNoInvite:
                    return "Aucune invitation en attente.";
                case PartyRejectReason.PartyRejectInviteExpired:
                    return "L'invitation a expiré.";
                case PartyRejectReason.PartyRejectRateLimited:
                    return "Doucement : trop de demandes.";
                case PartyRejectReason.PartyRejectInvalidName:
                    return "Nom invalide.";
                case PartyRejectReason.PartyRejectNotInParty:
                    return "Ce joueur n'est pas dans ton groupe.";
                default:
                    return "Demande refusée.";
            }
        }

        /// <summary>
        /// Covers both friend and guild refusals; rejected.Guild chooses the wording where the two
        /// differ.
        /// </summary>
        public static string Describe(LinkRejected rejected)
        {
            if (rejected == null) throw new ArgumentNullException("rejected");

            switch (rejected.Reason)
            {
                case LinkRejectReason.LinkRejectPlayerNotFound:
                    // For guild requests, the missing player is expected to be online, whereas for
                    // friend requests no character has the name.
                    return rejected.Guild
                        ? "Joueur introuvable (il doit être connecté)."
                        : "Aucun personnage ne porte ce nom.";
                case LinkRejectReason.LinkRejectSelfTarget:
                    return "Tu ne peux pas te viser toi-même.";
                case LinkRejectReason.LinkRejectAlreadyFriend:
                    return "Ce personnage est déjà dans tes amis.";
                case LinkRejectReason.LinkRejectNotAFriend:
                    return "Ce personnage n'est pas dans tes amis.";
                case LinkRejectReason.LinkRejectListFull:
                    return "Ta liste d'amis est pleine.";
                case LinkRejectReason.LinkRejectRateLimited:
                    return "Doucement : trop de demandes.";
                case LinkRejectReason.LinkRejectInvalidName:
                    // A rejected guild name is answered with the naming rule, while other invalid
                    // names get a short message.
                    return rejected.Guild
                        ? "Nom de guilde invalide : 3 à 20 lettres, espaces, apostrophes ou traits d'union, et rien de grossier."
                        : "Nom invalide.";
                case LinkRejectReason.LinkRejectNameTaken:
                    return "Ce nom de guilde est déjà pris.";
                case LinkRejectReason.LinkRejectNotEnoughKamas:
                    return "Pas assez de Flouz pour fonder une guilde.";
                case LinkRejectReason.LinkRejectLevelTooLow:
                    return "Niveau trop bas pour fonder une guilde.";
                case LinkRejectReason.LinkRejectAlreadyInGuild:
                    return "Tu fais déjà partie d'une guilde.";
                case LinkRejectReason.LinkRejectNotInGuild:
                    return "Tu n'es dans aucune guilde.";
                case LinkRejectReason.LinkRejectTargetInGuild:
                    return "Ce joueur fait déjà partie d'une guilde.";
                case LinkRejectReason.LinkRejectNotGuildMaster:
                    return "Ton rang ne permet pas de faire cela.";
                case LinkRejectReason.LinkRejectGuildFull:
                    return "La guilde est complète.";
                case LinkRejectReason.LinkRejectNoInvite:
                    return "Aucune invitation en attente.";
                case LinkRejectReason.LinkRejectInviteExpired:
                    return "L'invitation a expiré.";
                case LinkRejectReason.LinkRejectInviteExists:
                    return "Ce joueur a déjà une invitation en attente.";
                case LinkRejectReason.LinkRejectInvalidMessage:
                    return "Message de guilde invalide (200 caractères au plus, sans balises).";
                case LinkRejectReason.LinkRejectBusy:
                    return "Impossible maintenant : termine d'abord ton combat ou ton opération en cours.";
                case LinkRejectReason.LinkRejectPersistenceFailed:
                    return "Le serveur n'a pas pu enregistrer : réessaie dans un instant.";
                case LinkRejectReason.LinkRejectMustTransferMastery:
                    return "Passe d'abord la main à un autre membre (ou dissous la guilde).";
                case LinkRejectReason.LinkRejectTargetNotInGuild:
                    return "Ce joueur n'est pas dans ta guilde.";
                case LinkRejectReason.LinkRejectInvalidEmblem:
                    return "Emblème invalide.";
                case LinkRejectReason.LinkRejectNotLoaded:
                    return "Tes amis et ta guilde sont en cours de chargement.";
                default:
                    return "Demande refusée.";
            }
        }

        /// <summary>
        /// Maps trade refusals to text, with a trade-specific fallback for unlisted reasons.
        /// </summary>
        public static string Describe(TradeRejected rejected)
        {
            if (rejected == null) throw new ArgumentNullException("rejected");

            switch (rejected.Reason)
            {
                case TradeRejectReason.TradeRejectPlayerNotFound:
                    return "Joueur introuvable (il doit être connecté).";
                case TradeRejectReason.TradeRejectSelfTarget:
                    return "Tu ne peux pas échanger avec toi-même.";
                case TradeRejectReason.TradeRejectNotSameMap:
                    return "Pour échanger, vous devez être sur la même carte.";
                case TradeRejectReason.TradeRejectTargetBusy:
                    return "Ce joueur est occupé (combat, autre échange ou proposition en attente).";
                case TradeRejectReason.TradeRejectBusy:
                    return "Tu es déjà occupé : termine d'abord ton échange ou ton opération en cours.";
                case TradeRejectReason.TradeRejectInFight:
                    return "Impossible d'échanger en combat.";
                case TradeRejectReason.TradeRejectNoRequest:
                    return "Aucune proposition d'échange en attente.";
                case TradeRejectReason.TradeRejectRequestExpired:
                    return "La proposition d'échange a expiré.";
                case TradeRejectReason.TradeRejectNotTrading:
                    return "Aucun échange en cours.";
                case TradeRejectReason.TradeRejectItemNotHeld:
                    return "Cet objet n'est plus dans ton sac.";
                case TradeRejectReason.TradeRejectItemWorn:
                    return "Retire d'abord cet objet de ton équipement.";
                case TradeRejectReason.TradeRejectItemNotMobile:
                    return "Les objets de quête ne s'échangent pas.";
                case TradeRejectReason.TradeRejectBadQuantity:
                    return "Quantité invalide.";
                case TradeRejectReason.TradeRejectOfferFull:
                    return "Ton offre est pleine.";
                case TradeRejectReason.TradeRejectNotEnoughKamas:
                    return "Tu n'as pas autant de Flouz.";
                case TradeRejectReason.TradeRejectOfferChanged:
                    return "Une offre vient de changer : regarde-la, la validation revient dans un instant.";
                case TradeRejectReason.TradeRejectRateLimited:
                    return "Doucement : trop de demandes.";
                case TradeRejectReason.TradeRejectPersistenceFailed:
                    return "L'échange est en cours d'enregistrement.";
                case TradeRejectReason.TradeRejectBagFull:
                    return "Un des deux sacs n'a pas assez de place libre pour recevoir l'offre.";
                case TradeRejectReason.TradeRejectOfferStale:
                    return "Un objet proposé n'est plus disponible : il a été retiré de l'offre.";
                case TradeRejectReason.TradeRejectNothingOffered:
                    return "Les deux offres sont vides.";
                default:
                    return "Demande d'échange refusée.";
            }
        }

        public static string Describe(TradeClosed closed)
        {
            if (closed == null) throw new ArgumentNullException("closed");

            // A null partner name becomes empty, which leaves a double space such as "Échange avec
            // terminé.".
            var name = closed.PartnerName ?? string.Empty;
            switch (closed.Reason)
            {
                case TradeEndReason.TradeEndFinished:
                    return "Échange avec " + name + " terminé.";
                case TradeEndReason.TradeEndCancelled:
                    return "Échange avec " + name + " annulé.";
                case TradeEndReason.TradeEndPartnerLeft:
                    return "Échange interrompu : " + name + " s'est déconnecté.";
                case TradeEndReason.TradeEndOutOfRange:
                    return "Échange interrompu : vous n'êtes plus sur la même carte.";
                case TradeEndReason.TradeEndFightStarted:
                    return "Échange interrompu par un combat.";
                case TradeEndReason.TradeEndPersistenceFailed:
                    return "L'échange n'a pas pu être enregistré : rien n'a changé, chacun garde ses objets.";
                default:
                    return "Échange terminé.";
            }
        }

        /// <summary>
        /// Each call adds exactly one line, so removing one from the front after the append is
        /// enough to keep Count at MaxLines. RemoveAt(0) shifts the whole list, a cost bounded by
        /// the 100-line cap.
        /// </summary>
        private void Add(ChatLine line)
        {
            _lines.Add(line);
            if (_lines.Count > MaxLines)
            {
                _lines.RemoveAt(0);
            }
        }
    }
}
