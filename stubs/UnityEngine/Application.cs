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
        public static string companyName { get; set; } = "Peltedex";
        public static string productName { get; set; } = "Peltedex";
        public static string version { get; set; } = "0.1.0";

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
