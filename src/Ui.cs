/*
 * Holds shared colors and two helpers. StyleButton gives a button a flat, borderless, transparent
 * look and, for a GlassButton, sets its Styled and Primary flags. MakeDragHandle lets a
 * left-button press anywhere on a control move its form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Bulby
{
    // gemeinsame Bausteine der Oberfläche: Soft-UI mit ruhigem Look,
    // verschiebbare Flächen und gebaute (nicht systemgezeichnete) Schaltflächen
    internal static class Ui
    {
        public static readonly Color TextDark = Color.FromArgb(28, 30, 42);
        public static readonly Color TextSoft = Color.FromArgb(105, 110, 128);
        public static readonly Color Line     = Color.FromArgb(224, 227, 236);
        public static readonly Color Soft     = Color.FromArgb(243, 244, 249);
        public static readonly Color NavHover = Color.FromArgb(46, 49, 68);

        public static void StyleButton(Button button, bool primary)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            // Transparent hover and press colors stop the flat style from painting its own
            // highlight over the button.
            button.FlatAppearance.MouseOverBackColor = Color.Transparent;
            button.FlatAppearance.MouseDownBackColor = Color.Transparent;
            button.UseVisualStyleBackColor = false;
            button.BackColor = Color.Transparent;
            button.ForeColor = primary ? Color.White : TextDark;
            button.AutoSize  = true;
            button.Padding   = new Padding(12, 4, 12, 4);
            button.MinimumSize = new Size(0, 32);
            button.Cursor    = Cursors.Hand;
            GlassButton gb = button as GlassButton;
            if (gb != null) { gb.Styled = true; gb.Primary = primary; }
        }

        // Geste: nicht schmale Leisten, sondern die ganze Fläche zieht das Fenster
        public static void MakeDragHandle(Control control)
        {
            control.MouseDown += (sender, e) =>
            {
                // Only the left button starts a drag, and a control that is not yet on a form is
                // ignored.
                if (e.Button != MouseButtons.Left) return;
                Form f = control.FindForm();
                if (f == null) return;
                // Releasing the mouse capture and then sending WM_NCLBUTTONDOWN with HTCAPTION
                // makes Windows treat the press as one on the title bar, so the system's own move
                // loop drags the form.
                Native.ReleaseCapture();
                Native.SendMessage(f.Handle, Native.WM_NCLBUTTONDOWN, new IntPtr(Native.HTCAPTION), IntPtr.Zero);
            };
        }
    }
}
