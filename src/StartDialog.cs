/*
 * Shows the startup window, which has three pages: a welcome screen, a six-step illustrated
 * tutorial and a changelog list. Render is the only painting path. It clears the hit list, draws
 * the captured backdrop and a glass pane, then calls the renderer for the current page, and that
 * renderer registers each clickable rectangle through AddButton or AddLink. The mouse handlers
 * hit-test against the rectangles from the last render, and the keyboard handler maps keys to the
 * same button ids. Both routes end in Press, which changes page or step or closes the window.
 * Press also resets the shared fade value and restarts the timer, and the timer ramps fade back up
 * while every alpha is scaled through A.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Bulby
{
    // Startfenster (liquid glass): Willkommen → Ja (Durchlauf) / Nein (Changelog).
    // Der Durchlauf erklärt mit Illustrationen alle Funktionen.
    internal sealed class StartDialog : LayeredWindow
    {
        /// <summary>
        /// Render dispatches on this value; Welcome and Changelog map to their own renderers, and
        /// every other value falls through to RenderChangelog.
        /// </summary>
        private enum Page { Welcome, Tutorial, Changelog }

        /// <summary>
        /// Each row holds a symbol glyph, a bold title and a one-line description, read by
        /// RenderChangelog at indices 0, 1 and 2. Every row must have at least three entries. Row
        /// order is display order, and each row's icon colour is picked by the same index.
        /// </summary>
        public static readonly string[][] Changelog = {
            new[] { "⌨", "Blind-Eingabe", "Shortcut drücken, Frage tippen – ohne Textfeld, das aktive Fenster bekommt nichts ab." },
            new[] { "◐", "Antworttiefe im Overlay", "Grün = nur die Lösung, Gelb = kurz erklärt, Rot = ausführlich." },
            new[] { "•••", "Schnellmenü", "Klick auf die drei Punkte: Modell, Denkaufwand, Claude Code ⇄ OpenCode." },
            new[] { "◇", "Liquid-Glass-Design", "Transluzentes Glas mit Unschärfe für Overlay, Einstellungen und Start." },
            new[] { "↻", "Automatische Updates", "Prüft beim Start deine Website; dazu der Button „Jetzt aktualisieren“." },
            new[] { "🔗", "URLs als Eingabe", "Eine URL in der Blind-Eingabe (Strg+V) wird abgerufen statt eines Screenshots." },
            new[] { "★", "Startfenster", "Einführung zum Durchklicken und diese Übersicht bei jedem Start." }
        };

        /// <summary>
        /// The number of tutorial steps. It must match the cases in StepTexts and DrawIllustration,
        /// which give steps 0 to 4 their own cases and send every higher index to the default. It
        /// also sets how many page dots are drawn and which step turns "Weiter" into "Fertig".
        /// </summary>
        private const int StepCount = 6;

        private readonly Settings cfg;
        /// <summary>
        /// firstStart only changes the welcome wording, and offerSkip only decides whether the skip
        /// link is drawn and can be clicked.
        /// </summary>
        private readonly bool firstStart, offerSkip;
        private Page page;
        /// <summary>
        /// Tutorial position, kept in the range 0 to StepCount - 1 by Press. "yes" and "tour" reset
        /// it to 0, but switching to the changelog leaves it unchanged.
        /// </summary>
        private int step;
        private readonly Backdrop backdrop;
        /// <summary>
        /// Both hold a button id from the hit list, or null when the pointer is over nothing or no
        /// press is armed.
        /// </summary>
        private string hover, pressedButton;

        private readonly Font heroFont, titleFont, bodyFont, smallFont, buttonFont, iconFont;
        private readonly int width, height;
        /// <summary>
        /// Hit regions paired with button ids. The list is rebuilt on every Render, so only the
        /// buttons of the page last drawn can be clicked.
        /// </summary>
        private readonly List<KeyValuePair<RectangleF, string>> buttons = new List<KeyValuePair<RectangleF, string>>();
        /// <summary>
        /// Drives the fade-in; see the Tick handler in the constructor.
        /// </summary>
        private readonly Timer anim = new Timer();
        private float fade;                 // Seitenwechsel-Einblendung 0..1

        /// <summary>
        /// openChangelog opens directly on the changelog; otherwise the dialog starts on the
        /// welcome page.
        /// </summary>
        public StartDialog(Settings cfg, bool firstStart, bool offerSkip, bool openChangelog)
            : base(true, false, true)
        {
            this.cfg = cfg; this.firstStart = firstStart; this.offerSkip = offerSkip;
            page = openChangelog ? Page.Changelog : Page.Welcome;

            Text = "Bulby";
            ShowInTaskbar = true;
            KeyPreview = true;
            // A failure to read the executable's icon is swallowed, and the window opens without
            // an icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (Exception) { }

            CornerRadius = (int)Math.Round(22f * S);
            width = (int)(620f * S); height = (int)(480f * S);
            // Centers the window on the working area of the monitor under the mouse cursor. For
            // example, with a 1920×1040 work area at the origin and a width of 620 pixels, x =
            // (1920 − 620) / 2 = 650.
            Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            Location = new Point(wa.Left + (wa.Width - width) / 2, wa.Top + (wa.Height - height) / 2);
            Size = new Size(width, height);
            // The screen behind the window is captured once, for the starting rectangle, and
            // Render later draws this single capture at the current Location.
            backdrop = Backdrop.Capture(new Rectangle(Location, Size));

            heroFont = Glass.PxFont("Segoe UI Semibold", 21f);
            titleFont = Glass.PxFont("Segoe UI Semibold", 15f);
            bodyFont = Glass.PxFont("Segoe UI", 10.5f);
            smallFont = Glass.PxFont("Segoe UI", 9f);
            buttonFont = Glass.PxFont("Segoe UI Semibold", 10f);
            iconFont = Glass.PxFont("Segoe UI Symbol", 12f);

            // Each 15 ms tick adds 0.08 to fade, capped at 1, and redraws. From 0 that takes 13
            // ticks, and from 0.35 it takes 9 ticks (0.35 + 9 × 0.08 ≥ 1). The timer stops itself
            // once fade reaches 1.
            anim.Interval = 15;
            anim.Tick += delegate { fade = Math.Min(1f, fade + 0.08f); Redraw(); if (fade >= 1f) anim.Stop(); };
        }

        /// <summary>
        /// The window is activated so it takes keyboard focus, and the fade starts from 0 here, so
        /// the first page eases in when it appears.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Activate();
            anim.Start();
        }

        /// <summary>
        /// Releases the timer, the backdrop and the six fonts made in the constructor. Fonts and
        /// brushes made while drawing are released by their own using blocks.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                anim.Dispose(); backdrop.Dispose();
                heroFont.Dispose(); titleFont.Dispose(); bodyFont.Dispose();
                smallFont.Dispose(); buttonFont.Dispose(); iconFont.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The layout size is fixed and set once in the constructor.
        /// </summary>
        protected override Size Measure() { return new Size(width, height); }

        /// <summary>
        /// Scales an alpha by an ease-out curve k = 1 − (1 − fade)². With fade 0.35, k = 1 − 0.65²
        /// = 0.5775, so 255 becomes 147. With fade 0.5, k = 0.75, so 255 becomes 191. The cast to
        /// int truncates.
        /// </summary>
        private int A(int alpha) { float k = 1f - (1f - fade) * (1f - fade); return (int)(alpha * k); }

        protected override void Render(Graphics g, Size size)
        {
            // Clearing first keeps buttons from the previous page out of hit-testing after a page
            // change.
            buttons.Clear();

            RectangleF pane = new RectangleF(0.5f, 0.5f, size.Width - 1.5f, size.Height - 1.5f);
            using (GraphicsPath clip = Glass.Round(pane, CornerRadius))
            {
                // Saving and restoring the graphics state limits the rounded clip to the backdrop,
                // so the pane outline and the page content are drawn without it.
                GraphicsState state = g.Save();
                g.SetClip(clip, CombineMode.Intersect);
                // The backdrop is drawn with the window's Location, so the captured screen pixels
                // line up with the screen area under the window.
                backdrop.Draw(g, Location, new Rectangle(0, 0, size.Width, size.Height), Color.FromArgb(235, 238, 245));
                g.Restore(state);
            }
            // A white glass layer at alpha 150 is drawn over the backdrop, and every page draws
            // its content on top of it.
            Glass.Pane(g, pane, CornerRadius, Color.White, 150, 1.4f * S);

            if (page == Page.Welcome) RenderWelcome(g, size);
            else if (page == Page.Tutorial) RenderTutorial(g, size);
            else RenderChangelog(g, size);
        }

        /// <summary>
        /// The rectangle is registered before drawing, so it can be clicked even while faded. The
        /// hover and pressed looks come from comparing the ids with this button's id.
        /// </summary>
        private void AddButton(Graphics g, RectangleF r, string id, string text, bool primary)
        {
            buttons.Add(new KeyValuePair<RectangleF, string>(r, id));
            Glass.Button(g, r, text, buttonFont, primary, hover == id, pressedButton == id, A(255));
        }

        /// <summary>
        /// Draws a text-only clickable item. When hovered it is drawn at full alpha and underlined;
        /// otherwise it uses alpha 200 and regular style.
        /// </summary>
        private void AddLink(Graphics g, RectangleF r, string id, string text)
        {
            buttons.Add(new KeyValuePair<RectangleF, string>(r, id));
            using (SolidBrush b = new SolidBrush(Color.FromArgb(A(hover == id ? 255 : 200), Glass.Accent)))
            using (StringFormat fmt = Glass.Centered())
            using (Font f = new Font(smallFont, hover == id ? FontStyle.Underline : FontStyle.Regular))
                g.DrawString(text, f, b, r, fmt);
        }

        /// <summary>
        /// Centers the text horizontally and aligns it to the top of the rectangle. The colour's
        /// own alpha is scaled by A, so partly transparent colours fade in proportion.
        /// </summary>
        private void DrawCentered(Graphics g, string text, Font font, Color color, RectangleF r)
        {
            using (SolidBrush b = new SolidBrush(Glass.WithAlpha(color, A(color.A))))
            using (StringFormat fmt = new StringFormat())
            { fmt.Alignment = StringAlignment.Center; fmt.LineAlignment = StringAlignment.Near; g.DrawString(text, font, b, r, fmt); }
        }

        // ---------------------------------------------------------------- Seite 1: Willkommen

        private void RenderWelcome(Graphics g, Size size)
        {
            // The logo is centered horizontally at a fixed top offset.
            float logoSize = 76f * S;
            Logo.Draw(g, new RectangleF((size.Width - logoSize) / 2, 46f * S, logoSize, logoSize), false);

            // First start gets "Willkommen bei Bulby"; later starts get "Willkommen zurück".
            DrawCentered(g, firstStart ? "Willkommen bei Bulby" : "Willkommen zurück", heroFont, Glass.Ink, new RectangleF(0, 138f * S, size.Width, 40f * S));
            DrawCentered(g, "Version 2.0.0 · dein Lern- und Nachschlage-Overlay", smallFont, Glass.InkSoft, new RectangleF(0, 178f * S, size.Width, 22f * S));
            DrawCentered(g, firstStart ? "Möchtest du eine kurze Einführung sehen?" : "Möchtest du die Einführung noch einmal sehen?",
                bodyFont, Glass.Ink, new RectangleF(0, 226f * S, size.Width, 26f * S));

            // Zwei große Wahlknöpfe
            float bh = 38f * S, gap = 12f * S;
            // The two buttons have different widths, and x1 centers the pair together with the
            // gap. At a width of 620 with w1 = 210, w2 = 230 and gap = 12, x1 = (620 − 452) / 2 =
            // 84, so the second button starts at 306.
            float w1 = 210f * S;
            float w2 = 230f * S;
            float x1 = (size.Width - (w1 + w2 + gap)) / 2;
            float y = 276f * S;
            AddButton(g, new RectangleF(x1, y, w1, bh), "yes", "Ja, Einführung starten", true);
            AddButton(g, new RectangleF(x1 + w1 + gap, y, w2, bh), "no", "Nein, zeig mir die Neuerungen", false);

            // The skip link exists only when offerSkip is set. Its id closes the window just like
            // "close".
            if (offerSkip)
            {
                float w = 240f * S;
                AddLink(g, new RectangleF((size.Width - w) / 2, 340f * S, w, 28f * S), "skip", "Startfenster überspringen");
            }
            // The footer is placed from the bottom edge, so it follows the height and not the
            // content above it.
            DrawCentered(g, "Bulby läuft im Hintergrund – Symbol unten rechts bei der Uhr.", smallFont, Glass.InkSoft,
                new RectangleF(0, size.Height - 44f * S, size.Width, 22f * S));
        }

        // ---------------------------------------------------------------- Situations-Durchlauf

        private void RenderTutorial(Graphics g, Size size)
        {
            // Bildfläche
            RectangleF stage = new RectangleF(36f * S, 32f * S, size.Width - 72f * S, 196f * S);
            // The illustration stage is a separate, lighter glass panel at faded alpha 95.
            Glass.Pane(g, stage, 16f * S, Color.White, A(95), 1.1f * S);
            // Clipping to the stage keeps each illustration from drawing over the text below. The
            // state is restored before the title is drawn.
            GraphicsState state = g.Save();
            g.SetClip(stage);
            DrawIllustration(g, stage, step);
            g.Restore(state);

            // The returned array holds the title at index 0 and the body text at index 1.
            string[] t = StepTexts(step);

            // Titel + Text
            using (SolidBrush b = new SolidBrush(Color.FromArgb(A(255), Glass.Ink)))
                g.DrawString(t[0], titleFont, b, new RectangleF(48f * S, 246f * S, size.Width - 96f * S, 30f * S));
            // The body text gets a fixed grey and a 110-unit-high box, so longer step texts wrap
            // within that height.
            using (SolidBrush b = new SolidBrush(Color.FromArgb(A(255), 60, 60, 67)))
                g.DrawString(t[1], bodyFont, b, new RectangleF(48f * S, 282f * S, size.Width - 96f * S, 110f * S));

            // Seitenzähler
            float dot = 7f * S, gap = 8f * S, totalW = StepCount * dot + (StepCount - 1) * gap;
            // The dot row is centered. With 6 steps, a 7-unit dot and an 8-unit gap, totalW = 6 ×
            // 7 + 5 × 8 = 82, and the current step's dot is filled in the accent colour.
            float x0 = (size.Width - totalW) / 2, y = size.Height - 46f * S;
            for (int i = 0; i < StepCount; i++)
                using (SolidBrush b = new SolidBrush(i == step ? Color.FromArgb(A(255), Glass.Accent) : Color.FromArgb(A(60), 0, 0, 0)))
                    g.FillEllipse(b, x0 + i * (dot + gap), y, dot, dot);

            // Navigation
            float bw = 120f * S, bh = 34f * S, by = size.Height - 62f * S;
            // On step 0 the left slot holds "Schließen" instead of "Zurück", which is why the Left
            // arrow key does nothing on that step.
            if (step > 0) AddButton(g, new RectangleF(36f * S, by, bw, bh), "back", "Zurück", false);
            else AddButton(g, new RectangleF(36f * S, by, bw, bh), "close", "Schließen", false);
            // On the last step the primary button reads "Fertig", and Press("next") then closes
            // the window instead of moving on.
            string next = step == StepCount - 1 ? "Fertig" : "Weiter";
            AddButton(g, new RectangleF(size.Width - 36f * S - bw, by, bw, bh), "next", next, true);
        }

        /// <summary>
        /// An empty hotkey string is replaced by descriptive placeholder text in the sentences.
        /// Index 5, or any index other than 0 to 4, returns the updates text.
        /// </summary>
        private string[] StepTexts(int index)
        {
            string main = cfg.MainHotkey.Length > 0 ? cfg.MainHotkey : "Haupt-Shortcut";
            string blind = cfg.InputHotkey.Length > 0 ? cfg.InputHotkey : "dem Eingabe-Shortcut";
            switch (index)
            {
                case 0: return new[] { "Screenshot → Lösung", "Drück den Haupt-Shortcut (" + main + "). Bulby macht einen Screenshot des aktiven Bildschirms, die KI löst die Aufgabe und die Lösung erscheint dort, wo du es eingestellt hast – zum Überprüfen deiner eigenen Antwort." };
                case 1: return new[] { "Blind-Eingabe", "Drück " + blind + " und tipp einfach deine Frage. Es erscheint kein Textfeld und das aktive Fenster bekommt keine Tasten ab. Danach den Output-Shortcut drücken (z. B. " + main + "): Bulby schickt nur deinen Text an die KI, ohne Screenshot. Esc bricht ab, Strg+V fügt z. B. eine kopierte URL ein." };
                case 2: return new[] { "Antworttiefe", "Der Farbschalter links im Overlay legt fest, wie ausführlich die KI antwortet: Grün = nur die Lösung, Gelb = Lösung mit kurzer Erklärung, Rot = ausführliche Erklärung. Klicken oder mit dem Mausrad umschalten." };
                case 3: return new[] { "Schnellmenü", "Ein Klick auf die drei Punkte klappt ein kleines Menü direkt aus dem Overlay aus: KI-Modell, Denkaufwand und der Wechsel zwischen Claude Code und OpenCode – ganz ohne extra Fenster." };
                case 4: return new[] { "Ausgaben", "Adressleiste, Windows-Benachrichtigung und Overlay haben jeweils einen eigenen Shortcut. Das Overlay lässt sich mit der Maus verschieben und am rechten Rand breiter ziehen." };
                default: return new[] { "Updates", "Bulby prüft beim Start im Hintergrund, ob auf deiner Website eine neue Version liegt. In den Einstellungen unter „Updates“ trägst du die Adresse ein und findest den Button „Jetzt aktualisieren“." };
            }
        }

        /// <summary>
        /// cx and cy are the stage center, and every drawing below is positioned from them. The
        /// index matches the step numbers in StepTexts.
        /// </summary>
        private void DrawIllustration(Graphics g, RectangleF stage, int index)
        {
            float cx = stage.X + stage.Width / 2;
            float cy = stage.Y + stage.Height / 2;
            switch (index)
            {
                case 0:
                {
                    // Bildschirm mit Aufgabe, Mini-Overlay und Blitz
                    RectangleF screen = new RectangleF(cx - 150f * S, cy - 72f * S, 300f * S, 150f * S);
                    using (GraphicsPath p = Glass.Round(screen, 10f * S))
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(A(255), 44, 44, 52)))
                        g.FillPath(b, p);
                    RectangleF paper = new RectangleF(screen.X + 18f * S, screen.Y + 22f * S, 150f * S, 104f * S);
                    using (GraphicsPath p = Glass.Round(paper, 8f * S))
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(A(255), 250, 250, 252)))
                        g.FillPath(b, p);
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(A(255), 60, 60, 70)))
                    {
                        g.DrawString("Hauptstadt von Frankreich?", smallFont, b, new RectangleF(paper.X + 8f * S, paper.Y + 8f * S, paper.Width - 16f * S, 36f * S));
                        string[] options = { "A  Lyon", "B  Paris", "C  Nizza" };
                        for (int i = 0; i < 3; i++)
                            g.DrawString(options[i], smallFont, b, new PointF(paper.X + 12f * S, paper.Y + 42f * S + i * 19f * S));
                    }
                    // A header-only mini overlay in the screen's top-right corner, with depth 0
                    // highlighted, showing the answer text.
                    MiniOverlay(g, new RectangleF(screen.Right - 128f * S, screen.Y + 14f * S, 116f * S, 40f * S), 0, "B, Paris", false);
                    // Draws five rays at angles π, 9π/8, 5π/4, 11π/8 and 3π/2, from radius 6 to
                    // radius 14 around a point just above the screen's top-left corner. Because y
                    // grows downward, this fans a quarter circle from pointing left to pointing
                    // up.
                    using (Pen pen = new Pen(Color.FromArgb(A(220), Glass.Yellow), 2.2f * S))
                    {
                        float fx = screen.X + 8f * S, fy = screen.Y - 6f * S;
                        for (int i = 0; i < 5; i++)
                        {
                            double angle = Math.PI + i * Math.PI / 8d;
                            float cos = (float)Math.Cos(angle), sin = (float)Math.Sin(angle);
                            g.DrawLine(pen, fx + cos * 6f * S, fy + sin * 6f * S, fx + cos * 14f * S, fy + sin * 14f * S);
                        }
                    }
                    break;
                }
                case 1:
                {
                    // Tasten → unsichtbarer Puffer
                    string[] keys = { "W", "a", "s", " ", "i", "s", "t" };
                    float keySize = 28f * S, gap = 6f * S;
                    // For seven keys, total = 7 × 28 + 6 × 6 = 232, and x0 centers that row on cx.
                    float total = keys.Length * keySize + (keys.Length - 1) * gap;
                    float x0 = cx - total / 2;
                    for (int i = 0; i < keys.Length; i++)
                    {
                        RectangleF key = new RectangleF(x0 + i * (keySize + gap), cy - 62f * S, keySize, keySize);
                        Glass.Pane(g, key, 6f * S, Color.White, A(230), 1f * S);
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(A(255), Glass.Ink)))
                        using (StringFormat f = Glass.Centered())
                            g.DrawString(keys[i] == " " ? "␣" : keys[i], buttonFont, b, key, f);
                    }
                    using (Pen pen = new Pen(Color.FromArgb(A(160), Glass.Accent), 2f * S))
                    {
                        pen.EndCap = LineCap.ArrowAnchor;
                        // A vertical arrow leads from the key row down to the buffer pill.
                        g.DrawLine(pen, cx, cy - 26f * S, cx, cy + 2f * S);
                    }
                    RectangleF buffer = new RectangleF(cx - 120f * S, cy + 10f * S, 240f * S, 34f * S);
                    using (GraphicsPath p = Glass.Round(buffer, 17f * S))
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(A(40), Glass.Accent)))
                    using (Pen pen = new Pen(Color.FromArgb(A(170), Glass.Accent), 1.3f * S))
                    {
                        // The buffer is drawn with a dashed outline over a faint accent fill.
                        pen.DashStyle = DashStyle.Dash;
                        g.FillPath(b, p);
                        g.DrawPath(pen, p);
                    }
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(A(255), Glass.Accent)))
                    using (StringFormat f = Glass.Centered())
                        g.DrawString("unsichtbarer Puffer · 7 Zeichen", smallFont, b, buffer, f);
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(A(255), Glass.InkSoft)))
                    using (StringFormat f = Glass.Centered())
                        g.DrawString("kein Textfeld · kein Screenshot · Fenster bleibt ungestört", smallFont, b, new RectangleF(stage.X, cy + 52f * S, stage.Width, 22f * S), f);
                    break;
                }
                case 2:
                {
                    // Farbschalter mit den drei Antworttiefen
                    string[] labels = { "Nur die Lösung", "Kurz erklärt", "Ausführlich" };
                    // A tall track for the three-segment switch. The inner height is 144 − 6 − 8,
                    // which gives three segments of about 43.3 each, with a 3-unit inset and
                    // 4-unit gaps.
                    RectangleF track = new RectangleF(cx - 110f * S, cy - 72f * S, 36f * S, 144f * S);
                    using (GraphicsPath p = Glass.Round(track, 14f * S))
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(A(30), 0, 0, 0)))
                        g.FillPath(b, p);
                    float segH = (track.Height - 6f * S - 8f * S) / 3;
                    for (int i = 0; i < 3; i++)
                    {
                        RectangleF seg = new RectangleF(track.X + 3f * S, track.Y + 3f * S + i * (segH + 4f * S), track.Width - 6f * S, segH);
                        using (GraphicsPath p = Glass.Round(seg, 10f * S))
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(A(i == 1 ? 255 : 120), Glass.DepthColor(i))))
                            g.FillPath(b, p);
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(A(255), Glass.Ink)))
                            g.DrawString(labels[i], bodyFont, b, new PointF(track.Right + 18f * S, seg.Y + segH / 2 - 10f * S));
                    }
                    break;
                }
                case 3:
                    // Step 3 reuses MiniOverlay with the menu expanded and depth 1, filling most
                    // of the stage.
                    MiniOverlay(g, new RectangleF(cx - 150f * S, cy - 82f * S, 300f * S, 164f * S), 1, "Antwort …", true);
                    break;
                case 4:
                {
                    // Adressleiste, Benachrichtigung und Overlay
                    RectangleF bar = new RectangleF(cx - 170f * S, cy - 74f * S, 340f * S, 30f * S);
                    Glass.Pane(g, bar, 15f * S, Color.White, A(235), 1f * S);
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(A(255), Glass.Ink)))
                        g.DrawString("🔒  B, Paris – Hauptstadt von Frankreich", smallFont, b, new PointF(bar.X + 12f * S, bar.Y + 7f * S));
                    RectangleF toast = new RectangleF(cx + 10f * S, cy - 30f * S, 160f * S, 58f * S);
                    // The notification card uses a dark fill, and its text is drawn in white
                    // below.
                    Glass.Pane(g, toast, 10f * S, Color.FromArgb(40, 40, 46), A(235), 1f * S);
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(A(255), 255, 255, 255)))
                    {
                        g.DrawString("Lösung", buttonFont, b, new PointF(toast.X + 10f * S, toast.Y + 8f * S));
                        g.DrawString("B, Paris", smallFont, b, new PointF(toast.X + 10f * S, toast.Y + 30f * S));
                    }
                    // A header-only mini overlay is placed left of the card, below the address
                    // bar.
                    MiniOverlay(g, new RectangleF(cx - 170f * S, cy - 30f * S, 160f * S, 46f * S), 0, "B, Paris", false);
                    break;
                }
                default:
                {
                    // Update-Pfeil
                    using (Pen pen = new Pen(Color.FromArgb(A(255), Glass.Accent), 6f * S))
                    {
                        pen.StartCap = LineCap.Round;
                        pen.EndCap = LineCap.ArrowAnchor;
                        // The arc starts at −60° and sweeps 300° clockwise, leaving a 60° gap. The
                        // arrowhead sits at the sweep's end.
                        g.DrawArc(pen, cx - 40f * S, cy - 58f * S, 80f * S, 80f * S, -60f, 300f);
                    }
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(A(255), Glass.Ink)))
                    using (StringFormat f = Glass.Centered())
                        g.DrawString("Neue Version gefunden – wird installiert", bodyFont, b, new RectangleF(stage.X, cy + 40f * S, stage.Width, 26f * S), f);
                    break;
                }
            }
        }

        private void MiniOverlay(Graphics g, RectangleF r, int depth, string text, bool withMenu)
        {
            // Without a menu the header fills the whole rectangle. With a menu the header is 52
            // units high, and the menu rows are drawn below it.
            float headH = withMenu ? 52f * S : r.Height;
            Glass.Pane(g, r, 12f * S, Color.White, A(170), 1f * S);
            float mid = r.Y + headH / 2;

            // drei Punkte
            for (int i = -1; i <= 1; i++)
                using (SolidBrush b = new SolidBrush(Color.FromArgb(A(255), 20, 20, 22)))
                    g.FillEllipse(b, r.X + 9f * S, mid + i * 6f * S - 1.8f * S, 3.6f * S, 3.6f * S);

            // Farbschalter
            float switchH = Math.Min(headH - 10f * S, 42f * S);
            RectangleF sw = new RectangleF(r.X + 20f * S, mid - switchH / 2, 12f * S, switchH);
            float segH = (switchH - 4f * S) / 3;
            for (int i = 0; i < 3; i++)
            {
                RectangleF seg = new RectangleF(sw.X, sw.Y + i * (segH + 2f * S), sw.Width, segH);
                using (GraphicsPath p = Glass.Round(seg, 3.5f * S))
                using (SolidBrush b = new SolidBrush(Color.FromArgb(A(i == depth ? 255 : 90), Glass.DepthColor(i))))
                    g.FillPath(b, p);
            }

            using (SolidBrush b = new SolidBrush(Color.FromArgb(A(255), Glass.Ink)))
            using (StringFormat f = Glass.Centered())
            {
                // Horizontal alignment is set to Near so the text starts right after the switch.
                // The vertical alignment stays as Glass.Centered returns it.
                f.Alignment = StringAlignment.Near;
                g.DrawString(text, buttonFont, b, new RectangleF(sw.Right + 10f * S, r.Y, r.Width - 50f * S, headH), f);
            }

            // Header-only overlays stop here.
            if (!withMenu) return;

            // ausgeklapptes Schnellmenü
            using (Pen pen = new Pen(Color.FromArgb(A(130), 255, 255, 255), 1f))
                g.DrawLine(pen, r.X + 8f * S, r.Y + headH, r.Right - 8f * S, r.Y + headH);

            string[] labels = { "KI", "Modell", "Denken" };
            // Each row's options are split evenly across the row. Row 1 holds a single chip.
            string[][] options = { new[] { "Claude Code", "OpenCode" }, new[] { "‹  sonnet  ›" }, new[] { "Niedrig", "Mittel", "Hoch" } };
            for (int row = 0; row < 3; row++)
            {
                // Rows start 8 units under the header and are spaced 34 apart.
                float y = r.Y + headH + 8f * S + row * 34f * S;
                using (SolidBrush b = new SolidBrush(Color.FromArgb(A(170), Glass.Ink)))
                    g.DrawString(labels[row], smallFont, b, new PointF(r.X + 12f * S, y + 6f * S));

                float x0 = r.X + 70f * S;
                float avail = r.Right - 10f * S - x0;
                int n = options[row].Length;
                // Chips share the space after the label column, with 4-unit gaps. For a 300-wide
                // overlay, avail = 300 − 10 − 70 = 220, so the three chips in row 2 are each (220
                // − 8) / 3 ≈ 70.7 wide.
                float w = (avail - (n - 1) * 4f * S) / n;
                for (int i = 0; i < n; i++)
                {
                    RectangleF chip = new RectangleF(x0 + i * (w + 4f * S), y + 2f * S, w, 22f * S);
                    // Fixed selection for the picture: the first choice in row 0, the middle one
                    // in row 2, and always the single chip in row 1. Row 1 gets the bright fill
                    // but no accent outline or accent text.
                    bool selected = (row == 0 && i == 0) || (row == 2 && i == 1) || row == 1;
                    using (GraphicsPath p = Glass.Round(chip, 11f * S))
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(A(selected ? 235 : 80), 255, 255, 255)))
                    {
                        g.FillPath(b, p);
                        if (selected && row != 1)
                            using (Pen pen = new Pen(Color.FromArgb(A(190), Glass.Accent), 1.2f * S))
                                g.DrawPath(pen, p);
                    }
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(A(255), selected && row != 1 ? Glass.Accent : Glass.Ink)))
                    using (StringFormat f = Glass.Centered())
                        g.DrawString(options[row][i], smallFont, b, chip, f);
                }
            }
        }

        // ---------------------------------------------------------------- Seite 3: Changelog

        private void RenderChangelog(Graphics g, Size size)
        {
            using (SolidBrush b = new SolidBrush(Color.FromArgb(A(255), Glass.Ink)))
                g.DrawString("Neu in Bulby 2.0.0", heroFont, b, new PointF(40f * S, 30f * S));
            using (SolidBrush b = new SolidBrush(Color.FromArgb(A(255), Glass.InkSoft)))
                g.DrawString("Alle neu hinzugefügten Funktionen auf einen Blick", smallFont, b, new PointF(42f * S, 70f * S));

            // Seven colours for seven rows. The modulo makes colours repeat if more changelog rows
            // are added.
            Color[] colors = { Glass.Accent, Glass.Yellow, Color.FromArgb(175, 82, 222), Color.FromArgb(90, 200, 250), Glass.Green, Color.FromArgb(255, 149, 0), Glass.Red };
            // Rows are 41 high starting at 104, so seven rows end at 391, above the buttons drawn
            // 58 from the bottom of a 480-high window.
            float y = 104f * S, rowH = 41f * S, iconSize = 30f * S;
            for (int i = 0; i < Changelog.Length; i++)
            {
                // The icon square is centered vertically within its row.
                RectangleF icon = new RectangleF(40f * S, y + (rowH - iconSize) / 2, iconSize, iconSize);
                using (GraphicsPath p = Glass.Round(icon, 9f * S))
                using (SolidBrush b = new SolidBrush(Color.FromArgb(A(255), colors[i % colors.Length])))
                    g.FillPath(b, p);
                using (SolidBrush b = new SolidBrush(Color.FromArgb(A(255), 255, 255, 255)))
                using (StringFormat f = Glass.Centered())
                    g.DrawString(Changelog[i][0], iconFont, b, icon, f);
                using (SolidBrush b = new SolidBrush(Color.FromArgb(A(255), Glass.Ink)))
                using (Font f = new Font(bodyFont, FontStyle.Bold))
                    g.DrawString(Changelog[i][1], f, b, new PointF(82f * S, y + 2f * S));
                using (SolidBrush b = new SolidBrush(Color.FromArgb(A(255), 90, 90, 98)))
                    g.DrawString(Changelog[i][2], smallFont, b, new RectangleF(82f * S, y + 21f * S, size.Width - 120f * S, 20f * S));
                y += rowH;
            }

            float bh = 36f * S;
            // "tour" behaves like "yes" and starts the tutorial from step 0.
            AddButton(g, new RectangleF(40f * S, size.Height - 58f * S, 170f * S, bh), "tour", "Einführung ansehen", false);
            float cw = 150f * S;
            AddButton(g, new RectangleF(size.Width - 40f * S - cw, size.Height - 58f * S, cw, bh), "close", "Los geht's", true);
        }

        // ---------------------------------------------------------------- Eingabe

        private string ButtonAt(Point p)
        {
            // A linear search where the first registered rectangle that contains the point wins.
            // It returns null when the point is outside every button.
            foreach (KeyValuePair<RectangleF, string> b in buttons)
                if (b.Key.Contains(p)) return b.Value;
            return null;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            string h = ButtonAt(e.Location);
            // The hand cursor shows over any registered button or link.
            Cursor = h != null ? Cursors.Hand : Cursors.Default;
            // A redraw happens only when the hovered id changes, not on every mouse move.
            if (h != hover) { hover = h; Redraw(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Leaving the window clears the hover highlight.
            hover = null;
            Redraw();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button arms a press. Other buttons leave pressedButton unchanged.
            if (e.Button != MouseButtons.Left) return;
            pressedButton = ButtonAt(e.Location);
            Redraw();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // A click fires only when the button is released over the same id it was pressed on,
            // so dragging off a button cancels it. Press redraws on its own path, and the else
            // branch redraws to clear the pressed look.
            string h = ButtonAt(e.Location), pressed = pressedButton;
            pressedButton = null;
            if (h != null && h == pressed) Press(h);
            else Redraw();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Escape closes the window from any page.
            if (e.KeyCode == Keys.Escape) { Close(); return; }
            if (e.KeyCode == Keys.Return)
            {
                // Enter triggers the page's primary action: next in the tutorial, yes on the
                // welcome page, and close on the changelog.
                if (page == Page.Tutorial) Press("next");
                else if (page == Page.Welcome) Press("yes");
                else Press("close");
            }
            else if (page == Page.Tutorial)
            {
                // Arrow keys act only in the tutorial. Left is ignored on step 0, so it never
                // closes the window.
                if (e.KeyCode == Keys.Right) Press("next");
                else if (e.KeyCode == Keys.Left && step > 0) Press("back");
            }
        }

        /// <summary>
        /// Mouse clicks and keys both end up here, so each button id behaves the same whichever way
        /// it is triggered.
        /// </summary>
        private void Press(string id)
        {
            switch (id)
            {
                case "yes":
                case "tour":
                    page = Page.Tutorial;
                    step = 0;
                    break;
                // Leaves step unchanged; the tutorial only restarts through "yes" or "tour".
                case "no":
                    page = Page.Changelog;
                    break;
                case "skip":
                case "close":
                    // Returns before the fade reset, because nothing more is drawn after Close.
                    Close();
                    return;
                case "back":
                    if (step > 0) step--;
                    break;
                case "next":
                    // Past the last step, "next" closes the window instead of advancing.
                    if (step < StepCount - 1) step++; else { Close(); return; }
                    break;
            }
            // The button layout may differ after the change, so the old hover id is dropped until
            // the next mouse move hit-tests again.
            hover = null;
            // Restarting at 0.35 and not 0 makes the new page appear at once at about 58% alpha (k
            // = 0.5775) and then finish fading in.
            fade = 0.35f;    // sanfter Seitenwechsel
            anim.Start();
            Redraw();
        }
    }
}
