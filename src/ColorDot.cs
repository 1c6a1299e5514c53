/*
 * Draws a small round color swatch: the constructor keeps the color in ForeColor and sets up a
 * transparent, double-buffered, user-painted control, and OnPaint fills and outlines a centered
 * circle.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Bulby
{
    // Rundes Farbfeld
    internal sealed class ColorDot : Control
    {
        public ColorDot(Color color)
        {
            SetStyle(ControlStyles.UserPaint
                   | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            ForeColor = color;
            Size = new Size(16, 16);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The circle fits the shorter side minus 3 pixels, which leaves a margin for the
            // outline; at the default 16 by 16, d is 13 and the circle starts at 1.5, 1.5.
            float d = Math.Min(Width, Height) - 3f;
            RectangleF r = new RectangleF((Width - d) / 2f, (Height - d) / 2f, d, d);
            using (SolidBrush b = new SolidBrush(ForeColor))
                e.Graphics.FillEllipse(b, r);
            using (Pen p = new Pen(Color.FromArgb(200, 255, 255, 255), 1.2f))
                e.Graphics.DrawEllipse(p, r);
        }
    }
}
