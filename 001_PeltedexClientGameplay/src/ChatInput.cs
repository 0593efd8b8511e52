/*
 * Turns one line typed in the chat box into a ChatCommand value, with no UI or network side
 * effects. Parse trims the input. Text without a leading slash goes to the current channel.
 * Otherwise the first word becomes a lower-cased command and the trimmed remainder becomes its
 * argument. Channel commands become Say commands on a fixed channel, and name commands carry the
 * remainder as Target. A set of gameplay commands is passed through as local chat text. Missing
 * arguments and unknown commands yield an Error command whose Error text is meant for display.
 */
using System;
using MMO.Shared.Protocol;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Une commande saisie dans la boîte de chat.
    /// </summary>
    public enum ChatCommandKind
    {
        /// <summary>
        /// Returned for empty or whitespace-only input, keeping the caller's current channel.
        /// </summary>
        None,
        Say,
        PartyInvite,
        PartyAccept,
        PartyDecline,
        PartyKick,
        PartyLeave,
        FriendAdd,
        GuildInvite,
        TradeInvite,
        OpenLinks,
        /// <summary>
        /// Carries its reason in ChatCommand.Error; the private Error helper always pairs it with
        /// channel Say.
        /// </summary>
        Error
    }

    /// <summary>
    /// Immutable result of Parse. The constructor turns null strings into empty strings, so values
    /// built through it never hold null in Target, Text or Error.
    /// </summary>
    public readonly struct ChatCommand
    {
        public ChatCommand(
            ChatCommandKind kind,
            ChatChannel channel,
            string target,
            string text,
            string error)
        {
            Kind = kind;
            Channel = channel;
            Target = target ?? string.Empty;
            Text = text ?? string.Empty;
            Error = error ?? string.Empty;
        }

        public ChatCommandKind Kind { get; }

        public ChatChannel Channel { get; }

        /// <summary>Nom visé par une commande de groupe.</summary>
        public string Target { get; }

        /// <summary>Message, déjà débarrassé des mots de commande.</summary>
        public string Text { get; }

        /// <summary>Raison affichée quand Kind vaut Error.</summary>
        public string Error { get; }
    }

    /// <summary>
    /// Analyseur pur de la boîte de chat (testé hors Unity) : un texte sans
    /// slash part sur le canal courant, /l, /z, /g et /gu choisissent le canal,
    /// /w vise un joueur, les commandes de jeu partent telles quelles au chat local.
    /// </summary>
    public static class ChatInput
    {
        /// <summary>
        /// current is the channel used for plain text, and it is echoed in the Channel of commands
        /// that do not choose their own.
        /// </summary>
        public static ChatCommand Parse(string input, ChatChannel current)
        {
            // A null input is treated like an empty one, and surrounding spaces are dropped before
            // the slash test, so "  /z hi" is still a command.
            string text = (input ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return new ChatCommand(ChatCommandKind.None, current, null, null, null);
            }

            if (text[0] != '/')
            {
                return Say(current, text);
            }

            // Only the first space separates the command from its argument: "/z  bonjour à tous"
            // gives command "/z" and rest "bonjour à tous", because rest is trimmed.
            int space = text.IndexOf(' ');
            // Lower-casing makes "/Z" and "/z" match the same case, while rest keeps its original
            // casing.
            string command = (space < 0 ? text : text.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0
                ? string.Empty
                : text.Substring(space + 1).Trim();

            switch (command)
            {
                case "/l":
                    if (rest.Length == 0) return Error("Écris un message après /l.");
                    return Say(ChatChannel.Say, rest);
                case "/z":
                    if (rest.Length == 0) return Error("Écris un message après /z.");
                    return Say(ChatChannel.Zone, rest);
                case "/g":
                    if (rest.Length == 0) return Error("Écris un message après /g.");
                    return Say(ChatChannel.Party, rest);
                case "/gu":
                    if (rest.Length == 0) return Error("Écris un message après /gu.");
                    return Say(ChatChannel.Guild, rest);
                case "/ami":
                    if (rest.Length == 0) return Error("Usage : /ami nom");
                    // The whole remainder, spaces included, becomes Target; the name is not split
                    // or validated here.
                    return new ChatCommand(ChatCommandKind.FriendAdd, current, rest, null, null);
                case "/ginviter":
                    if (rest.Length == 0) return Error("Usage : /ginviter nom");
                    return new ChatCommand(ChatCommandKind.GuildInvite, current, rest, null, null);
                case "/echange":
                // Both spellings, with and without the accent, lead to the same trade invite.
                case "/échange":
                    if (rest.Length == 0) return Error("Usage : /echange nom");
                    return new ChatCommand(ChatCommandKind.TradeInvite, current, rest, null, null);
                case "/amis":
                case "/guilde":
                    // Takes no argument; any text after these words is ignored.
                    return new ChatCommand(ChatCommandKind.OpenLinks, current, null, null, null);
                case "/w":
                case "/m":
                {
                    // Inside rest, the first space separates the target name from the message.
                    // rest is already trimmed, so a rest with no space, such as "/w Bob   "
                    // reduced to "Bob", fails the check and returns the usage error.
                    int split = rest.IndexOf(' ');
                    if (split <= 0 || rest.Substring(split + 1).Trim().Length == 0)
                    {
                        return Error("Usage : /w nom message");
                    }

                    // Example: "/w Bob salut toi" gives Target "Bob", Text "salut toi" and channel
                    // Whisper, whatever the current channel is.
                    return new ChatCommand(
                        ChatCommandKind.Say,
                        ChatChannel.Whisper,
                        rest.Substring(0, split),
                        rest.Substring(split + 1).Trim(),
                        null);
                }
                case "/inviter":
                case "/invite":
                    if (rest.Length == 0) return Error("Usage : /inviter nom");
                    return new ChatCommand(ChatCommandKind.PartyInvite, current, rest, null, null);
                case "/exclure":
                case "/kick":
                    if (rest.Length == 0) return Error("Usage : /exclure nom");
                    return new ChatCommand(ChatCommandKind.PartyKick, current, rest, null, null);
                case "/accepter":
                    // Accept, decline and leave ignore any argument and carry no Target.
                    return new ChatCommand(ChatCommandKind.PartyAccept, current, null, null, null);
                case "/refuser":
                    return new ChatCommand(ChatCommandKind.PartyDecline, current, null, null, null);
                case "/quitter":
                    return new ChatCommand(ChatCommandKind.PartyLeave, current, null, null, null);
                case "/abandon":
                    // Envoyé tel quel au chat local, où le serveur l'interprète.
                    return Say(ChatChannel.Say, text);
                case "/maitrise":
                case "/renommee":
                case "/cles":
                case "/level":
                case "/quete":
                    // These commands also travel as the whole trimmed line, slash and original
                    // casing included, on the Say channel, instead of being split here.
                    return Say(ChatChannel.Say, text);
                default:
                    // The echoed command is the lower-cased word, so "/FOO bar" is reported as
                    // "/foo".
                    return Error("Commande inconnue : " + command);
            }
        }

        private static ChatCommand Say(ChatChannel channel, string text)
        {
            return new ChatCommand(ChatCommandKind.Say, channel, null, text, null);
        }

        /// <summary>
        /// Errors always report channel Say, whatever channel was current.
        /// </summary>
        private static ChatCommand Error(string message)
        {
            return new ChatCommand(
                ChatCommandKind.Error, ChatChannel.Say, null, null, message);
        }
    }
}
