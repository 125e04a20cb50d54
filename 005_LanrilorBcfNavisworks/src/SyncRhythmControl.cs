/*
 * Draws a horizontal line with a small spike that moves along it each time Advance is called. The
 * caller drives the animation by calling Advance repeatedly: each call bumps a frame counter and
 * requests a repaint, and OnPaint derives the spike position from that counter and the current
 * width.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Lanrilor.Bcf.Navisworks
{
    internal sealed class SyncRhythmControl : Control
    {
        private int _frame;
        private Color _lineColor = Color.FromArgb(132, 143, 145);

        public int StepSize { get; set; } = 2;

        public SyncRhythmControl()
        {
            // User painting with double buffering and redraw on resize keeps frequent repaints
            // from flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            Size = new Size(150, 20);
            MinimumSize = new Size(112, 18);
            TabStop = false;
        }

        public Color LineColor
        {
            get { return _lineColor; }
            set
            {
                _lineColor = value;
                Invalidate();
            }
        }

        public void Advance()
        {
            // The counter wraps at 100000 to stay far from overflow, and a StepSize of zero or
            // less still moves the spike by 1.
            _frame = (_frame + Math.Max(1, StepSize)) % 100000;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

            var width = Math.Max(1, ClientSize.Width - 2);
            var midY = ClientSize.Height / 2f;
            // The spike spans from offset - 26 to offset + 27, so travel keeps it inside the
            // width. For a 150-wide control, width is 148, travel is 96, and offset runs from 26
            // to 121 before jumping back.
            var travel = Math.Max(1, width - 52);
            var offset = 26f + (_frame % travel);

            // The points form a flat lead-in, a dip, a trough and a peak around offset, then a
            // flat tail to the right edge. The Max and Min clamps keep the lead-in and tail ends
            // inside the drawing width when the control is narrow.
            var points = new[]
            {
                new PointF(1f, midY),
                new PointF(Math.Max(1f, offset - 26f), midY),
                new PointF(offset - 14f, midY),
                new PointF(offset - 7f, midY - 3f),
                new PointF(offset, midY + 7f),
                new PointF(offset + 8f, midY - 8f),
                new PointF(offset + 17f, midY),
                new PointF(Math.Min(width, offset + 27f), midY),
                new PointF(width, midY)
            };

            using (var pen = new Pen(_lineColor, 1.65f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                e.Graphics.DrawLines(pen, points);
            }
        }
    }
}
