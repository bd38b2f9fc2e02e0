// Part of the Revit API stand-in (RevitAPIUI.dll): external events. Raise queues the event for the host loop,
// which calls its handler on Revit's thread at the next idle turn.
using System.Collections.Concurrent;

namespace Autodesk.Revit.UI;

public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2, TimedOut = 3 }

public interface IExternalEventHandler
{
    void Execute(UIApplication app);
    string GetName();
}

public partial class ExternalEvent : IDisposable
{
    private static readonly ConcurrentQueue<ExternalEvent> Raised = new();
    private readonly object _gate = new();
    private readonly IExternalEventHandler _handler;
    private bool _pending;
    private bool _disposed;

    /// <summary>Set whenever an event is raised, so an idle host loop wakes at once.</summary>
    internal static AutoResetEvent RaisedSignal { get; } = new(false);

    private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

    public static ExternalEvent Create(IExternalEventHandler handler) =>
        new(handler ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(handler)));

    public bool IsPending
    {
        get { lock (_gate) return _pending; }
    }

    /// <summary>Queues the event once; raising it again before it runs reports Pending, after disposal Denied.</summary>
    public ExternalEventRequest Raise()
    {
        lock (_gate)
        {
            if (_disposed) return ExternalEventRequest.Denied;
            if (_pending) return ExternalEventRequest.Pending;
            _pending = true;
        }
        Raised.Enqueue(this);
        RaisedSignal.Set();
        return ExternalEventRequest.Accepted;
    }

    public void Dispose()
    {
        lock (_gate) _disposed = true;
    }

    /// <summary>The events raised so far, in order, each taken once.</summary>
    internal static List<ExternalEvent> TakeRaised()
    {
        var events = new List<ExternalEvent>();
        while (Raised.TryDequeue(out var e)) events.Add(e);
        return events;
    }

    internal void Execute(UIApplication application)
    {
        lock (_gate)
        {
            _pending = false;
            if (_disposed) return;
        }
        _handler.Execute(application);
    }
}
