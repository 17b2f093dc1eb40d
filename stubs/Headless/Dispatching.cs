// Stand-in for the platform host: no MAUI renderer runs on Linux, so this console program plays
// the platform's part. This file is its UI thread: one main loop that runs queued work, the
// MAUI dispatcher and SynchronizationContext on top of it, and the standard-input line source.
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Maui.Dispatching;

namespace ProcurementMaui.Headless;

/// <summary>The single main (UI) thread: a queue of work that the command loop pumps.</summary>
sealed class MainLoop
{
    readonly ConcurrentQueue<Action> _queue = new();
    readonly AutoResetEvent _wake = new(false);
    int _asyncVoidOps;
    int _httpInFlight;
    int _delayedPending;

    public int ThreadId { get; } = Environment.CurrentManagedThreadId;
    public bool IsMainThread => Environment.CurrentManagedThreadId == ThreadId;

    /// <summary>async void methods in flight (event handlers, commands): counted through the
    /// SynchronizationContext, so the loop knows the app is still working.</summary>
    public int AsyncVoidOps => Volatile.Read(ref _asyncVoidOps);
    public int HttpInFlight => Volatile.Read(ref _httpInFlight);
    public int DelayedPending => Volatile.Read(ref _delayedPending);

    public void Post(Action work)
    {
        _queue.Enqueue(work);
        _wake.Set();
    }

    /// <summary>Lets another thread (standard input) wake the loop without queueing work.</summary>
    public void Wake() => _wake.Set();

    public void WaitForWork(TimeSpan timeout) => _wake.WaitOne(timeout);

    /// <summary>Runs queued work until the queue is empty; returns how many items ran.</summary>
    public int RunPending()
    {
        var ran = 0;
        while (_queue.TryDequeue(out var work))
        {
            ran++;
            try { work(); }
            catch (Exception ex) { Report(ex); }
        }
        return ran;
    }

    /// <summary>An exception that escaped the app's code (e.g. from an async void handler): the
    /// platform would crash or log it; here it is printed and the loop goes on.</summary>
    public static void Report(Exception ex)
    {
        Console.Out.Flush();
        Console.Error.WriteLine($"[host] unhandled {ex.GetType().Name}: {ex.Message}");
        Console.Error.WriteLine(ex.StackTrace);
    }

    internal void OperationStarted() => Interlocked.Increment(ref _asyncVoidOps);
    internal void OperationCompleted() => Interlocked.Decrement(ref _asyncVoidOps);
    internal void DelayedAdded() => Interlocked.Increment(ref _delayedPending);
    internal void DelayedDone() => Interlocked.Decrement(ref _delayedPending);

    /// <summary>Counts the app's HTTP requests that have not answered yet (HttpClient reports
    /// them through its DiagnosticListener), so a command waits for the back end's answer.</summary>
    public void WatchHttp()
    {
        DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(listener =>
        {
            if (listener.Name != "HttpHandlerDiagnosticListener") return;
            listener.Subscribe(new Observer<KeyValuePair<string, object?>>(e =>
            {
                // An event stream stays open for the app's life: it is no command's unfinished work.
                if (e.Value?.GetType().GetProperty("Request")?.GetValue(e.Value) is HttpRequestMessage request
                    && request.Headers.Accept.Any(a => a.MediaType == "text/event-stream")) return;
                if (e.Key == "System.Net.Http.HttpRequestOut.Start") Interlocked.Increment(ref _httpInFlight);
                else if (e.Key == "System.Net.Http.HttpRequestOut.Stop") { Interlocked.Decrement(ref _httpInFlight); Wake(); }
            }));
        }));
    }

    sealed class Observer<T>(Action<T> next) : IObserver<T>
    {
        public void OnCompleted() { }
        public void OnError(Exception error) { }
        public void OnNext(T value) => next(value);
    }

    /// <summary>What is outstanding now; taken before a command so that work already running
    /// (an event stream's request, a long-lived handler) does not count as the command's.</summary>
    public readonly record struct Mark(int Ops, int Http, int Delayed);

    public Mark Outstanding() => new(AsyncVoidOps, HttpInFlight, DelayedPending);

    /// <summary>
    /// Pumps until the app is idle: nothing queued, no async void handler, HTTP request or
    /// delayed dispatch outstanding beyond those of <paramref name="before"/>, and nothing new
    /// for <paramref name="quiet"/>; at most <paramref name="max"/>.
    /// </summary>
    public void Settle(Mark before, TimeSpan quiet, TimeSpan max)
    {
        var clock = Stopwatch.StartNew();
        var lastWork = TimeSpan.Zero;
        var (baseOps, baseHttp, baseDelayed) = before;
        while (true)
        {
            if (RunPending() > 0) lastWork = clock.Elapsed;
            // A long-lived operation that ends lowers the baseline, so a new one is still seen.
            baseOps = Math.Min(baseOps, AsyncVoidOps);
            baseHttp = Math.Min(baseHttp, HttpInFlight);
            baseDelayed = Math.Min(baseDelayed, DelayedPending);
            var busy = AsyncVoidOps > baseOps || HttpInFlight > baseHttp || DelayedPending > baseDelayed;
            if (!busy && clock.Elapsed - lastWork >= quiet) return;
            if (clock.Elapsed >= max) return;
            WaitForWork(TimeSpan.FromMilliseconds(20));
        }
    }

    /// <summary>Pumps until the task ends (or the time runs out); the task's awaits come back
    /// through this loop, so it must keep running meanwhile.</summary>
    public bool RunUntil(Task task, TimeSpan max)
    {
        var clock = Stopwatch.StartNew();
        while (!task.IsCompleted && clock.Elapsed < max)
        {
            RunPending();
            if (!task.IsCompleted) WaitForWork(TimeSpan.FromMilliseconds(20));
        }
        RunPending();
        return task.IsCompleted;
    }
}

/// <summary>Async continuations captured on the main thread come back to it through this.</summary>
sealed class MainLoopSynchronizationContext(MainLoop loop) : SynchronizationContext
{
    public override void Post(SendOrPostCallback d, object? state) => loop.Post(() => d(state));

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (loop.IsMainThread) { d(state); return; }
        using var done = new ManualResetEventSlim();
        Exception? error = null;
        loop.Post(() => { try { d(state); } catch (Exception ex) { error = ex; } finally { done.Set(); } });
        done.Wait();
        if (error is not null) throw error;
    }

    public override void OperationStarted() => loop.OperationStarted();
    public override void OperationCompleted() => loop.OperationCompleted();
    public override SynchronizationContext CreateCopy() => this;
}

/// <summary>The MAUI dispatcher of the main thread; other threads get none, as on a platform.</summary>
sealed class HeadlessDispatcherProvider(MainLoop loop) : IDispatcherProvider
{
    readonly HeadlessDispatcher _dispatcher = new(loop);
    public IDispatcher? GetForCurrentThread() => loop.IsMainThread ? _dispatcher : null;
}

sealed class HeadlessDispatcher(MainLoop loop) : IDispatcher
{
    public bool IsDispatchRequired => !loop.IsMainThread;

    public bool Dispatch(Action action)
    {
        loop.Post(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        loop.DelayedAdded();
        Timer? timer = null;
        timer = new Timer(_ => loop.Post(() =>
        {
            timer!.Dispose();
            loop.DelayedDone();
            action();
        }), null, delay, Timeout.InfiniteTimeSpan);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new HeadlessDispatcherTimer(loop);
}

/// <summary>A System.Threading.Timer whose ticks are posted to the main loop.</summary>
sealed class HeadlessDispatcherTimer(MainLoop loop) : IDispatcherTimer
{
    Timer? _timer;
    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning => _timer is not null;
    public event EventHandler? Tick;

    public void Start()
    {
        Stop();
        var interval = Interval <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : Interval;
        Timer? mine = null;
        mine = new Timer(_ => loop.Post(() =>
        {
            if (_timer != mine) return; // stopped or restarted meanwhile
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }), null, interval, IsRepeating ? interval : Timeout.InfiniteTimeSpan);
        _timer = mine;
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }
}

/// <summary>
/// Standard input, one line at a time, read on its own thread so the main loop keeps pumping
/// while it waits for the next command. Dialogs and the file picker take their answer from the
/// next line.
/// </summary>
sealed class InputLines
{
    readonly BlockingCollection<string?> _lines = new();
    readonly MainLoop _loop;
    public bool Echo { get; init; }

    public InputLines(MainLoop loop)
    {
        _loop = loop;
        var reader = new Thread(() =>
        {
            while (true)
            {
                string? line;
                try { line = Console.In.ReadLine(); } catch { line = null; }
                _lines.Add(line);
                _loop.Wake();
                if (line is null) return;
            }
        }) { IsBackground = true, Name = "stdin" };
        reader.Start();
    }

    bool _ended;

    /// <summary>The next command line; the main loop runs queued work while it waits. Null at
    /// the end of input.</summary>
    public string? NextCommand()
    {
        while (true)
        {
            _loop.RunPending();
            if (_ended) return null;
            if (_lines.TryTake(out var line))
            {
                if (line is null) _ended = true;
                return line;
            }
            _loop.WaitForWork(TimeSpan.FromMilliseconds(200));
        }
    }

    /// <summary>The next line as the answer to a question on screen (blocking, as a modal dialog
    /// does). Null at the end of input.</summary>
    public string? Answer()
    {
        if (_ended) return null;
        var line = _lines.Take();
        if (line is null) { _ended = true; return null; }
        if (Echo) Console.WriteLine("> " + line);
        return line;
    }
}
