/*
 * Drives a TrayApp in process through its hotkeys, key handling, tray menu and overlay clicks, and
 * reads internal fields through TestEnv.Get to check each state. Answers are awaited by pumping
 * until the app stops being busy. Several tests replace the engine executable with small scripts
 * so that run counts and error results can be checked. Settings written by the app are read back
 * from the data directory with Settings.Load. One test starts the built program as a separate mono
 * process.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Bulby
{
    public class TrayAppTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so TestEnv.Fresh runs before every test and
        /// each one starts from its own fresh environment.
        /// </summary>
        public TrayAppTests()
        {
            TestEnv.Fresh();
        }

        [Fact]
        public void StartsWithTrayIconAndOverlayAndBeendenEndsIt()
        {
            bool firstStart;
            Settings settings = Settings.Load(out firstStart);
            TrayApp app = new TrayApp(settings);
            bool ended = false;
            // Ending the app through the menu must raise ThreadExit; the flag records that it did.
            app.ThreadExit += delegate { ended = true; };
            NotifyIcon tray = (NotifyIcon)TestEnv.Get(app, "tray");
            OverlayForm overlay = (OverlayForm)TestEnv.Get(app, "overlay");
            Assert.True(tray.Visible);
            // The items are checked in order because the test below clicks index 1 for
            // "Neuerungen" and index 2 for "Beenden".
            Assert.Equal(new[] { "Einstellungen", "Neuerungen", "Beenden" }, tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
            Assert.True(overlay.Visible);
            Assert.Equal(OverlayForm.DefaultLocation(320), overlay.Location);
            tray.ContextMenuStrip.Items[1].PerformClick();
            // Single fails unless exactly one StartDialog is open, so the click must have opened
            // exactly one.
            StartDialog news = Application.OpenForms.OfType<StartDialog>().Single();
            Assert.Equal("Changelog", TestEnv.Get(news, "page").ToString());
            news.Close();
            tray.ContextMenuStrip.Items[2].PerformClick();
            Assert.True(ended);
            Assert.True(overlay.IsDisposed);
        }

        private static TrayApp Start(Settings settings)
        {
            return new TrayApp(settings);
        }

        private static OverlayForm Overlay(TrayApp app)
        {
            return (OverlayForm)TestEnv.Get(app, "overlay");
        }

        private static string Shown(TrayApp app)
        {
            // The assertion fails if busy is still true when the 120000 ms limit passes, and only
            // after that is the overlay's answerText read.
            Assert.True(TestEnv.Pump(() => !(bool)TestEnv.Get(app, "busy"), 120000));
            return (string)TestEnv.Get(Overlay(app), "answerText");
        }

        // Clicks the overlay's area with this name and value, as the last drawing laid it out.
        private static void ClickHit(OverlayForm overlay, string name, int value)
        {
            // Redraw first, so that hits holds the areas of the current layout and not an older
            // one.
            overlay.Redraw();
            foreach (object hit in (IEnumerable)TestEnv.Get(overlay, "hits"))
            {
                if ((string)TestEnv.Get(hit, "Name") != name || (int)TestEnv.Get(hit, "Value") != value) continue;
                RectangleF r = (RectangleF)TestEnv.Get(hit, "Rect");
                TestEnv.Click(overlay, new Point((int)(r.X + r.Width / 2), (int)(r.Y + r.Height / 2)));
                return;
            }
            // No matching area: the message joins name and value, for example "model1".
            throw new InvalidOperationException(name + value);
        }

        private static Settings Saved()
        {
            bool firstStart;
            return Settings.Load(out firstStart);
        }

        [Fact]
        public void MainShortcutAnswersAScreenshotOfTheScreen()
        {
            TrayApp app = Start(new Settings());
            app.OnHotkey(TrayApp.MainId);
            // busy is already true right after the hotkey, before any answer has arrived.
            Assert.True((bool)TestEnv.Get(Overlay(app), "busy"));
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            // On a 1920×1080 primary screen the expected text is "Bild mit 1920×1080 Pixeln".
            Assert.Equal("Bild mit " + screen.Width + "×" + screen.Height + " Pixeln", Shown(app));
            app.ExitThread();
        }

        [Fact]
        public void BlindInputSendsTheTypedTextWithItsExplanation()
        {
            Settings settings = new Settings();
            settings.Depth = 1;
            TrayApp app = Start(settings);
            app.OnHotkey(TrayApp.InputId);
            Assert.True((bool)TestEnv.Get(Overlay(app), "capturing"));
            // A modifier on its own returns false, so it is not taken as input.
            Assert.False(app.HandleKey(Keys.Shift | Keys.ShiftKey, '\0'));
            Assert.True(app.HandleKey(Keys.D7, '7'));
            Assert.True(app.HandleKey(Keys.Shift | Keys.Oemplus, '*'));
            Assert.True(app.HandleKey(Keys.X, 'x'));
            // Backspace removes the x, so the input becomes "7*6", three characters, as checked
            // below.
            Assert.True(app.HandleKey(Keys.Back, '\b'));
            Assert.True(app.HandleKey(Keys.D6, '6'));
            Assert.Equal(3, TestEnv.Get(Overlay(app), "captureChars"));
            Assert.True(app.HandleKey(Keys.Control | Keys.Shift | Keys.Q, '\u0011'));
            Assert.Equal("42\n7*6 = 42", Shown(app));
            // After sending, capture has ended, so later keys are no longer taken.
            Assert.False(app.HandleKey(Keys.A, 'a'));
            app.ExitThread();
        }

        [Fact]
        public void EscapeOrEmptyInputSendsNothing()
        {
            TrayApp app = Start(new Settings());
            app.OnHotkey(TrayApp.InputId);
            app.HandleKey(Keys.A, 'a');
            // Escape ends capture without sending anything, so the next key is not taken.
            Assert.True(app.HandleKey(Keys.Escape, '\u001b'));
            Assert.False((bool)TestEnv.Get(Overlay(app), "capturing"));
            Assert.False(app.HandleKey(Keys.B, 'b'));
            app.OnHotkey(TrayApp.InputId);
            app.HandleKey(Keys.Space, ' ');
            // Pressing the main hotkey during capture ends it; because the input is only a space,
            // nothing is sent, and busy and the answer stay unset.
            app.OnHotkey(TrayApp.MainId);
            Assert.False((bool)TestEnv.Get(app, "busy"));
            Assert.Equal("", TestEnv.Get(Overlay(app), "answerText"));
            app.ExitThread();
        }

        [Fact]
        public void ProgramStartsSavesTheFirstSettingsAndKeepsRunning()
        {
            // Runs the built program as a separate process under mono, with its path quoted;
            // finally kills it whether the assertions pass or not.
            using (Process program = Process.Start("mono", Proc.Quote(typeof(Program).Assembly.Location)))
            {
                try
                {
                    string file = Path.Combine(Settings.DataDir, "einstellungen.json");
                    Assert.True(TestEnv.Pump(() => File.Exists(file), 30000));
                    // The program must still be running two seconds after it has written its first
                    // settings file.
                    Thread.Sleep(2000);
                    Assert.False(program.HasExited);
                }
                finally
                {
                    program.Kill();
                }
            }
        }

        [Fact]
        public void SecondPressWhileAQuestionRunsIsIgnored()
        {
            string counter = Path.GetTempFileName();
            Settings settings = new Settings();
            // The fake engine adds one line to the counter file on each run, sleeps a second, then
            // prints a successful result.
            settings.ClaudePath = TestEnv.Tool("echo x >> " + counter + "\nsleep 1\necho '{\"is_error\":false,\"result\":\"<<<fertig>>>\"}'\n");
            TrayApp app = Start(settings);
            app.OnHotkey(TrayApp.MainId);
            app.OnHotkey(TrayApp.MainId);
            app.OnHotkey(TrayApp.InputId);
            // Only the text between the markers is shown.
            Assert.Equal("fertig", Shown(app));
            // One line in the counter file means the two presses made while the first was running
            // started no further run, and the input hotkey started no capture either.
            Assert.Single(File.ReadAllLines(counter));
            Assert.False((bool)TestEnv.Get(Overlay(app), "capturing"));
            app.ExitThread();
        }

        [Fact]
        public void CtrlVAddsTheClipboardText()
        {
            TrayApp app = Start(new Settings());
            Clipboard.SetText("3+4");
            app.OnHotkey(TrayApp.InputId);
            // Ctrl+V is taken and adds the clipboard's three characters "3+4"; Escape then
            // discards them without sending.
            Assert.True(app.HandleKey(Keys.Control | Keys.V, '\u0016'));
            Assert.Equal(3, TestEnv.Get(Overlay(app), "captureChars"));
            app.HandleKey(Keys.Escape, '\u001b');
            app.ExitThread();
        }

        [Fact]
        public void LimitErrorShowsTheLimitState()
        {
            Settings settings = new Settings();
            settings.ClaudePath = TestEnv.Script("{\"is_error\":true,\"result\":\"Usage limit reached\"}", 1);
            TrayApp app = Start(settings);
            app.OnHotkey(TrayApp.InputId);
            app.HandleKey(Keys.D1, '1');
            // Unlike the space-only case, the main hotkey here sends the captured "1".
            app.OnHotkey(TrayApp.MainId);
            // The engine's error text follows a fixed German sentence; the error also sets
            // limitHit and is written to protokoll.txt.
            Assert.Equal("Dein Abo-Kontingent ist gerade aufgebraucht. Usage limit reached", Shown(app));
            Assert.True((bool)TestEnv.Get(Overlay(app), "limitHit"));
            Assert.Contains("Usage limit reached", File.ReadAllText(Path.Combine(Settings.DataDir, "protokoll.txt")));
            app.ExitThread();
        }

        [Fact]
        public void ModelListNeededLoadsAndStoresOpenModels()
        {
            Settings settings = new Settings();
            settings.Engine = "opencode";
            settings.OpenModel = "local/tutor";
            TrayApp app = Start(settings);
            OverlayForm overlay = Overlay(app);
            ClickHit(overlay, "menu", 0);
            // The menu is opened, and the test waits until menuP reaches 1 before clicking model
            // entry 1.
            Assert.True(TestEnv.Pump(() => (float)TestEnv.Get(overlay, "menuP") >= 1f, 5000));
            ClickHit(overlay, "model", 1);
            Assert.True(TestEnv.Pump(() => !(bool)TestEnv.Get(overlay, "loadingModels"), 60000));
            // After loading, the model list read from the engine is saved comma-separated, and the
            // chosen model differs from local/tutor.
            Assert.Contains("local/notes", Saved().OpenModels.Split(','));
            Assert.NotEqual("local/tutor", Saved().OpenModel);
            app.ExitThread();
        }

        [Fact]
        public void DepthAndPlaceReachTheSettingsFileAndTheNextStart()
        {
            TrayApp app = Start(new Settings());
            OverlayForm overlay = Overlay(app);
            ClickHit(overlay, "depth", 2);
            // Clicking depth 2 saves the value at once, with no further step needed.
            Assert.Equal(2, Saved().Depth);
            overlay.Location = new Point(100, 200);
            // A click near the top centre, 5 px down, after the move marks the overlay as placed
            // in the saved settings.
            TestEnv.Click(overlay, new Point(overlay.Width / 2, 5));
            Assert.True(Saved().OverlayPlaced);
            app.ExitThread();
            TrayApp next = Start(Saved());
            // A new start from the saved settings puts the overlay back at the moved position.
            Assert.Equal(new Point(100, 200), Overlay(next).Location);
            next.ExitThread();
        }

        [Fact]
        public void LogAppendsTimeStampedLines()
        {
            Log.Write("erste Zeile");
            Log.Write("zweite Zeile");
            string[] lines = File.ReadAllLines(Path.Combine(Settings.DataDir, "protokoll.txt"));
            // Fresh leaves the log empty, so exactly the two new lines are present, each with a
            // date and time, two spaces, then the text.
            Assert.Equal(2, lines.Length);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  zweite Zeile$", lines[1]);
        }
    }
}
