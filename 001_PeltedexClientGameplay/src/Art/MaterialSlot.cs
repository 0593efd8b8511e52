/*
 * Four material slots; Other, value zero, is the enum default.
 */
namespace Peltedex.Client.Gameplay.Art
{
    public enum MaterialSlot
    {
        Other,
        Skin,
        Hair,
        Outfit
    }
}
