/*
 * Sends key combinations to HotkeyBox through ProcessCmdKey and checks the German shortcut text it
 * shows. Then checks that Hotkey.Parse turns Format's text back into Keys, and gives Keys.None for
 * empty, incomplete or unknown text.
 */
using System.Windows.Forms;
using Xunit;

namespace Bulby
{
    public class HotkeyBoxTests
    {
        private static void Press(HotkeyBox box, Keys keys)
        {
            Message msg = new Message();
            TestEnv.Call(box, "ProcessCmdKey", msg, keys);
        }

        [Fact]
        public void RecordsAShortcutAndClearsItWithBackspace()
        {
            HotkeyBox box = new HotkeyBox();
            Press(box, Keys.Control | Keys.Shift | Keys.Q);
            Assert.Equal("Strg+Umschalt+Q", box.Text);
            // A combination whose key is only a modifier leaves the shown text unchanged.
            Press(box, Keys.Control | Keys.ControlKey);
            Assert.Equal("Strg+Umschalt+Q", box.Text);
            Press(box, Keys.Alt | Keys.D7);
            Assert.Equal("Alt+7", box.Text);
            // Backspace clears the shortcut to empty text.
            Press(box, Keys.Back);
            Assert.Equal("", box.Text);
        }

        [Fact]
        public void RecordedTextTurnsBackIntoTheKeys()
        {
            Assert.Equal(Keys.Control | Keys.Shift | Keys.Q, Hotkey.Parse(Hotkey.Format(Keys.Control | Keys.Shift | Keys.Q)));
            Assert.Equal(Keys.Alt | Keys.D7, Hotkey.Parse("Alt+7"));
            Assert.Equal(Keys.Control | Keys.F5, Hotkey.Parse("Strg+F5"));
            Assert.Equal(Keys.None, Hotkey.Parse(""));
            Assert.Equal(Keys.None, Hotkey.Parse("Strg+"));
            Assert.Equal(Keys.None, Hotkey.Parse("Strg+Quatsch"));
        }
    }
}
