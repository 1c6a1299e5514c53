using System.Windows.Forms;

namespace Bulby
{
    /// <summary>
    /// Read-only box that records a key combination instead of taking typed text.
    /// </summary>
    internal sealed class HotkeyBox : TextBox
    {
        public HotkeyBox()
        {
            ReadOnly = true;
            ShortcutsEnabled = false;
            BackColor = System.Drawing.SystemColors.Window;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            Keys mods = keyData & Keys.Modifiers;
            // Tab and plain Escape keep their normal dialog behaviour.
            if (key == Keys.Tab || (key == Keys.Escape && mods == Keys.None))
            {
                return base.ProcessCmdKey(ref msg, keyData);
            }
            // A bare modifier does nothing until a real key arrives.
            if (key == Keys.ControlKey || key == Keys.ShiftKey || key == Keys.Menu || key == Keys.LWin || key == Keys.RWin || key == Keys.None)
            {
                return true;
            }
            // An unmodified Backspace or Delete clears the shortcut.
            if ((key == Keys.Back || key == Keys.Delete) && mods == Keys.None)
            {
                Text = "";
                return true;
            }
            Text = Hotkey.Format(keyData);
            return true;
        }
    }
}
