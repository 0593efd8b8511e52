// Stand-in for the Unity engine (UnityEngine.dll): application and device facts.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static string companyName { get; set; } = "Peltedex";
        public static string productName { get; set; } = "Peltedex";
        public static string version { get; set; } = "0.1.0";

        /// <summary>Raised when the player quits, before the objects are destroyed.</summary>
        public static event Action quitting;

        internal static void RaiseQuitting()
        {
            try
            {
                quitting?.Invoke();
            }
            catch (Exception error)
            {
                Debug.LogException(error);
            }
        }

        /// <summary>No browser here: the player logs the address it would open.</summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);

        /// <summary>Folder of the player's saved data; PELTEDEX_DATA overrides the default.</summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("PELTEDEX_DATA");
                if (string.IsNullOrEmpty(path))
                {
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), companyName, productName);
                }
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }

    public static class SystemInfo
    {
        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;

        /// <summary>Nothing is drawn: no graphics device.</summary>
        public static string graphicsDeviceName => "Null Device";

        /// <summary>In megabytes.</summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));

        /// <summary>Stable for this machine: the machine id where the system has one, else the host name.</summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                try
                {
                    if (File.Exists("/etc/machine-id"))
                    {
                        return File.ReadAllText("/etc/machine-id").Trim();
                    }
                }
                catch (IOException)
                {
                }
                return Environment.MachineName;
            }
        }
    }
}
