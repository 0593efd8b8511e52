// Stand-in for the Unity engine (UnityEngine.dll): the screen, a fixed 1920x1080 window (nothing is drawn).
namespace UnityEngine
{
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
        public static float dpi => 96f;
    }
}
