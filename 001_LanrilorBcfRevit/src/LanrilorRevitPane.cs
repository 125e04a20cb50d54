/*
 * Hosts the BCF manager control in a Revit dockable pane and keeps its host context in step with
 * Revit. Context changes arrive through Attach or HostContextChanged and are moved onto the pane's
 * dispatcher. There they are merged into one pending reason plus a revision counter. A single
 * async loop refreshes the adapter's cached Revit context, then asks the manager to reload. It
 * uses the revision to detect changes that arrived while it was awaiting.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using Lanrilor.Bcf.Desktop;

namespace Lanrilor.Bcf.Revit;

public sealed class LanrilorRevitPane : Page, IDockablePaneProvider, IDisposable
{
    private readonly RevitDesktopHostAdapter _adapter;
    private readonly LanrilorBcfManagerControl _manager;
    /// <summary>
    /// Latest change reason still to apply; null or blank means nothing is pending and ends the
    /// refresh loop.
    /// </summary>
    private string? _pendingRefreshReason;
    /// <summary>
    /// Incremented on every queued change, so the loop can tell that a newer change arrived during
    /// one of its awaits.
    /// </summary>
    private int _pendingRefreshRevision;
    /// <summary>
    /// True while a loop runs, so further changes only replace the pending reason instead of
    /// starting a second loop.
    /// </summary>
    private bool _refreshing;
    private bool _disposed;

    public LanrilorRevitPane()
    {
        _adapter = new RevitDesktopHostAdapter();
        // The assembly's file version is shown as the current version, with 0.0.0 when the file
        // carries none.
        _manager = new LanrilorBcfManagerControl(_adapter, new LanrilorBcfManagerOptions
        {
            CurrentVersion = FileVersionInfo.GetVersionInfo(typeof(LanrilorRevitPane).Assembly.Location).FileVersion ?? "0.0.0",
            SessionName = "Session BCF"
        });
        Content = _manager;
    }

    public void SetupDockablePane(DockablePaneProviderData data)
    {
        if (data is null) throw new ArgumentNullException(nameof(data));
        data.FrameworkElement = this;
        data.InitialState = new DockablePaneState
        {
            DockPosition = DockPosition.Right,
            MinimumWidth = 360,
            MinimumHeight = 320
        };
    }

    public void Attach(UIApplication? application)
    {
        if (_disposed || application is null) return;
        _adapter.Attach(application);
        HostContextChanged("fenêtre Revit activée");
    }

    public void HostContextChanged(string reason)
    {
        if (_disposed)
        {
            return;
        }

        // The refresh fields have no lock and are only touched on the dispatcher thread, so calls
        // from other threads are posted there.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => QueueHostContextRefresh(reason)));
            return;
        }

        QueueHostContextRefresh(reason);
    }

    private void QueueHostContextRefresh(string reason)
    {
        if (_disposed)
        {
            return;
        }

        _manager.SetHostContextTransition(true);
        // A blank reason is replaced by default text, because the loop treats a blank reason as
        // nothing to do.
        _pendingRefreshReason = string.IsNullOrWhiteSpace(reason) ? "contexte Revit actualisé" : reason.Trim();
        _pendingRefreshRevision++;
        if (_refreshing)
        {
            return;
        }

        _ = RefreshHostContextLoopAsync();
    }

    private async Task RefreshHostContextLoopAsync()
    {
        _refreshing = true;
        int attemptRevision = -1;
        try
        {
            while (!_disposed && !string.IsNullOrWhiteSpace(_pendingRefreshReason))
            {
                string reason = _pendingRefreshReason!;
                int revision = _pendingRefreshRevision;
                attemptRevision = revision;

                // ConfigureAwait(true) resumes on the dispatcher, which keeps the unlocked fields
                // on one thread across the awaits.
                await _adapter.RefreshContextAsync(System.Threading.CancellationToken.None).ConfigureAwait(true);
                bool loaded = IsLoaded;
                if (loaded)
                {
                    // A false result from the manager counts as a completed refresh. A true
                    // result, like an unloaded page, falls through to the revision check below.
                    loaded = !await _manager.RefreshHostContextFromHostAsync(reason).ConfigureAwait(true);
                }

                if (loaded)
                {
                    // A newer change arrived during the awaits, so its reason stays pending and
                    // the finally block schedules another pass for it.
                    if (_pendingRefreshRevision != revision) break;
                    _pendingRefreshReason = null;
                    return;
                }

                // Not completed: the reason is dropped unless a newer change replaced it, in which
                // case the loop runs again with that reason.
                if (_pendingRefreshRevision == revision)
                {
                    _pendingRefreshReason = null;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cleared only if no change was queued after this attempt began; a newer one stays
            // pending for the rescheduled pass.
            if (_pendingRefreshRevision == attemptRevision) _pendingRefreshReason = null;
        }
        catch (ObjectDisposedException)
        {
            if (_pendingRefreshRevision == attemptRevision) _pendingRefreshReason = null;
        }
        catch (Exception exception)
        {
            RevitDiagnostics.Write($"Actualisation du contexte Revit indisponible | {exception.Message}");
            if (_pendingRefreshRevision == attemptRevision) _pendingRefreshReason = null;
        }
        finally
        {
            _refreshing = false;
            if (!_disposed && string.IsNullOrWhiteSpace(_pendingRefreshReason))
            {
                _manager.SetHostContextTransition(false);
            }
            else if (!_disposed && !string.IsNullOrWhiteSpace(_pendingRefreshReason))
            {
                // Posted rather than called directly. The conditions are checked again because a
                // new loop may have started before the callback runs.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    if (!_disposed && !_refreshing && !string.IsNullOrWhiteSpace(_pendingRefreshReason))
                    {
                        _ = RefreshHostContextLoopAsync();
                    }
                }));
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first, so callbacks already posted to the dispatcher see the pane as disposed and do
        // nothing.
        _disposed = true;
        _pendingRefreshReason = null;
        _manager.Dispose();
        _adapter.Dispose();
    }
}
