// Stand-in for the Unity engine (UnityEngine.dll): Resources and TextAsset. Assets are the files of the folder
// Resources/ next to the player (the player's build copies every part's Resources folder there): text (.json, .txt,
// .bytes), UXML views, textures (.png: their size only) and audio clips (.wav: their length only). No art ships, so a
// prefab (.prefab) is a placeholder whose text names the built-in primitive it is made of.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine.UIElements;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        internal TextAsset(byte[] bytes) => this.bytes = bytes;

        public byte[] bytes { get; }

        public string text => Encoding.UTF8.GetString(bytes);
    }

    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> s_Loaded = new Dictionary<(string, Type), Object>();

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        /// <summary>The asset at this path (no extension), loaded once; null when no file of that kind exists.</summary>
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (s_Loaded.TryGetValue((path, systemTypeInstance), out Object loaded) && loaded != null)
            {
                return loaded;
            }
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            Object asset = null;
            if (systemTypeInstance.IsAssignableFrom(typeof(TextAsset)))
            {
                foreach (string extension in new[] { ".json", ".txt", ".bytes" })
                {
                    if (File.Exists(file + extension))
                    {
                        asset = new TextAsset(File.ReadAllBytes(file + extension));
                        break;
                    }
                }
            }
            if (asset == null && systemTypeInstance.IsAssignableFrom(typeof(VisualTreeAsset)) && File.Exists(file + ".uxml"))
            {
                asset = new VisualTreeAsset(File.ReadAllText(file + ".uxml"));
            }
            if (asset == null && systemTypeInstance.IsAssignableFrom(typeof(GameObject)) && File.Exists(file + ".prefab"))
            {
                asset = GameObject.PrimitivePrefab(Enum.Parse<PrimitiveType>(File.ReadAllText(file + ".prefab").Trim()));
            }
            if (asset == null && systemTypeInstance.IsAssignableFrom(typeof(Texture2D)) && File.Exists(file + ".png"))
            {
                asset = Texture2DOf(File.ReadAllBytes(file + ".png"));
            }
            if (asset == null && systemTypeInstance.IsAssignableFrom(typeof(AudioClip)) && File.Exists(file + ".wav"))
            {
                asset = AudioClipOf(File.ReadAllBytes(file + ".wav"));
            }
            if (asset != null)
            {
                asset.name = Path.GetFileName(path);
                s_Loaded[(path, systemTypeInstance)] = asset;
            }
            return asset;
        }

        /// <summary>A texture of the PNG's size (from its IHDR chunk); the pixels are not decoded and stay clear.</summary>
        static Texture2D Texture2DOf(byte[] png) =>
            new Texture2D(BigEndian(png, 16), BigEndian(png, 20), TextureFormat.RGBA32, false);

        /// <summary>A clip as long as the PCM WAV's data (canonical 44-byte header); the samples are not kept.</summary>
        static AudioClip AudioClipOf(byte[] wav) =>
            new AudioClip { length = BitConverter.ToInt32(wav, 40) / (float)BitConverter.ToInt32(wav, 28) };

        static int BigEndian(byte[] bytes, int offset) =>
            bytes[offset] << 24 | bytes[offset + 1] << 16 | bytes[offset + 2] << 8 | bytes[offset + 3];
    }
}
