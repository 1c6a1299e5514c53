using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Bulby
{
    // Das Einstellungsfenster: randlos, an der ganzen Fläche verschiebbar, daneben eine
    // Vorschau des Overlays, die jeder Änderung sofort folgt.
    internal sealed class SettingsForm : Form
    {
        private readonly Settings original;
        private readonly Action<Settings> save;
        private readonly OverlayForm preview = new OverlayForm(true);
        private readonly TableLayoutPanel table = new TableLayoutPanel();
        private string openModels;

        private readonly ComboBox engine = List(false, "Claude Code", "OpenCode");
        private readonly TextBox claudePath = new TextBox();
        private readonly ComboBox claudeModel = List(true, "sonnet", "opus", "haiku");
        private readonly ComboBox claudeEffort = List(false, "", "low", "medium", "high");
        private readonly TextBox openPath = new TextBox();
        private readonly ComboBox openModel = List(true);
        private readonly ComboBox openVariant = List(true, "", "low", "medium", "high");
        private readonly TextBox extra = new TextBox();
        private readonly ComboBox depth = List(false, "Nur die Lösung", "Kurz erklärt", "Ausführlich");
        private readonly NumericUpDown explainChars = Number(50, 1000, 0);
        private readonly HotkeyBox mainHotkey = new HotkeyBox();
        private readonly HotkeyBox inputHotkey = new HotkeyBox();
        private readonly ColorDot back;
        private readonly ColorDot fore;
        private readonly NumericUpDown opacity = Number(5, 100, 0);
        private readonly NumericUpDown width = Number(OverlayForm.MinOverlayWidth, OverlayForm.MaxOverlayWidth, 0);
        private readonly NumericUpDown fontSize = Number(6, 30, 1);
        private readonly Label status = new Label();

        public SettingsForm(Settings settings, Action<Settings> save)
        {
            original = settings;
            this.save = save;
            openModels = settings.OpenModels;
            Text = "Bulby – Einstellungen";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Ui.Soft;
            ForeColor = Ui.TextDark;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(16);

            table.ColumnCount = 3;
            table.AutoSize = true;
            table.Dock = DockStyle.Fill;
            Label title = new Label();
            title.Text = "Einstellungen";
            title.Font = new Font(Font.FontFamily, 13f, FontStyle.Bold);
            title.AutoSize = true;
            table.Controls.Add(title, 0, 0);
            table.SetColumnSpan(title, 3);
            table.RowCount = 1;

            engine.SelectedIndex = settings.UsesClaude ? 0 : 1;
            claudePath.Text = settings.ClaudePath;
            claudeModel.Text = settings.ClaudeModel;
            claudeEffort.SelectedItem = settings.ClaudeEffort;
            openPath.Text = settings.OpenPath;
            openModel.Items.AddRange(openModels.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries));
            openModel.Text = settings.OpenModel;
            openVariant.Text = settings.OpenVariant;
            extra.Text = settings.Extra;
            depth.SelectedIndex = Math.Max(0, Math.Min(2, settings.Depth));
            explainChars.Value = Math.Max(explainChars.Minimum, Math.Min(explainChars.Maximum, settings.ExplainChars));
            mainHotkey.Text = settings.MainHotkey;
            inputHotkey.Text = settings.InputHotkey;
            back = new ColorDot(Settings.ParseColor(settings.OverlayBack, Color.White));
            fore = new ColorDot(Settings.ParseColor(settings.OverlayFore, Glass.Ink));
            opacity.Value = Math.Max(opacity.Minimum, Math.Min(opacity.Maximum, settings.OverlayOpacity));
            width.Value = Math.Max(width.Minimum, Math.Min(width.Maximum, settings.OverlayWidth));
            fontSize.Value = Math.Max(fontSize.Minimum, Math.Min(fontSize.Maximum, (decimal)settings.OverlayFontSize));

            Row("KI", engine, null);
            Row("Claude Code: Pfad", claudePath, null);
            Row("Claude Code: Modell", claudeModel, null);
            Row("Claude Code: Denkaufwand", claudeEffort, null);
            Row("OpenCode: Pfad", openPath, null);
            Row("OpenCode: Modell", openModel, Button("Modelle laden", false, LoadModels));
            Row("OpenCode: Variante", openVariant, null);
            Row("Zusätzlicher Hinweis", extra, null);
            Row("Antworttiefe", depth, null);
            Row("Länge der Erklärung (Zeichen)", explainChars, null);
            Row("Haupt-Shortcut", mainHotkey, null);
            Row("Eingabe-Shortcut", inputHotkey, null);
            Row("Overlay: Hintergrund", back, null);
            Row("Overlay: Schrift", fore, null);
            Row("Overlay: Deckkraft (%)", opacity, null);
            Row("Overlay: Breite (px)", width, null);
            Row("Overlay: Schriftgröße", fontSize, null);
            status.AutoSize = true;
            status.ForeColor = Ui.TextSoft;
            status.MaximumSize = new Size(420, 0);
            Row("", status, Button("Testen", false, Test));

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.AutoSize = true;
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.Dock = DockStyle.Fill;
            buttons.Controls.Add(Button("Speichern", true, delegate { this.save(Collect()); Close(); }));
            Button cancel = Button("Abbrechen", false, delegate { Close(); });
            buttons.Controls.Add(cancel);
            CancelButton = cancel;
            table.Controls.Add(buttons, 0, table.RowCount);
            table.SetColumnSpan(buttons, 3);
            Controls.Add(table);

            back.Click += delegate { PickColor(back); };
            fore.Click += delegate { PickColor(fore); };
            opacity.ValueChanged += delegate { Preview(); };
            width.ValueChanged += delegate { Preview(); };
            fontSize.ValueChanged += delegate { Preview(); };
            Ui.MakeDragHandle(this);
            Ui.MakeDragHandle(table);
        }

        private static ComboBox List(bool editable, params string[] items)
        {
            ComboBox box = new ComboBox();
            box.DropDownStyle = editable ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
            box.Items.AddRange(items);
            return box;
        }

        private static NumericUpDown Number(int min, int max, int decimals)
        {
            NumericUpDown number = new NumericUpDown();
            number.Minimum = min;
            number.Maximum = max;
            number.DecimalPlaces = decimals;
            return number;
        }

        private static Button Button(string text, bool primary, EventHandler click)
        {
            GlassButton button = new GlassButton();
            button.Text = text;
            Ui.StyleButton(button, primary);
            button.Click += click;
            return button;
        }

        private void Row(string label, Control field, Control after)
        {
            int row = table.RowCount++;
            Label name = new Label();
            name.Text = label;
            name.AutoSize = true;
            name.Anchor = AnchorStyles.Left;
            Ui.MakeDragHandle(name);
            if (!(field is ColorDot)) field.Width = 260;
            field.Anchor = AnchorStyles.Left;
            table.Controls.Add(name, 0, row);
            table.Controls.Add(field, 1, row);
            if (after != null) table.Controls.Add(after, 2, row);
        }

        // The edited values, on a copy of the settings.
        private Settings Collect()
        {
            Settings s = original.Copy();
            s.Engine = engine.SelectedIndex == 1 ? "opencode" : "claude";
            s.ClaudePath = claudePath.Text.Trim();
            s.ClaudeModel = claudeModel.Text.Trim();
            s.ClaudeEffort = (string)claudeEffort.SelectedItem ?? "";
            s.OpenPath = openPath.Text.Trim();
            s.OpenModel = openModel.Text.Trim();
            s.OpenModels = openModels;
            s.OpenVariant = openVariant.Text.Trim();
            s.Extra = extra.Text.Trim();
            s.Depth = depth.SelectedIndex;
            s.ExplainChars = (int)explainChars.Value;
            s.MainHotkey = mainHotkey.Text;
            s.InputHotkey = inputHotkey.Text;
            s.OverlayBack = ColorTranslator.ToHtml(back.ForeColor);
            s.OverlayFore = ColorTranslator.ToHtml(fore.ForeColor);
            s.OverlayOpacity = (int)opacity.Value;
            s.OverlayWidth = (int)width.Value;
            s.OverlayFontSize = (float)fontSize.Value;
            return s;
        }

        private void PickColor(ColorDot dot)
        {
            using (ColorDialog dialog = new ColorDialog())
            {
                dialog.Color = dot.ForeColor;
                if (dialog.ShowDialog(this) == DialogResult.OK) SetColor(dot, dialog.Color);
            }
        }

        private void SetColor(ColorDot dot, Color color)
        {
            dot.ForeColor = color;
            dot.Invalidate();
            Preview();
        }

        private void Preview()
        {
            preview.Apply(Collect());
            preview.Location = new Point(Right + 16, Top);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Preview();
            preview.SetText("B, Paris\nSo sieht eine Antwort im Overlay aus.");
            preview.Show();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen pen = new Pen(Ui.Line))
            {
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            preview.Dispose();
            base.OnFormClosed(e);
        }

        // Both run off the UI thread; the result shows under the fields.
        private void Test(object sender, EventArgs e)
        {
            Settings s = Collect();
            status.Text = "Teste ...";
            Task.Run(delegate
            {
                string text;
                try { text = Engines.Ping(s); }
                catch (Exception ex) { text = ex.Message; }
                BeginInvoke((MethodInvoker)delegate { status.Text = text; });
            });
        }

        private void LoadModels(object sender, EventArgs e)
        {
            Settings s = Collect();
            status.Text = "Lade Modelle ...";
            Task.Run(delegate
            {
                List<string> models = null;
                string error = null;
                try { models = Engines.ListOpenModels(s); }
                catch (Exception ex) { error = ex.Message; }
                BeginInvoke((MethodInvoker)delegate
                {
                    if (error != null)
                    {
                        status.Text = error;
                        return;
                    }
                    openModels = string.Join(",", models);
                    string current = openModel.Text;
                    openModel.Items.Clear();
                    openModel.Items.AddRange(models.ToArray());
                    openModel.Text = current.Length > 0 ? current : models[0];
                    status.Text = models.Count + " Modelle geladen";
                });
            });
        }
    }
}
