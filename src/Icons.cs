using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace MimeRex
{
    /// <summary>
    /// The line icons of the categories, drawn on a 24 x 24 grid. The report writes them as inline
    /// SVG and the window's category list draws the same strokes, so both read from the one table
    /// below. Each icon is a path of straight strokes: "M x y" starts a stroke, "L x y" draws to a
    /// point, "Z" closes the stroke.
    /// </summary>
    static class Icons
    {
        static readonly Dictionary<string, string> Paths = new Dictionary<string, string>
        {
            ["Summary"] = "M4 6 L20 6 M4 12 L20 12 M4 18 L14 18",
            ["Health check"] = "M3 12 L8 12 L10 7 L14 17 L16 12 L21 12",
            ["Motherboard & BIOS"] = "M4 4 L20 4 L20 20 L4 20 Z M9 9 L15 9 L15 15 L9 15 Z M4 12 L9 12 M15 12 L20 12",
            ["Processor"] = "M7 7 L17 7 L17 17 L7 17 Z M10 3 L10 7 M14 3 L14 7 M10 17 L10 21 M14 17 L14 21 M3 10 L7 10 M3 14 L7 14 M17 10 L21 10 M17 14 L21 14",
            ["Memory"] = "M3 8 L21 8 L21 15 L3 15 Z M7 15 L7 18 M11 15 L11 18 M15 15 L15 18 M19 15 L19 18",
            ["Disk drives"] = "M4 5 L20 5 L20 19 L4 19 Z M4 14 L20 14 M16 16.5 L17 16.5",
            ["Volumes"] = "M4 5 L20 5 L20 10 L4 10 Z M4 14 L20 14 L20 19 L4 19 Z M7 7.5 L13 7.5 M7 16.5 L10 16.5",
            ["Graphics"] = "M3 7 L21 7 L21 16 L3 16 Z M7 16 L7 19 M9 10 L13 10 L13 13 L9 13 Z M16 10 L18 10 M16 13 L18 13",
            ["Displays"] = "M3 4 L21 4 L21 15 L3 15 Z M12 15 L12 20 M8 20 L16 20",
            ["Network"] = "M10 3 L14 3 L14 7 L10 7 Z M12 7 L12 12 M5 12 L19 12 M5 12 L5 16 M19 12 L19 16 M3 16 L7 16 L7 20 L3 20 Z M17 16 L21 16 L21 20 L17 20 Z",
            ["Audio"] = "M4 9 L8 9 L13 5 L13 19 L8 15 L4 15 Z M17 9 L19 12 L17 15",
            ["Peripherals"] = "M3 7 L21 7 L21 17 L3 17 Z M7 11 L8 11 M11 11 L12 11 M15 11 L16 11 M8 14 L16 14",
            ["Power & battery"] = "M3 8 L19 8 L19 16 L3 16 Z M21 11 L21 13 M6 11 L12 11 L12 13 L6 13 Z",
            ["Operating system"] = "M3 4 L21 4 L21 20 L3 20 Z M3 8 L21 8 M6 6 L7 6",
            ["Drivers"] = "M14 4 L20 10 L10 20 L4 14 Z M9 9 L15 15",
            ["Problem devices"] = "M12 3 L22 20 L2 20 Z M12 9 L12 14 M12 17 L12 17.5",
        };

        // Any other name (a search, a block) gets a plain square.
        const string Fallback = "M5 5 L19 5 L19 19 L5 19 Z";

        static string PathOf(string name) => name != null && Paths.TryGetValue(name, out var d) ? d : Fallback;

        /// <summary>The icon as an inline SVG element; the report's CSS sizes and strokes ".ico".</summary>
        public static string Svg(string name)
            => "<svg class=\"ico\" viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"" + PathOf(name) + "\"/></svg>";

        /// <summary>Draws the icon's strokes into <paramref name="box"/> with the report's 1.8 stroke at 24 units.</summary>
        public static void Draw(Graphics g, string name, RectangleF box, Color color)
        {
            float scale = Math.Min(box.Width, box.Height) / 24f;
            using (var pen = new Pen(color, Math.Max(1f, 1.8f * scale)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            using (var path = new GraphicsPath())
            {
                string[] parts = PathOf(name).Split(' ');
                for (int i = 0; i < parts.Length; i++)
                {
                    string p = parts[i];
                    if (p == "Z") { path.CloseFigure(); continue; }
                    float x = box.X + float.Parse(p.Substring(1), CultureInfo.InvariantCulture) * scale;
                    float y = box.Y + float.Parse(parts[++i], CultureInfo.InvariantCulture) * scale;
                    if (p[0] == 'M') path.StartFigure();
                    path.AddLine(x, y, x, y);
                }
                var smooth = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.DrawPath(pen, path);
                g.SmoothingMode = smooth;
            }
        }
    }
}
