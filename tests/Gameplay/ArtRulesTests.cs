/*
 * Pins down small client art rules with fixed inputs: where a grid cell sits in the world, how a
 * facing becomes a yaw, how hex colours are read by two separate helpers, and how a class look is
 * found. Each test calls static helpers directly, so the tests share no state and can run in any
 * order.
 */
using MMO.Shared.World;
using Peltedex.Client.Gameplay;
using Peltedex.Client.Gameplay.Art;
using UnityEngine;
using Xunit;

namespace Peltedex.Client.Tests.Gameplay
{
    public sealed class ArtRulesTests
    {
        [Fact]
        public void GridMath_puts_a_cell_on_its_centre_and_floors_a_world_point_back_to_its_cell()
        {
            // Cell (3, 4) maps to the centre of its square, x 3.5 and z 4.5, with y on the ground
            // at 0.
            Assert.Equal(new Vector3(3.5f, 0f, 4.5f), GridMath.CellToWorld(3, 4));
            // The point's y of 7 plays no part, and x 3.99 and z 4.01 both floor to the cell they
            // fall in.
            Assert.Equal(new GridPoint(3, 4), GridMath.WorldToCell(new Vector3(3.99f, 7f, 4.01f)));
            // The value is floored, not truncated: x -0.2 lands in cell -1, not cell 0.
            Assert.Equal(new GridPoint(-1, 0), GridMath.WorldToCell(new Vector3(-0.2f, 0f, 0.2f)));
            // Points far outside the short range are clamped to short.MaxValue and short.MinValue
            // rather than wrapping.
            Assert.Equal(new GridPoint(short.MaxValue, short.MinValue), GridMath.WorldToCell(new Vector3(1e6f, 0f, -1e6f)));
        }

        [Fact]
        public void GridMath_turns_a_facing_into_a_yaw_from_south_in_0_to_360()
        {
            // Facings 0 to 3 give 180, 90, 0 and 270 degrees, each checked to 3 decimal places.
            Assert.Equal(180f, GridMath.FacingToYaw(0), 3);
            Assert.Equal(90f, GridMath.FacingToYaw(1), 3);
            Assert.Equal(0f, GridMath.FacingToYaw(2), 3);
            Assert.Equal(270f, GridMath.FacingToYaw(3), 3);
            // An out-of-range facing such as 9 gives 180, the same as facing 0.
            Assert.Equal(180f, GridMath.FacingToYaw(9), 3);
        }

        [Fact]
        public void Hex_colours_parse_with_or_without_hash_and_fall_back_when_unreadable()
        {
            Color fallback = new Color(0.1f, 0.2f, 0.3f);
            // Surrounding spaces are trimmed and a six-digit colour gets a full alpha of 255.
            Assert.Equal((Color)new Color32(0x7F, 0xA0, 0x5E, 255), GroundStyles.ParseColor(" 7FA05E ", fallback));
            Assert.Equal((Color)new Color32(0xFF, 0x88, 0x00, 255), SpellVfxRecipe.ParseHex("#FF8800", fallback));
            Assert.Equal((Color)new Color32(0xFF, 0x88, 0x00, 255), SpellVfxRecipe.ParseHex("FF8800", fallback));
            // G is not a hex digit, so the whole string falls back.
            Assert.Equal(fallback, GroundStyles.ParseColor("#GG0000", fallback));
            Assert.Equal(fallback, SpellVfxRecipe.ParseHex(string.Empty, fallback));
        }

        [Fact]
        public void ClassGarments_finds_a_class_look_by_catalogue_key_or_bare_id()
        {
            var file = new ClassLookFile { classes = new[] { new ClassLookEntry { id = "fire_mage" } } };
            // Find accepts the key built by ArtCatalog.ClassKey as well as the bare id. The next
            // line shows the match ignores case, and the line after shows an unknown id gives
            // null.
            Assert.Same(file.classes[0], ClassGarments.Find(file, ArtCatalog.ClassKey("fire_mage")));
            Assert.Same(file.classes[0], ClassGarments.Find(file, "FIRE_MAGE"));
            Assert.Null(ClassGarments.Find(file, "chr_ice-mage"));
        }
    }
}
