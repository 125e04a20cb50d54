/*
 * A modal dialog that changes chosen fields on several topics at once. Each field has a check box
 * that enables its editor; Apply writes only the checked fields, so every value the user did not
 * pick stays as it is on each topic. Zone, company and lot offer the register's known values and
 * accept free text, and choosing a company narrows the lots to that company's. OK closes only when
 * at least one field is checked; the caller then reads FieldLabel and calls Apply for each topic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Desktop
{
    internal sealed class LanrilorBulkEditWindow : Window
    {
        private readonly List<Tuple<CheckBox, string, Action<BcfTopic>>> _fields = new List<Tuple<CheckBox, string, Action<BcfTopic>>>();
        private readonly Grid _grid = new Grid();

        public LanrilorBulkEditWindow(int count, IList<BcfTopic> topics, IList<LanrilorCompanyReference> companies, IList<string> areas)
        {
            topics = topics ?? new List<BcfTopic>();
            companies = companies ?? new List<LanrilorCompanyReference>();
            Title = "LANRILOR — Modifier " + count + " sujets";
            Width = 520; Height = 430; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = Brushes.White;
            var root = new DockPanel { Margin = new Thickness(24) };
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var cancel = new Button { Content = "Annuler", Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
            var ok = new Button { Content = "Appliquer à la sélection", Padding = new Thickness(16, 8, 16, 8), IsDefault = true, Background = new SolidColorBrush(Color.FromRgb(243, 158, 10)), Foreground = Brushes.White, BorderThickness = new Thickness(0) };
            var error = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
            ok.Click += (_, __) =>
            {
                if (!_fields.Any(field => field.Item1.IsChecked == true)) { error.Text = "Cochez au moins un champ à modifier."; return; }
                DialogResult = true;
            };
            actions.Children.Add(cancel); actions.Children.Add(ok);
            DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
            DockPanel.SetDock(error, Dock.Bottom); root.Children.Add(error);
            var intro = new TextBlock { Text = "Seuls les champs cochés sont remplacés sur les " + count + " sujets ; les autres valeurs restent inchangées.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
            DockPanel.SetDock(intro, Dock.Top); root.Children.Add(intro);

            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var status = Choice("Ouvert", "En cours", "Résolu", "Fermé");
            var priority = Choice("Critique", "Haute", "Normale", "Basse");
            var zone = Editable();
            var company = Editable();
            var lot = Editable();
            var due = new DatePicker();
            LanrilorBcfManagerControl.SetEditableItems(zone, (areas ?? new List<string>()).Concat(topics.Select(topic => topic.Zone)), string.Empty);
            LanrilorBcfManagerControl.SetEditableItems(company, companies.Select(item => item.Name).Concat(topics.Select(topic => topic.Company)), string.Empty);
            // Same rule as the editor: the lots of the company matched by name, or of every company
            // when none matches, plus the lots already used on its topics.
            Action<string> fillLots = name =>
            {
                var match = companies.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.CurrentCultureIgnoreCase));
                var lots = (match == null ? companies.SelectMany(item => item.Lots ?? new List<string>()) : match.Lots ?? new List<string>())
                    .Concat(topics.Where(topic => match == null || string.Equals(topic.Company, match.Name, StringComparison.CurrentCultureIgnoreCase)).Select(topic => topic.Lot));
                LanrilorBcfManagerControl.SetEditableItems(lot, lots, lot.Text);
            };
            fillLots(null);
            company.SelectionChanged += (_, __) => fillLots(company.SelectedItem?.ToString() ?? company.Text);
            Add("Statut", status, topic => topic.Status = LanrilorBcfManagerControl.StatusValue(status.Text));
            Add("Priorité", priority, topic => topic.Priority = LanrilorBcfManagerControl.PriorityValue(priority.Text));
            Add("Zone / niveau", zone, topic => topic.Zone = zone.Text.Trim());
            Add("Entreprise", company, topic => topic.Company = company.Text.Trim());
            Add("Lot", lot, topic => topic.Lot = lot.Text.Trim());
            // An empty date clears the due date of every selected topic.
            Add("Échéance", due, topic => topic.DueDate = due.SelectedDate.HasValue ? due.SelectedDate.Value.ToUniversalTime() : (DateTime?)null);
            root.Children.Add(_grid);
            Content = root;
        }

        /// <summary>
        /// Names the checked fields, for example "Changement (statut, lot)".
        /// </summary>
        public string FieldLabel
        {
            get { return "Changement (" + string.Join(", ", _fields.Where(field => field.Item1.IsChecked == true).Select(field => field.Item2.ToLowerInvariant())) + ")"; }
        }

        public void Apply(BcfTopic topic)
        {
            if (topic == null) return;
            foreach (var field in _fields.Where(field => field.Item1.IsChecked == true)) field.Item3(topic);
        }

        /// <summary>
        /// The editor stays disabled until its check box is ticked.
        /// </summary>
        private void Add(string label, Control editor, Action<BcfTopic> apply)
        {
            int row = _grid.RowDefinitions.Count;
            _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var pick = new CheckBox { Content = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 8, 4) };
            editor.IsEnabled = false;
            editor.Margin = new Thickness(0, 4, 0, 4);
            pick.Checked += (_, __) => editor.IsEnabled = true;
            pick.Unchecked += (_, __) => editor.IsEnabled = false;
            Grid.SetRow(pick, row); _grid.Children.Add(pick);
            Grid.SetRow(editor, row); Grid.SetColumn(editor, 1); _grid.Children.Add(editor);
            _fields.Add(Tuple.Create(pick, label, apply));
        }

        private static ComboBox Choice(params string[] values)
        {
            var box = new ComboBox { MinHeight = 30 };
            foreach (var value in values) box.Items.Add(value);
            box.SelectedIndex = 0;
            return box;
        }

        private static ComboBox Editable()
        {
            return new ComboBox { IsEditable = true, IsTextSearchEnabled = true, MinHeight = 30 };
        }
    }
}
