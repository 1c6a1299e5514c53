using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Bulby
{
    // Weichgezeichnete Kopie des Bildschirms hinter einem Fenster (für den Glas-Look).
    internal sealed class Backdrop : IDisposable
    {
        private Bitmap image;
        private Rectangle area;

        public static Backdrop Capture(Rectangle screenRect)
        {
            Backdrop backdrop = new Backdrop();
            backdrop.area = screenRect;
            try
            {
                using (Bitmap shot = new Bitmap(screenRect.Width, screenRect.Height))
                {
                    using (Graphics g = Graphics.FromImage(shot))
                    {
                        g.CopyFromScreen(screenRect.Location, Point.Empty, screenRect.Size);
                    }
                    // Shrinking to an eighth and stretching back blurs softly.
                    using (Bitmap tiny = new Bitmap(Math.Max(1, screenRect.Width / 8), Math.Max(1, screenRect.Height / 8)))
                    {
                        using (Graphics g = Graphics.FromImage(tiny))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                            g.DrawImage(shot, 0, 0, tiny.Width, tiny.Height);
                        }
                        Bitmap soft = new Bitmap(screenRect.Width, screenRect.Height);
                        using (Graphics g = Graphics.FromImage(soft))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                            g.PixelOffsetMode = PixelOffsetMode.Half;
                            g.DrawImage(tiny, 0, 0, soft.Width, soft.Height);
                        }
                        backdrop.image = soft;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Hintergrund nicht aufgenommen: " + ex.Message);
            }
            return backdrop;
        }

        // Draws the captured screen where it lies behind the window; without one, the fallback
        // colour.
        public void Draw(Graphics g, Point windowLocation, Rectangle dest, Color fallback)
        {
            using (SolidBrush brush = new SolidBrush(fallback))
            {
                g.FillRectangle(brush, dest);
            }
            if (image == null) return;
            g.DrawImage(image, dest.X + area.X - windowLocation.X, dest.Y + area.Y - windowLocation.Y);
        }

        public void Dispose()
        {
            if (image != null) image.Dispose();
            image = null;
        }
    }
}
