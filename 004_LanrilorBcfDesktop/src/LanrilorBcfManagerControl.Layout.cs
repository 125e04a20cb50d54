/*
 * Builds the WPF element tree of the BCF manager panel in code: the branded header, the command
 * bar, a pane navigation strip and the filterable topic register, and reshapes the workspace grid
 * to fit the control's width. Each Build method sets up fields of the class (labels, buttons,
 * filter controls, the topic list) and returns a Border docked to the top, so callers place these
 * pieces in a DockPanel. ApplyAdaptiveLayout changes column widths, grid columns and visibility of
 * the register, editor, form and media surfaces. It runs on every size change and every navigation
 * click, and does nothing until the workspace, editor and navigation elements exist.
 * _activeAdaptivePane is the shared state: the navigation buttons write it, and the layout reads
 * it and sometimes rewrites it.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Web.Script.Serialization;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Desktop
{
    public sealed partial class LanrilorBcfManagerControl : UserControl, IDisposable
    {
        /// <summary>
        /// ApplyAdaptiveLayout compares ActualWidth with &gt;= against this value, so a width of
        /// exactly 1360 already gets the side-by-side layout with register, form and media all
        /// shown.
        /// </summary>
        private const double DesktopLayoutBreakpoint = 1360.0;
        /// <summary>
        /// Widths strictly below this switch to single-pane mode, where the register becomes one of
        /// the navigable panes; from 980 up to 1360 the register stays beside a single editor pane.
        /// </summary>
        private const double CompactLayoutBreakpoint = 980.0;
        /// <summary>
        /// Fixed pixel width of the register column in the wide layout; the intermediate layout
        /// uses CompactRegistryWidth instead.
        /// </summary>
        private const double RegistryWidth = 330.0;
        private const double CompactRegistryWidth = 300.0;
        /// <summary>
        /// Star weights for the form and media columns in the wide layout; for example, if the
        /// editor column receives 1001 pixels, 1 goes to the divider and the other 1000 split into
        /// 430 for the form and 570 for the media.
        /// </summary>
        private const double FormPaneStarWidth = 43.0;
        private const double MediaPaneStarWidth = 57.0;

        /// <summary>
        /// Lays out a three-column grid: logo (auto), brand text (star) and right-aligned identity
        /// text (auto), so the brand column takes whatever width the two edges leave. It reads
        /// _host.HostDisplayName, so _host must be set before this runs.
        /// </summary>
        private Border BuildHeader()
        {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Image image = new Image
            {
                Width = 38,
                Height = 58,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 16, 0),
                SnapsToDevicePixels = true,
                UseLayoutRounding = true
            };
            // The bitmap is drawn into a fixed 38 by 58 box with uniform stretch, so high-quality
            // scaling governs how it looks at that size.
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            // The empty catch absorbs any failure from ResourceImage and leaves Source unset; the
            // Image still takes its explicit 38 pixel width plus the 16 pixel right margin, so the
            // brand text does not shift.
            try
            {
                image.Source = ResourceImage("lanrilor-logo-transparent.png");
            }
            catch
            {
                // The header remains usable if the logo resource is unavailable.
            }
            grid.Children.Add(image);

            StackPanel brand = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            brand.Children.Add(new TextBlock
            {
                Text = "WE ARE LANRILOR",
                Foreground = Brushes.White,
                FontSize = 20,
                FontWeight = FontWeights.SemiBold
            });
            brand.Children.Add(new TextBlock
            {
                Text = "BCF MANAGER",
                Foreground = LanrilorOrange,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 1, 0, 0)
            });
            brand.Children.Add(new TextBlock
            {
                Text = "Coordonner · partager · décider",
                Foreground = Brush(177, 204, 202),
                FontSize = 11,
                Margin = new Thickness(0, 3, 0, 0)
            });
            Grid.SetColumn(brand, 1);
            grid.Children.Add(brand);

            StackPanel identity = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // The identity labels are class fields, so other methods can change them later; here
            // they get their initial not-connected text and style.
            _identityLabel.Text = "NON CONNECTÉ";
            _identityLabel.Foreground = Brushes.White;
            _identityLabel.FontSize = 12;
            _identityLabel.FontWeight = FontWeights.SemiBold;
            _identityLabel.TextAlignment = TextAlignment.Right;
            // Builds the context line from the host name in upper case followed by the no-document
            // suffix; a host named "Host" gives "HOST · AUCUN DOCUMENT".
            _documentContextLabel.Text = _host.HostDisplayName.ToUpperInvariant() + " · AUCUN DOCUMENT";
            _documentContextLabel.Foreground = LanrilorOrange;
            _documentContextLabel.FontSize = 10;
            _documentContextLabel.FontWeight = FontWeights.SemiBold;
            _documentContextLabel.TextAlignment = TextAlignment.Right;
            // Ellipsis trimming with MaxWidth 620 stops a long context text from widening the auto
            // column without limit and squeezing the star-sized brand column.
            _documentContextLabel.TextTrimming = TextTrimming.CharacterEllipsis;
            _documentContextLabel.MaxWidth = 620;
            _accessLabel.Text = "Connexion autonome " + _host.HostDisplayName;
            _accessLabel.Foreground = Brush(177, 204, 202);
            _accessLabel.FontSize = 11;
            _accessLabel.TextAlignment = TextAlignment.Right;
            identity.Children.Add(_identityLabel);
            identity.Children.Add(_documentContextLabel);
            identity.Children.Add(_accessLabel);
            Grid.SetColumn(identity, 2);
            grid.Children.Add(identity);

            Border header = new Border
            {
                Background = LanrilorGreen,
                Padding = new Thickness(20, 15, 20, 15),
                Child = grid
            };
            DockPanel.SetDock(header, Dock.Top);
            return header;
        }

        /// <summary>
        /// Stacks two rows: a grid with the project selector in the star column and the session and
        /// update buttons at its auto-sized right edge, then a WrapPanel of action buttons that
        /// moves buttons onto further lines when the bar is narrow. The optional buttons are
        /// created only when _host implements the matching interface, so code that uses those
        /// fields must allow for their absence.
        /// </summary>
        private Border BuildCommandBar()
        {
            StackPanel stack = new StackPanel();

            Grid primaryBar = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            primaryBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            primaryBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            primaryBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The project selector sits in the star column, and MinWidth keeps it at least 260
            // pixels wide even when the two auto-sized buttons leave less room.
            _projects.MinWidth = 260;
            _projects.Height = 36;
            _projects.Padding = new Thickness(8, 4, 8, 4);
            primaryBar.Children.Add(_projects);

            // Secondary and Primary build the buttons and attach the given lambda as the click
            // handler; the handlers that await run their work without blocking the UI thread.
            _sessionButton = Secondary(
                "Se connecter depuis " + _host.HostDisplayName,
                (sender, args) => ToggleSession());
            Grid.SetColumn(_sessionButton, 1);
            primaryBar.Children.Add(_sessionButton);

            _updateButton = Secondary("Vérifier les mises à jour", (sender, args) => CheckForUpdates(true));
            Grid.SetColumn(_updateButton, 2);
            primaryBar.Children.Add(_updateButton);
            stack.Children.Add(primaryBar);

            WrapPanel actionBar = new WrapPanel();
            _refreshButton = Secondary("Recharger le document", async (sender, args) => await RefreshFromCurrentDocumentAsync());
            actionBar.Children.Add(_refreshButton);
            _syncButton = Secondary("Actualiser depuis LANRILOR", async (sender, args) => await SynchronizeRegistryAsync());
            actionBar.Children.Add(_syncButton);
            _newTopicButton = Primary("+ Nouveau sujet", async (sender, args) => await CreateNewTopicAsync());
            actionBar.Children.Add(_newTopicButton);
            _thirdPartyBcfButton = Secondary("Lire un BCF tiers", async (sender, args) => await ReadThirdPartyBcfAsync());
            _thirdPartyBcfButton.ToolTip = "Consulter un BCF localement, puis intégrer uniquement les sujets choisis avec une nouvelle capture";
            actionBar.Children.Add(_thirdPartyBcfButton);

            // The model-publishing button depends only on the host's type: it is added when _host
            // implements ILanrilorModelPublicationHost.
            if (_host is ILanrilorModelPublicationHost)
            {
                _publishModelsButton = Secondary("Publier les maquettes", async (sender, args) => await PublishModelsAsync());
                _publishModelsButton.ToolTip = "Choisir et publier les maquettes de la fédération Navisworks sur le site LANRILOR";
                actionBar.Children.Add(_publishModelsButton);
            }

            // An as-cast followed by a null test; the button's caption comes from the host's
            // AdditionalToolsLabel and not from a fixed string.
            ILanrilorAdditionalToolsHost additionalTools = _host as ILanrilorAdditionalToolsHost;
            if (additionalTools != null)
            {
                _additionalToolsButton = Secondary(
                    additionalTools.AdditionalToolsLabel,
                    (sender, args) => ShowAdditionalTools());
                _additionalToolsButton.ToolTip = "Créer des sujets depuis les vues enregistrées et publier un indice NWD";
                actionBar.Children.Add(_additionalToolsButton);
            }

            _bulkEditButton = Secondary("Modifier la sélection", async (sender, args) => await BulkEditSelectedTopicsAsync());
            actionBar.Children.Add(_bulkEditButton);
            _exportButton = Secondary("Exporter BCFZIP", async (sender, args) => await ExportRegisterAsync());
            actionBar.Children.Add(_exportButton);
            _reportButton = Secondary("Compte rendu", (sender, args) => ShowDailyReport());
            actionBar.Children.Add(_reportButton);
            _saveRegisterButton = Secondary("Envoyer les modifications", async (sender, args) => await SaveRegisterAsync());
            actionBar.Children.Add(_saveRegisterButton);
            stack.Children.Add(actionBar);

            Border border = new Border
            {
                Background = Brushes.White,
                Padding = new Thickness(16, 12, 16, 8),
                Child = stack
            };
            DockPanel.SetDock(border, Dock.Top);
            return border;
        }

        // Command bar handlers. Each one runs its core method through the shared operation gate;
        // the commands that replace the editor's topic or write the register out first settle
        // unsaved edits through RunAfterPendingChangesAsync.
        private Task ToggleSession() => RunAfterPendingChangesAsync(ToggleSessionCoreAsync, "Connexion impossible", "Connexion à LANRILOR…", "changer de compte");
        private void CheckForUpdates(bool notifyIfCurrent) { _ = CheckForUpdatesCoreAsync(notifyIfCurrent); }
        private Task RefreshFromCurrentDocumentAsync() => RefreshHostContextAsync("actualisation manuelle");
        private Task SynchronizeRegistryAsync() => SynchronizeAsync();
        private Task CreateNewTopicAsync() => RunAfterPendingChangesAsync(CreateTopicCoreAsync, "Création du sujet impossible", "Création du sujet…", "créer un sujet");
        private Task ReadThirdPartyBcfAsync() => RunOperationAsync(OpenThirdPartyBcfCoreAsync, "Lecture du BCF impossible", "Ouverture du BCF tiers…");
        private Task PublishModelsAsync() => RunOperationAsync(PublishModelsCoreAsync, "Publication des maquettes impossible", "Publication des maquettes…");
        private Task BulkEditSelectedTopicsAsync() => RunAfterPendingChangesAsync(EditSelectionCoreAsync, "Modification groupée impossible", "Modification de la sélection…", "modifier la sélection");
        private Task ExportRegisterAsync() => RunAfterPendingChangesAsync(ExportBcfCoreAsync, "Export impossible", "Export du registre BCF…", "exporter le registre");
        private Task ShowDailyReport() => RunAfterPendingChangesAsync(GenerateReportCoreAsync, "Compte rendu impossible", "Préparation du compte rendu…", "préparer le compte rendu");
        private Task SaveRegisterAsync() => RunAfterPendingChangesAsync(SaveRegisterCoreAsync, "Envoi impossible", "Envoi des modifications…", "envoyer les modifications");

        /// <summary>
        /// The host opens its own tools; a failure is shown in a message box, as for attachments.
        /// </summary>
        private void ShowAdditionalTools()
        {
            try
            {
                (_host as ILanrilorAdditionalToolsHost)?.OpenAdditionalTools();
            }
            catch (Exception exception)
            {
                ShowMessage(exception.Message, "Outils indisponibles", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Gives the three pane buttons equal star-sized columns. The strip starts collapsed;
        /// ApplyAdaptiveLayout shows it whenever the width is below DesktopLayoutBreakpoint.
        /// </summary>
        private Border BuildAdaptiveNavigation()
        {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            _subjectsPaneButton = AdaptiveNavigationButton("Sujets", AdaptivePane.Subjects);
            _formPaneButton = AdaptiveNavigationButton("Fiche", AdaptivePane.Form);
            _mediaPaneButton = AdaptiveNavigationButton("Vues & échanges", AdaptivePane.Media);
            grid.Children.Add(_subjectsPaneButton);
            Grid.SetColumn(_formPaneButton, 1);
            grid.Children.Add(_formPaneButton);
            Grid.SetColumn(_mediaPaneButton, 2);
            grid.Children.Add(_mediaPaneButton);

            Border border = new Border
            {
                Background = Brush(247, 246, 242),
                BorderBrush = LanrilorLine,
                BorderThickness = new Thickness(0, 1, 0, 1),
                Padding = new Thickness(12, 7, 12, 7),
                Child = grid,
                Visibility = Visibility.Collapsed
            };
            DockPanel.SetDock(border, Dock.Top);
            return border;
        }

        /// <summary>
        /// Each button captures its own pane value in the click lambda, so a click selects that
        /// pane and redoes the layout at once.
        /// </summary>
        private Button AdaptiveNavigationButton(string label, AdaptivePane pane)
        {
            Button button = new Button
            {
                Content = label,
                MinHeight = 34,
                Margin = new Thickness(3, 0, 3, 0),
                Padding = new Thickness(12, 5, 12, 5),
                BorderThickness = new Thickness(1),
                BorderBrush = LanrilorLine,
                Background = Brushes.White,
                Foreground = LanrilorGreen,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };
            button.Click += (sender, args) => SelectAdaptivePane(pane);
            return button;
        }

        /// <summary>
        /// Every resize runs the full layout again, which resets column widths and visibility for
        /// the current width band.
        /// </summary>
        private void ManagerSizeChanged(object sender, SizeChangedEventArgs args)
        {
            ApplyAdaptiveLayout();
        }

        /// <summary>
        /// The pane is stored before the layout runs because ApplyAdaptiveLayout reads
        /// _activeAdaptivePane to choose which surface to show.
        /// </summary>
        private void SelectAdaptivePane(AdaptivePane pane)
        {
            _activeAdaptivePane = pane;
            ApplyAdaptiveLayout();
        }

        /// <summary>
        /// Sets one of three layouts from the width. Example with width 1200: side is false and
        /// compact is false, so the strip is shown, the Sujets button is hidden, the register is
        /// 300 pixels wide and a single editor pane fills the rest. With width 800 the register and
        /// editor share column 0 and only the active one is visible.
        /// </summary>
        private void ApplyAdaptiveLayout()
        {
            // The guard makes calls made before these elements exist do nothing.
            if (_workspaceLayout == null || _editorLayout == null || _adaptiveNavigation == null)
            {
                return;
            }

            // An unmeasured width (NaN or 0) falls back to 1366, which is at least 1360 and so
            // gives the desktop layout first.
            double width = ActualWidth;
            if (double.IsNaN(width) || width <= 0)
            {
                // Start with the complete workspace while the width is not measured yet.
                width = 1366;
            }
            bool side = width >= DesktopLayoutBreakpoint;
            bool compact = width < CompactLayoutBreakpoint;
            _adaptiveNavigation.Visibility = side ? Visibility.Collapsed : Visibility.Visible;
            _subjectsPaneButton.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;

            // The wide branch sets every surface back to visible and restores all column widths,
            // because a narrower layout may have collapsed them or set them to zero.
            // _activeAdaptivePane is left as it is, so narrowing again returns to the last chosen
            // pane.
            if (side)
            {
                Grid.SetColumn(_registrySurface, 0);
                Grid.SetColumn(_editorSurface, 2);
                _registrySurface.Visibility = Visibility.Visible;
                _editorSurface.Visibility = Visibility.Visible;
                _registryColumn.Width = new GridLength(RegistryWidth);
                _workspaceDividerColumn.Width = new GridLength(1);
                _editorColumn.Width = new GridLength(1, GridUnitType.Star);
                _formSurface.Visibility = Visibility.Visible;
                _mediaSurface.Visibility = Visibility.Visible;
                _formColumn.Width = new GridLength(FormPaneStarWidth, GridUnitType.Star);
                _editorDividerColumn.Width = new GridLength(1);
                _mediaColumn.Width = new GridLength(MediaPaneStarWidth, GridUnitType.Star);
            }
            else if (!compact)
            {
                Grid.SetColumn(_registrySurface, 0);
                Grid.SetColumn(_editorSurface, 2);
                _registrySurface.Visibility = Visibility.Visible;
                _editorSurface.Visibility = Visibility.Visible;
                _registryColumn.Width = new GridLength(CompactRegistryWidth);
                _workspaceDividerColumn.Width = new GridLength(1);
                _editorColumn.Width = new GridLength(1, GridUnitType.Star);
                // In the intermediate band the register is always visible and its button is
                // hidden, so a Subjects selection is changed to Form. The change is kept in the
                // field and is still in effect if the width later falls into the compact band.
                if (_activeAdaptivePane == AdaptivePane.Subjects)
                {
                    _activeAdaptivePane = AdaptivePane.Form;
                }

                ShowSingleEditorSurface(_activeAdaptivePane);
            }
            else
            {
                // Both surfaces go into column 0, which takes all the width as a star column while
                // the divider and editor columns are set to zero, so whichever surface is visible
                // fills the panel.
                Grid.SetColumn(_registrySurface, 0);
                Grid.SetColumn(_editorSurface, 0);
                _registryColumn.Width = new GridLength(1, GridUnitType.Star);
                _workspaceDividerColumn.Width = new GridLength(0);
                _editorColumn.Width = new GridLength(0);
                _registrySurface.Visibility = _activeAdaptivePane == AdaptivePane.Subjects
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                _editorSurface.Visibility = _activeAdaptivePane == AdaptivePane.Subjects
                    ? Visibility.Collapsed
                    : Visibility.Visible;
                // When Subjects is active the whole editor surface is collapsed, so the form and
                // media columns inside it keep their previous widths.
                if (_activeAdaptivePane != AdaptivePane.Subjects)
                {
                    ShowSingleEditorSurface(_activeAdaptivePane);
                }
            }

            // Button highlights are refreshed in every branch, including the wide layout where the
            // strip is hidden, so they are correct when it appears again.
            UpdateAdaptiveNavigationState();
        }

        /// <summary>
        /// Only Media shows the media column; every other value, Subjects included, shows the form.
        /// For Form: form column star, divider 0, media column 0 and collapsed.
        /// </summary>
        private void ShowSingleEditorSurface(AdaptivePane pane)
        {
            bool media = pane == AdaptivePane.Media;
            _formColumn.Width = media ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            _editorDividerColumn.Width = new GridLength(0);
            _mediaColumn.Width = media ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            _formSurface.Visibility = media ? Visibility.Collapsed : Visibility.Visible;
            _mediaSurface.Visibility = media ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateAdaptiveNavigationState()
        {
            SetAdaptiveNavigationState(_subjectsPaneButton, _activeAdaptivePane == AdaptivePane.Subjects);
            SetAdaptiveNavigationState(_formPaneButton, _activeAdaptivePane == AdaptivePane.Form);
            SetAdaptiveNavigationState(_mediaPaneButton, _activeAdaptivePane == AdaptivePane.Media);
        }

        /// <summary>
        /// Returns early for a null button, which is the case before BuildAdaptiveNavigation has
        /// assigned the pane buttons.
        /// </summary>
        private static void SetAdaptiveNavigationState(Button button, bool active)
        {
            if (button == null)
            {
                return;
            }

            // The active button takes inverted colours (green fill, white text); inactive buttons
            // return to white with green text and the line-coloured border.
            button.Background = active ? LanrilorGreen : Brushes.White;
            button.Foreground = active ? Brushes.White : LanrilorGreen;
            button.BorderBrush = active ? LanrilorGreen : LanrilorLine;
        }

        /// <summary>
        /// Stacks the parts in a DockPanel, each docked to the top: the title row with the count,
        /// the filter grid, the column-header strip, and finally the list host, which fills the
        /// remaining height.
        /// </summary>
        private Border BuildRegistry()
        {
            DockPanel panel = new DockPanel { Background = Brushes.White };

            Grid header = new Grid { Margin = new Thickness(18, 18, 18, 10) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel titles = new StackPanel();
            titles.Children.Add(new TextBlock
            {
                Text = "REGISTRE DES SUJETS",
                Foreground = LanrilorGreen,
                FontWeight = FontWeights.SemiBold,
                FontSize = 17
            });
            titles.Children.Add(new TextBlock
            {
                Text = "Tous les sujets · sélection multiple avec Ctrl ou Maj",
                Foreground = LanrilorMuted,
                FontSize = 11,
                Margin = new Thickness(0, 4, 0, 0)
            });
            header.Children.Add(titles);

            // _registryCount gets only its style here; its text is set by other methods.
            _registryCount.Foreground = LanrilorOrange;
            _registryCount.FontWeight = FontWeights.SemiBold;
            _registryCount.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(_registryCount, 1);
            header.Children.Add(_registryCount);
            DockPanel.SetDock(header, Dock.Top);
            panel.Children.Add(header);

            // Five auto-height rows across two equal columns: row 0 holds the search box and rows
            // 1 to 4 hold two filters each.
            Grid filters = new Grid { Margin = new Thickness(18, 0, 18, 12) };
            filters.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            filters.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            filters.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            filters.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            filters.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            _search.ToolTip = "Rechercher dans tous les champs du registre";
            _search.Margin = new Thickness(0, 0, 0, 7);
            StackPanel searchPanel = new StackPanel();
            searchPanel.Children.Add(new TextBlock
            {
                Text = "RECHERCHER",
                Foreground = LanrilorMuted,
                FontSize = 9,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 3)
            });
            searchPanel.Children.Add(_search);
            // The search panel spans both columns of row 0; the AddFilter calls that follow place
            // each filter by the row (1 to 4) and column (0 or 1) they pass.
            Grid.SetColumnSpan(searchPanel, 2);
            filters.Children.Add(searchPanel);
            AddFilter(filters, _filterZone, "ZONE", 1, 0);
            AddFilter(filters, _filterLot, "LOT", 1, 1);
            AddFilter(filters, _filterCompany, "ENTREPRISE", 2, 0);
            AddFilter(filters, _filterStatus, "STATUT", 2, 1);
            AddFilter(filters, _filterPriority, "PRIORITÉ", 3, 0);
            AddFilter(filters, _filterPlan, "REPÉRAGE", 3, 1);
            AddFilter(filters, _filterComments, "COMMENTAIRES", 4, 0);
            AddFilter(filters, _filterUpdated, "MISE À JOUR", 4, 1);
            DockPanel.SetDock(filters, Dock.Top);
            panel.Children.Add(filters);

            // A fixed-height header strip with columns of 72, star, 84 and 96 pixels; the star
            // column takes the width left by the three fixed ones.
            Grid columns = new Grid
            {
                Background = LanrilorField,
                Height = 27,
                Margin = new Thickness(0, 0, 0, 1)
            };
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            columns.Children.Add(RegisterHeader("N°", 0));
            columns.Children.Add(RegisterHeader("SUJET / CONTEXTE", 1));
            columns.Children.Add(RegisterHeader("REPÉRAGE", 2));
            columns.Children.Add(RegisterHeader("SUIVI", 3));
            DockPanel.SetDock(columns, Dock.Top);
            panel.Children.Add(columns);

            _topics.BorderThickness = new Thickness(0);
            _topics.Background = Brushes.White;
            _topics.ItemTemplate = TopicTemplate();
            // Stretching the item content lets each topic template use the full width of the list.
            _topics.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
            // The placeholder text tells the user to connect to retrieve the register.
            _emptyState.Text = "Connectez-vous à LANRILOR pour retrouver le registre de cette affaire.";
            _emptyState.TextAlignment = TextAlignment.Center;
            _emptyState.TextWrapping = TextWrapping.Wrap;
            _emptyState.Foreground = LanrilorMuted;
            _emptyState.Margin = new Thickness(30);
            _emptyState.VerticalAlignment = VerticalAlignment.Center;
            // The list and the placeholder share one cell; _emptyState is added later, so it is
            // drawn above _topics where the two overlap.
            Grid listHost = new Grid();
            listHost.Children.Add(_topics);
            listHost.Children.Add(_emptyState);
            // The list host is added last and without a dock, so the DockPanel's default
            // last-child fill gives it all remaining height.
            panel.Children.Add(listHost);

            return new Border { Background = Brushes.White, Child = panel };
        }
    }
}
