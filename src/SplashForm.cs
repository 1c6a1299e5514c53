/*
 * Shows a borderless, topmost splash window centered on screen that closes itself about 1.8
 * seconds after it appears. ShowBriefly creates and shows it without taking focus from the current
 * program. OnShown starts the timer, its tick stops the timer and closes the form, and Dispose
 * releases the timer.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Bulby
{
    // Kurzes Startbild, wenn Bulby gestartet wird.
    internal sealed class SplashForm : Form
    {
        private readonly Timer timer = new Timer();

        public SplashForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar   = false;
            TopMost         = true;
            StartPosition   = FormStartPosition.CenterScreen;
            ClientSize      = new Size(380, 140);
            BackColor       = Logo.Dark;
            DoubleBuffered  = true;
            timer.Interval  = 1800;
            // Stopping first means the timer raises no further ticks once the form is closing.
            timer.Tick     += (sender, e) => { timer.Stop(); Close(); };
        }

        public static void ShowBriefly()
        {
            // Any exception while creating or showing the splash is caught and passed to Log.Write
            // instead of propagating to the caller.
            try
            {
                SplashForm f = new SplashForm();
                f.Show();
            }
            catch (Exception ex) { Log.Write("Startbild: " + ex.Message); }
        }

        // erscheint, ohne den Fokus vom aktuellen Programm zu nehmen
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The timer starts here rather than in the constructor, so the 1.8 seconds count from
            // when the window is actually shown.
            timer.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The logo is a square 60 pixels shorter than the client height, with a 30-pixel
            // margin; at height 140 it is 80 by 80, and the text starts at x = 30 + 80 + 24 = 134.
            int m = ClientSize.Height - 60;
            Logo.Draw(e.Graphics, new RectangleF(30, 30, m, m), false);
            int x = 30 + m + 24;
            using (Font f = new Font("Segoe UI Semibold", 17f))
                TextRenderer.DrawText(e.Graphics, "Bulby", f, new Point(x, 34), Color.White, TextFormatFlags.NoPrefix);
            using (Font f = new Font("Segoe UI", 9.5f))
            {
                TextRenderer.DrawText(e.Graphics, "läuft jetzt im Hintergrund", f, new Point(x + 2, 72), Color.FromArgb(175, 180, 200), TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(e.Graphics, "Symbol unten rechts bei der Uhr", f, new Point(x + 2, 92), Color.FromArgb(175, 180, 200), TextFormatFlags.NoPrefix);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
