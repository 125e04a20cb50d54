/*
 * A read-only browser of an outside BCF archive, opened without any synchronisation. Choosing a
 * topic lists its viewpoints, its facts, description and comments; choosing a viewpoint shows its
 * snapshot from the preview folder. The two buttons hand the chosen topic and viewpoint to the
 * callbacks given by the owner: preview applies the view in the host, integrate creates a LANRILOR
 * topic with a new capture. The message each returns, or the error it raises, is shown under the
 * buttons. Nothing in the imported topics is changed here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Desktop
{
    public sealed class LanrilorThirdPartyBcfWindow : Window
    {
        private readonly ListBox _topics = new ListBox { BorderThickness = new Thickness(0) };
        private readonly ComboBox _viewpoints = new ComboBox { MinHeight = 30, Margin = new Thickness(0, 0, 0, 8) };
        private readonly Image _snapshot = new Image { Stretch = Stretch.Uniform };
        private readonly TextBlock _details = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(39, 38, 51)) };
        private readonly TextBlock _feedback = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        private readonly Button _preview;
        private readonly Button _integrate;
        private readonly string _snapshotsFolder;

        public LanrilorThirdPartyBcfWindow(string archivePath, BcfImportResult imported, string snapshotsFolder, string hostDisplayName, Func<BcfTopic, BcfViewpoint, Task<string>> preview, Func<BcfTopic, BcfViewpoint, Task<string>> integrate)
        {
            if (imported == null) throw new ArgumentNullException(nameof(imported));
            if (preview == null) throw new ArgumentNullException(nameof(preview));
            if (integrate == null) throw new ArgumentNullException(nameof(integrate));
            _snapshotsFolder = snapshotsFolder ?? string.Empty;
            Title = "LANRILOR — BCF tiers · " + Path.GetFileName(archivePath ?? string.Empty);
            Width = 1080; Height = 720; MinWidth = 760; MinHeight = 480; WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = Brushes.White;

            var root = new DockPanel { Margin = new Thickness(20) };
            // Import warnings follow the count line, one per line.
            var header = new TextBlock
            {
                Text = imported.Topics.Count + " sujet(s) · consultation locale, aucune synchronisation avec LANRILOR"
                    + string.Concat(imported.Warnings.Select(warning => "\n⚠ " + warning)),
                TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(13, 73, 77)), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12)
            };
            DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);

            var actions = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            _preview = new Button { Content = "Afficher la vue dans " + hostDisplayName, Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0, 0, 8, 0) };
            _integrate = new Button { Content = "Intégrer avec la vue " + hostDisplayName + " actuelle", Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0, 0, 8, 0), Background = new SolidColorBrush(Color.FromRgb(243, 158, 10)), Foreground = Brushes.White, BorderThickness = new Thickness(0) };
            var close = new Button { Content = "Fermer", Padding = new Thickness(14, 7, 14, 7), IsCancel = true };
            _preview.Click += async (_, __) => await RunAsync(preview);
            _integrate.Click += async (_, __) => await RunAsync(integrate);
            close.Click += (_, __) => Close();
            buttons.Children.Add(_preview); buttons.Children.Add(_integrate); buttons.Children.Add(close);
            actions.Children.Add(buttons); actions.Children.Add(_feedback);
            DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);

            var body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _topics.ItemsSource = imported.Topics.OrderBy(topic => topic.Index)
                .Select(topic => new ListBoxItem { Content = "#" + topic.Index.ToString("000") + " — " + topic.Title, Tag = topic }).ToList();
            body.Children.Add(new Border { BorderBrush = Brushes.Gainsboro, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 14, 0), Child = _topics });
            var detail = new DockPanel();
            DockPanel.SetDock(_viewpoints, Dock.Top); detail.Children.Add(_viewpoints);
            var text = new ScrollViewer { Content = _details, MaxHeight = 190, Margin = new Thickness(0, 8, 0, 0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            DockPanel.SetDock(text, Dock.Bottom); detail.Children.Add(text);
            detail.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(26, 40, 42)), Child = _snapshot });
            Grid.SetColumn(detail, 1); body.Children.Add(detail);
            root.Children.Add(body);
            Content = root;

            _topics.SelectionChanged += (_, __) => ShowTopic();
            _viewpoints.SelectionChanged += (_, __) => ShowSnapshot();
            _topics.SelectedIndex = _topics.Items.Count > 0 ? 0 : -1;
            ShowTopic();
        }

        private BcfTopic SelectedTopic => (_topics.SelectedItem as ListBoxItem)?.Tag as BcfTopic;
        private BcfViewpoint SelectedViewpoint => (_viewpoints.SelectedItem as ComboBoxItem)?.Tag as BcfViewpoint;

        /// <summary>
        /// Lists the main viewpoint first, then the additional ones, and writes the topic's facts
        /// and its comments that are not deleted, oldest first.
        /// </summary>
        private void ShowTopic()
        {
            BcfTopic topic = SelectedTopic;
            var views = topic == null ? new BcfViewpoint[0] : new[] { topic.Viewpoint }.Concat(topic.AdditionalViewpoints ?? new List<BcfViewpoint>()).Where(view => view != null).ToArray();
            _viewpoints.ItemsSource = views.Select((view, index) => new ComboBoxItem { Content = (index == 0 ? "Principale — " : "Secondaire — ") + (string.IsNullOrWhiteSpace(view.DisplayName) ? "Vue " + (index + 1) : view.DisplayName), Tag = view }).ToList();
            _viewpoints.SelectedIndex = views.Length > 0 ? 0 : -1;
            _details.Text = topic == null ? "Aucun sujet dans cette archive." : string.Join("\n", new[]
            {
                string.Join(" · ", new[] { topic.TopicType, topic.Status, topic.Priority, topic.Zone, topic.Lot, topic.Company }.Where(value => !string.IsNullOrWhiteSpace(value))),
                "Créé le " + topic.CreationDate.ToLocalTime().ToString("dd/MM/yyyy HH:mm") + " par " + topic.CreationAuthor,
                topic.Description
            }.Concat((topic.Comments ?? new List<BcfComment>()).Where(comment => !comment.IsDeleted).OrderBy(comment => comment.Date)
                .Select(comment => "\n" + comment.Author + " · " + comment.Date.ToLocalTime().ToString("dd/MM/yyyy HH:mm") + "\n" + comment.Text))
             .Where(line => !string.IsNullOrWhiteSpace(line)));
            _feedback.Text = string.Empty;
            ShowSnapshot();
        }

        /// <summary>
        /// Reads the file fully at load, so the preview folder can be deleted while it is shown. A
        /// missing or unreadable snapshot leaves the frame empty.
        /// </summary>
        private void ShowSnapshot()
        {
            _snapshot.Source = null;
            BcfViewpoint viewpoint = SelectedViewpoint;
            if (viewpoint == null || string.IsNullOrWhiteSpace(viewpoint.SnapshotFile)) return;
            string path = Path.Combine(_snapshotsFolder, Path.GetFileName(viewpoint.SnapshotFile));
            if (!File.Exists(path)) return;
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.EndInit();
                image.Freeze();
                _snapshot.Source = image;
            }
            catch
            {
                // Une capture illisible laisse le cadre vide.
            }
        }

        /// <summary>
        /// Both buttons stay disabled while a callback runs, so one click gives one call.
        /// </summary>
        private async Task RunAsync(Func<BcfTopic, BcfViewpoint, Task<string>> action)
        {
            BcfTopic topic = SelectedTopic;
            if (topic == null) { _feedback.Foreground = Brushes.Firebrick; _feedback.Text = "Sélectionnez un sujet."; return; }
            _preview.IsEnabled = false; _integrate.IsEnabled = false;
            try
            {
                string message = await action(topic, SelectedViewpoint);
                _feedback.Foreground = new SolidColorBrush(Color.FromRgb(13, 73, 77));
                _feedback.Text = message ?? string.Empty;
            }
            catch (Exception exception)
            {
                _feedback.Foreground = Brushes.Firebrick;
                _feedback.Text = exception.Message;
            }
            finally { _preview.IsEnabled = true; _integrate.IsEnabled = true; }
        }
    }
}
