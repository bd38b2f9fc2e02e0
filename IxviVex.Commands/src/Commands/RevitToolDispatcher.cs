/*
 * Runs work that may come from other threads on Revit's own event thread. RunAsync queues an
 * operation with its own task and raises one shared external event only when none is already
 * scheduled. Revit then calls the handler, which drains the queue one item at a time until it is
 * empty and clears the scheduled flag. A WM_NULL post nudges Revit's message loop so the event is
 * handled promptly. One process-wide instance is made by Initialize and torn down by Shutdown,
 * whose Dispose fails any still-queued work with ObjectDisposedException.
 */
using Autodesk.Revit.UI;

namespace IxviVex.Commands.Commands;

/// <summary>
/// Revit calls Execute when the external event fires, and it hands control to the dispatcher's
/// ExecutePending.
/// </summary>
internal sealed class RevitExternalEventHandler : IExternalEventHandler
{
    private readonly RevitToolDispatcher _dispatcher;

    public RevitExternalEventHandler(RevitToolDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public void Execute(UIApplication application)
    {
        _dispatcher.ExecutePending(application);
    }

    public string GetName() => "IxviVex tool dispatcher";
}

public sealed class RevitToolDispatcher : IDisposable
{
    private readonly ExternalEvent _externalEvent;
    private readonly object _gate = new();
    private readonly Queue<IQueuedOperation> _pending = new();
    /// <summary>
    /// True from a successful Raise until ExecutePending finds the queue empty; while it is set,
    /// new work only joins the queue instead of raising again.
    /// </summary>
    private bool _eventScheduled;
    private bool _disposed;

    private static readonly object StaticGate = new();
    private static RevitToolDispatcher? _current;

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);

    private const uint WM_NULL = 0;
    /// <summary>
    /// Target window for the wake-up post; zero means fall back to the process's main window
    /// handle.
    /// </summary>
    public static nint RevitMainWindowHandle { get; set; } = nint.Zero;

    /// <summary>
    /// Private so that instances come only through Initialize.
    /// </summary>
    private RevitToolDispatcher()
    {
        _externalEvent = ExternalEvent.Create(new RevitExternalEventHandler(this));
    }

    public static RevitToolDispatcher Current
    {
        get
        {
            lock (StaticGate)
            {
                return _current ?? throw new InvalidOperationException("The Revit tool dispatcher has not been initialized.");
            }
        }
    }

    /// <summary>
    /// A second call keeps the existing instance but still replaces the window handle when a
    /// nonzero one is given.
    /// </summary>
    public static void Initialize(nint? mainWindowHandle = null)
    {
        lock (StaticGate)
        {
            if (mainWindowHandle is not null && mainWindowHandle != nint.Zero)
            {
                RevitMainWindowHandle = mainWindowHandle.Value;
            }
            _current ??= new RevitToolDispatcher();
        }
    }

    /// <summary>
    /// WM_NULL carries no action and only makes the window's message loop run; any failure is
    /// swallowed, so waking is best effort.
    /// </summary>
    public static void WakeRevitMessagePump()
    {
        try
        {
            nint hwnd = RevitMainWindowHandle;
            if (hwnd == nint.Zero)
            {
                hwnd = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            }
            if (hwnd != nint.Zero)
            {
                _ = PostMessage(hwnd, WM_NULL, nint.Zero, nint.Zero);
            }
        }
        catch
        {
        }
    }

    public static void Shutdown()
    {
        lock (StaticGate)
        {
            _current?.Dispose();
            _current = null;
        }
    }

    /// <summary>
    /// The task ends with the operation's result, its exception, or cancellation; the token is
    /// checked only here and just before the operation runs, never during it.
    /// </summary>
    public Task<T> RunAsync<T>(Func<UIApplication, T> operation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);
        cancellationToken.ThrowIfCancellationRequested();
        var queued = new QueuedOperation<T>(operation, cancellationToken);
        List<IQueuedOperation>? failed = null;
        Exception? raiseFailure = null;

        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _pending.Enqueue(queued);
            if (!_eventScheduled)
            {
                try
                {
                    var request = _externalEvent.Raise();
                    // Accepted and Pending both mean the handler will run; any other result leaves
                    // nothing to run the queue, so it is drained.
                    if (request == ExternalEventRequest.Accepted || request == ExternalEventRequest.Pending)
                    {
                        _eventScheduled = true;
                        WakeRevitMessagePump();
                    }
                    else
                    {
                        // Every queued operation fails, not just the new one, because no event is
                        // scheduled to run them.
                        failed = DrainPending();
                    }
                }
                catch (Exception ex)
                {
                    failed = DrainPending();
                    raiseFailure = ex;
                }
            }
            else
            {
                WakeRevitMessagePump();
            }
        }

        // Operations are failed after the lock is released, so no completion work runs while _gate
        // is held.
        if (failed is not null)
        {
            var exception = raiseFailure ?? new InvalidOperationException("Revit did not accept the request to run the AI tool.");
            foreach (var failedOperation in failed)
            {
                failedOperation.Fail(exception);
            }
        }

        return queued.Task;
    }

    /// <summary>
    /// Takes one item per lock, so operations run without holding _gate and RunAsync can enqueue
    /// meanwhile; those items run in the same pass. The empty check and the flag reset share one
    /// lock, so a concurrent RunAsync either is picked up by this loop or raises a fresh event.
    /// </summary>
    internal void ExecutePending(UIApplication application)
    {
        while (true)
        {
            IQueuedOperation operation;
            lock (_gate)
            {
                if (_pending.Count == 0)
                {
                    _eventScheduled = false;
                    break;
                }
                operation = _pending.Dequeue();
            }
            operation.Execute(application);
        }
    }

    /// <summary>
    /// Repeat calls return early; queued operations fail outside the lock before the external event
    /// is disposed.
    /// </summary>
    public void Dispose()
    {
        List<IQueuedOperation> failed;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            failed = DrainPending();
        }

        var exception = new ObjectDisposedException(nameof(RevitToolDispatcher));
        foreach (var operation in failed)
        {
            operation.Fail(exception);
        }
        _externalEvent.Dispose();
    }

    /// <summary>
    /// Caller must hold _gate; the scheduled flag is cleared because the queue it served is now
    /// empty.
    /// </summary>
    private List<IQueuedOperation> DrainPending()
    {
        var operations = new List<IQueuedOperation>(_pending.Count);
        while (_pending.TryDequeue(out var operation))
        {
            operations.Add(operation);
        }
        _eventScheduled = false;
        return operations;
    }

    private interface IQueuedOperation
    {
        void Execute(UIApplication application);
        void Fail(Exception exception);
    }

    private sealed class QueuedOperation<T> : IQueuedOperation
    {
        private readonly Func<UIApplication, T> _operation;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Continuations of the task do not run inline on the Revit thread inside Execute.
        /// </summary>
        private readonly TaskCompletionSource<T> _completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public QueuedOperation(Func<UIApplication, T> operation, CancellationToken cancellationToken)
        {
            _operation = operation;
            _cancellationToken = cancellationToken;
        }

        public Task<T> Task => _completion.Task;

        public void Execute(UIApplication application)
        {
            if (_cancellationToken.IsCancellationRequested)
            {
                _completion.TrySetCanceled(_cancellationToken);
                return;
            }

            try
            {
                _completion.TrySetResult(_operation(application));
            }
            catch (Exception exception)
            {
                _completion.TrySetException(exception);
            }
        }

        /// <summary>
        /// TrySetException leaves an operation that has already completed unchanged.
        /// </summary>
        public void Fail(Exception exception) => _completion.TrySetException(exception);
    }
}
