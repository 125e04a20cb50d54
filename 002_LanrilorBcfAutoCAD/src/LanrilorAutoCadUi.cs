/*
 * Connects the add-in to the host application. On load it waits until the ribbon exists, then adds
 * a tab, panel and button, or reuses ones already there. Clicking the button runs the TEMPOBCF
 * command in the active drawing. That command shows a single shared dockable palette hosting the
 * manager control, which is built on first use around an AutoCadBridge. Drawing activation,
 * creation and closing each queue a refresh of the control on its dispatcher. Terminate
 * unsubscribes from these events and disposes the palette and control.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.Windows;
using Lanrilor.Bcf;
using Lanrilor.Bcf.Core;
using Lanrilor.Bcf.Desktop;

namespace Lanrilor.Bcf.AutoCAD;

internal static class LanrilorAutoCadPalette {
    /// <summary>
    /// A fixed GUID gives the palette set the same identity on every load.
    /// </summary>
    private static readonly Guid PaletteId = new("E038F27D-C677-4074-A6B5-5AF7A3DDAEF4");
    private static PaletteSet? _palette;
    private static LanrilorBcfManagerControl? _control;
    /// <summary>
    /// Guards against subscribing the same handlers twice.
    /// </summary>
    private static bool _documentEventsSubscribed;

    /// <summary>
    /// The first call builds the control and palette and subscribes to drawing events; later calls
    /// only make the palette visible. The null reason on first creation makes the queued update run
    /// full initialization, while any other reason only refreshes the host context.
    /// </summary>
    public static void Show() {
        var createdNow = false;
        if (_palette == null) {
            _control = new LanrilorBcfManagerControl(new LanrilorLegacyViewHostAdapter(new AutoCadBridge(), "AutoCAD"), new LanrilorBcfManagerOptions {
                SessionName = "Session BCF AutoCAD",
                CurrentVersion = FileVersionInfo.GetVersionInfo(typeof(LanrilorAutoCadApplication).Assembly.Location).FileVersion ?? string.Empty
            });
            _palette = new PaletteSet("LANRILOR BCF Manager", PaletteId) {
                MinimumSize = new System.Drawing.Size(920, 620),
                Size = new System.Drawing.Size(1240, 780),
                Style = PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowCloseButton | PaletteSetStyles.ShowPropertiesMenu
            };
            _palette.AddVisual("LANRILOR BCF Manager", _control);
            SubscribeDocumentEvents();
            createdNow = true;
        }
        _palette.Visible = true;
        QueueControlUpdate(createdNow ? null : "palette AutoCAD affichée");
    }

    /// <summary>
    /// Events are unsubscribed before disposal. Clearing _control also makes updates that are
    /// already queued stop at their identity check, and a later Show rebuilds everything.
    /// </summary>
    public static void Dispose() {
        UnsubscribeDocumentEvents();
        _control?.Dispose();
        _palette?.Dispose();
        _palette = null;
        _control = null;
    }

    private static void SubscribeDocumentEvents() {
        if (_documentEventsSubscribed) return;
        var documents = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager;
        documents.DocumentActivated += DocumentActivated;
        documents.DocumentCreated += DocumentCreated;
        documents.DocumentDestroyed += DocumentDestroyed;
        _documentEventsSubscribed = true;
    }

    private static void UnsubscribeDocumentEvents() {
        if (!_documentEventsSubscribed) return;
        var documents = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager;
        documents.DocumentActivated -= DocumentActivated;
        documents.DocumentCreated -= DocumentCreated;
        documents.DocumentDestroyed -= DocumentDestroyed;
        _documentEventsSubscribed = false;
    }

    private static void DocumentActivated(object sender, DocumentCollectionEventArgs args) => QueueControlUpdate("document AutoCAD activé");
    private static void DocumentCreated(object sender, DocumentCollectionEventArgs args) => QueueControlUpdate("document AutoCAD créé");
    private static void DocumentDestroyed(object sender, DocumentDestroyedEventArgs args) => QueueControlUpdate("document AutoCAD fermé");

    /// <summary>
    /// The control is captured and the work is posted to its dispatcher, so drawing events never
    /// touch the WPF control directly. Nothing is queued before the palette exists.
    /// </summary>
    private static void QueueControlUpdate(string? reason) {
        var control = _control;
        if (control is null) return;
        control.Dispatcher.BeginInvoke(() => UpdateControlAsync(control, reason));
    }

    /// <summary>
    /// This is async void because it runs as posted dispatcher work that no caller awaits;
    /// exceptions other than ObjectDisposedException reach the dispatcher. The identity check drops
    /// updates meant for a control that has since been replaced or disposed.
    /// </summary>
    private static async void UpdateControlAsync(LanrilorBcfManagerControl control, string? reason) {
        if (!ReferenceEquals(control, _control)) return;
        try {
            if (string.IsNullOrWhiteSpace(reason)) {
                await control.InitializeAsync();
            } else {
                await control.RefreshHostContextAsync(reason);
            }
        } catch (ObjectDisposedException) {
            // Un document AutoCAD peut se fermer juste avant la mise à jour différée.
        }
    }
}

public sealed class LanrilorAutoCadApplication : IExtensionApplication {
    private const string RibbonTabId = "LANRILOR_RIBBON_TAB";
    private const string RibbonPanelId = "LANRILOR_BCF_PANEL";

    /// <summary>
    /// Ribbon creation is deferred to Idle because the ribbon may not exist yet when the add-in
    /// loads.
    /// </summary>
    public void Initialize() => Autodesk.AutoCAD.ApplicationServices.Application.Idle += CreateRibbonWhenReady;
    public void Terminate() {
        Autodesk.AutoCAD.ApplicationServices.Application.Idle -= CreateRibbonWhenReady;
        LanrilorAutoCadPalette.Dispose();
    }

    /// <summary>
    /// Returns on every Idle until the ribbon exists, then unhooks itself so the rest runs once.
    /// Lookups by ID reuse an existing tab, panel or button instead of adding duplicates, and the
    /// button is reconfigured in either case.
    /// </summary>
    private static void CreateRibbonWhenReady(object? sender, EventArgs args) {
        var ribbon = ComponentManager.Ribbon;
        if (ribbon is null) return;
        Autodesk.AutoCAD.ApplicationServices.Application.Idle -= CreateRibbonWhenReady;

        var tab = ribbon.Tabs.FirstOrDefault(item => string.Equals(item.Id, RibbonTabId, StringComparison.Ordinal));
        if (tab is null) {
            tab = new RibbonTab { Id = RibbonTabId, Title = "LANRILOR" };
            ribbon.Tabs.Add(tab);
        }
        var panel = tab.Panels.FirstOrDefault(item => string.Equals(item.Source?.Id, RibbonPanelId, StringComparison.Ordinal));
        if (panel is null) {
            panel = new RibbonPanel { Source = new RibbonPanelSource { Id = RibbonPanelId, Title = "Coordination BCF" } };
            tab.Panels.Add(panel);
        } else {
            panel.Source.Title = "Coordination BCF";
        }
        var button = panel.Source.Items.OfType<RibbonButton>().FirstOrDefault(item => string.Equals(item.Id, "LANRILOR_BCF_BUTTON", StringComparison.Ordinal));
        if (button is null) {
            button = new RibbonButton { Id = "LANRILOR_BCF_BUTTON" };
            panel.Source.Items.Add(button);
        }
        ConfigureManagerButton(button);
    }

    private static void ConfigureManagerButton(RibbonButton button) {
        button.Text = "LANRILOR BCF Manager";
        button.ShowText = true;
        button.ShowImage = true;
        button.Size = RibbonItemSize.Large;
        button.Orientation = System.Windows.Controls.Orientation.Vertical;
        button.Image = RibbonImage("lanrilor-ribbon-16.png");
        button.LargeImage = RibbonImage("lanrilor-ribbon-32.png");
        button.ToolTip = "Ouvrir LANRILOR BCF Manager dans AutoCAD";
        // The trailing space acts as Enter, so the command runs without further input.
        button.CommandParameter = "TEMPOBCF ";
        button.CommandHandler = new AutoCadCommandHandler();
    }

    private static BitmapImage RibbonImage(string fileName) {
        var image = new BitmapImage();
        image.BeginInit();
        // The pack URI loads images embedded in this assembly. OnLoad reads the image immediately,
        // and Freeze makes it read-only so it can be shared across threads.
        image.UriSource = new Uri("pack://application:,,,/Lanrilor.Bcf.AutoCAD;component/Assets/" + fileName, UriKind.Absolute);
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Always executable, so CanExecuteChanged needs no subscribers. It sends the parameter to the
    /// active drawing as command input, falling back to TEMPOBCF when the parameter is not a
    /// string; with no drawing open, a click does nothing.
    /// </summary>
    private sealed class AutoCadCommandHandler : ICommand {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) {
            var document = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            document.SendStringToExecute(parameter as string ?? "TEMPOBCF ", true, false, true);
        }
    }
}

public sealed class LanrilorAutoCadCommands {
    [CommandMethod("TEMPOBCF")]
    public void ShowLanrilorBcf() => LanrilorAutoCadPalette.Show();

    /// <summary>
    /// Prints the assembly file version to the command line; it does nothing when no drawing is
    /// active.
    /// </summary>
    [CommandMethod("TEMPOBCFINFO")]
    public void ShowLanrilorBcfInfo() {
        var document = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        document?.Editor.WriteMessage("\nLANRILOR BCF Manager AutoCAD " + FileVersionInfo.GetVersionInfo(typeof(LanrilorAutoCadApplication).Assembly.Location).FileVersion + " chargé.");
    }
}
