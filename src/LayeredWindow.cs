using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Bulby
{
    // Randloses Fenster, das sich selbst in ein Bild mit Alphakanal zeichnet. Unter Windows kommt
    // das Bild mit UpdateLayeredWindow auf den Schirm (Transparenz je Pixel); wo es das nicht gibt
    // (Mono unter Linux), wird dasselbe Bild in OnPaint gemalt.
    internal abstract class LayeredWindow : Form
    {
        private static readonly bool Layered = Environment.OSVersion.Platform == PlatformID.Win32NT;

        private readonly bool mayFocus, clickThrough;
        private Bitmap frame;

        public int CornerRadius;

        protected LayeredWindow(bool mayFocus, bool clickThrough, bool topMost)
        {
            this.mayFocus = mayFocus;
            this.clickThrough = clickThrough;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = topMost;
            BackColor = Color.White;
            DoubleBuffered = true;
        }

        protected float S
        {
            get { return Glass.Scale; }
        }

        protected abstract Size Measure();

        protected abstract void Render(Graphics g, Size size);

        protected virtual Point DesiredLocation(Size size)
        {
            return Location;
        }

        protected override bool ShowWithoutActivation
        {
            get { return !mayFocus; }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                if (Layered) cp.ExStyle |= Native.WS_EX_LAYERED;
                if (!mayFocus) cp.ExStyle |= Native.WS_EX_NOACTIVATE;
                if (clickThrough) cp.ExStyle |= Native.WS_EX_TRANSPARENT;
                return cp;
            }
        }

        // Measures, places and renders the window anew.
        public void Redraw()
        {
            if (IsDisposed) return;
            Size size = Measure();
            if (size.Width < 1 || size.Height < 1) return;
            Point location = DesiredLocation(size);
            Bitmap bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
            using (GraphicsPath shape = Glass.Round(new RectangleF(0, 0, size.Width, size.Height), CornerRadius))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    g.SetClip(shape);
                    Render(g, size);
                }
                if (Layered)
                {
                    try
                    {
                        Present(bitmap, location);
                        bitmap.Dispose();
                        return;
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Fenster nicht gezeichnet: " + ex.Message);
                    }
                }
                if (Region == null || Size != size) Region = new Region(shape);
            }
            if (frame != null) frame.Dispose();
            frame = bitmap;
            Bounds = new Rectangle(location, size);
            Invalidate();
        }

        private void Present(Bitmap bitmap, Point location)
        {
            IntPtr screenDc = Native.GetDC(IntPtr.Zero);
            IntPtr memDc = Native.CreateCompatibleDC(screenDc);
            IntPtr hBitmap = bitmap.GetHbitmap(Color.FromArgb(0));
            IntPtr old = Native.SelectObject(memDc, hBitmap);
            try
            {
                Native.POINT dst = new Native.POINT(location.X, location.Y);
                Native.POINT src = new Native.POINT(0, 0);
                Native.SIZE size = new Native.SIZE(bitmap.Width, bitmap.Height);
                Native.BLENDFUNCTION blend = new Native.BLENDFUNCTION();
                blend.SourceConstantAlpha = 255;
                blend.AlphaFormat = 1; // AC_SRC_ALPHA
                Native.UpdateLayeredWindow(Handle, screenDc, ref dst, ref size, memDc, ref src, 0, ref blend, Native.ULW_ALPHA);
            }
            finally
            {
                Native.SelectObject(memDc, old);
                Native.DeleteObject(hBitmap);
                Native.DeleteDC(memDc);
                Native.ReleaseDC(IntPtr.Zero, screenDc);
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Redraw();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (frame != null) e.Graphics.DrawImageUnscaled(frame, 0, 0);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && frame != null) frame.Dispose();
            base.Dispose(disposing);
        }
    }
}
