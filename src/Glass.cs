using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Bulby
{
    // Zeichenbausteine im Glas-Look: Farben, Schriften, runde Flächen und Knöpfe.
    internal static class Glass
    {
        public static readonly Color Accent = Color.FromArgb(0, 122, 255);
        public static readonly Color Ink = Color.FromArgb(28, 28, 30);
        public static readonly Color InkSoft = Color.FromArgb(110, 110, 118);
        public static readonly Color Green = Color.FromArgb(52, 199, 89);
        public static readonly Color Yellow = Color.FromArgb(255, 204, 0);
        public static readonly Color Red = Color.FromArgb(255, 59, 48);
        public static readonly Color ClaudeOrange = Color.FromArgb(217, 119, 87);

        // Screen DPI / 96.
        public static readonly float Scale = ReadScale();

        private static float ReadScale()
        {
            try
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX / 96f;
            }
            catch (Exception) { return 1f; }
        }

        // A font whose size in points is turned into pixels for the screen's DPI, so text drawn
        // into the windows' bitmaps has the same size as on the screen.
        public static Font PxFont(string family, float points)
        {
            return PxFont(family, points, FontStyle.Regular);
        }

        public static Font PxFont(string family, float points, FontStyle style)
        {
            return new Font(family, points * 96f / 72f * Scale, style, GraphicsUnit.Pixel);
        }

        // Radius 0 gives a plain rectangle.
        public static GraphicsPath Round(RectangleF r, float radius)
        {
            GraphicsPath path = new GraphicsPath();
            float d = Math.Min(radius * 2f, Math.Min(r.Width, r.Height));
            if (d <= 0f)
            {
                path.AddRectangle(r);
                return path;
            }
            path.AddArc(r.X, r.Y, d, d, 180, 90);
            path.AddArc(r.Right - d, r.Y, d, d, 270, 90);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
            path.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
            path.CloseFigure();
            return path;
        }

        // A tinted, rounded glass surface with a light rim of the given width.
        public static void Pane(Graphics g, RectangleF r, float radius, Color tint, int alpha, float border)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = Round(r, radius))
            using (SolidBrush fill = new SolidBrush(WithAlpha(tint, alpha)))
            using (Pen rim = new Pen(WithAlpha(Color.White, Math.Min(255, alpha + 60)), border))
            {
                g.FillPath(fill, path);
                g.DrawPath(rim, path);
            }
        }

        // A pill-shaped button: the primary one filled with the accent, the others as glass.
        public static void Button(Graphics g, RectangleF r, string text, Font font, bool primary, bool hover, bool pressed, int alpha)
        {
            Color back = primary ? Accent : Color.White;
            if (pressed) back = System.Windows.Forms.ControlPaint.Dark(back, 0.1f);
            else if (hover) back = primary ? System.Windows.Forms.ControlPaint.Light(back, 0.3f) : Color.FromArgb(246, 247, 250);
            Pane(g, r, r.Height / 2f, back, primary ? alpha : alpha * 200 / 255, 1f * Scale);
            using (SolidBrush brush = new SolidBrush(WithAlpha(primary ? Color.White : Ink, alpha)))
            using (StringFormat format = Centered())
            {
                g.DrawString(text, font, brush, r, format);
            }
        }

        public static StringFormat Centered()
        {
            StringFormat format = new StringFormat();
            format.Alignment = StringAlignment.Center;
            format.LineAlignment = StringAlignment.Center;
            return format;
        }

        public static Color WithAlpha(Color color, int alpha)
        {
            return Color.FromArgb(Math.Max(0, Math.Min(255, alpha)), color);
        }

        // The answer depths: 0 green, 1 yellow, 2 red.
        public static Color DepthColor(int depth)
        {
            return depth <= 0 ? Green : (depth == 1 ? Yellow : Red);
        }
    }
}
