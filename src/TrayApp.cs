using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Bulby
{
    // Das Tray-Programm: Symbol mit Menü, Overlay, Tastenkürzel und Blind-Eingabe.
    internal sealed class TrayApp : ApplicationContext
    {
        public const int MainId = 1;
        public const int InputId = 2;

        private Settings settings;
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly OverlayForm overlay = new OverlayForm(false);
        private readonly HotkeyWindow hotkeys;
        // Held in a field so the garbage collector keeps the delegate that Windows calls.
        private readonly Native.HookProc hookProc;
        private IntPtr hook = IntPtr.Zero;
        private bool busy;
        private bool capturing;
        private readonly StringBuilder typed = new StringBuilder();
        private SettingsForm settingsForm;

        public TrayApp(Settings settings)
        {
            this.settings = settings;
            hookProc = HookCallback;
            overlay.Apply(settings);
            overlay.Location = settings.OverlayPlaced ? new Point(settings.OverlayLeft, settings.OverlayTop) : OverlayForm.DefaultLocation(overlay.OverlayWidth);
            overlay.Changed += OverlayChanged;
            overlay.SettingsEdited += delegate { this.settings.Save(); };
            overlay.ModelListNeeded += LoadModels;

            using (Bitmap bitmap = new Bitmap(32, 32))
            {
                using (Graphics g = Graphics.FromImage(bitmap)) Logo.Draw(g, new RectangleF(0, 0, 32, 32), true);
                tray.Icon = Icon.FromHandle(bitmap.GetHicon());
            }
            tray.Text = "Bulby";
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Einstellungen", null, delegate { OpenSettings(); });
            menu.Items.Add("Neuerungen", null, delegate { new StartDialog(this.settings, false, false, true).Show(); });
            menu.Items.Add("Beenden", null, delegate { ExitThread(); });
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += delegate { OpenSettings(); };
            tray.Visible = true;

            hotkeys = new HotkeyWindow(this);
            RegisterHotkeys();
            overlay.ShowOnTop();
        }

        // One settings window at a time.
        private void OpenSettings()
        {
            if (settingsForm == null || settingsForm.IsDisposed)
            {
                settingsForm = new SettingsForm(settings, ApplySettings);
                settingsForm.Show();
            }
            settingsForm.Activate();
        }

        private void ApplySettings(Settings edited)
        {
            settings = edited;
            settings.Save();
            RegisterHotkeys();
            overlay.Apply(settings);
        }

        private void RegisterHotkeys()
        {
            hotkeys.Register(MainId, settings.MainHotkey);
            hotkeys.Register(InputId, settings.InputHotkey);
        }

        // WM_HOTKEY: the main shortcut asks about a screenshot, or sends the blind input; the
        // input shortcut starts the blind input.
        public void OnHotkey(int id)
        {
            if (id == InputId)
            {
                if (busy || capturing) return;
                try { hook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, hookProc, Native.GetModuleHandle(null), 0); }
                catch (Exception ex) { Log.Write("Tastatur-Hook: " + ex.Message); }
                capturing = true;
                typed.Length = 0;
                overlay.ShowOnTop();
                overlay.SetState(false, false, true, 0);
            }
            else if (capturing) SendTyped();
            else if (!busy) Ask(null);
        }

        // One key-down while the blind input runs; true swallows it. Modifier keys pass, so
        // the shortcuts still work.
        public bool HandleKey(Keys keyData, char c)
        {
            if (!capturing) return false;
            Keys key = keyData & Keys.KeyCode;
            if (key == Keys.ShiftKey || key == Keys.ControlKey || key == Keys.Menu || key == Keys.LWin || key == Keys.RWin
                || (key >= Keys.LShiftKey && key <= Keys.RMenu)) return false;
            if (keyData == Hotkey.Parse(settings.MainHotkey))
            {
                SendTyped();
                return true;
            }
            if (keyData == Keys.Escape)
            {
                StopCapture();
                overlay.SetState(false, false, false, 0);
                return true;
            }
            if (keyData == Keys.Back) { if (typed.Length > 0) typed.Length--; }
            else if (keyData == (Keys.Control | Keys.V)) { if (Clipboard.ContainsText()) typed.Append(Clipboard.GetText()); }
            else if (c >= ' ') typed.Append(c);
            overlay.SetState(false, false, true, typed.Length);
            return true;
        }

        private IntPtr HookCallback(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code >= 0 && (wParam.ToInt32() == Native.WM_KEYDOWN || wParam.ToInt32() == Native.WM_SYSKEYDOWN))
            {
                Native.KBDLLHOOKSTRUCT k = (Native.KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.KBDLLHOOKSTRUCT));
                // The swallowed keys never reach this thread's key state, so it is built here.
                byte[] state = new byte[256];
                Keys modifiers = Keys.None;
                if (Native.GetAsyncKeyState((int)Keys.ShiftKey) < 0) { modifiers |= Keys.Shift; state[(int)Keys.ShiftKey] = 0x80; }
                if (Native.GetAsyncKeyState((int)Keys.ControlKey) < 0) { modifiers |= Keys.Control; state[(int)Keys.ControlKey] = 0x80; }
                if (Native.GetAsyncKeyState((int)Keys.Menu) < 0) { modifiers |= Keys.Alt; state[(int)Keys.Menu] = 0x80; }
                state[(int)Keys.CapsLock] = (byte)(Native.GetKeyState((int)Keys.CapsLock) & 1);
                StringBuilder text = new StringBuilder(8);
                char c = Native.ToUnicode((uint)k.vkCode, (uint)k.scanCode, state, text, text.Capacity, 0) == 1 ? text[0] : '\0';
                if (HandleKey((Keys)k.vkCode | modifiers, c)) return new IntPtr(1);
            }
            return Native.CallNextHookEx(hook, code, wParam, lParam);
        }

        private void StopCapture()
        {
            capturing = false;
            if (hook == IntPtr.Zero) return;
            try { Native.UnhookWindowsHookEx(hook); }
            catch (Exception) { }
            hook = IntPtr.Zero;
        }

        private void SendTyped()
        {
            StopCapture();
            string text = typed.ToString().Trim();
            typed.Length = 0;
            if (text.Length > 0) Ask(text);
            else overlay.SetState(false, false, false, 0);
        }

        // Without text the question is a screenshot of the screen under the cursor.
        private void Ask(string text)
        {
            busy = true;
            overlay.ShowOnTop();
            overlay.SetState(true, false, false, 0);
            Settings s = settings;
            Task.Run(delegate
            {
                string shown;
                bool limit = false;
                try
                {
                    byte[] png = text == null ? Screenshot() : null;
                    Answer answer = Engines.Solve(s, png, png == null ? null : ".png", text, s.Depth, s.ExplainChars);
                    shown = string.IsNullOrEmpty(answer.Explain) ? answer.Short : answer.Short + "\n" + answer.Explain;
                }
                catch (Exception ex)
                {
                    Log.Write("Frage fehlgeschlagen: " + ex.Message);
                    shown = ex.Message;
                    limit = Engines.LooksLikeLimit(ex.Message);
                }
                overlay.BeginInvoke((MethodInvoker)delegate
                {
                    busy = false;
                    overlay.SetState(false, limit, false, 0);
                    overlay.SetText(shown);
                });
            });
        }

        private static byte[] Screenshot()
        {
            Rectangle bounds = Screen.FromPoint(Cursor.Position).Bounds;
            using (Bitmap shot = new Bitmap(bounds.Width, bounds.Height))
            using (MemoryStream png = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(shot)) g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                shot.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }

        private void OverlayChanged(object sender, EventArgs e)
        {
            settings.OverlayWidth = overlay.OverlayWidth;
            settings.OverlayLeft = overlay.Left;
            settings.OverlayTop = overlay.HomeTop;
            settings.OverlayPlaced = true;
            settings.Save();
        }

        private void LoadModels(object sender, EventArgs e)
        {
            Settings s = settings;
            Task.Run(delegate
            {
                string models = null;
                string error = null;
                try { models = string.Join(",", Engines.ListOpenModels(s)); }
                catch (Exception ex)
                {
                    error = ex.Message;
                    Log.Write("Modellliste: " + error);
                }
                overlay.BeginInvoke((MethodInvoker)delegate
                {
                    if (error == null)
                    {
                        s.OpenModels = models;
                        s.Save();
                    }
                    else overlay.SetText(error);
                    overlay.ModelsLoaded(error == null);
                });
            });
        }

        protected override void ExitThreadCore()
        {
            StopCapture();
            if (settingsForm != null) settingsForm.Dispose();
            tray.Visible = false;
            tray.Dispose();
            overlay.Dispose();
            base.ExitThreadCore();
        }
    }
}
