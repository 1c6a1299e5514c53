using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Bulby
{
    // Das Bulby-Zeichen: eine Glühbirne auf dunklem, rundem Feld.
    internal static class Logo
    {
        public static readonly Color Dark = Color.FromArgb(30, 32, 46);

        // small leaves out the fine lines, for sizes such as the tray icon.
        public static void Draw(Graphics g, RectangleF r, bool small)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float u = r.Width / 16f;
            using (GraphicsPath plate = Glass.Round(r, r.Width * 0.22f))
            using (SolidBrush back = new SolidBrush(Color.FromArgb(46, 50, 72)))
            {
                g.FillPath(back, plate);
            }
            // Glaskolben
            RectangleF bulb = new RectangleF(r.X + 4f * u, r.Y + 2.5f * u, 8f * u, 8f * u);
            using (SolidBrush glow = new SolidBrush(Glass.Yellow))
            {
                g.FillEllipse(glow, bulb);
                g.FillRectangle(glow, r.X + 6f * u, r.Y + 9.5f * u, 4f * u, 1.5f * u);
            }
            // Sockel
            using (SolidBrush socket = new SolidBrush(Color.FromArgb(200, 205, 220)))
            {
                g.FillRectangle(socket, r.X + 6f * u, r.Y + 11.2f * u, 4f * u, 1.2f * u);
                g.FillRectangle(socket, r.X + 6.5f * u, r.Y + 12.6f * u, 3f * u, 1.2f * u);
            }
            if (small) return;
            // Glühfaden
            using (Pen wire = new Pen(Color.FromArgb(170, 120, 60, 0), Math.Max(1f, 0.6f * u)))
            {
                g.DrawLines(wire, new PointF[] {
                    new PointF(r.X + 6.8f * u, r.Y + 10f * u), new PointF(r.X + 7.2f * u, r.Y + 6.5f * u),
                    new PointF(r.X + 8f * u, r.Y + 7.5f * u), new PointF(r.X + 8.8f * u, r.Y + 6.5f * u),
                    new PointF(r.X + 9.2f * u, r.Y + 10f * u) });
            }
        }
    }
}
