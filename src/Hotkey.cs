using System;
using System.Windows.Forms;

namespace Bulby
{
    // Tastenkürzel als Text, z.B. "Strg+Umschalt+Q", und zurück.
    internal static class Hotkey
    {
        public static string Format(Keys keyData)
        {
            string text = "";
            if ((keyData & Keys.Control) != 0) text += "Strg+";
            if ((keyData & Keys.Shift) != 0) text += "Umschalt+";
            if ((keyData & Keys.Alt) != 0) text += "Alt+";
            Keys key = keyData & Keys.KeyCode;
            // D0 to D9 are shown as the digit alone.
            if (key >= Keys.D0 && key <= Keys.D9) return text + (char)('0' + (key - Keys.D0));
            return text + key;
        }

        // Keys.None for empty or unknown text.
        public static Keys Parse(string text)
        {
            Keys keys = Keys.None;
            Keys key = Keys.None;
            foreach (string part0 in (text ?? "").Split('+'))
            {
                string part = part0.Trim();
                if (part == "Strg") keys |= Keys.Control;
                else if (part == "Umschalt") keys |= Keys.Shift;
                else if (part == "Alt") keys |= Keys.Alt;
                else if (part.Length == 1 && char.IsDigit(part[0])) key = Keys.D0 + (part[0] - '0');
                else if (!Enum.TryParse(part, true, out key)) return Keys.None;
            }
            return key == Keys.None ? Keys.None : keys | key;
        }
    }
}
