/*
 * Checks how ChatInput turns a typed line into a command, channel, target, text and error, and
 * which guild names GuildRules accepts. The Parse helper flattens the command into a tuple so that
 * one assertion compares every field.
 */
using MMO.Shared.Protocol;
using Peltedex.Client.Gameplay;
using Xunit;

namespace Peltedex.Client.Tests.Gameplay
{
    public sealed class SocialRulesTests
    {
        /// <summary>
        /// The current channel defaults to Say, which is the channel assumed when a test does not
        /// name one.
        /// </summary>
        static (ChatCommandKind, ChatChannel, string, string, string) Parse(string text, ChatChannel current = ChatChannel.Say)
        {
            ChatCommand command = ChatInput.Parse(text, current);
            return (command.Kind, command.Channel, command.Target, command.Text, command.Error);
        }

        [Fact]
        public void Chat_input_keeps_the_channel_picks_one_for_a_message_and_names_the_target()
        {
            // Plain text is trimmed and sent on the current channel.
            Assert.Equal((ChatCommandKind.Say, ChatChannel.Party, "", "salut", ""), Parse("  salut ", ChatChannel.Party));
            // The command name is matched without regard to case, and a message after a channel
            // command moves to that channel.
            Assert.Equal((ChatCommandKind.Say, ChatChannel.Guild, "", "On y va", ""), Parse("/GU On y va", ChatChannel.Zone));
            // The whisper's first word is the target, and the spaces between target and message
            // are dropped.
            Assert.Equal((ChatCommandKind.Say, ChatChannel.Whisper, "Bob", "salut toi", ""), Parse("/w Bob  salut toi", ChatChannel.Party));
            // The trade invite has a trimmed name and leaves the channel at its Say default.
            Assert.Equal((ChatCommandKind.TradeInvite, ChatChannel.Say, "Bob", "", ""), Parse("/échange  Bob "));
            // Accepting a party invite keeps the current Zone channel.
            Assert.Equal((ChatCommandKind.PartyAccept, ChatChannel.Zone, "", "", ""), Parse("/accepter", ChatChannel.Zone));
            // This line is passed through whole as Say text, and the channel is set to Say rather
            // than kept as Guild.
            Assert.Equal((ChatCommandKind.Say, ChatChannel.Say, "", "/abandon premiers-pas", ""), Parse("/abandon premiers-pas", ChatChannel.Guild));
            // A blank line gives no command.
            Assert.Equal(ChatCommandKind.None, Parse("   ").Item1);
        }

        [Fact]
        public void Chat_input_refuses_a_missing_message_or_name_and_an_unknown_command()
        {
            // A whisper with a name but no message is a usage error, and the channel falls back to
            // Say.
            Assert.Equal((ChatCommandKind.Error, ChatChannel.Say, "", "", "Usage : /w nom message"), Parse("/w Bob", ChatChannel.Party));
            Assert.Equal("Écris un message après /z.", Parse("/z  ").Item5);
            // "/invite" answers with the "/inviter" usage.
            Assert.Equal("Usage : /inviter nom", Parse("/invite").Item5);
            // An unknown command is named in lower case in the error.
            Assert.Equal("Commande inconnue : /danse", Parse("/DANSE vite").Item5);
        }

        [Fact]
        public void Guild_names_are_three_to_twenty_letters_spaces_apostrophes_and_hyphens_between_letters()
        {
            // Accented letters, straight and curly apostrophes, hyphens and inner spaces are
            // allowed, up to 20 characters.
            Assert.True(GuildRules.IsValidName("Les Saules"));
            Assert.True(GuildRules.IsValidName("L’Aube-Claire d'Été"));
            Assert.True(GuildRules.IsValidName(new string('a', 20)));
            // Refused: 21 characters, 2 characters, a digit, a leading space, a trailing hyphen,
            // an underscore and null.
            Assert.False(GuildRules.IsValidName(new string('a', 21)));
            Assert.False(GuildRules.IsValidName("Lé"));
            Assert.False(GuildRules.IsValidName("Saules 2"));
            Assert.False(GuildRules.IsValidName(" Saules"));
            Assert.False(GuildRules.IsValidName("Saules-"));
            Assert.False(GuildRules.IsValidName("Les_Saules"));
            Assert.False(GuildRules.IsValidName(null));
        }
    }
}
