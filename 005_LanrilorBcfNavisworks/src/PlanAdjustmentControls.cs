/*
 * Provides a panel that sets the scale percentage, rotation angle and opacity of an overlaid plan,
 * and raises Changed whenever one of them changes. Each slider offsets from a base value captured
 * by Rebase. Typing a number, toggling fine mode or finishing construction re-captures that base
 * and re-centres the sliders. The shared _adjusting flag stops the slider and number-box handlers
 * from triggering each other.
 */
using System;
using System.Windows.Forms;

namespace Lanrilor.Bcf.Navisworks
{
    internal sealed class PlanAdjustmentControls : UserControl
    {
        /// <summary>
        /// Scale is a percentage, so 100 means the plan's native size; the allowed range is 0.01 to
        /// 10000.
        /// </summary>
        private readonly NumericUpDown _scale = new NumericUpDown { Minimum = .01M, Maximum = 10000, DecimalPlaces = 2, Increment = .1M, Width = 100 };
        private readonly NumericUpDown _angle = new NumericUpDown { Minimum = -360, Maximum = 360, DecimalPlaces = 2, Increment = .1M, Width = 100 };
        /// <summary>
        /// Both sliders run from -1000 to 1000 around a centre of 0, which always stands for the
        /// current base value.
        /// </summary>
        private readonly TrackBar _scaleSlider = new TrackBar { Minimum = -1000, Maximum = 1000, Value = 0, TickStyle = TickStyle.None, Width = 260, Height = 30, SmallChange = 1, LargeChange = 50 };
        private readonly TrackBar _angleSlider = new TrackBar { Minimum = -1000, Maximum = 1000, Value = 0, TickStyle = TickStyle.None, Width = 260, Height = 30, SmallChange = 1, LargeChange = 50 };
        /// <summary>
        /// Opacity is kept between 10 and 85 percent, so the plan never fully vanishes and never
        /// fully hides the model.
        /// </summary>
        private readonly TrackBar _opacity = new TrackBar { Minimum = 10, Maximum = 85, Value = 45, TickStyle = TickStyle.None, Width = 260, Height = 30 };
        private readonly Label _opacityValue = new Label { Text = "45 %", AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
        private readonly CheckBox _fine = new CheckBox { Text = "Ajustement fin (échelle ±10 %, rotation ±5°)", AutoSize = true };
        /// <summary>
        /// These are the values the sliders offset from; Rebase refreshes them.
        /// </summary>
        private double _scaleBase = 100, _angleBase;
        /// <summary>
        /// True while code, not the user, is writing to a slider or number box, so the resulting
        /// ValueChanged events skip rebasing and re-entry.
        /// </summary>
        private bool _adjusting;
        internal event EventHandler Changed;
        /// <summary>
        /// NumericUpDown throws when Value is set outside Minimum..Maximum, so incoming values are
        /// clamped first; 20000 becomes 10000.
        /// </summary>
        internal decimal ScalePercent { get { return _scale.Value; } set { _scale.Value = Math.Max(_scale.Minimum, Math.Min(_scale.Maximum, value)); } }
        internal decimal AngleDegrees { get { return _angle.Value; } set { _angle.Value = Math.Max(_angle.Minimum, Math.Min(_angle.Maximum, value)); } }
        internal double ImageOpacity { get { return _opacity.Value / 100.0; } }
        internal PlanAdjustmentControls()
        {
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            TableLayoutPanel table = new TableLayoutPanel { AutoSize = true, ColumnCount = 3, RowCount = 4, Padding = new Padding(10) };
            AddRow(table, 0, "Échelle (%)", _scaleSlider, _scale);
            AddRow(table, 1, "Rotation (°)", _angleSlider, _angle);
            AddRow(table, 2, "Opacité du PDF", _opacity, _opacityValue);
            table.Controls.Add(_fine, 0, 3); table.SetColumnSpan(_fine, 3); Controls.Add(table);
            // This is set before any handler is attached, so it raises no Changed event.
            _scale.Value = 100;
            // A value the user types becomes the new base; Changed fires either way, including for
            // slider-driven updates.
            _scale.ValueChanged += delegate { if (!_adjusting) { Rebase(); } Changed?.Invoke(this, EventArgs.Empty); };
            _angle.ValueChanged += delegate { if (!_adjusting) { Rebase(); } Changed?.Invoke(this, EventArgs.Empty); };
            _fine.CheckedChanged += delegate
            {
                _scale.Increment = _fine.Checked ? .01M : .1M;
                _angle.Increment = _fine.Checked ? .01M : .1M;
                Rebase();
            };
            _scaleSlider.ValueChanged += delegate
            {
                if (_adjusting) { return; }
                _adjusting = true;
                try
                {
                    // Normal mode is exponential, one doubling per 250 steps: with base 100,
                    // slider 250 gives 200 and -1000 gives 6.25. Fine mode is linear: slider 1000
                    // gives 110, which is ±10 %.
                    double value = _fine.Checked ? _scaleBase * (1 + _scaleSlider.Value / 10000.0) : _scaleBase * Math.Pow(2, _scaleSlider.Value / 250.0);
                    ScalePercent = (decimal)value;
                }
                finally { _adjusting = false; }
            };
            _angleSlider.ValueChanged += delegate
            {
                if (_adjusting) { return; }
                _adjusting = true;
                try
                {
                    // Normal mode uses 0.18° per step, so the full travel is ±180° from the base;
                    // fine mode uses 0.005°, so it is ±5°.
                    double value = _angleBase + _angleSlider.Value * (_fine.Checked ? .005 : .18);
                    AngleDegrees = (decimal)value;
                }
                finally { _adjusting = false; }
            };
            _opacity.ValueChanged += delegate { _opacityValue.Text = _opacity.Value + " %"; Changed?.Invoke(this, EventArgs.Empty); };
            Rebase();
        }
        private static void AddRow(TableLayoutPanel table, int row, string text, Control slider, Control value)
        {
            table.Controls.Add(new Label { Text = text, AutoSize = true, Padding = new Padding(0, 6, 8, 0) }, 0, row);
            table.Controls.Add(slider, 1, row);
            table.Controls.Add(value, 2, row);
        }
        /// <summary>
        /// The flag is set while the sliders return to 0, so their handlers do not recompute a
        /// value from the old base.
        /// </summary>
        private void Rebase()
        {
            _adjusting = true;
            try { _scaleBase = (double)_scale.Value; _angleBase = (double)_angle.Value; _scaleSlider.Value = 0; _angleSlider.Value = 0; }
            finally { _adjusting = false; }
        }
    }
}
