// Stand-in of the engine's image conversion module: LoadImage reads a PNG's or JPEG's size into
// the texture (the pixels are left blank; nothing is drawn).
using System;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>False when the bytes are neither a PNG nor a JPEG with a size.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || !TryReadSize(data, out int width, out int height)) return false;
            tex.Reinitialize(width, height);
            return true;
        }

        private static bool TryReadSize(byte[] d, out int width, out int height)
        {
            width = height = 0;
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
            {
                width = BigEndian(d, 16); height = BigEndian(d, 20);
                return width > 0 && height > 0;
            }
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            for (int i = 2; i + 9 < d.Length;)
            {
                if (d[i] != 0xFF) return false;
                byte marker = d[i + 1];
                int length = (d[i + 2] << 8) | d[i + 3];
                // Start-of-frame markers hold the height and width.
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    height = (d[i + 5] << 8) | d[i + 6];
                    width = (d[i + 7] << 8) | d[i + 8];
                    return width > 0 && height > 0;
                }
                i += 2 + length;
            }
            return false;
        }

        private static int BigEndian(byte[] d, int at) => (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3];
    }
}
