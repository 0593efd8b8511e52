/*
 * Nine board layers: Zone first, then four Glyph-prefixed layers last.
 */
namespace Peltedex.Client.Gameplay
{
    public enum BoardLayer
    {
        Zone,
        Area,
        Hover,
        Path,
        Mark,
        GlyphDamage,
        GlyphControl,
        GlyphSupport,
        GlyphTrap
    }
}
