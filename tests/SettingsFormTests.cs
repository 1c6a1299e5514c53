/*
 * Opens the settings window through the tray menu of a real TrayApp. The tests check that saving,
 * cancelling, Testen and Modelle laden reach the settings file, the live overlay and the status
 * label. Each test starts from a fresh environment with a default settings file and reaches
 * private controls by name through TestEnv.Get and TestEnv.Call. Background results are awaited by
 * pumping messages with TestEnv.Pump until the status label changes or 60 seconds pass. Every test
 * ends with ExitThread.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Bulby
{
    public class SettingsFormTests
    {
        private readonly TrayApp app;

        public SettingsFormTests()
        {
            TestEnv.Fresh();
            // Writing default settings first means Load finds a file, so the app does not start as
            // a first start.
            new Settings().Save();
            bool firstStart;
            app = new TrayApp(Settings.Load(out firstStart));
        }

        private SettingsForm Open()
        {
            NotifyIcon tray = (NotifyIcon)TestEnv.Get(app, "tray");
            // The first tray menu item opens the settings window. The form is then read from the
            // app's settingsForm field, and messages are pumped for the full 200 ms, since the
            // condition never holds, so the form can show.
            tray.ContextMenuStrip.Items[0].PerformClick();
            SettingsForm form = (SettingsForm)TestEnv.Get(app, "settingsForm");
            TestEnv.Pump(() => false, 200);
            return form;
        }

        private static T Field<T>(SettingsForm form, string name)
        {
            return (T)TestEnv.Get(form, name);
        }

        private static void Press(SettingsForm form, string text)
        {
            // Finds a button anywhere in the control tree by its caption, and requires it to be
            // styled before clicking it.
            GlassButton button = Descendants(form).OfType<GlassButton>().First(b => b.Text == text);
            Assert.True(button.Styled);
            button.PerformClick();
        }

        /// <summary>
        /// Walks the tree depth first, yielding each control before its own children.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control inner in Descendants(child)) yield return inner;
            }
        }

        private static string SettingsFile()
        {
            return File.ReadAllText(Path.Combine(Settings.DataDir, "einstellungen.json"));
        }

        [Fact]
        public void SavedEditsReachTheFileTheOverlayAndTheShortcuts()
        {
            SettingsForm form = Open();
            // Opening again returns the same window, not a second one.
            Assert.Same(form, Open());
            OverlayForm preview = Field<OverlayForm>(form, "preview");
            Assert.True(preview.Visible);
            // Changing the controls updates the preview at once, before anything is saved.
            Field<NumericUpDown>(form, "width").Value = 500;
            Field<NumericUpDown>(form, "opacity").Value = 80;
            Field<NumericUpDown>(form, "fontSize").Value = 14;
            TestEnv.Call(form, "SetColor", Field<ColorDot>(form, "back"), Color.FromArgb(10, 20, 30));
            Assert.Equal(500, preview.OverlayWidth);
            Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb(), ((Color)TestEnv.Get(preview, "tint")).ToArgb());
            // Opacity 80 percent shows up as alpha 204, that is 80 × 255 / 100.
            Assert.Equal(204, TestEnv.Get(preview, "tintAlpha"));
            Assert.Equal(14f, TestEnv.Get(preview, "fontPoints"));
            Field<ComboBox>(form, "depth").SelectedIndex = 2;
            Field<HotkeyBox>(form, "mainHotkey").Text = "Strg+Alt+K";
            Field<TextBox>(form, "extra").Text = "Antworte auf Deutsch.";
            Press(form, "Speichern");
            Assert.True(form.IsDisposed);
            Assert.True(preview.IsDisposed);
            bool firstStart;
            Settings saved = Settings.Load(out firstStart);
            Assert.Equal(500, saved.OverlayWidth);
            Assert.Equal(80, saved.OverlayOpacity);
            Assert.Equal(2, saved.Depth);
            // The colour 10, 20, 30 is saved as hex #0A141E, one two-digit pair per channel.
            Assert.Equal("#0A141E", saved.OverlayBack);
            Assert.Equal("Antworte auf Deutsch.", saved.Extra);
            OverlayForm overlay = (OverlayForm)TestEnv.Get(app, "overlay");
            Assert.Equal(500, overlay.OverlayWidth);
            Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb(), ((Color)TestEnv.Get(overlay, "tint")).ToArgb());
            // Registered anew from the new text (under Mono the Windows call fails and says so).
            Assert.Contains("Tastenkürzel Strg+Alt+K", File.ReadAllText(Path.Combine(Settings.DataDir, "protokoll.txt")));
            // After the input hotkey fires, HandleKey accepts the newly saved shortcut, and the
            // overlay is no longer capturing afterwards.
            app.OnHotkey(TrayApp.InputId);
            Assert.True(app.HandleKey(Keys.Control | Keys.Alt | Keys.K, '\0'));
            Assert.False((bool)TestEnv.Get(overlay, "capturing"));
            app.ExitThread();
        }

        [Fact]
        public void CancellingLeavesTheFileAsItWas()
        {
            string before = SettingsFile();
            SettingsForm form = Open();
            Field<NumericUpDown>(form, "width").Value = 900;
            // The form's CancelButton is the Abbrechen button, so Escape cancels as well.
            Assert.Equal("Abbrechen", ((Button)form.CancelButton).Text);
            Press(form, "Abbrechen");
            Assert.True(form.IsDisposed);
            Assert.Equal(before, SettingsFile());
            // The overlay keeps the default width of 320 because nothing was saved.
            Assert.Equal(320, ((OverlayForm)TestEnv.Get(app, "overlay")).OverlayWidth);
            app.ExitThread();
        }

        [Fact]
        public void TestenShowsOkOrTheError()
        {
            SettingsForm form = Open();
            Label status = Field<Label>(form, "status");
            Press(form, "Testen");
            // The result arrives asynchronously; if the label never reads OK, the failure message
            // shows what it read instead.
            Assert.True(TestEnv.Pump(() => status.Text == "OK", 60000), status.Text);
            string path = Environment.GetEnvironmentVariable("PATH");
            try
            {
                // With the tool off PATH, the status label shows ClaudeMissing exactly.
                Environment.SetEnvironmentVariable("PATH", "/usr/bin:/bin");
                Press(form, "Testen");
                Assert.True(TestEnv.Pump(() => status.Text == Engines.ClaudeMissing, 60000), status.Text);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
            app.ExitThread();
        }

        [Fact]
        public void ModelleLadenFillsTheModelChoice()
        {
            SettingsForm form = Open();
            // Index 1 of the engine box selects OpenCode, as the saved UsesClaude being false
            // confirms.
            Field<ComboBox>(form, "engine").SelectedIndex = 1;
            Field<ComboBox>(form, "openModel").Text = "local/tutor";
            Label status = Field<Label>(form, "status");
            Press(form, "Modelle laden");
            Assert.True(TestEnv.Pump(() => status.Text.EndsWith("Modelle geladen"), 60000), status.Text);
            ComboBox models = Field<ComboBox>(form, "openModel");
            Assert.Contains("local/notes", models.Items.Cast<string>());
            // Loading the list keeps the model that was already typed.
            Assert.Equal("local/tutor", models.Text);
            Press(form, "Speichern");
            bool firstStart;
            Settings saved = Settings.Load(out firstStart);
            Assert.False(saved.UsesClaude);
            Assert.Equal("local/tutor", saved.OpenModel);
            // The loaded list is saved too, comma-separated in OpenModels.
            Assert.Contains("local/notes", saved.OpenModels.Split(','));
            app.ExitThread();
        }
    }
}
