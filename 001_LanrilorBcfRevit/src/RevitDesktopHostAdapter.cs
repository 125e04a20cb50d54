/*
 * Runs BCF host operations against the Revit API by queuing them as requests and executing them
 * from a Revit external event whose handler is this class. Each operation reads the cached active
 * document, enqueues a delegate and returns its task. Enqueue raises the event once per cycle, and
 * Execute drains the whole queue inside Revit's callback. CompleteExternalEventCycle, posted to
 * the WPF dispatcher at idle priority, then either raises again for late requests or ends the
 * cycle. The cached document, path, title, identity, active view and window handle are refreshed
 * under one lock after every request and read under that lock by the getters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Lanrilor.Bcf.Core;
using Lanrilor.Bcf.Desktop;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace Lanrilor.Bcf.Revit;

/// <summary>
/// Implémentation hôte Revit isolée. Les types Revit ne se retrouvent que dans cet assembly.
/// </summary>
internal sealed class RevitDesktopHostAdapter : LanrilorDesktopHostAdapterBase,
    ILanrilorLocalizationFeedback,
    ILanrilorSectionBoxHost,
    ILanrilorPlanLocalizationHost,
    ILanrilorMarkerSynchronizationHost,
    ILanrilorModelReferenceHost,
    IExternalEventHandler,
    IDisposable
{
    /// <summary>
    /// Guards the queue, both cycle flags and every cached context field.
    /// </summary>
    private readonly object _gate = new();
    private readonly ExternalEvent _externalEvent;
    private readonly Queue<IRevitRequest> _requests = new();
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// True from the first Raise until a completion pass finds the queue empty; while set, new
    /// requests join the current cycle without raising again.
    /// </summary>
    private bool _raisePending;
    /// <summary>
    /// Keeps Execute from posting a second completion callback when Revit calls it again before the
    /// first callback has run.
    /// </summary>
    private bool _completionScheduled;
    private bool _disposed;
    private bool _hasDocument;
    /// <summary>
    /// Active document at the last cache update; operations take it at call time and compare it
    /// with the live document when they execute.
    /// </summary>
    private Document? _document;
    private nint _mainWindowHandle;
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint windowHandle);
    private string _documentPath = string.Empty;
    private string _documentTitle = "Projet Revit";
    private string _lastLocalizationSummary = string.Empty;
    private string _documentIdentity = string.Empty;
    private string _activeViewUniqueId = string.Empty;

    public RevitDesktopHostAdapter()
    {
        // Dispatcher of the constructing thread; completion callbacks are posted to it.
        _dispatcher = Dispatcher.CurrentDispatcher;
        // The adapter is its own handler, so each Raise leads Revit to call Execute below with a
        // UIApplication.
        _externalEvent = ExternalEvent.Create(this);
    }

    public override LanrilorHostKind HostKind => LanrilorHostKind.Revit3D;

    public override string HostDisplayName => "Revit";

    public string LastLocalizationSummary
    {
        get
        {
            lock (_gate) return _lastLocalizationSummary;
        }
    }

    public override bool HasDocument
    {
        get
        {
            lock (_gate)
            {
                return _hasDocument;
            }
        }
    }

    public override string DocumentPath
    {
        get
        {
            lock (_gate)
            {
                return _documentPath;
            }
        }
    }

    public override string DocumentTitle
    {
        get
        {
            lock (_gate)
            {
                return _documentTitle;
            }
        }
    }

    /// <summary>
    /// Fills the cache directly without queuing, so HasDocument and the document fields are usable
    /// before any external event has run.
    /// </summary>
    public void Attach(UIApplication? application)
    {
        if (application is null) return;
        lock (_gate)
        {
            if (_disposed) return;
            UpdateCachedContextUnsafe(application);
        }
    }

    /// <summary>
    /// The delegate only refreshes the cache, so completion of the task means the cache reflects
    /// Revit's state at execution time.
    /// </summary>
    public Task RefreshContextAsync(CancellationToken cancellationToken)
    {
        return Enqueue(application =>
        {
            UpdateCachedContext(application);
            return true;
        }, cancellationToken);
    }

    public override Task<LanrilorHostViewCompatibility> CheckViewCompatibilityAsync(
        BcfTopic topic,
        BcfViewpoint viewpoint,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Snapshot-only and document2d viewpoints open only in their source document. They are
        // compatible only when their non-blank source id equals the current identity, ignoring
        // case; other viewpoints go to the base check.
        if (viewpoint is not null && (viewpoint.SnapshotOnly || LanrilorViewContext.Get(viewpoint) == "document2d"))
        {
            string currentIdentity;
            lock (_gate) currentIdentity = _documentIdentity;
            return Task.FromResult(!string.IsNullOrWhiteSpace(viewpoint.SourceDocumentId)
                && string.Equals(currentIdentity, viewpoint.SourceDocumentId, StringComparison.OrdinalIgnoreCase)
                ? LanrilorHostViewCompatibility.Compatible()
                : LanrilorHostViewCompatibility.Incompatible("Cette feuille ou vue de dessin reste consultable comme image ; elle ne peut être ouverte que dans son document Revit d'origine."));
        }

        return base.CheckViewCompatibilityAsync(topic, viewpoint, cancellationToken);
    }

    public override Task<LanrilorCaptureResult> CaptureCurrentAsync(ProjectRepository repository, CancellationToken cancellationToken)
    {
        if (repository is null) throw new ArgumentNullException(nameof(repository));
        // Read synchronously, so a disposed adapter or missing document throws to the caller
        // instead of faulting the task.
        Document expectedDocument = CaptureExpectedDocument();
        string expectedView;
        lock (_gate)
        {
            // Active view when the user clicked; the queued delegate refuses to capture if none
            // was cached or if Revit's active view differs by then.
            expectedView = _activeViewUniqueId;
        }

        return Enqueue(application =>
        {
            EnsureExpectedDocument(application, expectedDocument);
            bool activeViewChanged = string.IsNullOrWhiteSpace(expectedView)
                || !string.Equals(application.ActiveUIDocument.ActiveView?.UniqueId, expectedView, StringComparison.OrdinalIgnoreCase);
            if (activeViewChanged)
            {
                throw new InvalidOperationException("La vue Revit active a changé depuis votre clic. Revenez à la vue voulue puis recommencez la capture.");
            }

            // The bridge gets the application from this callback, so its work runs inside the
            // external event's call.
            var bridge = new RevitBridge(() => application);
            return bridge.CaptureCurrent(repository);
        }, cancellationToken);
    }

    public override Task ApplyAsync(BcfTopic topic, BcfViewpoint viewpoint, CancellationToken cancellationToken)
    {
        if (viewpoint is null) throw new ArgumentNullException(nameof(viewpoint));
        Document expectedDocument = CaptureExpectedDocument();
        return Enqueue(application =>
        {
            EnsureExpectedDocument(application, expectedDocument);
            lock (_gate)
            {
                // Cleared before applying, so an Apply that throws leaves an empty summary rather
                // than the previous one.
                _lastLocalizationSummary = string.Empty;
            }
            var bridge = new RevitBridge(() => application);
            string result = bridge.Apply(topic, viewpoint);
            lock (_gate)
            {
                _lastLocalizationSummary = result ?? string.Empty;
            }
            RevitDiagnostics.Write($"Résultat affiché à l'utilisateur | {result}");
            return true;
        }, cancellationToken);
    }

    public Task<string> CreateSectionBoxViewAsync(BcfTopic topic, BcfViewpoint? viewpoint, CancellationToken cancellationToken)
    {
        if (topic is null) throw new ArgumentNullException(nameof(topic));
        Document expectedDocument = CaptureExpectedDocument();
        return Enqueue(application =>
        {
            EnsureExpectedDocument(application, expectedDocument);
            var bridge = new RevitBridge(() => application);
            return bridge.CreateSectionBoxView(topic, viewpoint);
        }, cancellationToken);
    }

    public Task<string> LocalizeInPlanAsync(BcfTopic topic, BcfViewpoint? viewpoint, CancellationToken cancellationToken)
    {
        Document expectedDocument = CaptureExpectedDocument();
        return Enqueue(application =>
        {
            EnsureExpectedDocument(application, expectedDocument);
            var bridge = new RevitBridge(() => application);
            string result = bridge.LocalizeInPlan(topic, viewpoint);
            lock (_gate) _lastLocalizationSummary = result;
            return result;
        }, cancellationToken);
    }

    public Task<string> SynchronizeMarkersAsync(IEnumerable<BcfTopic> topics, CancellationToken cancellationToken)
    {
        Document expectedDocument = CaptureExpectedDocument();
        // Copied before queuing, so the delegate sees the topics as they were at the call; a null
        // sequence becomes empty.
        var snapshot = (topics ?? Enumerable.Empty<BcfTopic>()).ToList();
        return Enqueue(application =>
        {
            EnsureExpectedDocument(application, expectedDocument);
            var bridge = new RevitBridge(() => application);
            return bridge.SynchronizeMarkers(snapshot);
        }, cancellationToken);
    }

    public Task<IReadOnlyList<LanrilorModelReference>> GetModelReferencesAsync(CancellationToken cancellationToken)
    {
        Document expectedDocument = CaptureExpectedDocument();
        return Enqueue(application =>
        {
            EnsureExpectedDocument(application, expectedDocument);
            var bridge = new RevitBridge(() => application);
            return bridge.GetModelReferences();
        }, cancellationToken);
    }

    public override Task FocusHostAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        nint handle;
        lock (_gate)
        {
            handle = _mainWindowHandle;
        }

        // Zero until a cache update has recorded a main window handle; the task completes either
        // way.
        if (handle != IntPtr.Zero)
        {
            SetForegroundWindow(handle);
        }

        return Task.CompletedTask;
    }

    public void Execute(UIApplication application)
    {
        // Refreshed first so the cache matches Revit before the requests run; each request still
        // checks the live document itself.
        UpdateCachedContext(application);
        while (true)
        {
            IRevitRequest? request;
            bool completeCycle = false;
            lock (_gate)
            {
                // With the queue empty, one completion callback is posted instead of ending the
                // cycle here. A request enqueued now sees _raisePending still true and does not
                // raise, so that callback must pick it up.
                if (_requests.Count == 0)
                {
                    if (!_completionScheduled)
                    {
                        _completionScheduled = true;
                        completeCycle = true;
                    }
                    request = null;
                }
                else
                {
                    request = _requests.Dequeue();
                }
            }

            if (completeCycle)
            {
                try
                {
                    // ApplicationIdle defers the queue check until Execute has returned and the UI
                    // is idle, so the next Raise happens outside this callback.
                    _dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)CompleteExternalEventCycle);
                }
                catch (Exception ex)
                {
                    // If posting fails nothing would end the cycle, so all queued requests are
                    // failed and the flags reset.
                    FailPending(ex);
                }
                return;
            }

            if (request is null)
            {
                return;
            }

            // RevitRequest.Execute captures its delegate's exceptions in the task, so one failing
            // request does not stop the rest of the queue.
            request.Execute(application);
            // Cached again after each request because a request may have changed the active
            // document or view.
            UpdateCachedContext(application);
        }
    }

    public string GetName() => "LANRILOR BCF Manager";

    public void Dispose()
    {
        List<IRevitRequest> stranded;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _raisePending = false;
            _completionScheduled = false;
            // Remaining requests are copied and failed outside the lock with an
            // ObjectDisposedException, so their callers do not wait until the timeout.
            stranded = new List<IRevitRequest>(_requests);
            _requests.Clear();
        }

        var error = new ObjectDisposedException(nameof(RevitDesktopHostAdapter));
        foreach (IRevitRequest request in stranded)
        {
            request.Fail(error);
        }

        _externalEvent.Dispose();
    }

    private Task<T> Enqueue<T>(Func<UIApplication, T> action, CancellationToken cancellationToken)
    {
        if (action is null) throw new ArgumentNullException(nameof(action));
        if (cancellationToken.IsCancellationRequested)
        {
            // Already cancelled: a cancelled task is returned without queuing or raising.
            return Task.FromCanceled<T>(cancellationToken);
        }

        var request = new RevitRequest<T>(action, cancellationToken);
        bool raiseNeeded;
        lock (_gate)
        {
            // Thrown directly to the caller, not returned as a faulted task.
            if (_disposed) throw new ObjectDisposedException(nameof(RevitDesktopHostAdapter));
            _requests.Enqueue(request);
            // Only the request that opens a cycle raises the event; later ones are picked up by
            // Execute or the completion pass.
            raiseNeeded = !_raisePending;
            if (!_raisePending)
            {
                _raisePending = true;
            }
        }

        if (raiseNeeded)
        {
            RaiseExternalEvent();
        }

        return request.Task;
    }

    private void CompleteExternalEventCycle()
    {
        bool raiseAgain = false;
        lock (_gate)
        {
            // Cleared first so a later Execute in a new cycle can schedule its own completion.
            _completionScheduled = false;
            if (_disposed)
            {
                _raisePending = false;
                return;
            }

            if (_requests.Count == 0)
            {
                _raisePending = false;
                return;
            }

            // Requests arrived after Execute emptied the queue; with _raisePending still true, no
            // Enqueue would raise for them.
            raiseAgain = true;
        }

        if (raiseAgain) RaiseExternalEvent();
    }

    private void RaiseExternalEvent()
    {
        try
        {
            ExternalEventRequest result = _externalEvent.Raise();
            // Denied or TimedOut means this Raise will not lead to Execute, so queued requests are
            // failed instead of waiting on their 30-second timers.
            if (result == ExternalEventRequest.Denied || result == ExternalEventRequest.TimedOut)
            {
                FailPending(new InvalidOperationException("Revit ne peut pas exécuter l'action LANRILOR pour le moment."));
            }
        }
        catch (Exception ex)
        {
            FailPending(ex);
        }
    }

    private void FailPending(Exception error)
    {
        List<IRevitRequest> pending;
        lock (_gate)
        {
            // Resetting both flags lets the next Enqueue open a fresh cycle with its own Raise.
            _raisePending = false;
            _completionScheduled = false;
            pending = new List<IRevitRequest>(_requests);
            _requests.Clear();
        }

        foreach (IRevitRequest request in pending) request.Fail(error);
    }

    private void UpdateCachedContext(UIApplication? application)
    {
        lock (_gate)
        {
            UpdateCachedContextUnsafe(application);
        }
    }

    /// <summary>
    /// Caller must hold _gate. If a Revit call throws, the document fields fall back to the
    /// no-document defaults; the window handle keeps its last assigned value.
    /// </summary>
    private void UpdateCachedContextUnsafe(UIApplication? application)
    {
        try
        {
            Document? active = application?.ActiveUIDocument?.Document;
            _document = active;
            _mainWindowHandle = application?.MainWindowHandle ?? IntPtr.Zero;
            _hasDocument = active is not null;
            _documentPath = active?.PathName ?? string.Empty;
            _documentTitle = active?.Title ?? "Projet Revit";
            _documentIdentity = RevitBridge.DocumentIdentity(active);
            _activeViewUniqueId = application?.ActiveUIDocument?.ActiveView?.UniqueId ?? string.Empty;
        }
        catch
        {
            _document = null;
            _hasDocument = false;
            _documentPath = string.Empty;
            _documentTitle = "Projet Revit";
            _documentIdentity = string.Empty;
            _activeViewUniqueId = string.Empty;
        }
    }

    /// <summary>
    /// Returns the cached document, not the live one; throws synchronously when disposed or when no
    /// document was cached.
    /// </summary>
    private Document CaptureExpectedDocument()
    {
        lock (_gate)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(RevitDesktopHostAdapter));
            if (!_hasDocument || _document is null) throw new InvalidOperationException("Aucune maquette Revit n'est ouverte.");
            return _document;
        }
    }

    private static void EnsureExpectedDocument(UIApplication application, Document expectedDocument)
    {
        Document? current = application?.ActiveUIDocument?.Document;
        // Rejects the request if the active document changed between the call and the external
        // event.
        if (!RepresentsSameDocument(current, expectedDocument)) throw new InvalidOperationException("La maquette active a changé. Attendez l'actualisation LANRILOR puis recommencez.");
    }

    /// <summary>
    /// Documents match when the references are equal or Equals holds; otherwise path and title must
    /// both match, ignoring case. For example, two unsaved documents with empty paths and the same
    /// title match. Any exception while reading them gives false.
    /// </summary>
    private static bool RepresentsSameDocument(Document? current, Document? expected)
    {
        if (current is null || expected is null) return false;
        if (ReferenceEquals(current, expected) || current.Equals(expected)) return true;
        try
        {
            return string.Equals(current.PathName ?? string.Empty, expected.PathName ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                && string.Equals(current.Title ?? string.Empty, expected.Title ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Non-generic view of a request, so one queue can hold requests of any result type.
    /// </summary>
    private interface IRevitRequest
    {
        void Execute(UIApplication application);
        void Fail(Exception error);
    }

    private sealed class RevitRequest<T> : IRevitRequest
    {
        private readonly Func<UIApplication, T> _action;
        private readonly CancellationToken _cancellationToken;
        private readonly Timer _queueTimeout;
        private readonly CancellationTokenRegistration _cancellationRegistration;
        /// <summary>
        /// 0 queued, 1 running, 2 finished, 3 cancelled, timed out or failed. Execution,
        /// cancellation and timeout each claim the request by CompareExchange from 0, so only one
        /// of them wins.
        /// </summary>
        private int _state;
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting code from running inline on Revit's thread
        /// inside Execute or on the timer thread.
        /// </summary>
        private readonly TaskCompletionSource<T> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public RevitRequest(Func<UIApplication, T> action, CancellationToken cancellationToken)
        {
            _action = action;
            _cancellationToken = cancellationToken;
            // One-shot 30-second timer that covers only the time spent queued; it is disposed once
            // execution claims the request.
            _queueTimeout = new Timer(_ => TimeoutQueuedRequest(), null, TimeSpan.FromSeconds(30), Timeout.InfiniteTimeSpan);
            _cancellationRegistration = cancellationToken.Register(() =>
            {
                if (Interlocked.CompareExchange(ref _state, 3, 0) == 0)
                {
                    _completion.TrySetCanceled();
                }
            });
        }

        public Task<T> Task => _completion.Task;

        public void Execute(UIApplication application)
        {
            // Already cancelled or timed out: the task is complete, so the action is skipped and
            // only the timer and registration are released.
            if (Interlocked.CompareExchange(ref _state, 1, 0) != 0)
            {
                DisposeWaiters();
                return;
            }

            _queueTimeout.Dispose();
            // A cancellation arriving after the claim cannot complete the task through the
            // registration, which needs state 0, so it is checked again before running.
            if (_cancellationToken.IsCancellationRequested)
            {
                _completion.TrySetCanceled();
                Interlocked.Exchange(ref _state, 2);
                DisposeWaiters();
                return;
            }

            var handlerTiming = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                _completion.TrySetResult(_action(application));
            }
            catch (Exception ex)
            {
                _completion.TrySetException(ex);
            }
            finally
            {
                Interlocked.Exchange(ref _state, 2);
                DisposeWaiters();
                RevitDiagnostics.Write($"Action Revit terminée | durée={handlerTiming.ElapsedMilliseconds} ms");
            }
        }

        public void Fail(Exception error)
        {
            // Set unconditionally. Fail is only called on requests taken out of the queue, and
            // TrySetException does nothing if the task already completed.
            Interlocked.Exchange(ref _state, 3);
            _completion.TrySetException(error);
            DisposeWaiters();
        }

        private void TimeoutQueuedRequest()
        {
            // On timeout the request stays in the queue. Execute later finds state 3 and skips it,
            // so a timed-out action never runs late.
            if (Interlocked.CompareExchange(ref _state, 3, 0) != 0)
            {
                return;
            }

            _completion.TrySetException(new TimeoutException("Revit n'a pas exécuté l'action LANRILOR en 30 secondes. Fermez la commande ou la boîte de dialogue Revit active puis recommencez ; aucune action différée ne sera appliquée."));
            _queueTimeout.Dispose();
        }

        private void DisposeWaiters()
        {
            _queueTimeout.Dispose();
            _cancellationRegistration.Dispose();
        }
    }
}
