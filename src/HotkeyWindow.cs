using System;
using System.Windows.Forms;

namespace Bulby
{
    // Unsichtbares Fenster, an das Windows die globalen Tastenkürzel (WM_HOTKEY) schickt.
    internal sealed class HotkeyWindow : NativeWindow
    {
        private readonly TrayApp app;

        public HotkeyWindow(TrayApp app)
        {
            this.app = app;
            CreateParams cp = new CreateParams();
            cp.Caption = "Bulby";
            CreateHandle(cp);
        }

        // A shortcut that cannot be registered is logged; the program runs on without it.
        public void Register(int id, string text)
        {
            try
            {
                Native.UnregisterHotKey(Handle, id);
                Keys keys = Hotkey.Parse(text);
                if (keys == Keys.None) return;
                uint modifiers = Native.MOD_NOREPEAT;
                if ((keys & Keys.Control) != 0) modifiers |= Native.MOD_CONTROL;
                if ((keys & Keys.Shift) != 0) modifiers |= Native.MOD_SHIFT;
                if ((keys & Keys.Alt) != 0) modifiers |= Native.MOD_ALT;
                if (!Native.RegisterHotKey(Handle, id, modifiers, (uint)(keys & Keys.KeyCode)))
                    Log.Write("Tastenkürzel " + text + " ist schon belegt.");
            }
            catch (Exception ex)
            {
                Log.Write("Tastenkürzel " + text + " nicht registriert: " + ex.Message);
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Native.WM_HOTKEY) app.OnHotkey(m.WParam.ToInt32());
            base.WndProc(ref m);
        }
    }
}
