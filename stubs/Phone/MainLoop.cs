// Stands for the Android phone host: its main (UI) thread, its message queue and its dispatcher.
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Maui.Dispatching;

namespace Phone;

/// <summary>The phone's main thread: one thread that runs queued work, with its own synchronization context.</summary>
sealed class MainLoop : SynchronizationContext
{
    readonly BlockingCollection<(SendOrPostCallback Callback, object State)> _queue = new();
    readonly Thread _thread;
    int _running;
    long _lastWorkTicks = DateTime.UtcNow.Ticks;

    public MainLoop()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "main" };
        _thread.Start();
    }

    public bool IsMainThread => Thread.CurrentThread == _thread;

    void Run()
    {
        SetSynchronizationContext(this);
        foreach (var (callback, state) in _queue.GetConsumingEnumerable())
        {
            Interlocked.Exchange(ref _running, 1);
            try
            {
                callback(state);
            }
            catch (Exception ex)
            {
                // On a phone an exception on the main thread ends the app; here it is shown.
                Console.WriteLine($"[crash] {ex.GetType().Name}: {ex.Message}{Where(ex)}");
            }
            Interlocked.Exchange(ref _lastWorkTicks, DateTime.UtcNow.Ticks);
            Interlocked.Exchange(ref _running, 0);
        }
    }

    // The app's own method the exception came through, e.g. " (in MainPage.CheckPermissions)".
    static string Where(Exception ex)
    {
        var method = new StackTrace(ex).GetFrames().Select(f => f.GetMethod())
            .FirstOrDefault(m => m?.DeclaringType?.Assembly.GetName().Name is { } name && !name.StartsWith("System") && !name.StartsWith("Microsoft"));
        if (method == null)
            return "";
        var type = method.DeclaringType;
        // An async method runs in a generated type "<Name>d__N" nested in its class.
        return type.Name.StartsWith('<')
            ? $" (in {type.DeclaringType?.Name}.{type.Name[1..type.Name.IndexOf('>')]})"
            : $" (in {type.Name}.{method.Name})";
    }

    public override void Post(SendOrPostCallback d, object state) => _queue.Add((d, state));

    public override void Send(SendOrPostCallback d, object state)
    {
        if (IsMainThread)
        {
            d(state);
            return;
        }
        using var done = new ManualResetEventSlim();
        Exception error = null;
        Post(_ =>
        {
            try { d(state); }
            catch (Exception ex) { error = ex; }
            finally { done.Set(); }
        }, null);
        done.Wait();
        if (error != null)
            throw error;
    }

    public override SynchronizationContext CreateCopy() => this;

    /// <summary>True when nothing is queued or running and nothing ran for the given time.</summary>
    public bool IsIdleFor(TimeSpan quiet) =>
        _queue.Count == 0 && Volatile.Read(ref _running) == 0
        && DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastWorkTicks) >= quiet.Ticks;
}

/// <summary>The dispatcher of the main thread (and the provider MAUI asks for it).</summary>
sealed class PhoneDispatcher : IDispatcher, IDispatcherProvider
{
    readonly MainLoop _loop;

    public PhoneDispatcher(MainLoop loop) => _loop = loop;

    public bool IsDispatchRequired => !_loop.IsMainThread;

    public bool Dispatch(Action action)
    {
        _loop.Post(_ => action(), null);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new PhoneTimer(this);

    // Like Android: only the main thread (a looper thread) has a dispatcher.
    public IDispatcher GetForCurrentThread() => _loop.IsMainThread ? this : null;
}

/// <summary>A dispatcher timer whose ticks run on the main thread.</summary>
sealed class PhoneTimer : IDispatcherTimer
{
    readonly PhoneDispatcher _dispatcher;
    Timer _timer;

    public PhoneTimer(PhoneDispatcher dispatcher) => _dispatcher = dispatcher;

    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning => _timer != null;
    public event EventHandler Tick;

    public void Start()
    {
        Stop();
        Timer timer = null;
        // A tick already queued when the timer stops or restarts is dropped.
        timer = new Timer(_ => _dispatcher.Dispatch(() => { if (_timer == timer) OnTick(); }));
        _timer = timer;
        timer.Change(Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    void OnTick()
    {
        if (!IsRepeating)
            Stop();
        Tick?.Invoke(this, EventArgs.Empty);
    }
}
