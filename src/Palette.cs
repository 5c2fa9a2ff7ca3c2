using System;
using System.Drawing;

namespace MimeRex
{
    /// <summary>
    /// The window's colours - the same family as the report's CSS: a light plane with dark panels
    /// for the category list, the table and the log.
    /// </summary>
    static class Palette
    {
        public static readonly Color Plane = Color.FromArgb(0xF9, 0xF9, 0xF7);
        public static readonly Color Ink = Color.FromArgb(0x0B, 0x0B, 0x0B);
        public static readonly Color Muted = Color.FromArgb(0x89, 0x87, 0x81);
        public static readonly Color Dark = Color.FromArgb(0x1A, 0x1A, 0x19);
        public static readonly Color DarkInk = Color.FromArgb(0xE8, 0xE8, 0xE3);
        public static readonly Color DarkMuted = Color.FromArgb(0x9A, 0x98, 0x91);
        public static readonly Color DarkGrid = Color.FromArgb(0x2C, 0x2C, 0x2A);
        public static readonly Color DarkHeader = Color.FromArgb(0x24, 0x24, 0x22);
        public static readonly Color Selection = Color.FromArgb(0x2A, 0x78, 0xD6);
        public static readonly Color Series = Color.FromArgb(0x3A, 0x8A, 0xE8);
        public static readonly Color Critical = Color.FromArgb(0xD0, 0x3B, 0x3B);
    }

    /// <summary>96-dpi logical lengths to device pixels for the screen.</summary>
    static class Dpi
    {
        static readonly float Scale = ReadScale();

        static float ReadScale()
        {
            try
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    return g.DpiX > 0 ? g.DpiX / 96f : 1f;
            }
            catch { return 1f; }
        }

        public static int Px(int logical) => (int)Math.Round(logical * Scale);
    }
}
