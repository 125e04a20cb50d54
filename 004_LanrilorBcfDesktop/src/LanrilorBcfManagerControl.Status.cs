/*
 * Keeps the issue panel's status displays current and provides the shared helpers that build its
 * controls. One group of methods refreshes the rights label, the viewpoint snapshot, the sync
 * indicator and the status line, and each returns early once `_disposed` is set. Portal status
 * events can arrive on any thread, so they are handed to the UI dispatcher before they touch
 * `SetSyncState` and `SetStatus`. The static helpers build templates, buttons, inputs, grid rows
 * and filters, and all of them share the frozen brushes. The label mappers convert between stored
 * English status and priority values and the French text shown on screen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Desktop
{
    public sealed partial class LanrilorBcfManagerControl : UserControl, IDisposable
    {
        private void UpdateAccessLabel()
        {
            // With no project access loaded, the label shows a placeholder and skips the
            // capability lookup entirely.
            if (_access == null)
            {
                _accessLabel.Text = "Aucune affaire sélectionnée";
                return;
            }
            var caps = Capabilities();
            // The role is compared case-insensitively, and any other role, including a null one,
            // is shown as the team origin.
            var origin = string.Equals(_access.Role, "company_contributor", StringComparison.OrdinalIgnoreCase)
                ? "Entreprise"
                : "Équipe LANRILOR";
            // Full viewing is always listed. For example, a contributor who can comment and
            // propose closure, but not close, gets "Entreprise · consultation complète ·
            // commentaires et vues compatibles · proposition de clôture".
            var rights = new List<string> { "consultation complète" };
            if (caps.CanEditTopic) rights.Add("édition");
            if (caps.CanComment) rights.Add("commentaires et vues compatibles");
            // Closing outranks proposing closure, so only one of the two closure rights is ever
            // listed.
            if (caps.CanCloseTopic) rights.Add("clôture");
            else if (caps.CanProposeClosure) rights.Add("proposition de clôture");
            _accessLabel.Text = origin + " · " + string.Join(" · ", rights);
        }

        private void LoadSnapshot(BcfViewpoint viewpoint)
        {
            // Clears the image and shows the placeholder first, so a snapshot from a previously
            // selected viewpoint never stays visible when a later check fails.
            _snapshot.Source = null;
            _snapshotEmpty.Visibility = Visibility.Visible;
            if (viewpoint == null)
            {
                _snapshotEmpty.Text = "Sélectionnez un point de vue pour afficher sa capture.";
                return;
            }
            if (_repository == null || string.IsNullOrWhiteSpace(viewpoint.SnapshotFile))
            {
                _snapshotEmpty.Text = "Aucune capture n’est associée à ce point de vue.";
                return;
            }
            var path = _repository.GetSnapshotPath(viewpoint.SnapshotFile);
            // Checks that the file exists, is within the size limit and starts with the PNG
            // signature before WPF decodes it, so a missing or corrupt file ends in a message
            // rather than a decode exception.
            if (!IsValidPng(path))
            {
                _snapshotEmpty.Text = "La capture est absente ou illisible.\nSynchronisez le registre ou remplacez la capture.";
                return;
            }
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad makes WPF read the whole file during EndInit, so the file is not held open
            // while the image is displayed.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path, UriKind.Absolute);
            image.EndInit();
            // Freezing makes the bitmap read-only, which lets WPF share it without further change
            // tracking.
            image.Freeze();
            _snapshot.Source = image;
            _snapshotEmpty.Visibility = Visibility.Collapsed;
        }

        private void PortalStatusChanged(string message, bool success)
        {
            // The event can still fire after disposal, and the timer and text blocks must not be
            // touched then.
            if (_disposed)
            {
                return;
            }
            // A failure whose message contains "envoi programmé" is treated as a pending send. It
            // shows the orange working state and a non-error status instead of the red reconnect
            // state.
            var queued = !success && message != null
                && message.IndexOf("envoi programmé", StringComparison.OrdinalIgnoreCase) >= 0;
            // On the UI thread the state is applied at once. From any other thread it is posted to
            // the dispatcher, because WPF controls may only be changed by the thread that owns
            // them.
            if (Dispatcher.CheckAccess())
            {
                SetSyncState(queued
                    ? SyncVisualState.Working
                    : success ? SyncVisualState.Ready : SyncVisualState.Error);
                SetStatus(message, !success && !queued);
                return;
            }
            try
            {
                Dispatcher.BeginInvoke((Action)delegate
                {
                    // Disposal can happen between posting and running this delegate, so the flag
                    // is checked again inside it.
                    if (_disposed)
                    {
                        return;
                    }
                    SetSyncState(queued ? SyncVisualState.Working
                        : success ? SyncVisualState.Ready : SyncVisualState.Error);
                    SetStatus(message, !success && !queued);
                });
            }
            catch (InvalidOperationException)
            {
                // Le contrôle peut être fermé juste après le déclenchement de l’événement.
            }
        }

        private void SetSyncState(SyncVisualState state)
        {
            if (_disposed)
            {
                return;
            }
            // Every state change first stops the animation and resets the pattern. Only Working
            // starts the timer again, so the other states always show a still pattern.
            _syncRhythmTimer.Stop();
            _syncRhythmAlternate = false;
            _syncRhythm.Text = "—╱╲——╱╲—";
            switch (state)
            {
                case SyncVisualState.Working:
                    _syncRhythm.Foreground = LanrilorOrange;
                    _syncStateLabel.Foreground = LanrilorOrange;
                    _syncStateLabel.Text = "Synchronisation…";
                    _syncRhythmTimer.Start();
                    break;
                case SyncVisualState.Ready:
                    // The green brush is created on every Ready call, unlike the shared static
                    // brushes used by the other states.
                    var green = Brush(46, 132, 103);
                    _syncRhythm.Foreground = green;
                    _syncStateLabel.Foreground = green;
                    // The time shown is the local clock at the moment of the successful sync, in
                    // 24-hour hours and minutes.
                    _syncStateLabel.Text = "À jour · " + DateTime.Now.ToString("HH:mm");
                    break;
                case SyncVisualState.Error:
                    _syncRhythm.Foreground = LanrilorError;
                    _syncStateLabel.Foreground = LanrilorError;
                    _syncStateLabel.Text = "À reconnecter";
                    break;
                default:
                    _syncRhythm.Foreground = LanrilorMuted;
                    _syncStateLabel.Foreground = LanrilorMuted;
                    _syncStateLabel.Text = "En attente";
                    break;
            }
        }

        /// <summary>
        /// Runs only while Working has the timer running. It swaps between two patterns on each
        /// tick to suggest activity, and `SetSyncState` resets the alternation flag so each run
        /// starts from the same pattern.
        /// </summary>
        private void SyncRhythmTick(object sender, EventArgs args)
        {
            _syncRhythmAlternate = !_syncRhythmAlternate;
            _syncRhythm.Text = _syncRhythmAlternate
                ? "——╱╲——╱╲"
                : "—╱╲——╱╲—";
        }

        private void SetStatus(string message, bool error)
        {
            if (_disposed)
            {
                return;
            }
            // A null message shows as empty text, but subscribers to `StatusChanged` still receive
            // the original value, which may be null.
            _status.Text = message ?? string.Empty;
            _status.Foreground = error ? LanrilorError : LanrilorMuted;
            if (StatusChanged != null)
            {
                StatusChanged(this, new LanrilorManagerStatusEventArgs(message, error));
            }
        }

        private BcfTopic Selected()
        {
            // Returns null when nothing is selected or when the selected item is not a `TopicRow`.
            var row = _topics.SelectedItem as TopicRow;
            return row?.Topic;
        }

        private BcfViewpoint SelectedViewpoint()
        {
            var row = _viewpoints.SelectedItem as ViewpointRow;
            return row?.Viewpoint;
        }

        private string CurrentAuthor
        {
            // Uses the Windows account name when no identity is loaded or its name is null. An
            // empty name is kept as it is.
            get { return _identity?.Name ?? Environment.UserName; }
        }

        /// <summary>
        /// Steps the topic list by `delta` and clamps at both ends instead of wrapping. With 5
        /// items and nothing selected, +1 selects index 0 and −1 selects index 4. With index 4
        /// selected, +1 clamps to 4, which equals the current index, so nothing changes.
        /// </summary>
        private void MoveSelection(int delta)
        {
            if (_topics.Items.Count == 0)
            {
                return;
            }
            var current = _topics.SelectedIndex;
            if (current < 0)
            {
                // With no selection, the start is placed just outside the list on the side
                // opposite the movement, so the first step lands on the first or last item.
                current = delta > 0 ? -1 : _topics.Items.Count;
            }
            var next = Math.Max(0, Math.Min(_topics.Items.Count - 1, current + delta));
            if (next == current)
            {
                return;
            }
            _topics.SelectedIndex = next;
            // Scrolling is needed because setting SelectedIndex alone does not bring an off-screen
            // row into view.
            _topics.ScrollIntoView(_topics.SelectedItem);
        }

        /// <summary>
        /// Lazily yields the main viewpoint first, then the additional ones in order, and skips
        /// null entries. A null topic yields nothing.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<BcfViewpoint> AllViewpoints(BcfTopic topic)
        {
            if (topic?.Viewpoint != null)
            {
                yield return topic.Viewpoint;
            }
            foreach (var viewpoint in topic?.AdditionalViewpoints ?? new List<BcfViewpoint>())
            {
                if (viewpoint != null)
                {
                    yield return viewpoint;
                }
            }
        }

        private static bool MatchesFilter(LanrilorCheckedFilterControl filter, string value)
        {
            return filter.Matches(value);
        }

        /// <summary>
        /// Keeps the context and host labels from the stored value and drops any the user typed, so
        /// those labels cannot be changed by editing. For example, original "LANRILOR_CONTEXT:X;A"
        /// with edited "B, lanrilor_host:Y, a" gives "LANRILOR_CONTEXT:X;B". The output always uses ';'
        /// even when the input used ','.
        /// </summary>
        private static string MergeLabelsPreservingContext(string original, string edited)
        {
            var preserved = SplitLabels(original)
                .Where(value => value.StartsWith("LANRILOR_CONTEXT:", StringComparison.OrdinalIgnoreCase)
                    || value.StartsWith("LANRILOR_HOST:", StringComparison.OrdinalIgnoreCase));
            var editable = SplitLabels(edited)
                .Where(value => !value.StartsWith("LANRILOR_CONTEXT:", StringComparison.OrdinalIgnoreCase)
                    && !value.StartsWith("LANRILOR_HOST:", StringComparison.OrdinalIgnoreCase));
            // Preserved labels come first, and the case-insensitive Distinct keeps the first
            // spelling it meets, so a duplicate of a later label is dropped.
            return string.Join(";", preserved.Concat(editable).Distinct(StringComparer.OrdinalIgnoreCase));
        }

        private static IEnumerable<string> SplitLabels(string value)
        {
            // RemoveEmptyEntries drops only entries that are already empty. Whitespace-only
            // entries become empty after Trim and are removed by the filter that follows.
            return (value ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim())
                .Where(item => item.Length > 0);
        }

        private static void SetFilterItems(LanrilorCheckedFilterControl filter, string allLabel, IEnumerable<string> source)
        {
            // Blank values are dropped, and values that differ only in case under the current
            // culture collapse into one, keeping the first spelling. The rest are sorted
            // alphabetically, so the option order never depends on the order of topics.
            var values = (source ?? Enumerable.Empty<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            filter.SetItems(allLabel, values.Select(value => new LanrilorFilterOption(value)));
        }

        private static void SetFixedFilterItems(LanrilorCheckedFilterControl filter, params string[] values)
        {
            // The first value becomes the label for "all" and the rest become the options. An
            // empty array gives a null label and no options.
            filter.SetItems(values.FirstOrDefault(), values.Skip(1).Select(value => new LanrilorFilterOption(value)));
        }

        /// <summary>
        /// Accepts a path only if the file exists, is at most 24 MiB (25,165,824 bytes), has at
        /// least 8 bytes and begins with the first four bytes of the PNG signature. Any I/O error,
        /// such as a locked or inaccessible file, returns false instead of throwing.
        /// </summary>
        private static bool IsValidPng(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return false;
            }
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    var header = new byte[8];
                    return stream.Length <= 24L * 1024L * 1024L
                        && stream.Read(header, 0, 8) == 8
                        && header[0] == 0x89
                        && header[1] == (byte)'P'
                        && header[2] == (byte)'N'
                        && header[3] == (byte)'G';
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the topic row in code. Bindings refer to `TopicRow` properties by name, so
        /// renaming one of those properties silently leaves its cell blank.
        /// </summary>
        private static DataTemplate TopicTemplate()
        {
            var template = new DataTemplate(typeof(TopicRow));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BorderBrushProperty, LanrilorLine);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1));
            border.SetValue(Border.PaddingProperty, new Thickness(10, 8, 8, 8));
            var dock = new FrameworkElementFactory(typeof(DockPanel));
            // The order children are added in decides the layout: the number docks left, follow-up
            // is added before phase so it sits at the far right, and the title block added last
            // fills the width that remains.
            dock.SetValue(DockPanel.LastChildFillProperty, true);

            var number = new FrameworkElementFactory(typeof(TextBlock));
            number.SetBinding(TextBlock.TextProperty, new Binding("Number"));
            number.SetValue(TextBlock.ForegroundProperty, LanrilorOrange);
            number.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            number.SetValue(FrameworkElement.WidthProperty, 72.0);
            number.SetValue(DockPanel.DockProperty, Dock.Left);
            number.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            var center = new FrameworkElementFactory(typeof(StackPanel));
            var title = new FrameworkElementFactory(typeof(TextBlock));
            title.SetBinding(TextBlock.TextProperty, new Binding("Title"));
            title.SetValue(TextBlock.ForegroundProperty, LanrilorInk);
            title.SetValue(TextBlock.FontSizeProperty, 12.0);
            title.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            title.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            var meta = new FrameworkElementFactory(typeof(TextBlock));
            meta.SetBinding(TextBlock.TextProperty, new Binding("Meta"));
            meta.SetValue(TextBlock.ForegroundProperty, LanrilorMuted);
            meta.SetValue(TextBlock.FontSizeProperty, 10.0);
            meta.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 2, 0, 0));
            center.AppendChild(title);
            center.AppendChild(meta);

            var phase = new FrameworkElementFactory(typeof(TextBlock));
            // The phase column shows the row's `Plan` value, coloured by `PlanBrush`.
            phase.SetBinding(TextBlock.TextProperty, new Binding("Plan"));
            phase.SetBinding(TextBlock.ForegroundProperty, new Binding("PlanBrush"));
            phase.SetValue(TextBlock.FontSizeProperty, 10.0);
            phase.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            phase.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            phase.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            phase.SetValue(FrameworkElement.WidthProperty, 84.0);
            phase.SetValue(DockPanel.DockProperty, Dock.Right);

            var follow = new FrameworkElementFactory(typeof(TextBlock));
            follow.SetBinding(TextBlock.TextProperty, new Binding("FollowUp"));
            follow.SetBinding(TextBlock.ForegroundProperty, new Binding("FollowUpBrush"));
            follow.SetValue(TextBlock.FontSizeProperty, 9.5);
            follow.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            follow.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            follow.SetValue(FrameworkElement.WidthProperty, 96.0);
            follow.SetValue(DockPanel.DockProperty, Dock.Right);

            dock.AppendChild(number);
            dock.AppendChild(follow);
            dock.AppendChild(phase);
            dock.AppendChild(center);
            border.AppendChild(dock);
            template.VisualTree = border;
            return template;
        }

        /// <summary>
        /// Creates a column header and sets only its grid column. The caller has to add it to the
        /// grid and choose the row.
        /// </summary>
        private static TextBlock RegisterHeader(string text, int column)
        {
            var header = new TextBlock
            {
                Text = text,
                Foreground = LanrilorMuted,
                FontSize = 9.0,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(10, 6, 4, 0)
            };
            Grid.SetColumn(header, column);
            return header;
        }

        /// <summary>
        /// Each comment row stacks its author line, body and files line. Like the topic template,
        /// it binds to `CommentRow` properties by name.
        /// </summary>
        private static DataTemplate CommentTemplate()
        {
            var template = new DataTemplate(typeof(CommentRow));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BorderBrushProperty, LanrilorLine);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1));
            border.SetValue(Border.PaddingProperty, new Thickness(12));
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            var author = new FrameworkElementFactory(typeof(TextBlock));
            author.SetBinding(TextBlock.TextProperty, new Binding("AuthorLine"));
            author.SetValue(TextBlock.ForegroundProperty, LanrilorGreen);
            author.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            author.SetValue(TextBlock.FontSizeProperty, 11.0);
            var body = new FrameworkElementFactory(typeof(TextBlock));
            body.SetBinding(TextBlock.TextProperty, new Binding("Body"));
            body.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            body.SetValue(TextBlock.ForegroundProperty, LanrilorInk);
            body.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 5, 0, 0));
            panel.AppendChild(author);
            panel.AppendChild(body);
            var files = new FrameworkElementFactory(typeof(TextBlock));
            files.SetBinding(TextBlock.TextProperty, new Binding("FilesLine"));
            files.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            files.SetValue(TextBlock.ForegroundProperty, LanrilorGreen);
            files.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 6, 0, 0));
            panel.AppendChild(files);
            border.AppendChild(panel);
            template.VisualTree = border;
            return template;
        }

        /// <summary>
        /// Base style for every button. `Primary` and `Danger` start from this one and override
        /// only the colours, so margin, padding, minimum height and the single click handler stay
        /// the same.
        /// </summary>
        private static Button Secondary(string text, RoutedEventHandler click)
        {
            var button = new Button
            {
                Content = text,
                Margin = new Thickness(0, 0, 8, 4),
                Padding = new Thickness(13, 7, 13, 7),
                MinHeight = 34,
                Background = Brushes.White,
                Foreground = LanrilorGreen,
                BorderBrush = Brush(177, 190, 191),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold
            };
            button.Click += click;
            return button;
        }

        private static Button Primary(string text, RoutedEventHandler click)
        {
            var button = Secondary(text, click);
            button.Background = LanrilorOrange;
            button.Foreground = Brushes.White;
            button.BorderBrush = LanrilorOrange;
            return button;
        }

        private static Button Danger(string text, RoutedEventHandler click)
        {
            var button = Secondary(text, click);
            button.Foreground = LanrilorError;
            button.BorderBrush = Brush(236, 196, 196);
            return button;
        }

        private static TextBox Input()
        {
            return new TextBox
            {
                MinHeight = 30,
                Padding = new Thickness(7, 5, 7, 5),
                BorderBrush = LanrilorLine,
                BorderThickness = new Thickness(1),
                Foreground = LanrilorInk
            };
        }

        /// <summary>
        /// Reuses `Input` styling. The height is a minimum, so the box can grow and scrolls
        /// vertically only when its content overflows.
        /// </summary>
        private static TextBox Multiline(double height)
        {
            var textBox = Input();
            textBox.MinHeight = height;
            textBox.AcceptsReturn = true;
            textBox.TextWrapping = TextWrapping.Wrap;
            textBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            return textBox;
        }

        /// <summary>
        /// A fixed, non-editable list whose items are the given strings in order. `Select` later
        /// picks one of them by text.
        /// </summary>
        private static ComboBox Choice(params string[] values)
        {
            var box = new ComboBox { MinHeight = 30, Padding = new Thickness(6, 3, 6, 3), BorderBrush = LanrilorLine };
            foreach (var value in values)
            {
                box.Items.Add(value);
            }
            return box;
        }

        /// <summary>
        /// Free-text combo with type-ahead over items that the caller adds later. It stays open
        /// while typing so the matches remain visible.
        /// </summary>
        private static ComboBox EditableChoice()
        {
            return new ComboBox
            {
                IsEditable = true,
                IsTextSearchEnabled = true,
                StaysOpenOnEdit = true,
                MinHeight = 30,
                Padding = new Thickness(6, 3, 6, 3),
                BorderBrush = LanrilorLine
            };
        }

        private static TextBlock Section(string text)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = LanrilorGreen,
                FontWeight = FontWeights.SemiBold,
                FontSize = 11,
                Margin = new Thickness(0, 7, 0, 7)
            };
        }

        /// <summary>
        /// Appends an Auto-height row, places a heading across both columns and advances the shared
        /// row counter, so later `AddSection` and `AddField` calls stack below it.
        /// </summary>
        private static void AddSection(Grid grid, ref int row, string text)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var section = Section(text);
            Grid.SetRow(section, row);
            Grid.SetColumnSpan(section, 2);
            grid.Children.Add(section);
            row++;
        }

        /// <summary>
        /// Puts the label in a shaded box in column 0 and the control in column 1 of the same new
        /// row. The control's Margin is overwritten, so a margin set by the caller is lost.
        /// </summary>
        private static void AddField(Grid grid, ref int row, string label, FrameworkElement control)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var border = new Border
            {
                Background = LanrilorField,
                Padding = new Thickness(9, 7, 6, 7),
                Margin = new Thickness(0, 3, 8, 3),
                Child = new TextBlock
                {
                    Text = label,
                    Foreground = LanrilorMuted,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                }
            };
            Grid.SetRow(border, row);
            grid.Children.Add(border);
            control.Margin = new Thickness(0, 3, 0, 3);
            Grid.SetRow(control, row);
            Grid.SetColumn(control, 1);
            grid.Children.Add(control);
            row++;
        }

        private static void AddFilter(Grid grid, LanrilorCheckedFilterControl filter,
            string label, int row, int column)
        {
            // Gives the inner side of each column a 4 px margin, so two filters side by side end
            // up 8 px apart while the outer edges stay flush.
            var panel = new StackPanel
            {
                Margin = new Thickness(column == 0 ? 0 : 4, 2, column == 0 ? 4 : 0, 4)
            };
            panel.Children.Add(new TextBlock
            {
                Text = label,
                Foreground = LanrilorMuted,
                FontSize = 9,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 3)
            });
            filter.MinHeight = 29;
            // Resets the filter to "Tous" with no options. The real values arrive later through
            // `SetFilterItems` or `SetFixedFilterItems`.
            filter.SetItems("Tous", Enumerable.Empty<LanrilorFilterOption>());
            panel.Children.Add(filter);
            // No row definition is added here, so the caller's grid must already contain `row`.
            Grid.SetRow(panel, row);
            Grid.SetColumn(panel, column);
            grid.Children.Add(panel);
        }

        private static System.Windows.Media.Imaging.BitmapImage ResourceImage(string fileName)
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // Loads a file from the Assets folder compiled into the Lanrilor.Bcf.Desktop assembly,
            // through a pack URI. A missing resource fails when EndInit runs.
            image.UriSource = new Uri(
                "pack://application:,,,/Lanrilor.Bcf.Desktop;component/Assets/" + fileName,
                UriKind.Absolute);
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }

        private static SolidColorBrush Brush(byte r, byte g, byte b)
        {
            // Freezing lets one brush instance be shared by static fields and templates without
            // change tracking.
            var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        private static string Join(string separator, params string[] values)
        {
            // Skips null, empty and whitespace values, so no doubled separators appear. For
            // example, Join(" · ", "A", "", "B") gives "A · B".
            return string.Join(separator, values.Where(value => !string.IsNullOrWhiteSpace(value)));
        }

        private MessageBoxResult ShowMessage(string message, string title, MessageBoxButton buttons, MessageBoxImage image)
        {
            // When the control sits in a window, the box is owned by that window so it stays on
            // top and modal to it. Otherwise it opens without an owner.
            var owner = Window.GetWindow(this);
            return owner != null
                ? MessageBox.Show(owner, message, title, buttons, image)
                : MessageBox.Show(message, title, buttons, image);
        }

        private bool? ShowFileDialog(FileDialog dialog)
        {
            var owner = Window.GetWindow(this);
            // Same owner rule as `ShowMessage`. The nullable result is false or null when the user
            // cancels.
            return owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
        }

        private static void Select(ComboBox box, string value)
        {
            // Matches items by their string form, ignoring case. When nothing matches,
            // SelectedItem becomes null and the current selection is cleared.
            box.SelectedItem = box.Items.Cast<object>()
                .FirstOrDefault(item => string.Equals(Convert.ToString(item), value, StringComparison.OrdinalIgnoreCase));
        }

        private static string StatusLabel(string value)
        {
            // Maps stored status values to display text. Unknown values pass through unchanged and
            // null becomes empty, so `StatusValue` of the result returns the original for the four
            // known values.
            switch (value)
            {
                case "Active": return "Ouvert";
                case "InProgress": return "En cours";
                case "Resolved": return "Résolu";
                case "Closed": return "Fermé";
                default: return value ?? string.Empty;
            }
        }

        internal static string StatusValue(string value)
        {
            // Reverse of `StatusLabel`. Values that are not known labels, including null, are
            // returned as given, so stored values survive a round trip.
            switch (value)
            {
                case "Ouvert": return "Active";
                case "En cours": return "InProgress";
                case "Résolu": return "Resolved";
                case "Fermé": return "Closed";
                default: return value;
            }
        }

        private static string PriorityLabel(string value)
        {
            // Same pattern as `StatusLabel`: the four known priorities are translated, an unknown
            // value is shown as it is and null becomes empty.
            switch (value)
            {
                case "Critical": return "Critique";
                case "High": return "Haute";
                case "Normal": return "Normale";
                case "Low": return "Basse";
                default: return value ?? string.Empty;
            }
        }

        internal static string PriorityValue(string value)
        {
            // Reverse of `PriorityLabel`. Unknown input, including null, is returned unchanged.
            switch (value)
            {
                case "Critique": return "Critical";
                case "Haute": return "High";
                case "Normale": return "Normal";
                case "Basse": return "Low";
                default: return value;
            }
        }

        private static string TypeLabel(string value)
        {
            // Translates only the four known topic types. Any other type is shown as stored and
            // null becomes empty.
            switch (value)
            {
                case "Clash": return "Collision";
                case "Issue": return "Problème";
                case "Request": return "Demande";
                case "Information": return "Information";
                default: return value ?? string.Empty;
            }
        }
    }
}
