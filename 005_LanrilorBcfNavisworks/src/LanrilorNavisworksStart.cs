/*
 * What Navisworks loads: a dock pane hosting the shared desktop control through
 * NavisworksDesktopHostAdapter, and the advanced window that hosts BcfPane, one at a time, opened
 * from the control's additional tools.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Runtime.CompilerServices;
using Autodesk.Navisworks.Api.Plugins;
using Lanrilor.Bcf.Desktop;

[assembly: InternalsVisibleTo("Lanrilor.Bcf.Tests")]

namespace Lanrilor.Bcf.Navisworks
{
    [Plugin("LanrilorBcfManager", "TMPO", DisplayName = "LANRILOR BCF Manager")]
    [DockPanePlugin(420, 720)]
    public sealed class LanrilorBcfDockPane : DockPanePlugin
    {
        private LanrilorBcfManagerControl _control;

        /// <summary>
        /// The control initialises once its window exists, and follows the active document after
        /// that.
        /// </summary>
        public override Control CreateControlPane()
        {
            var control = new LanrilorBcfManagerControl(new NavisworksDesktopHostAdapter(), new LanrilorBcfManagerOptions
            {
                SessionName = "Session BCF Navisworks",
                CurrentVersion = FileVersionInfo.GetVersionInfo(typeof(LanrilorBcfDockPane).Assembly.Location).FileVersion ?? string.Empty
            });
            _control = control;
            var host = new ElementHost { Dock = DockStyle.Fill, Child = control };
            host.HandleCreated += async (sender, e) =>
            {
                try { await control.InitializeAsync(); }
                catch (ObjectDisposedException) { }
            };
            Autodesk.Navisworks.Api.Application.ActiveDocumentChanged += ActiveDocumentChanged;
            return host;
        }

        public override void DestroyControlPane(Control pane)
        {
            Autodesk.Navisworks.Api.Application.ActiveDocumentChanged -= ActiveDocumentChanged;
            _control?.Dispose();
            _control = null;
            pane?.Dispose();
        }

        private async void ActiveDocumentChanged(object sender, EventArgs e)
        {
            var control = _control;
            if (control == null) return;
            try { await control.RefreshHostContextAsync("document Navisworks activé"); }
            catch (ObjectDisposedException) { }
        }
    }

    internal static class LanrilorBcfAdvancedWindowHost
    {
        private static Form _window;
        private static BcfPane _pane;

        /// <summary>
        /// The first call opens the window and initialises its pane once shown, since that opens
        /// modal dialogs; later calls bring the same window back for the current document.
        /// </summary>
        internal static void Show()
        {
            if (_window != null && !_window.IsDisposed)
            {
                if (_window.WindowState == FormWindowState.Minimized) _window.WindowState = FormWindowState.Normal;
                _window.Show();
                _window.Activate();
                _pane.ActivateForCurrentDocument();
                return;
            }
            var pane = new BcfPane();
            var owner = Autodesk.Navisworks.Api.Application.Gui.MainWindow;
            // It stands in for the host's dock pane, so it covers the working area of its screen.
            var screen = owner != null ? Screen.FromHandle(owner.Handle) : Screen.FromPoint(Cursor.Position);
            var window = new Form
            {
                Text = "LANRILOR BCF — Navisworks",
                MinimumSize = new System.Drawing.Size(900, 600),
                StartPosition = FormStartPosition.Manual,
                Bounds = screen.WorkingArea
            };
            window.Controls.Add(pane);
            window.Shown += (sender, e) => pane.InitializeProject();
            window.FormClosed += (sender, e) =>
            {
                pane.Shutdown();
                _window = null;
                _pane = null;
            };
            _window = window;
            _pane = pane;
            if (owner != null) window.Show(owner); else window.Show();
        }
    }
}
