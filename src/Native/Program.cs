/*
 * Starts the program, and defines the data holders and custom-drawn controls it uses. If the first
 * argument is "--self-test", it exits with the code from MainForm.RunSelfTest; otherwise it runs
 * the WinForms message loop on a new MainForm. The three record classes only store the values
 * passed to their constructors. The controls paint themselves with double buffering.
 * ThemedOutputBox keeps its text as an array of lines and the index of the top visible line. Each
 * scrolling path clamps that index through MaxFirstLine, so it stays between 0 and the line count
 * minus the visible count.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CybeDex.Material.Native {
    internal static class Program {
        [STAThread]
        private static void Main(string[] args) {
            // Only the first argument is checked, without regard to case. The check comes before
            // any visual-style setup, so a self-test run never configures the UI.
            if (args != null && args.Length > 0 && String.Equals(args[0], "--self-test", StringComparison.OrdinalIgnoreCase)) {
                Environment.Exit(MainForm.RunSelfTest());
                return;
            }

            // SetCompatibleTextRenderingDefault throws if any window has already been created, so
            // both calls must come before the form is constructed.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }

    /// <summary>
    /// Holds five strings exactly as given, with no validation, so any of them may be null.
    /// </summary>
    internal sealed class EvidenceRecord {
        public String Area;

        public String Signal;

        public String Observed;

        public String Detail;

        public String Severity;

        public EvidenceRecord(String area, String signal, String observed, String detail, String severity) {
            Area = area;
            Signal = signal;
            Observed = observed;
            Detail = detail;
            Severity = severity;
        }
    }

    /// <summary>
    /// Stores the three counts and the comparison text as passed in. Nothing here computes or
    /// checks them.
    /// </summary>
    internal sealed class CollectionRun {
        public DateTime Timestamp;

        public String CaseName;

        public String Analyst;

        public String Location;

        public String Notes;

        public Boolean DeepCollection;

        public Int32 Noted;

        public Int32 Review;

        public Int32 Alert;

        public String Comparison;

        public CollectionRun(
            DateTime timestamp,
            String caseName,
            String analyst,
            String location,
            String notes,
            Boolean deepCollection,
            Int32 noted,
            Int32 review,
            Int32 alert,
            String comparison
        ) {
            Timestamp = timestamp;
            CaseName = caseName;
            Analyst = analyst;
            Location = location;
            Notes = notes;
            DeepCollection = deepCollection;
            Noted = noted;
            Review = review;
            Alert = alert;
            Comparison = comparison;
        }
    }

    /// <summary>
    /// UserPaint with AllPaintingInWmPaint lets the panel paint without flicker, and ResizeRedraw
    /// repaints it on every resize. UpdateStyles applies these styles right away.
    /// </summary>
    internal sealed class RepaintPanel : Panel {
        public RepaintPanel() : base() {
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);
            UpdateStyles();
        }
    }

    /// <summary>
    /// ProgressValue is a plain field, so assigning it does not repaint the bar. The caller must
    /// call Invalidate for a new value to show.
    /// </summary>
    internal sealed class ThemedProgressBar : Control {
        public Int32 ProgressValue;

        public ThemedProgressBar() : base() {
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);
            Height = 12;
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);

            // Clamps the value so the fill never goes past the track. For example, 150 draws as
            // 100 and -5 draws as 0.
            Int32 value = Math.Max(0, Math.Min(100, ProgressValue));
            using (SolidBrush trackBrush = new SolidBrush(Color.FromArgb(28, 28, 28))) {
                using (Pen trackPen = new Pen(Color.FromArgb(48, 48, 48), 1.0F)) {
                    using (SolidBrush fillBrush = new SolidBrush(Color.FromArgb(220, 38, 38))) {
                        // The size is one less than the control because DrawRectangle draws its
                        // outline one pixel beyond the given width and height.
                        Rectangle trackRectangle = new Rectangle(0, 0, Width - 1, Height - 1);
                        e.Graphics.FillRectangle(trackBrush, trackRectangle);
                        e.Graphics.DrawRectangle(trackPen, trackRectangle);

                        // The fill sits inside the one-pixel border. For example, Width 202 at 50
                        // gives (200 * 50) / 100 = 100 pixels. Integer division truncates, and
                        // Math.Max stops a control narrower than 2 pixels from getting a negative
                        // width.
                        Int32 fillWidth = Math.Max(0, ((Width - 2) * value) / 100);
                        if (fillWidth > 0) {
                            e.Graphics.FillRectangle(fillBrush, 1, 1, fillWidth, Height - 2);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Holds the same identifying fields as CollectionRun, but without a timestamp or counts.
    /// </summary>
    internal sealed class CollectionContext {
        public String CaseName;

        public String Analyst;

        public String Location;

        public String Notes;

        public Boolean DeepCollection;

        public CollectionContext(
            String caseName,
            String analyst,
            String location,
            String notes,
            Boolean deepCollection
        ) {
            CaseName = caseName;
            Analyst = analyst;
            Location = location;
            Notes = notes;
            DeepCollection = deepCollection;
        }
    }

    internal sealed class ThemedOutputBox : Control {
        private static readonly Color ShellBlack = Color.FromArgb(0x09, 0x09, 0x09);

        private static readonly Color PanelEdge = Color.FromArgb(0x30, 0x30, 0x30);

        private static readonly Color TextPrimary = Color.FromArgb(0xF5, 0xF5, 0xF5);

        private static readonly Color TextMuted = Color.FromArgb(0xA0, 0xA0, 0xA0);

        private static readonly Color AccentRed = Color.FromArgb(0xDC, 0x26, 0x26);

        private static readonly Color DeepRed = Color.FromArgb(0x7F, 0x1D, 0x1D);

        /// <summary>
        /// One entry per output line. firstLine is the index of the top line drawn.
        /// </summary>
        private String[] lines = new String[0];

        private Int32 firstLine;

        /// <summary>
        /// The press position and the top line are saved when a drag starts, so each mouse move is
        /// measured from the press and not added up step by step.
        /// </summary>
        private Boolean draggingThumb;

        private Int32 dragStartY;

        private Int32 dragStartLine;

        public ThemedOutputBox() : base() {
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);
            BackColor = ShellBlack;
            ForeColor = TextPrimary;
            Font = new Font("Consolas", 9.0F, FontStyle.Regular, GraphicsUnit.Point);
            TabStop = true;
        }

        public void SetOutput(String value) {
            // CRLF is replaced before lone CR, so "a\r\nb\rc" splits into three lines and not
            // four. Null becomes a single empty line. Re-clamping firstLine keeps the scroll
            // position unless the new text is too short for it.
            lines = (value ?? String.Empty).Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            firstLine = Math.Min(firstLine, MaxFirstLine());
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);

            e.Graphics.Clear(ShellBlack);

            Int32 scrollWidth = 15;
            // The width leaves room for the 15-pixel scrollbar and the margins. Only Left and Top
            // are used, to place each line.
            Rectangle textRectangle = new Rectangle(8, 6, Math.Max(1, Width - scrollWidth - 14), Math.Max(1, Height - 12));
            Int32 lineHeight = LineHeight();
            Int32 visibleLines = VisibleLineCount();

            using (SolidBrush primaryBrush = new SolidBrush(TextPrimary)) {
                using (SolidBrush mutedBrush = new SolidBrush(TextMuted)) {
                    for (Int32 visibleIndex = 0; visibleIndex < visibleLines; visibleIndex++) {
                        Int32 lineIndex = firstLine + visibleIndex;
                        // Stops early when the remaining lines do not fill the view.
                        if (lineIndex >= lines.Length) { break; }

                        String line = lines[lineIndex];
                        // Lines that start with "[" are drawn in the primary colour; all other
                        // lines are muted.
                        SolidBrush brush = line.StartsWith("[", StringComparison.Ordinal) ? primaryBrush : mutedBrush;
                        e.Graphics.DrawString(line, Font, brush, textRectangle.Left, textRectangle.Top + (visibleIndex * lineHeight));
                    }
                }
            }

            DrawScrollBar(e.Graphics, scrollWidth);

            using (Pen borderPen = new Pen(PanelEdge, 1.0F)) {
                e.Graphics.DrawRectangle(borderPen, 0, 0, Width - 1, Height - 1);
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e) {
            base.OnMouseWheel(e);
            // Each wheel notch moves three lines. Only the sign of Delta is used, not its size.
            ScrollLines(e.Delta > 0 ? -3 : 3);
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            Focus();

            Rectangle thumb = ScrollbarThumbBounds();
            // Capturing the mouse lets move and up events keep arriving even when the pointer
            // leaves the control during a drag.
            if (thumb.Contains(e.Location)) {
                draggingThumb = true;
                dragStartY = e.Y;
                dragStartLine = firstLine;
                Capture = true;
                return;
            }

            // A click in the scrollbar strip outside the thumb moves one page up if it lands above
            // the thumb, and one page down otherwise.
            if (e.X >= Width - 15) {
                ScrollLines(e.Y < ScrollbarThumbBounds().Top ? -VisibleLineCount() : VisibleLineCount());
            }
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);

            if (!draggingThumb) { return; }

            Int32 trackHeight = Math.Max(1, Height - 8);
            Int32 maxLine = MaxFirstLine();
            // Maps the pixel offset onto the total line count. For example, Height 400 gives a
            // track of 392; with 1000 lines, a 39-pixel drag gives 39 / 392 * 1000 ≈ 99.5, which
            // rounds to 99 lines.
            Int32 deltaLines = (Int32)Math.Round((double)(e.Y - dragStartY) / trackHeight * Math.Max(1, lines.Length));
            firstLine = Math.Max(0, Math.Min(maxLine, dragStartLine + deltaLines));
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            draggingThumb = false;
            Capture = false;
        }

        /// <summary>
        /// Returning true makes the arrow and page keys reach OnKeyDown instead of being used for
        /// focus navigation.
        /// </summary>
        protected override Boolean IsInputKey(Keys keyData) {
            switch (keyData) {
                case Keys.Up:
                case Keys.Down:
                case Keys.Prior:
                case Keys.Next:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);

            if (e.KeyCode == Keys.Up) {
                ScrollLines(-1);
                return;
            }

            if (e.KeyCode == Keys.Down) {
                ScrollLines(1);
                return;
            }

            if (e.KeyCode == Keys.Prior) {
                ScrollLines(-VisibleLineCount());
                return;
            }

            if (e.KeyCode == Keys.Next) {
                ScrollLines(VisibleLineCount());
            }
        }

        private void DrawScrollBar(Graphics graphics, Int32 scrollWidth) {
            Rectangle track = new Rectangle(Width - scrollWidth, 1, scrollWidth - 1, Height - 2);
            using (SolidBrush trackBrush = new SolidBrush(Color.FromArgb(0x12, 0x12, 0x12))) {
                using (Pen trackPen = new Pen(PanelEdge, 1.0F)) {
                    graphics.FillRectangle(trackBrush, track);
                    graphics.DrawRectangle(trackPen, track);
                }
            }

            Rectangle thumb = ScrollbarThumbBounds();
            // When every line fits, the thumb is drawn in the edge grey and not in the accent red.
            using (SolidBrush thumbBrush = new SolidBrush(lines.Length <= VisibleLineCount() ? PanelEdge : AccentRed)) {
                using (Pen thumbPen = new Pen(DeepRed, 1.0F)) {
                    graphics.FillRectangle(thumbBrush, thumb);
                    graphics.DrawRectangle(thumbPen, thumb);
                }
            }
        }

        private Rectangle ScrollbarThumbBounds() {
            Int32 scrollWidth = 15;
            Int32 trackTop = 4;
            Int32 trackHeight = Math.Max(20, Height - 8);
            Int32 visibleLines = VisibleLineCount();
            // When nothing can scroll, the thumb fills the whole track.
            if (lines.Length <= visibleLines) {
                return new Rectangle(Width - scrollWidth + 3, trackTop, scrollWidth - 6, trackHeight);
            }

            // Example: Height 400 gives a track of 392. With a line height of 15 there are 25
            // visible lines; 1000 lines gives 392 * 0.025 ≈ 10, which is raised to the 28-pixel
            // minimum. The travel is 364, so at firstLine 975 (the maximum) the thumb top is 4 +
            // 364 = 368.
            Int32 thumbHeight = Math.Max(28, (Int32)Math.Round(trackHeight * ((Double)visibleLines / lines.Length)));
            Int32 maxLine = MaxFirstLine();
            Int32 travel = Math.Max(1, trackHeight - thumbHeight);
            Int32 thumbTop = trackTop + (Int32)Math.Round(travel * ((Double)firstLine / Math.Max(1, maxLine)));
            return new Rectangle(Width - scrollWidth + 3, thumbTop, scrollWidth - 6, thumbHeight);
        }

        private Int32 LineHeight() {
            // Never less than 14 pixels, even for small fonts.
            return Math.Max(14, Font.Height + 1);
        }

        private Int32 VisibleLineCount() {
            // The 12 pixels match the text area's top and bottom margins. At least one line is
            // always counted, even when the control is very short.
            return Math.Max(1, (Height - 12) / LineHeight());
        }

        private Int32 MaxFirstLine() {
            return Math.Max(0, lines.Length - VisibleLineCount());
        }

        private void ScrollLines(Int32 delta) {
            // Clamps to the valid range and repaints only when the position actually changes.
            // Scrolling past either end therefore does nothing.
            Int32 nextFirstLine = Math.Max(0, Math.Min(MaxFirstLine(), firstLine + delta));
            if (nextFirstLine != firstLine) {
                firstLine = nextFirstLine;
                Invalidate();
            }
        }
    }
}
