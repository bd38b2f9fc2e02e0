// Part of the Revit API stand-in, with no counterpart in Revit: the host that plays Revit's part. It owns the
// application objects, opens documents and runs the idle loop on its own thread ("Revit's thread"): each turn
// runs what was handed to it, raises Idling and calls the handlers of the external events raised meanwhile.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System.Collections.Concurrent;

namespace Autodesk.Revit.StandIn;

public sealed class RevitHostLoop : IDisposable
{
    private readonly ConcurrentQueue<Action> _work = new();
    private readonly object _turnGate = new();
    private Thread? _thread;
    private volatile bool _stopping;
    private long _turns;

    public RevitHostLoop()
    {
        Application = new Application();
        UIApplication = new UIApplication(Application);
        UIControlledApplication = new UIControlledApplication(UIApplication);
    }

    public Application Application { get; }
    public UIApplication UIApplication { get; }

    /// <summary>What add-ins get in OnStartup and OnShutdown.</summary>
    public UIControlledApplication UIControlledApplication { get; }

    /// <summary>The pause between idle turns when nothing asks for an earlier one.</summary>
    public TimeSpan IdleInterval { get; set; } = TimeSpan.FromMilliseconds(20);

    public long Turns => Interlocked.Read(ref _turns);
    public bool IsRunning => _thread is not null && !_stopping;
    public bool IsHostThread => _thread is not null && Thread.CurrentThread == _thread;

    /// <summary>Exceptions thrown by Idling handlers and external event handlers; the loop goes on after them, as Revit does.</summary>
    public event Action<Exception>? HandlerFailed;

    // ── Add-ins and commands ────────────────────────────────────────────────

    public Result StartApplication(IExternalApplication application) => Invoke(_ => application.OnStartup(UIControlledApplication));

    public Result ShutdownApplication(IExternalApplication application) => Invoke(_ => application.OnShutdown(UIControlledApplication));

    /// <summary>Runs an external command on Revit's thread as a ribbon button or External Tools would.</summary>
    public Result RunCommand(IExternalCommand command, out string message)
    {
        var (result, text) = Invoke(app =>
        {
            var text = string.Empty;
            var result = command.Execute(new ExternalCommandData(app), ref text, new ElementSet());
            return (result, text);
        });
        message = text;
        return result;
    }

    // ── Documents ───────────────────────────────────────────────────────────

    /// <summary>Opens a new metric project and makes it the active document, with Level 0's floor plan active.</summary>
    public UIDocument OpenNewProjectDocument() => Invoke(_ =>
    {
        var document = Application.NewProjectDocument(UnitSystem.Metric);
        var plan = new FilteredElementCollector(document).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
            .First(v => v.ViewType == ViewType.FloorPlan && v.GenLevel?.Name == "Level 0");
        return Activate(document, plan);
    });

    /// <summary>Makes an open document the active one, with the given view active (or its current active view).</summary>
    public UIDocument Activate(Document document, View? view = null) => Invoke(_ =>
    {
        UIApplication.SetActiveDocument(document);
        var uiDocument = new UIDocument(document);
        if (view is not null) uiDocument.ActiveView = view;
        return uiDocument;
    });

    // ── The loop ────────────────────────────────────────────────────────────

    /// <summary>Starts the idle loop on its own thread; dockable panes can be asked for from now on.</summary>
    public void Start()
    {
        if (_thread is not null) throw new System.InvalidOperationException("The host loop is already running.");
        lock (Application.Ui.Gate) Application.Ui.PanesCreated = true;
        _stopping = false;
        _thread = new Thread(Run) { IsBackground = true, Name = "Revit stand-in main thread" };
        _thread.Start();
    }

    /// <summary>Stops the loop after its current turn and waits for it to end.</summary>
    public void Stop()
    {
        var thread = _thread;
        if (thread is null) return;
        _stopping = true;
        ExternalEvent.RaisedSignal.Set();
        if (Thread.CurrentThread != thread) thread.Join();
        _thread = null;
    }

    public void Dispose() => Stop();

    /// <summary>Waits until the loop has run <paramref name="count"/> more turns; false on timeout.</summary>
    public bool WaitForTurns(long count, TimeSpan timeout)
    {
        var target = Turns + count;
        var deadline = DateTime.UtcNow + timeout;
        lock (_turnGate)
        {
            while (Turns < target)
            {
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || !Monitor.Wait(_turnGate, left)) return Turns >= target;
            }
        }
        return true;
    }

    /// <summary>Runs the function on Revit's thread and waits for it; inline when called there or before Start.</summary>
    public T Invoke<T>(Func<UIApplication, T> function)
    {
        if (_thread is null || IsHostThread) return function(UIApplication);
        return InvokeAsync(function).GetAwaiter().GetResult();
    }

    public void Invoke(Action<UIApplication> action) => Invoke(app => { action(app); return true; });

    public Task<T> InvokeAsync<T>(Func<UIApplication, T> function)
    {
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _work.Enqueue(() =>
        {
            try { completion.SetResult(function(UIApplication)); }
            catch (Exception ex) { completion.SetException(ex); }
        });
        ExternalEvent.RaisedSignal.Set();
        return completion.Task;
    }

    private void Run()
    {
        while (!_stopping)
        {
            while (_work.TryDequeue(out var work)) work();

            var args = new IdlingEventArgs();
            Guard(() => UIApplication.RaiseIdling(args));
            foreach (var raised in ExternalEvent.TakeRaised())
                Guard(() => raised.Execute(UIApplication));

            Interlocked.Increment(ref _turns);
            lock (_turnGate) Monitor.PulseAll(_turnGate);

            if (!args.RaiseWithoutDelay && _work.IsEmpty)
                ExternalEvent.RaisedSignal.WaitOne(IdleInterval);
        }
        // Work handed over while stopping still gets an answer.
        while (_work.TryDequeue(out var work)) work();
    }

    private void Guard(Action action)
    {
        try { action(); }
        catch (Exception ex) { HandlerFailed?.Invoke(ex); }
    }
}
