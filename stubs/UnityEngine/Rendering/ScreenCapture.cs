// Stand-in for the Unity engine (UnityEngine.ScreenCaptureModule): ScreenCapture. Nothing is drawn here, so the file
// written is a blank (black) PNG of the screen's size times superSize, at once rather than at the end of the frame.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename, int superSize = 1)
        {
            int scale = Math.Max(1, superSize);
            File.WriteAllBytes(filename, BlankPng(Screen.width * scale, Screen.height * scale));
            Debug.Log($"CaptureScreenshot: {filename} ({Screen.width * scale}x{Screen.height * scale}, blank)");
        }

        /// <summary>An 8-bit RGB PNG of that size, every pixel black.</summary>
        static byte[] BlankPng(int width, int height)
        {
            MemoryStream rows = new MemoryStream();
            using (ZLibStream zlib = new ZLibStream(rows, CompressionLevel.Fastest, true))
            {
                byte[] row = new byte[1 + width * 3]; // filter byte 0, then the pixels
                for (int y = 0; y < height; y++)
                {
                    zlib.Write(row);
                }
            }
            byte[] header = new byte[13];
            BigEndian(header, 0, width);
            BigEndian(header, 4, height);
            header[8] = 8; // bit depth
            header[9] = 2; // colour type: RGB
            MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A });
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", rows.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void Chunk(Stream png, string type, byte[] data)
        {
            byte[] word = new byte[4];
            BigEndian(word, 0, data.Length);
            png.Write(word);
            byte[] typed = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type, 0, 4, typed, 0);
            data.CopyTo(typed, 4);
            png.Write(typed);
            BigEndian(word, 0, (int)Crc32(typed));
            png.Write(word);
        }

        static void BigEndian(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        static uint Crc32(byte[] bytes)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return ~crc;
        }
    }
}
