/*
 * A dropdown filter: a button shows the current choice, and clicking it opens a popup with a
 * search box, a scrollable list of check boxes, a count line and reset/close buttons. The chosen
 * values live in a LanrilorFilterSelection, and the displayed options are kept in a list that is
 * rebuilt through that selection. Every change to the selection follows the same order: reconcile
 * the options, refresh the list and labels, then raise SelectionChanged. Loading new items through
 * SetItems refreshes the display but raises no event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Desktop
{
    public sealed class LanrilorCheckedFilterControl : UserControl
    {
        private readonly Button _button = new Button { HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(5, 3, 5, 3), MinHeight = 29, Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(222, 227, 229)) };
        private readonly Popup _popup = new Popup { Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = false };
        private readonly TextBox _search = new TextBox { Margin = new Thickness(0, 0, 0, 7), Padding = new Thickness(5), MinHeight = 28 };
        private readonly StackPanel _list = new StackPanel();
        private readonly TextBlock _summary = new TextBlock { Foreground = Brushes.DarkSlateGray, Margin = new Thickness(0, 7, 0, 7), FontSize = 11 };
        /// <summary>
        /// Holds the chosen values; the UI only reads it and never keeps its own copy of what is
        /// checked.
        /// </summary>
        private readonly LanrilorFilterSelection _selection = new LanrilorFilterSelection();
        /// <summary>
        /// Options in display order, rebuilt through the selection's StableOptions each time the
        /// items or the selection change.
        /// </summary>
        private readonly List<LanrilorFilterOption> _options = new List<LanrilorFilterOption>();
        /// <summary>
        /// Shown on the button when the selection reports IsAll; SetItems replaces it.
        /// </summary>
        private string _allLabel = "Tous";

        public LanrilorCheckedFilterControl()
        {
            Content = _button;
            _popup.PlacementTarget = _button;
            var panel = new DockPanel { Margin = new Thickness(10), MinWidth = 290, MaxWidth = 430 };
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var clear = new Button { Content = "Tout réinitialiser", Padding = new Thickness(8, 4, 8, 4) };
            var close = new Button { Content = "Fermer", Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(7, 0, 0, 0) };
            clear.Click += (_, __) => Clear();
            close.Click += (_, __) => _popup.IsOpen = false;
            actions.Children.Add(clear); actions.Children.Add(close);
            DockPanel.SetDock(actions, Dock.Bottom); panel.Children.Add(actions);
            DockPanel.SetDock(_summary, Dock.Bottom); panel.Children.Add(_summary);
            var header = new StackPanel();
            header.Children.Add(new TextBlock { Text = "Rechercher dans cette liste", Foreground = Brushes.DarkSlateGray, FontSize = 11, Margin = new Thickness(0, 0, 0, 4) });
            header.Children.Add(_search);
            DockPanel.SetDock(header, Dock.Top); panel.Children.Add(header);
            panel.Children.Add(new ScrollViewer { Content = _list, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            _popup.Child = new Border { Background = Brushes.White, BorderBrush = _button.BorderBrush, BorderThickness = new Thickness(1), Child = panel };
            panel.PreviewKeyDown += (_, args) => { if (args.Key == Key.Escape) { _popup.IsOpen = false; args.Handled = true; } };
            System.Windows.Automation.AutomationProperties.SetName(_search, "Rechercher un élément du filtre");
            // Opening the popup empties the search and rebuilds the list, so the check boxes
            // reflect the current selection even if it was changed from code while the popup was
            // closed.
            _button.Click += (_, __) => { _popup.IsOpen = !_popup.IsOpen; if (_popup.IsOpen) { _search.Text = string.Empty; RebuildList(); _search.Focus(); } };
            _search.TextChanged += (_, __) => RebuildList();
            // Gives keyboard focus back to the button whenever the popup closes, whether by
            // Escape, the close button or a click outside.
            _popup.Closed += (_, __) => _button.Focus();
            // Closes the popup when the control leaves the visual tree, so it cannot stay shown
            // without its host.
            Unloaded += (_, __) => _popup.IsOpen = false;
            UpdateSummary();
        }

        public event EventHandler SelectionChanged;
        public IReadOnlyList<string> SelectedValues { get { return _selection.Values; } }
        public bool HasSelection { get { return !_selection.IsAll; } }
        public bool Matches(string value) { return _selection.Matches(value); }
        public bool Matches(Func<string, bool> predicate) { return _selection.Matches(predicate); }
        public string SelectionLabel
        {
            get
            {
                if (_selection.IsAll) return _allLabel;
                // Joins the labels of options whose value is in the selection, compared without
                // regard to case and kept in option order. With options ("a", "Alpha") and ("b",
                // "Beta") and selection {"B"}, the result is "Beta". A selected value with no
                // matching option adds nothing to the label.
                return string.Join(", ", _options.Where(option => _selection.Values.Contains(option.Value, StringComparer.CurrentCultureIgnoreCase)).Select(option => option.Label));
            }
        }

        /// <summary>
        /// Replaces the options while keeping the selection. A null allLabel falls back to "Tous".
        /// The new options and the current list both go to StableOptions, whose result becomes the
        /// new list. No SelectionChanged is raised.
        /// </summary>
        public void SetItems(string allLabel, IEnumerable<LanrilorFilterOption> options)
        {
            _allLabel = allLabel ?? "Tous";
            var retained = _selection.StableOptions(options, _options);
            _options.Clear(); _options.AddRange(retained);
            RebuildList(); UpdateSummary();
        }

        public void SetSelectedValues(IEnumerable<string> values)
        {
            // When Replace returns false, the method returns before any refresh and raises no
            // event.
            if (!_selection.Replace(values)) return;
            ReconcileOptions(); RebuildList(); UpdateSummary();
            if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// An empty set goes through the same path as any other replacement, so listeners are told
        /// about it too.
        /// </summary>
        public void Clear() { SetSelectedValues(Array.Empty<string>()); }

        private void RebuildList()
        {
            _list.Children.Clear();
            // Matches the trimmed query anywhere in the label, ignoring case. An empty query shows
            // every option. The search never filters on values.
            var query = _search.Text.Trim();
            foreach (var option in _options.Where(option => query.Length == 0 || option.Label.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0))
            {
                // IsChecked is set before the handlers are attached, so building the list never
                // calls Choose.
                var check = new CheckBox { Content = option.Label, IsChecked = _selection.Values.Contains(option.Value, StringComparer.CurrentCultureIgnoreCase), Margin = new Thickness(2, 5, 2, 5) };
                check.Checked += (_, __) => Choose(option.Value, true);
                check.Unchecked += (_, __) => Choose(option.Value, false);
                _list.Children.Add(check);
            }
        }

        private void Choose(string value, bool selected)
        {
            // A false result from Set means the click changes nothing, so the summary and
            // listeners are left alone.
            if (!_selection.Set(value, selected)) return;
            ReconcileOptions(); RebuildList(); UpdateSummary();
            if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
        }

        private void ReconcileOptions()
        {
            // Passes only the options not marked IsUnavailable, along with the full current list,
            // to StableOptions.
            var retained = _selection.StableOptions(_options.Where(option => !option.IsUnavailable), _options);
            _options.Clear(); _options.AddRange(retained);
        }

        private void UpdateSummary()
        {
            // A new TextBlock is used so that long labels trim with an ellipsis inside the button;
            // the tooltip still shows the full text.
            var label = new TextBlock { Text = SelectionLabel + "  ▾", TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = SelectionLabel };
            _button.Content = label;
            System.Windows.Automation.AutomationProperties.SetName(_button, SelectionLabel);
            _summary.Text = _selection.IsAll ? "Aucun choix : tous les éléments" : _selection.Values.Count + " élément(s) sélectionné(s)";
        }
    }
}
