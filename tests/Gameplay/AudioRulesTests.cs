/*
 * Checks how the music director lets the combat theme take over from the zone theme, and how the
 * audio catalog reads its JSON. The catalog is clamped, merged by cue and left empty when the text
 * cannot be read.
 */
using Peltedex.Client.Gameplay.Audio;
using Xunit;

namespace Peltedex.Client.Tests.Gameplay
{
    public sealed class AudioRulesTests
    {
        [Fact]
        public void The_fight_theme_covers_the_zone_theme_which_is_kept_for_after_the_fight()
        {
            // A fresh director starts on the menu theme.
            var director = new MusicDirector();

            Assert.Equal("music.menu", director.Current);
            // In these calls the boolean is true exactly where Current changes. A zone set during
            // combat returns false but is remembered, and it plays once combat ends.
            Assert.True(director.SetZone("music.prairie"));
            Assert.False(director.SetZone(string.Empty)); // a region without music keeps the theme
            Assert.True(director.SetCombat(true));
            Assert.Equal("music.combat", director.Current);
            Assert.False(director.SetZone("music.sylve"));
            Assert.True(director.SetCombat(false));
            Assert.Equal("music.sylve", director.Current);
        }

        [Fact]
        public void The_catalog_clamps_its_entries_keeps_the_last_of_a_cue_and_falls_back_to_silence()
        {
            AudioCatalog catalog = AudioCatalog.Parse(
                "{\"entries\":[{\"cue\":\"ui.click\",\"clips\":[\"a\"]},{\"cue\":\"ui.click\",\"clips\":[\"b\",\"c\"],\"volume\":1.4,\"pitchVar\":0.5,\"cooldownMs\":-3},{\"clips\":[\"d\"]}]}");

            Assert.True(catalog.TryGet("ui.click", out AudioEntry entry));
            // The second ui.click entry replaces the first: volume 1.4 is clamped to 1, pitchVar
            // 0.5 to 0.3 and cooldownMs -3 to 0.
            Assert.Equal((1f, 0.3f, 0), (entry.volume, entry.pitchVar, entry.cooldownMs));
            // A roll of 1 picks the last of the clips b and c.
            Assert.Equal("c", AudioCatalog.PickClip(entry, 1f));
            // The duplicate cue is merged and the entry with no cue is dropped, which leaves one
            // entry.
            Assert.Single(catalog.Entries);
            Assert.False(AudioCatalog.Parse("{pas du json").TryGet("ui.click", out _));
            // An entry with no clips yields an empty clip name, that is, silence.
            Assert.Equal(string.Empty, AudioCatalog.PickClip(new AudioEntry(), 0.5f));
        }
    }
}
