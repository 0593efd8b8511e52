using System.Globalization;
using System.IO;
using Peltedex.Client.Gameplay.Art;
using UnityEngine;

namespace Peltedex.Client.Gameplay
{
    // The photo mode's logic, kept to numbers and strings, plus the screen capture.
    public static class PhotoMode
    {
        // The class appended to the hud root for the whole mode.
        public const string RootClass = "hud-root--photo";

        /// <summary>
        /// The depth value used by the mode; DepthFor gives 0 instead when it must not apply.
        /// </summary>
        public const float Depth = 0.55f;
        public const float FocusBand = 0.12f;

        /// <summary>
        /// Passed to CaptureScreenshot, so the file is twice the screen resolution on each axis.
        /// </summary>
        public const int SuperSize = 2;
        public const float HintSeconds = 3.5f;

        // Captures go into this folder under the persistent data path.
        public const string Folder = "Captures";

        // e.g. "peltedex-20250301-143009.png"
        public static string FileName(System.DateTime now) =>
            "peltedex-" + now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".png";

        public static string FolderPath(string dataPath) => Path.Combine(dataPath, Folder);

        // No depth effect when the mode is off or the effects level is Minimal.
        public static float DepthFor(bool photo, EffectsLevel level) =>
            photo && level != EffectsLevel.Minimal ? Depth : 0f;

        // Writes the frame the game is showing as a PNG, and returns its path.
        public static string Capture(System.DateTime now)
        {
            var folder = FolderPath(Application.persistentDataPath);
            // CreateDirectory does nothing when the folder is already there.
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, FileName(now));
            // Unity writes the file at the end of the frame, so it may not exist yet when this
            // returns.
            ScreenCapture.CaptureScreenshot(path, SuperSize);
            return path;
        }
    }
}
