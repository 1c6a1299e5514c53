/*
 * Draws a translucent overlay with a three-dot menu button, a three-segment depth selector and an
 * answer text, and lets the mouse change settings, move the window and drag its width. Measure
 * sizes the window from the measured text, capped at 60% of the screen's working area with the
 * rest scrollable. It adds a menu part that grows with the eased menu progress, and Render paints
 * everything while rebuilding the hits list that the mouse handlers test against. A click counts
 * only when press and release land on the same hit, and Trigger then changes cfg and raises
 * SettingsEdited. A timer advances menuP and phase for the fold-out and pulse animations and stops
 * once nothing moves; opening the menu records anchorTop, which DesiredLocation uses to keep the
 * top edge in place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace Bulby
{
    // Das Overlay-Fenster: links die drei Punkte fürs Menü und die Stufen-Leiste,
    // rechts daneben der Antworttext.
    // Der Text wird gemessen, das Fenster passt seine Höhe daran an (innen scrollen,
    // wenn sehr viel kommt).
    // Ein Klick auf die Punkte klappt darunter ein Menü auf, in dem KI, Modell
    // und Denkaufwand geändert werden.
    internal sealed class OverlayForm : LayeredWindow
    {
        /// <summary>
        /// Claude model names offered by default; ModelList appends the configured model if it is
        /// not among them.
        /// </summary>
        private static readonly string[] ClaudeModels = { "sonnet", "opus", "haiku" };
        /// <summary>
        /// Effort values stored in cfg.ClaudeEffort; index i pairs with ClaudeEffortNames[i] and
        /// with the effort chip at position i in the menu.
        /// </summary>
        private static readonly string[] ClaudeEfforts = { "low", "medium", "high" };
        private static readonly string[] ClaudeEffortNames = { "Niedrig", "Mittel", "Hoch" };
        /// <summary>
        /// Values written to cfg.OpenVariant, paired by index with OpenEffortNames, so the OpenCode
        /// effort row has four chips instead of three.
        /// </summary>
        private static readonly string[] OpenEfforts = { "", "low", "medium", "high" };
        private static readonly string[] OpenEffortNames = { "Aus", "Niedrig", "Mittel", "Hoch" };

        /// <summary>
        /// Bounds applied both in Apply and while dragging the right edge, so fixedWidth stays
        /// within 80..1600 after either path.
        /// </summary>
        public const int MinOverlayWidth = 80;
        public const int MaxOverlayWidth = 1600;

        private readonly bool preview;
        private Settings cfg = new Settings();
        private string answerText = "";
        private Color tint = Color.White;
        /// <summary>
        /// Alpha of the background tint, 0..255; the default factor 0.45 gives round(114.75) = 115,
        /// and Apply recomputes it from OverlayOpacity.
        /// </summary>
        private int tintAlpha = (int)Math.Round(255.0 * 0.45);
        private Color textColor = Glass.Ink;
        /// <summary>
        /// Point size the current textFont was built with; Apply compares it with the setting to
        /// decide whether the font must be rebuilt.
        /// </summary>
        private float fontPoints;
        /// <summary>
        /// Width of the window without the menu; Measure widens the window beyond it only while the
        /// menu is opening or open.
        /// </summary>
        private int fixedWidth = 320;
        private Font textFont;
        private Font smallFont;
        private Font chipFont;

        // Anzeigezustand
        private bool busy;
        /// <summary>
        /// limitHit turns the dots red; capturing replaces the answer with a keystroke counter and
        /// makes the dots pulse in the accent colour.
        /// </summary>
        private bool limitHit;
        private bool capturing;
        private int captureChars;
        /// <summary>
        /// menuOpen is the target state; menuP follows it over about 220 ms in Animate, and all
        /// menu sizes and fades use Ease(menuP).
        /// </summary>
        private bool menuOpen;
        private float menuP;            // 0 zu, 1 offen
        private float phase;            // Laufzeit für die Pulse (Sekunden)
        /// <summary>
        /// Time of the previous animation step; StartTimer resets it so the first tick after a
        /// pause does not see a huge delta.
        /// </summary>
        private DateTime lastTick = DateTime.Now;
        /// <summary>
        /// A Windows Forms timer, so Animate runs on the UI thread; its interval switches between
        /// 15 ms while the menu moves and 40 ms for pulses only.
        /// </summary>
        private readonly Timer anim = new Timer();

        // Bereiche aus dem letzten Zeichnen (für Klicks)
        private sealed class Hit
        {
            /// <summary>
            /// Rect is in client coordinates; Name groups the targets (menu, depth, engine, model,
            /// effort) and Value says which one, e.g. depth tier 0..2 or model step -1/+1.
            /// </summary>
            public RectangleF Rect;
            public string Name;
            public int Value;
            public Hit(RectangleF rect, string name, int value) { Rect = rect; Name = name; Value = value; }
        }
        /// <summary>
        /// Rebuilt on every Render; HitAt searches it from the end, so a later entry wins over an
        /// earlier one it overlaps.
        /// </summary>
        private readonly List<Hit> hits = new List<Hit>();
        private string hoverKey;            // Name und Wert, z.B. "depth2"; null wenn keiner
        private Hit pressed;                // Hit, auf dem die Maus heruntergegangen ist

        /// <summary>
        /// Set in Measure; the drawing methods use it as the bottom of the answer row and the top
        /// of the menu.
        /// </summary>
        private float topHeight;            // Höhe des oberen Bereichs in Pixeln
        /// <summary>
        /// Pixels the text is shifted up; Measure clamps it to maxScroll and SetText resets it to
        /// 0.
        /// </summary>
        private int scroll;                 // Anzeigescrollen für zu langen Text
        /// <summary>
        /// Text height that does not fit, in pixels; 0 means no scroll bar is drawn and the wheel
        /// does not scroll text.
        /// </summary>
        private int maxScroll;
        private RectangleF textArea;        // Antwort-Bereich
        private RectangleF sliderArea;      // Stufen-Leiste (für Mausrad)

        // Ziehen und Skalieren mit der Maus.
        private bool moving;
        private bool sizing;
        /// <summary>
        /// Mouse position inside the window at mouse-down, so the window keeps the same spot under
        /// the cursor while it moves.
        /// </summary>
        private Point grabOffset;
        /// <summary>
        /// Screen X and fixedWidth at the moment the right edge was grabbed; the new width is
        /// grabWidth plus the cursor's horizontal travel since then.
        /// </summary>
        private int grabScreenX;
        private int grabWidth;

        // Wenn aufgeklappt, klappt das Fenster unter seiner normalen Lage auf; nach dem
        // Zuklappen kehrt es auf dieselbe obere Kante zurück.
        private int anchorTop = Int32.MinValue;

        /// <summary>
        /// Raised once after a move or width drag ends, so the owner can store the new location and
        /// width.
        /// </summary>
        public event EventHandler Changed;
        /// <summary>
        /// Raised after each change to cfg made from the overlay: depth, engine, model or effort.
        /// </summary>
        public event EventHandler SettingsEdited;
        /// <summary>
        /// Raised when the OpenCode model list has at most one entry and the user steps the model;
        /// until ModelsLoaded is called, further steps do nothing.
        /// </summary>
        public event EventHandler ModelListNeeded;

        public OverlayForm(bool preview)
            : base(preview, false, true)
        {
            this.preview = preview;
            // The corner radius is 16 scaled by Glass.Scale and rounded, so a scale of 1.5 gives
            // 24 pixels.
            CornerRadius = (int)Math.Round(16 * Glass.Scale);

            // The timer is only configured here; StartTimer starts it when the state or the menu
            // changes.
            anim.Interval = 15;
            anim.Tick += (s, e) => Animate();
        }

        public int OverlayWidth { get { return fixedWidth; } }

        // Die obere Kante, zu der das Fenster zurückkehrt, wenn das Menü zugeklappt ist.
        public int HomeTop { get { return anchorTop == Int32.MinValue ? Top : anchorTop; } }

        // Wo das Fenster beim ersten Mal an den Platz soll: oben rechts in die Ecke.
        public static Point DefaultLocation(int width)
        {
            // Uses the primary screen's working area, so the taskbar is excluded; a 320-wide
            // window on a 1920-wide area starting at X 0 lands at X 1580, 20 pixels below the top.
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            return new Point(area.Right - width - 20, area.Top + 20);
        }

        // Bei offenem Menü bleibt die obere Kante stehen; reicht das Fenster über den
        // unteren Rand des Arbeitsbereichs, wird es nach oben geschoben. Ist das Menü
        // ganz zu, gilt wieder die gemerkte Kante.
        protected override Point DesiredLocation(Size size)
        {
            // No anchor means the menu is not open or closing, so the window stays where it is.
            if (anchorTop == Int32.MinValue)
            {
                return Location;
            }
            int top = anchorTop;
            try
            {
                // Picks the screen containing a point just inside the anchored top-left corner, so
                // a window on another monitor is checked against that monitor's area.
                Rectangle area = Screen.FromPoint(new Point(Left + 10, anchorTop + 10)).WorkingArea;
                if (top + size.Height > area.Bottom)
                {
                    // Example: anchorTop 900, height 300, area bottom 1040: 1200 exceeds 1040, so
                    // top becomes 740; Math.Max keeps a window taller than the area pinned at
                    // area.Top.
                    top = Math.Max(area.Top, area.Bottom - size.Height);
                }
            }
            catch (Exception)
            {
            }
            // Only after the close animation has fully finished does the window return to the
            // stored top and the anchor get cleared, so the next open records a fresh one.
            if (menuP <= 0 && !menuOpen)
            {
                top = anchorTop;
                anchorTop = Int32.MinValue;
            }
            return new Point(Left, top);
        }

        public void Apply(Settings s)
        {
            // Keeps s as cfg; later menu clicks change cfg directly and then raise SettingsEdited.
            cfg = s;
            tint = Settings.ParseColor(s.OverlayBack, Color.White);
            textColor = Settings.ParseColor(s.OverlayFore, Glass.Ink);
            // Opacity is a percentage clamped to 5..100 before scaling, so 45 gives round(114.75)
            // = 115 and 0 still gives 13.
            tintAlpha = (int)Math.Round(255.0 * Math.Max(0.05, Math.Min(1.0, s.OverlayOpacity / 100.0)));
            fixedWidth = Math.Max(MinOverlayWidth, Math.Min(MaxOverlayWidth, s.OverlayWidth));
            // The text font is rebuilt only on the first call or when the size changed by more
            // than 0.01 point, and the old font is disposed first.
            if (textFont == null || Math.Abs(fontPoints - s.OverlayFontSize) > 0.01f)
            {
                if (textFont != null) { textFont.Dispose(); }
                fontPoints = s.OverlayFontSize;
                textFont = Glass.PxFont("Segoe UI Semibold", fontPoints, FontStyle.Regular);
            }
            // The two small fonts do not depend on settings, so they are created once, on the
            // first Apply.
            if (smallFont == null)
            {
                smallFont = Glass.PxFont("Segoe UI", 8.5f, FontStyle.Regular);
                chipFont = Glass.PxFont("Segoe UI Semibold", 8.5f, FontStyle.Regular);
            }
            Redraw();
        }

        public void SetText(string text)
        {
            // Null becomes an empty string, and the scroll returns to the top because the old
            // offset has no meaning for new text.
            answerText = text == null ? "" : text;
            scroll = 0;
            Redraw();
        }

        public void SetState(bool isBusy, bool isLimitHit, bool isCapturing, int chars)
        {
            busy = isBusy;
            limitHit = isLimitHit;
            capturing = isCapturing;
            captureChars = chars;
            // Starting the timer keeps the busy bounce and capture pulse moving; Animate stops it
            // once the menu is settled and neither flag is set.
            StartTimer();
            Redraw();
        }

        // Nach vorn holen (ganz oben), ohne den Fokus zu stehlen.
        public void ShowOnTop()
        {
            // Show is only called when hidden; SetWindowPos then puts the window in the topmost
            // band (handle value -1) without moving, sizing or activating it.
            if (!Visible)
            {
                Show();
            }
            try
            {
                // NOSIZE | NOMOVE | NOACTIVATE | SHOWWINDOW
                Native.SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0,
                    0x0001u | 0x0002u | 0x0010u | 0x0040u);
            }
            catch (Exception)
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the timer and the three fonts; the null checks cover the case where Apply
            // never ran.
            if (disposing)
            {
                anim.Dispose();
                if (textFont != null) { textFont.Dispose(); }
                if (smallFont != null) { smallFont.Dispose(); }
                if (chipFont != null) { chipFont.Dispose(); }
            }
            base.Dispose(disposing);
        }

        // ---- Geometrie ----

        private float Pad { get { return 7f * S; } }
        /// <summary>
        /// Line height comes from the text font, so the slider, dots and menu button all scale with
        /// the chosen font size; without a font it falls back to 16 times S.
        /// </summary>
        private float LineH { get { return textFont != null ? textFont.Height : 16f * S; } }
        /// <summary>
        /// A segment is 70% of a line, rounded, at least 6 pixels; a 20-pixel line gives 14.
        /// </summary>
        private float SegSize { get { return Math.Max(6f, (float)Math.Round(LineH * 0.7f)); } }
        private float SegGap { get { return Math.Max(2f, 2.5f * S); } }
        private float DotsWidth { get { return Math.Max(6f, LineH * 0.4f); } }
        private float SliderX { get { return Pad + DotsWidth + 4f * S; } }
        /// <summary>
        /// Three segments and two gaps; segments of 14 with a gap of 2.5 make the bar 47 wide.
        /// </summary>
        private float SliderW { get { return 3f * SegSize + 2f * SegGap; } }
        private float SliderH { get { return LineH; } }
        /// <summary>
        /// The text starts right of the dots and slider, so TextLeft and Pad together decide how
        /// much of fixedWidth remains for the answer.
        /// </summary>
        private float TextLeft { get { return SliderX + SliderW + 8f * S; } }

        private bool LightBackground
        {
            // Rec. 601 luma weights; above 140 the background counts as light and the dots are
            // drawn near-black. White gives 255, pure blue only about 29.
            get { return tint.R * 0.299 + tint.G * 0.587 + tint.B * 0.114 > 140; }
        }

        // Glättung: 0 ganz am Anfang, 1 ganz am Ende.
        private static float Ease(float p)
        {
            // Cubic ease-out: fast at first, slow near the end; p = 0.5 gives 0.875.
            float inverse = 1 - p;
            return 1 - inverse * inverse * inverse;
        }

        private string ShownText()
        {
            // While capturing, a status line with the typed character count replaces the answer;
            // Measure and DrawAnswer both use this same string.
            if (capturing)
            {
                return "Blind-Eingabe läuft · " + captureChars + " Zeichen · Esc bricht ab";
            }
            return answerText;
        }

        private float MeasureText(string text, float width)
        {
            // Empty text or a missing font measures as 0 height, so the window shrinks to the
            // slider row.
            if (String.IsNullOrEmpty(text) || textFont == null)
            {
                return 0;
            }
            // A throwaway 1x1 bitmap gives a Graphics for measuring outside of painting.
            using (Bitmap bitmap = new Bitmap(1, 1))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                // The width is truncated to an int with a floor of 10, and the returned height
                // includes the line wrapping at that width.
                return graphics.MeasureString(text, textFont, (int)Math.Max(10f, width)).Height;
            }
        }

        protected override Size Measure()
        {
            // Same width formula as in DrawAnswer; the two must match or the drawn text would wrap
            // differently from the measured height.
            float textWidth = Math.Max(20f, fixedWidth - TextLeft - Pad);
            float full = MeasureText(ShownText(), textWidth);
            float maxHeight = 600f;
            try
            {
                // The visible text may take up to 60% of the working area's height; the fallback
                // of 600 stays if the screen lookup throws.
                maxHeight = Screen.FromPoint(Location).WorkingArea.Height * 0.6f;
            }
            catch (Exception)
            {
            }
            float shown = Math.Min(full, maxHeight);
            // Example: text 900 high on an area 1000 high: shown is 600 and maxScroll 300, and a
            // larger scroll left from longer text is pulled back to 300.
            maxScroll = (int)Math.Max(0f, full - shown);
            if (scroll > maxScroll)
            {
                scroll = maxScroll;
            }
            // The top row is at least one line high even for empty text, so the dots and slider
            // always fit.
            topHeight = Pad + Math.Max(SliderH, shown) + Pad;
            float eased = Ease(menuP);
            // The window widens toward MenuMinWidth only when fixedWidth is narrower, and width
            // and height grow with the eased progress, so at menuP 0 it is exactly fixedWidth by
            // topHeight.
            float width = fixedWidth + Math.Max(0f, MenuMinWidth - fixedWidth) * eased;
            float height = topHeight + MenuHeight * eased;
            return new Size((int)Math.Ceiling(width), (int)Math.Ceiling(height));
        }

        protected override void Render(Graphics g, Size size)
        {
            // Hits are rebuilt from scratch on each paint, so they match what is currently drawn.
            hits.Clear();
            using (SolidBrush tintBrush = new SolidBrush(Glass.WithAlpha(tint, tintAlpha)))
            {
                g.FillRectangle(tintBrush, 0, 0, size.Width, size.Height);
            }
            DrawDots(g);
            DrawSlider(g);
            DrawAnswer(g, size);
            // The menu is skipped while practically closed; its hits are then absent too, so
            // hidden chips cannot be clicked.
            if (menuP > 0.001f)
            {
                DrawMenu(g, size);
            }
        }

        private void DrawDots(Graphics g)
        {
            // The hover highlight covers only the dots column, but the registered hit spans the
            // full top height from the left edge up to the slider.
            RectangleF hitRect = new RectangleF(Pad - 2f * S, Pad, DotsWidth + 4f * S, SliderH);
            hits.Add(new Hit(new RectangleF(0, 0, SliderX - 1f * S, topHeight), "menu", 0));
            if (hoverKey == "menu0")
            {
                using (SolidBrush brush = new SolidBrush(Glass.WithAlpha(textColor, 30)))
                {
                    g.FillRectangle(brush, hitRect);
                }
            }
            float cx = hitRect.X + hitRect.Width / 2f;
            float cy = hitRect.Y + hitRect.Height / 2f;
            // Dot radius is one eleventh of a line height; the three dots sit step apart around
            // the centre so they fit within the line.
            float radius = Math.Max(1f, SliderH / 11f);
            float step = (SliderH - 2f * radius) / 2.6f;
            // Later assignments win, so busy grey overrides the capture accent, which overrides
            // the limit red.
            Color color = LightBackground ? Color.FromArgb(18, 18, 20) : textColor;
            if (limitHit) { color = Glass.Red; }
            if (capturing) { color = Glass.Accent; }
            if (busy) { color = Color.FromArgb(120, 120, 128); }
            for (int row = -1; row <= 1; row++)
            {
                float y = cy + row * step;
                if (busy)
                {
                    // While busy each dot bobs on a sine wave, shifted 0.9 radians per row so the
                    // motion travels down the column.
                    y += (float)Math.Sin(phase * 7.0 - (row + 1) * 0.9) * radius * 0.8f;
                }
                // Capturing makes the alpha pulse between 85 and 255 around 170, each row one
                // radian out of phase.
                int alpha = capturing ? (int)(170 + 85 * Math.Sin(phase * 4.0 + row)) : 255;
                using (SolidBrush brush = new SolidBrush(Glass.WithAlpha(color, alpha)))
                {
                    g.FillEllipse(brush, cx - radius, y - radius, radius * 2f, radius * 2f);
                }
            }
        }

        private void DrawSlider(Graphics g)
        {
            RectangleF area = new RectangleF(SliderX, Pad, SliderW, SliderH);
            // Stored for OnMouseWheel, which changes the depth when the wheel turns over this
            // area.
            sliderArea = area;
            float seg = SegSize;
            float gap = SegGap;
            float segY = Pad + (SliderH - seg) / 2f;
            for (int tier = 0; tier < 3; tier++)
            {
                RectangleF rect = new RectangleF(SliderX + tier * (seg + gap), segY, seg, seg);
                // The tier equal to cfg.Depth is drawn opaque, a hovered one at alpha 150, the
                // others at 70.
                bool selected = cfg.Depth == tier;
                bool hovered = hoverKey == "depth" + tier;
                Color color = Glass.DepthColor(tier);
                using (SolidBrush brush = new SolidBrush(Glass.WithAlpha(color, selected ? 255 : (hovered ? 150 : 70))))
                {
                    g.FillRectangle(brush, rect);
                }
                // Each hit covers its segment plus half a gap on both sides and the full top
                // height, so the segments tile the slider without holes.
                hits.Add(new Hit(new RectangleF(rect.X - gap / 2, 0, seg + gap, topHeight), "depth", tier));
            }
        }

        private void DrawAnswer(Graphics g, Size size)
        {
            string text = ShownText();
            float textWidth = Math.Max(20f, fixedWidth - TextLeft - Pad);
            // textArea is set even for empty text, because OnMouseWheel tests it.
            textArea = new RectangleF(TextLeft, Pad, textWidth, topHeight - 2 * Pad);
            if (text.Length == 0)
            {
                return;
            }
            float full = MeasureText(text, textWidth);
            // Text shorter than one line is centred vertically against the slider row.
            float extraTop = full < SliderH ? (SliderH - full) / 2f : 0f;
            Color color = capturing ? Glass.Accent : textColor;
            // While busy the answer is dimmed to alpha 140; the capture status keeps its full
            // accent colour.
            if (busy && !capturing)
            {
                color = Glass.WithAlpha(color, 140);
            }
            GraphicsState state = g.Save();
            // Clipping to the text area hides lines scrolled out above or below; the 2-pixel
            // margin on each side keeps glyph overhangs visible.
            g.SetClip(new RectangleF(textArea.X - 2, textArea.Y, textArea.Width + 4, textArea.Height));
            using (SolidBrush brush = new SolidBrush(color))
            {
                // The layout rectangle is moved up by scroll and made as tall as the full measured
                // text, so the clip decides what shows.
                g.DrawString(text, textFont, brush,
                    new RectangleF(textArea.X, textArea.Y + extraTop - scroll, textWidth, full + 4f * S));
            }
            g.Restore(state);
            // Rollbalken, wenn mehr Text da ist, als angezeigt wird.
            if (maxScroll > 0)
            {
                // Thumb height is proportional to the visible share, at least 16 times S; a
                // visible 600 with maxScroll 300 gives 600*600/900 = 400.
                float barHeight = Math.Max(16f * S, textArea.Height * textArea.Height / (textArea.Height + maxScroll));
                // The thumb moves over the free track in proportion to scroll/maxScroll and
                // reaches the bottom at full scroll.
                float barY = textArea.Y + (textArea.Height - barHeight) * scroll / maxScroll;
                using (GraphicsPath bar = Glass.Round(new RectangleF(size.Width - 6f * S, barY, 3f * S, barHeight), 1.5f * S))
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(90, 0, 0, 0)))
                {
                    g.FillPath(brush, bar);
                }
            }
        }

        // Das Menü: drei Zeilen für KI, Modell und Denkaufwand.
        private float RowH { get { return 32f * S; } }
        /// <summary>
        /// Three rows plus 14 of padding, each times S; at S 1 that is 110 pixels.
        /// </summary>
        private float MenuHeight { get { return 3f * RowH + 14f * S; } }
        private float MenuMinWidth { get { return 330f * S; } }
        /// <summary>
        /// Width of the strip at the right edge that resizes instead of clicking or moving.
        /// </summary>
        private int Grip { get { return (int)(10f * S); } }

        private void DrawMenu(Graphics g, Size size)
        {
            float eased = Ease(menuP);
            // Hits are only added once the menu is at least 99% open, so chips cannot be clicked
            // while they fade in or out.
            bool full = menuP >= 0.99f;
            float col = Pad + 4f * S;
            float right = size.Width - Pad;
            float top = topHeight;
            using (Pen line = new Pen(Glass.WithAlpha(textColor, (int)(45f * eased)), 1f))
            {
                g.DrawLine(line, Pad, top, size.Width - Pad, top);
            }
            float label = 66f * S;
            float lx = col + label;
            float fieldW = right - lx;
            float chipH = 24f * S;
            // Rows slide down from 10 pixels (times S) above their place as the menu opens, while
            // every alpha is scaled by the eased progress.
            float slide = (1f - eased) * -10f * S;
            float y = top + 8f * S + slide;

            DrawLabel(g, "KI", col, y, label, RowH, eased);
            // The two engine chips split the field width with a 6-pixel (times S) gap between
            // them.
            float half = (fieldW - 6f * S) / 2f;
            RectangleF claudeRect = new RectangleF(lx, y + (RowH - chipH) / 2f, half, chipH);
            RectangleF openRect = new RectangleF(lx + half + 6f * S, claudeRect.Y, half, chipH);
            DrawChip(g, claudeRect, cfg.UsesClaude, hoverKey == "engine0", eased);
            DrawChip(g, openRect, !cfg.UsesClaude, hoverKey == "engine1", eased);
            DrawClaudeIcon(g, new PointF(claudeRect.X + 14f * S, claudeRect.Y + chipH / 2f), 6.5f * S, eased);
            DrawOpenCodeIcon(g, new PointF(openRect.X + 14f * S, openRect.Y + chipH / 2f), 6.5f * S, eased);
            DrawChipText(g, "Claude Code", new RectangleF(claudeRect.X + 24f * S, claudeRect.Y, claudeRect.Width - 28f * S, chipH), cfg.UsesClaude, eased);
            DrawChipText(g, "OpenCode", new RectangleF(openRect.X + 24f * S, openRect.Y, openRect.Width - 28f * S, chipH), !cfg.UsesClaude, eased);
            if (full)
            {
                hits.Add(new Hit(claudeRect, "engine", 0));
                hits.Add(new Hit(openRect, "engine", 1));
            }

            y += RowH;
            DrawLabel(g, "Modell", col, y, label, RowH, eased);
            RectangleF modelRect = new RectangleF(lx, y + (RowH - chipH) / 2f, fieldW, chipH);
            using (GraphicsPath path = Glass.Round(modelRect, 0f))
            {
                using (SolidBrush box = new SolidBrush(Color.FromArgb((int)(235 * eased), 255, 255, 255)))
                using (Pen frame = new Pen(Color.FromArgb((int)(16 * eased), 0, 0, 0), 1f))
                {
                    g.FillPath(box, path);
                    g.DrawPath(frame, path);
                }
            }
            // The model field is split into a left half that steps back (-1) and a right half that
            // steps forward (+1), matching the arrows drawn there.
            RectangleF leftHalf = new RectangleF(modelRect.X, modelRect.Y, modelRect.Width / 2f, chipH);
            RectangleF rightHalf = new RectangleF(modelRect.X + modelRect.Width / 2f, modelRect.Y, modelRect.Width / 2f, chipH);
            // hoverKey is Name plus Value, so the left half's key is "model-1".
            if (hoverKey == "model-1" || hoverKey == "model1")
            {
                RectangleF hovered = hoverKey == "model-1" ? leftHalf : rightHalf;
                using (GraphicsPath path = Glass.Round(hovered, 0f))
                using (SolidBrush box = new SolidBrush(Color.FromArgb((int)(12 * eased), 0, 0, 0)))
                {
                    g.FillPath(box, path);
                }
            }
            using (SolidBrush arrow = new SolidBrush(Color.FromArgb((int)(200 * eased), 40, 40, 45)))
            using (StringFormat centered = Glass.Centered())
            {
                g.DrawString("‹", chipFont, arrow, new RectangleF(modelRect.X, modelRect.Y, 22f * S, chipH), centered);
                g.DrawString("›", chipFont, arrow, new RectangleF(modelRect.Right - 22f * S, modelRect.Y, 22f * S, chipH), centered);
            }
            using (SolidBrush text = new SolidBrush(Color.FromArgb((int)(255 * eased), Glass.Ink)))
            using (StringFormat centered = Glass.Centered())
            {
                // The model name is centred between the two 22-pixel arrow areas.
                g.DrawString(CurrentModelName(), chipFont, text, new RectangleF(modelRect.X + 22f * S, modelRect.Y, modelRect.Width - 44f * S, chipH), centered);
            }
            if (full)
            {
                hits.Add(new Hit(leftHalf, "model", -1));
                hits.Add(new Hit(rightHalf, "model", 1));
            }

            y += RowH;
            DrawLabel(g, "Denken", col, y, label, RowH, eased);
            // Chip count follows the engine, three for Claude and four for OpenCode, each taking
            // an equal share of the field after the gaps.
            string[] names = cfg.UsesClaude ? ClaudeEffortNames : OpenEffortNames;
            // A result of -1 leaves every chip unselected.
            int active = CurrentEffortIndex();
            float gap = 4f * S;
            float width = (fieldW - gap * (names.Length - 1)) / names.Length;
            for (int index = 0; index < names.Length; index++)
            {
                RectangleF chip = new RectangleF(lx + index * (width + gap), y + (RowH - chipH) / 2f, width, chipH);
                DrawChip(g, chip, index == active, hoverKey == "effort" + index, eased);
                DrawChipText(g, names[index], chip, index == active, eased);
                if (full)
                {
                    hits.Add(new Hit(chip, "effort", index));
                }
            }
        }

        private void DrawLabel(Graphics g, string text, float x, float y, float w, float h, float eased)
        {
            using (SolidBrush brush = new SolidBrush(Glass.WithAlpha(textColor, (int)(175 * eased))))
            using (StringFormat format = Glass.Centered())
            {
                // Starts from the centred format and resets only the horizontal alignment, so
                // labels are left-aligned but vertically centred.
                format.Alignment = StringAlignment.Near;
                g.DrawString(text, smallFont, brush, new RectangleF(x, y, w, h), format);
            }
        }

        private void DrawChip(Graphics g, RectangleF r, bool selected, bool hovered, float eased)
        {
            using (GraphicsPath path = Glass.Round(r, 0f))
            {
                // Selected wins over hover; an unselected, unhovered chip draws no background,
                // leaving only its text.
                if (selected)
                {
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb((int)(255 * eased), 255, 255, 255)))
                    using (Pen pen = new Pen(Color.FromArgb((int)(200 * eased), Glass.Accent), 1.3f * S))
                    {
                        g.FillPath(brush, path);
                        g.DrawPath(pen, path);
                    }
                }
                else if (hovered)
                {
                    using (SolidBrush brush = new SolidBrush(Glass.WithAlpha(textColor, (int)(30 * eased))))
                    {
                        g.FillPath(brush, path);
                    }
                }
            }
        }

        private void DrawChipText(Graphics g, string text, RectangleF r, bool selected, float eased)
        {
            Color color = selected ? Glass.Accent : textColor;
            // Selected text uses the accent colour at full alpha, others the text colour at 220,
            // both scaled by the fade.
            using (SolidBrush brush = new SolidBrush(Color.FromArgb((int)((selected ? 255 : 220) * eased), color)))
            using (StringFormat format = Glass.Centered())
            {
                g.DrawString(text, chipFont, brush, r, format);
            }
        }

        // Claude: ein zartes Sternchen mit versetzten langen und kurzen Strahlen.
        private void DrawClaudeIcon(Graphics g, PointF c, float radius, float eased)
        {
            using (Pen pen = new Pen(Color.FromArgb((int)(255 * eased), Glass.ClaudeOrange), 1.9f * S))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                // Eight rays 45 degrees apart, rotated by 0.2 radians; even rays are full length,
                // odd ones 72% of it.
                for (int index = 0; index < 8; index++)
                {
                    double angle = index * Math.PI / 4.0 + 0.2;
                    float length = (index % 2 == 0) ? radius : radius * 0.72f;
                    g.DrawLine(pen, c.X, c.Y,
                        c.X + (float)Math.Cos(angle) * length, c.Y + (float)Math.Sin(angle) * length);
                }
            }
        }

        // OpenCode: ein dunkles Plättchen mit weißem Prompt (›_).
        private void DrawOpenCodeIcon(Graphics g, PointF c, float radius, float eased)
        {
            RectangleF plate = new RectangleF(c.X - radius, c.Y - radius * 0.85f, radius * 2f, radius * 1.7f);
            using (GraphicsPath path = Glass.Round(plate, 2.5f * S))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb((int)(255 * eased), 32, 32, 36)))
            {
                g.FillPath(fill, path);
            }
            using (Pen pen = new Pen(Color.FromArgb((int)(255 * eased), 255, 255, 255), 1.2f * S))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                // Two strokes form the chevron and a third, lower one the underscore, all placed
                // relative to radius.
                float x = plate.X + radius * 0.45f;
                g.DrawLine(pen, x, c.Y - radius * 0.35f, x + radius * 0.4f, c.Y);
                g.DrawLine(pen, x + radius * 0.4f, c.Y, x, c.Y + radius * 0.35f);
                g.DrawLine(pen, x + radius * 0.65f, c.Y + radius * 0.4f, x + radius * 1.3f, c.Y + radius * 0.4f);
            }
        }

        // ---- Bedienung ----

        private List<string> ModelList()
        {
            // For Claude the fixed names come first and a configured name outside them is
            // appended, so stepping can return to it.
            List<string> list = new List<string>();
            if (cfg.UsesClaude)
            {
                list.AddRange(ClaudeModels);
                if (cfg.ClaudeModel.Length > 0 && !list.Contains(cfg.ClaudeModel))
                {
                    list.Add(cfg.ClaudeModel);
                }
                return list;
            }
            // The OpenCode list comes from the comma- or semicolon-separated setting; each token
            // passes through Settings.CleanToken, and empties and duplicates are dropped.
            foreach (string part in cfg.OpenModels.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string clean = Settings.CleanToken(part);
                if (clean.Length > 0 && !list.Contains(clean)) { list.Add(clean); }
            }
            if (cfg.OpenModel.Length > 0 && !list.Contains(cfg.OpenModel))
            {
                // A current model missing from the list is put in front, so the list contains the
                // selection whenever one is set.
                list.Insert(0, cfg.OpenModel);
            }
            return list;
        }

        private string CurrentModelName()
        {
            // While a model list request is pending, the field shows a loading note instead of the
            // name.
            if (loadingModels)
            {
                return "Modelle werden geladen ...";
            }
            string model = cfg.UsesClaude ? cfg.ClaudeModel : cfg.OpenModel;
            if (String.IsNullOrEmpty(model))
            {
                return "kein Modell";
            }
            // Only the part after the last slash is shown, so "provider/model-x" shows "model-x";
            // a trailing slash keeps the whole string.
            int slash = model.LastIndexOf('/');
            return slash < 0 || slash == model.Length - 1 ? model : model.Substring(slash + 1);
        }

        private void StepModel(int direction)
        {
            List<string> list = ModelList();
            // With OpenCode and at most one entry there is nothing to step through, so the list is
            // requested instead; the direction waits in pendingStep, and a click during loading
            // does nothing.
            if (!cfg.UsesClaude && list.Count <= 1)
            {
                EventHandler handler = ModelListNeeded;
                if (handler != null && !loadingModels)
                {
                    loadingModels = true;
                    pendingStep = direction;
                    handler(this, EventArgs.Empty);
                }
                return;
            }
            if (list.Count == 0)
            {
                return;
            }
            string current = cfg.UsesClaude ? cfg.ClaudeModel : cfg.OpenModel;
            // Wraps around both ends: with 3 entries, index 0 stepping -1 gives (0-1+3)%3 = 2; a
            // current model not in the list jumps to entry 0.
            int index = list.IndexOf(current);
            index = index < 0 ? 0 : (index + direction + list.Count) % list.Count;
            if (cfg.UsesClaude)
            {
                cfg.ClaudeModel = list[index];
            }
            else
            {
                cfg.OpenModel = list[index];
            }
        }

        /// <summary>
        /// Set while the owner fetches models after ModelListNeeded; pendingStep holds the
        /// direction to apply once they arrive.
        /// </summary>
        private bool loadingModels;
        private int pendingStep;

        /// <summary>
        /// Completes a request from StepModel: the pending step is applied only if loading
        /// succeeded and more than one model is now available, and only then is SettingsEdited
        /// raised.
        /// </summary>
        public void ModelsLoaded(bool ok)
        {
            loadingModels = false;
            int pending = pendingStep;
            pendingStep = 0;
            if (ok && pending != 0 && ModelList().Count > 1)
            {
                StepModel(pending);
                Edited();
            }
            Redraw();
        }

        private int CurrentEffortIndex()
        {
            if (cfg.UsesClaude)
            {
                // An unknown Claude effort marks the middle chip, medium, as active.
                int index = Array.IndexOf(ClaudeEfforts, cfg.ClaudeEffort);
                return index >= 0 ? index : 1;
            }
            // An unknown OpenCode variant gives -1, so no effort chip is highlighted.
            int open = Array.IndexOf(OpenEfforts, cfg.OpenVariant);
            return open >= 0 ? open : -1;
        }

        private void Trigger(Hit hit)
        {
            switch (hit.Name)
            {
                // Opening records the current top as anchor; an anchor left from a close still
                // animating is kept instead.
                case "menu":
                    menuOpen = !menuOpen;
                    if (menuOpen && anchorTop == Int32.MinValue)
                    {
                        anchorTop = Top;
                    }
                    StartTimer();
                    break;
                case "depth":
                    cfg.Depth = hit.Value;
                    Edited();
                    break;
                case "engine":
                    // Value 0 is the Claude chip; any other value selects OpenCode.
                    cfg.Engine = hit.Value == 0 ? "claude" : "opencode";
                    Edited();
                    break;
                case "model":
                    StepModel(hit.Value);
                    Edited();
                    break;
                case "effort":
                    if (cfg.UsesClaude)
                    {
                        // Clamped so a value outside the chip range still maps to the nearest
                        // entry.
                        cfg.ClaudeEffort = ClaudeEfforts[Math.Max(0, Math.Min(ClaudeEfforts.Length - 1, hit.Value))];
                    }
                    else
                    {
                        cfg.OpenVariant = OpenEfforts[Math.Max(0, Math.Min(OpenEfforts.Length - 1, hit.Value))];
                    }
                    Edited();
                    break;
            }
            // Redraws after every hit, including the menu toggle, whose fold-out the timer then
            // continues.
            Redraw();
        }

        private void Edited()
        {
            EventHandler handler = SettingsEdited;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        // ---- Animation ----

        private void StartTimer()
        {
            // Resetting lastTick makes the first tick after a stop measure from now rather than
            // from the old stop time.
            lastTick = DateTime.Now;
            if (!anim.Enabled)
            {
                anim.Start();
            }
        }

        private void Animate()
        {
            DateTime now = DateTime.Now;
            float deltaMs = (float)(now - lastTick).TotalMilliseconds;
            lastTick = now;
            // A gap longer than 60 ms or a backward clock jump counts as one 16-ms frame, so the
            // menu never jumps.
            if (deltaMs < 0 || deltaMs > 60)
            {
                deltaMs = 16f;
            }
            float target = menuOpen ? 1f : 0f;
            if (menuP != target)
            {
                // 220 ms for a full open or close; a 15-ms tick moves menuP by about 0.068.
                float step = deltaMs / 220f;
                menuP = target > menuP ? Math.Min(target, menuP + step) : Math.Max(target, menuP - step);
            }
            phase += deltaMs / 1000f;
            // Fast ticks only while the menu moves; pulses alone run at 40 ms.
            anim.Interval = (menuP != target) ? 15 : 40;
            Redraw();
            // Stops only when the menu has settled and no pulse is needed; SetState and the menu
            // toggle restart it.
            if (menuP == target && !busy && !capturing)
            {
                anim.Stop();
            }
        }

        // ---- Maus ----

        private Hit HitAt(Point p)
        {
            // Searched from the last-added hit, so the most recently drawn target wins where
            // rectangles overlap.
            for (int index = hits.Count - 1; index >= 0; index--)
            {
                if (hits[index].Rect.Contains(p))
                {
                    return hits[index];
                }
            }
            return null;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            Hit hit = HitAt(e.Location);
            // Targets under the resize strip are ignored, so the right edge always resizes.
            if (hit != null && e.X < Width - Grip)
            {
                pressed = hit;
                return;
            }
            // Rechter Rand: Breite ziehen. Alles andere: das Fenster anfassen.
            if (e.X >= Width - Grip)
            {
                sizing = true;
                // The start is taken in screen coordinates because the window itself changes width
                // during the drag.
                grabScreenX = Cursor.Position.X;
                grabWidth = fixedWidth;
            }
            else
            {
                moving = true;
                grabOffset = e.Location;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Point screen = Cursor.Position;
            if (moving)
            {
                // The window follows the cursor minus the grab offset; with an anchor set, the
                // anchor follows the new top so the window does not snap back when the menu
                // closes.
                Location = new Point(screen.X - grabOffset.X, screen.Y - grabOffset.Y);
                if (anchorTop != Int32.MinValue)
                {
                    anchorTop = Top;
                }
                return;
            }
            if (sizing)
            {
                // Example: grabbed at width 320 and X 1000, cursor now at 1150: width 470, then
                // clamped to 80..1600.
                int width = grabWidth + (screen.X - grabScreenX);
                fixedWidth = Math.Max(MinOverlayWidth, Math.Min(MaxOverlayWidth, width));
                Redraw();
                return;
            }
            Hit hit = HitAt(e.Location);
            // Key format matches the drawing code, e.g. "effort2" or "model-1"; a redraw happens
            // only when it changes.
            string key = hit == null ? null : hit.Name + hit.Value;
            if (key != hoverKey)
            {
                hoverKey = key;
                Redraw();
            }
            // The resize strip shows a horizontal arrow, targets a hand, and the rest the move
            // cursor.
            if (e.X >= Width - Grip)
            {
                Cursor = Cursors.SizeWE;
            }
            else
            {
                Cursor = hit != null ? Cursors.Hand : Cursors.SizeAll;
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // A click fires only when the release lands on a hit with the same name and value as
            // the press, so dragging off a chip cancels it.
            if (pressed != null)
            {
                Hit hit = HitAt(e.Location);
                Hit down = pressed;
                pressed = null;
                if (hit != null && hit.Name == down.Name && hit.Value == down.Value)
                {
                    Trigger(hit);
                }
                return;
            }
            // Changed is raised once at the end of a drag, not on each move.
            if (moving || sizing)
            {
                moving = false;
                sizing = false;
                EventHandler handler = Changed;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Clears the hover highlight when the mouse leaves, redrawing only if one was shown.
            if (hoverKey != null)
            {
                hoverKey = null;
                Redraw();
            }
        }

        // Mausrad: auf der Stufen-Leiste eine Stufe nach oben/unten,
        // über dem Text den Text im Fenster rollen.
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // A standard notch is 120; smaller deltas from fine-grained wheels still count as one
            // step in their direction.
            int ticks = e.Delta / 120;
            if (ticks == 0)
            {
                ticks = e.Delta > 0 ? 1 : -1;
            }
            // The slider area is enlarged by 6 and 4 (times S) so the wheel also catches it near
            // its edges.
            if (RectangleF.Inflate(sliderArea, 6f * S, 4f * S).Contains(e.Location))
            {
                // Wheel up (positive ticks) lowers the tier, clamped to 0..2; depth 2 with one
                // notch up becomes 1, and nothing is raised if the tier stays the same.
                int tier = Math.Max(0, Math.Min(2, cfg.Depth - ticks));
                if (tier != cfg.Depth)
                {
                    cfg.Depth = tier;
                    Edited();
                    Redraw();
                }
                return;
            }
            if (maxScroll > 0 && textArea.Contains(e.Location))
            {
                // Each notch scrolls two text lines (20 pixels without a font), clamped to
                // 0..maxScroll.
                int step = textFont != null ? textFont.Height * 2 : 20;
                scroll = Math.Max(0, Math.Min(maxScroll, scroll - ticks * step));
                Redraw();
            }
        }
    }
}
