using System.Drawing;
using System.Windows.Forms;

namespace Bulby
{
    // Schaltfläche, die sich nach Ui.StyleButton selbst im Glas-Look zeichnet.
    internal sealed class GlassButton : Button
    {
        public bool Styled;
        public bool Primary;

        protected override void OnPaint(PaintEventArgs e)
        {
            if (!Styled)
            {
                base.OnPaint(e);
                return;
            }
            e.Graphics.Clear(Parent != null ? Parent.BackColor : SystemColors.Control);
            bool hover = ClientRectangle.Contains(PointToClient(Cursor.Position));
            RectangleF r = new RectangleF(1f, 1f, Width - 2f, Height - 2f);
            Glass.Button(e.Graphics, r, Text, Font, Primary, hover, hover && MouseButtons == MouseButtons.Left, Enabled ? 255 : 120);
        }
    }
}
