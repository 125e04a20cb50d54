/*
 * A button that opens a dropdown with a search box and a checked list for picking several values.
 * The selection itself lives in LanrilorFilterSelection, and this control keeps the option list, the
 * list box and the button text in step with it. Opening rebuilds the list and rescales the popup,
 * and typing filters it by label. Checking an item updates the selection, recomputes the options
 * and refreshes the summary; then, once the check event has finished, it rebuilds the list and
 * raises SelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Navisworks
{
    /// <summary>Compact filter control based on an explicit, stable set of selected values.</summary>
    internal sealed class LanrilorCheckedFilter : Button
    {
        /// <summary>
        /// Always this same control, assigned in the constructor.
        /// </summary>
        private readonly Button _button;
        private readonly ToolStripDropDown _popup = new ToolStripDropDown { Padding = Padding.Empty, AutoClose = true };
        private readonly TextBox _search = new TextBox { Dock = DockStyle.Top };
        private readonly CheckedListBox _list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, BorderStyle = BorderStyle.None, IntegralHeight = false };
        private readonly Label _summary = new Label { Dock = DockStyle.Bottom, Height = 23, ForeColor = Color.FromArgb(90, 109, 120), TextAlign = ContentAlignment.MiddleLeft };
        private readonly ToolTip _tooltip = new ToolTip();
        private readonly LanrilorFilterSelection _selection = new LanrilorFilterSelection();
        private readonly List<LanrilorFilterOption> _options = new List<LanrilorFilterOption>();
        /// <summary>
        /// True while RebuildList refills the list, so any ItemCheck raised during the refill is
        /// ignored instead of being treated as a user change.
        /// </summary>
        private bool _rebuilding;
        private string _allLabel = "Tous";

        public LanrilorCheckedFilter()
        {
            _button = this;
            FlatStyle = FlatStyle.Flat;
            TextAlign = ContentAlignment.MiddleLeft;
            AutoEllipsis = true;
            BackColor = Color.White;
            Height = 30;
            MinimumSize = new Size(0, 30);
            TabStop = true;
            _button.FlatAppearance.BorderColor = Color.FromArgb(222, 227, 229);

            // The popup content is built here at 96-DPI sizes; ConfigurePopup rescales it each
            // time the popup opens.
            var panel = new Panel { Size = new Size(310, 340), Padding = new Padding(10), BackColor = Color.White };
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            var close = new Button { Text = "Fermer", AutoSize = true, FlatStyle = FlatStyle.Flat };
            var clear = new Button { Text = "Tout réinitialiser", AutoSize = true, FlatStyle = FlatStyle.Flat };
            close.Click += delegate { _popup.Close(); };
            clear.Click += delegate { Clear(); };
            // With right-to-left flow, close is added first and ends up rightmost.
            actions.Controls.Add(close);
            actions.Controls.Add(clear);
            // Docked controls are laid out in reverse add order, so the heading label added last
            // sits at the very top above the search box, and the list fills whatever space
            // remains.
            panel.Controls.Add(_list);
            panel.Controls.Add(_summary);
            panel.Controls.Add(actions);
            panel.Controls.Add(_search);
            panel.Controls.Add(new Label { Text = "Rechercher dans cette liste", Dock = DockStyle.Top, Height = 21, ForeColor = _summary.ForeColor });

            var host = new ToolStripControlHost(panel)
            {
                AutoSize = false,
                Size = panel.Size,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            _popup.Items.Add(host);

            // A click while the popup is open closes it. Otherwise the search is cleared, the list
            // is rebuilt with every option, and the popup is sized before it is shown under the
            // button.
            _button.Click += delegate
            {
                if (_popup.Visible)
                {
                    _popup.Close();
                    return;
                }
                _search.Text = string.Empty;
                RebuildList();
                ConfigurePopup();
                _popup.Show(_button, new Point(0, _button.Height));
                _search.Focus();
            };
            _search.AccessibleName = "Rechercher un élément du filtre";
            _search.TextChanged += delegate { RebuildList(); };
            _list.AccessibleName = "Éléments du filtre à cocher";
            // ItemCheck fires before the check state changes, so the new state is read from
            // args.NewValue. When Set returns false, nothing else happens.
            _list.ItemCheck += delegate(object _, ItemCheckEventArgs args)
            {
                if (_rebuilding)
                    return;

                var option = _list.Items[args.Index] as LanrilorFilterOption;
                if (option == null || !_selection.Set(option.Value, args.NewValue == CheckState.Checked))
                    return;

                ReconcileOptions();
                UpdateSummary();
                // Rebuilding the items inside ItemCheck would clear the list while it is still
                // applying the check, so the rebuild and the event are deferred to the message
                // loop. The IsDisposed test covers disposal before the callback runs.
                BeginInvoke(new Action(delegate
                {
                    if (IsDisposed)
                        return;
                    RebuildList();
                    // The handler is copied to a local so that removing it between the null test
                    // and the call can't cause a null call.
                    var changed = SelectionChanged;
                    if (changed != null)
                        changed(this, EventArgs.Empty);
                }));
            };
            _popup.Closed += delegate { _button.Focus(); };
            UpdateSummary();
        }

        public event EventHandler SelectionChanged;

        public IReadOnlyList<string> SelectedValues
        {
            get { return _selection.Values; }
        }

        public bool HasSelection
        {
            // True only when the selection is not the all state.
            get { return !_selection.IsAll; }
        }

        public bool Matches(string value)
        {
            return _selection.Matches(value);
        }

        public bool Matches(Func<string, bool> predicate)
        {
            return _selection.Matches(predicate);
        }

        public string SelectionLabel
        {
            get
            {
                if (_selection.IsAll)
                    return _allLabel;

                // Labels follow the order of _options, not the order in which values were picked.
                // Values are matched case-insensitively, and a selected value with no option is
                // left out.
                return string.Join(", ", _options
                    .Where(delegate(LanrilorFilterOption option) { return _selection.Values.Contains(option.Value, StringComparer.CurrentCultureIgnoreCase); })
                    .Select(delegate(LanrilorFilterOption option) { return option.Label; }));
            }
        }

        public void SetItems(string allLabel, IEnumerable<LanrilorFilterOption> options)
        {
            _allLabel = allLabel ?? "Tous";
            // StableOptions gets the new options along with the previous list, and its result
            // replaces _options. The list and summary are then redrawn without raising
            // SelectionChanged.
            var stable = _selection.StableOptions(options, _options);
            _options.Clear();
            _options.AddRange(stable);
            RebuildList();
            UpdateSummary();
        }

        public void SetSelectedValues(IEnumerable<string> values)
        {
            // When Replace returns false, nothing is redrawn and SelectionChanged is not raised.
            if (!_selection.Replace(values))
                return;

            ReconcileOptions();
            RebuildList();
            UpdateSummary();
            var changed = SelectionChanged;
            if (changed != null)
                changed(this, EventArgs.Empty);
        }

        public void Clear()
        {
            SetSelectedValues(Array.Empty<string>());
        }

        private void ReconcileOptions()
        {
            // The candidates exclude options marked unavailable, while the full current list is
            // passed as the previous state; whatever StableOptions keeps becomes the new list.
            var stable = _selection.StableOptions(_options.Where(delegate(LanrilorFilterOption option) { return !option.IsUnavailable; }), _options);
            _options.Clear();
            _options.AddRange(stable);
        }

        private void RebuildList()
        {
            // The flag is reset in finally so an exception during the refill can't leave ItemCheck
            // ignored for good.
            _rebuilding = true;
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                // Matching is a case-insensitive substring test on the label, so the query "niv"
                // keeps "Niveau 2", and an empty or blank query keeps every option. Check marks
                // come from the selection, so values hidden by the search stay selected.
                var query = _search.Text.Trim();
                foreach (var option in _options.Where(delegate(LanrilorFilterOption candidate)
                {
                    return query.Length == 0 || candidate.Label.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0;
                }))
                {
                    _list.Items.Add(option, _selection.Values.Contains(option.Value, StringComparer.CurrentCultureIgnoreCase));
                }
            }
            finally
            {
                _list.EndUpdate();
                _rebuilding = false;
            }
        }

        private void UpdateSummary()
        {
            var label = SelectionLabel;
            _button.Text = label + "  ▾";
            // Because _button is this control, an accessible name that is already set is kept;
            // only a null name falls back to the all label.
            _button.AccessibleName = AccessibleName ?? _allLabel;
            _button.AccessibleDescription = label;
            _tooltip.SetToolTip(_button, label);
            _summary.Text = _selection.IsAll
                ? "Aucun choix : tous les éléments"
                : _selection.Values.Count + " élément(s) sélectionné(s)";
        }

        private void ConfigurePopup()
        {
            // Items[0] is always the host added in the constructor.
            var host = (ToolStripControlHost)_popup.Items[0];
            var panel = host.Control;
            var screen = Screen.FromControl(this).WorkingArea;

            // ToolStripControlHost does not reliably propagate a newly assigned
            // parent font. Apply the active control scale directly to the embedded panel.
            _popup.Font = Font;
            panel.Font = Font;
            panel.Padding = new Padding(ResponsiveDialogLayout.Scale(this, 10));
            // Width is at least the button width and the scaled 330, but no more than the screen
            // width minus 20 (floor 240). Height is the scaled 340, capped at the screen height
            // minus 40 (floor 220). At 144 DPI on a 1920x1040 area with a 200-wide button, width
            // is min(max(200,495),1900) = 495 and height is min(510,1000) = 510.
            panel.Size = new Size(
                Math.Min(
                    Math.Max(Width, ResponsiveDialogLayout.Scale(this, 330)),
                    Math.Max(240, screen.Width - 20)),
                Math.Min(
                    ResponsiveDialogLayout.Scale(this, 340),
                    Math.Max(220, screen.Height - 40)));
            _summary.Height = ResponsiveDialogLayout.Scale(this, 23);
            // Only the action row and the heading label are resized here; the search box and list
            // follow from docking.
            foreach (Control child in panel.Controls)
            {
                if (child is FlowLayoutPanel)
                    child.Height = ResponsiveDialogLayout.Scale(this, 34);
                else if (child is Label && child != _summary)
                    child.Height = ResponsiveDialogLayout.Scale(this, 21);
            }

            // The host has AutoSize off, so it must be given the panel size explicitly or the
            // dropdown keeps its earlier size.
            host.Size = panel.Size;
            panel.PerformLayout();
        }

        protected override void OnPaint(PaintEventArgs args)
        {
            // The button is painted by hand: a background, a flat one-pixel border in the
            // FlatAppearance colour, text inset by 6 pixels with an ellipsis, and a focus
            // rectangle 3 pixels inside when focused. NoPrefix keeps an ampersand in a label from
            // becoming a mnemonic underline.
            using (var background = new SolidBrush(BackColor))
                args.Graphics.FillRectangle(background, ClientRectangle);
            ControlPaint.DrawBorder(args.Graphics, ClientRectangle, FlatAppearance.BorderColor, ButtonBorderStyle.Solid);

            var textBounds = new Rectangle(6, 0, Math.Max(0, ClientSize.Width - 12), ClientSize.Height);
            TextRenderer.DrawText(
                args.Graphics,
                Text,
                Font,
                textBounds,
                Enabled ? ForeColor : SystemColors.GrayText,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

            if (Focused)
                ControlPaint.DrawFocusRectangle(args.Graphics, Rectangle.Inflate(ClientRectangle, -3, -3));
        }

        protected override void Dispose(bool disposing)
        {
            // The popup and tooltip are not children of this control, so they are disposed here
            // explicitly.
            if (disposing)
            {
                _popup.Dispose();
                _tooltip.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
