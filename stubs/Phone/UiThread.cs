// Stand-in for the phone's UI thread: one thread with a work queue, its SynchronizationContext,
// and MAUI's dispatcher and timers on it.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace Phone;

/// <summary>
/// Runs queued actions one by one on a single background thread that carries its own
/// SynchronizationContext, so awaits inside UI work resume there; MAUI's dispatcher, its provider
/// and its timers post to the same queue.
/// </summary>
public sealed class UiThread : IDisposable
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;

    public UiThread()
    {
        SyncContext = new UiSynchronizationContext(this);
        Dispatcher = new UiDispatcher(this);
        _thread = new Thread(Loop) { Name = "UI", IsBackground = true };
        _thread.Start();
    }

    public UiSynchronizationContext SyncContext { get; }
    public UiDispatcher Dispatcher { get; }
    public bool IsCurrent => Environment.CurrentManagedThreadId == _thread.ManagedThreadId;

    private void Loop()
    {
        SynchronizationContext.SetSynchronizationContext(SyncContext);
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try { action(); }
            catch (Exception ex) { Console.Error.WriteLine($"[UI] unhandled: {ex}"); }
        }
    }

    public void Post(Action action)
    {
        if (!_queue.IsAddingCompleted) _queue.Add(action);
    }

    /// <summary>Runs the work on the UI thread and waits for it.</summary>
    public T Run<T>(Func<Task<T>> work, TimeSpan? timeout = null)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(async () => { try { tcs.SetResult(await work()); } catch (Exception ex) { tcs.SetException(ex); } });
        if (!tcs.Task.Wait(timeout ?? TimeSpan.FromSeconds(60))) throw new TimeoutException("UI work timed out.");
        return tcs.Task.Result;
    }

    public void Run(Func<Task> work, TimeSpan? timeout = null) => Run(async () => { await work(); return 0; }, timeout);

    public void Run(Action work) => Run(() => { work(); return Task.CompletedTask; });

    public void Dispose() => _queue.CompleteAdding();
}

public sealed class UiSynchronizationContext(UiThread ui) : SynchronizationContext
{
    public override void Post(SendOrPostCallback d, object state) => ui.Post(() => d(state));

    public override void Send(SendOrPostCallback d, object state)
    {
        if (ui.IsCurrent) { d(state); return; }
        using var done = new ManualResetEventSlim();
        ui.Post(() => { try { d(state); } finally { done.Set(); } });
        done.Wait();
    }

    public override SynchronizationContext CreateCopy() => this;
}

public sealed class UiDispatcher(UiThread ui) : IDispatcher
{
    public bool IsDispatchRequired => !ui.IsCurrent;
    public bool Dispatch(Action action) { ui.Post(action); return true; }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => ui.Post(action), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiDispatcherTimer(this);
}

public sealed class UiDispatcherTimer(UiDispatcher dispatcher) : IDispatcherTimer
{
    private Timer _timer;
    public TimeSpan Interval { get; set; } = TimeSpan.FromMilliseconds(100);
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning { get; private set; }
    public event EventHandler Tick;

    public void Start()
    {
        if (IsRunning) return;
        IsRunning = true;
        _timer = new Timer(_ => dispatcher.Dispatch(() =>
        {
            if (!IsRunning) return;
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
    }

    public void Stop()
    {
        IsRunning = false;
        _timer?.Dispose();
        _timer = null;
    }
}

public sealed class UiDispatcherProvider(UiThread ui) : IDispatcherProvider
{
    public IDispatcher GetForCurrentThread() => ui.IsCurrent ? ui.Dispatcher : null;
}
