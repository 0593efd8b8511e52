/*
 * Six PoiKind values; Shop, value zero, is the enum default.
 */
namespace Peltedex.Client.Gameplay
{
    public enum PoiKind
    {
        Shop,
        Auction,
        Craft,
        Dungeon,
        Teleporter,
        Quest
    }
}
