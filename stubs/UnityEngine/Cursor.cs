// Stand-in for the Unity engine (UnityEngine.dll): the mouse cursor's image, kept and written to the log (nothing is drawn).
using System;

namespace UnityEngine
{
    public enum CursorMode
    {
        Auto = 0,
        ForceSoftware = 1
    }

    public static class Cursor
    {
        internal static Texture2D texture { get; private set; }

        internal static Vector2 hotspot { get; private set; }

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            Cursor.texture = texture;
            Cursor.hotspot = hotspot;
            Debug.Log(FormattableString.Invariant($"Cursor set: {(texture != null ? texture.name : "system")} ({hotspot.x:0.#}, {hotspot.y:0.#})"));
        }
    }
}
