// Part of the stand-in for the procurement back end (see Program.cs): sign-in, event streams, installer download.
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace ProcurementServer;

/// <summary>Background jobs: each step waits a moment, then runs under the store's gate and reports.</summary>
public static class Jobs
{
    public static void Run(Store s, IEnumerable<string> steps, Action<string, string> report, Func<string> done, Action<string>? failed = null)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                using var e = steps.GetEnumerator();
                while (true)
                {
                    await Task.Delay(300);
                    await s.Gate.WaitAsync();
                    try
                    {
                        if (!e.MoveNext()) { done(); return; }
                        report("running", e.Current);
                    }
                    finally { s.Gate.Release(); }
                }
            }
            catch (Exception ex)
            {
                await s.Gate.WaitAsync();
                try { s.Write("error", ex.Message); failed?.Invoke(ex.Message); }
                finally { s.Gate.Release(); }
            }
        });
    }

    /// <summary>A bid job: every transition goes to the bid's stream and to /api/activity (jobs.bid_action).</summary>
    public static void RunBid(Store s, string oppId, string label, IEnumerable<string> steps, Func<string> done)
    {
        void Publish(JobStatus st) { s.BidJobs[oppId] = s.Jobs["bid_action"] = st; s.Hub.Publish(oppId, st); }
        Publish(new JobStatus(oppId, true, true, "on the server", "queued", label));
        s.Write("job", label);
        Run(s, steps,
            (phase, message) => Publish(new JobStatus(oppId, true, true, "on the server", phase, message)),
            () => { var m = done(); s.Write("job", m); Publish(new JobStatus(oppId, false, false, null, "done", m)); return m; },
            error => Publish(new JobStatus(oppId, false, false, null, "error", error)));
    }
}

/// <summary>Subscribers of the bid job stream, per opportunity id.</summary>
public sealed class JobHub
{
    private readonly Dictionary<string, List<Channel<JobStatus>>> _subs = new();

    public Channel<JobStatus> Subscribe(string id)
    {
        var ch = Channel.CreateUnbounded<JobStatus>();
        lock (_subs) (_subs.TryGetValue(id, out var l) ? l : _subs[id] = new()).Add(ch);
        return ch;
    }

    public void Unsubscribe(string id, Channel<JobStatus> ch)
    {
        lock (_subs) if (_subs.TryGetValue(id, out var l)) l.Remove(ch);
    }

    public void Publish(string id, JobStatus status)
    {
        lock (_subs)
            foreach (var ch in _subs.TryGetValue(id, out var l) ? l : [])
                ch.Writer.TryWrite(status);
    }
}

/// <summary>Sign-in, the two event streams, the installer download and its page.</summary>
public static class Streams
{
    static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(15);

    public static void Map(WebApplication app, Store s)
    {
        // The Connect page's reachability probe.
        app.MapMethods("/", ["HEAD"], () => Results.Ok());

        // The browser lands here; the token goes back to the app's loopback callback.
        app.MapGet("/mobile/login/google", (HttpRequest r) =>
        {
            var callback = r.Q("callback");
            if (callback is null || !Uri.TryCreate(callback, UriKind.Absolute, out _)) throw new ApiError(400, "callback must be an absolute address.");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            lock (s.Tokens) s.Tokens.Add(token);
            s.Write("auth", $"Signed in {s.User}");
            return Results.Redirect(callback + (callback.Contains('?') ? "&" : "?") + "token=" + token);
        });

        app.MapGet("/api/desktop/release", () => Http.Json(s.Release.Record));

        app.MapGet("/api/desktop/release/stream", async (HttpContext ctx) =>
        {
            Sse(ctx);
            await Send(ctx, "release", s.Release.Record.ToJsonString(Store.Json));
            try
            {
                while (!ctx.RequestAborted.IsCancellationRequested)
                {
                    await Task.Delay(KeepAlive, ctx.RequestAborted);
                    await Comment(ctx, "keepalive");
                }
            }
            catch (OperationCanceledException) { }
        });

        app.MapGet("/api/bid/jobs/stream", async (HttpContext ctx) =>
        {
            var id = ctx.Request.Q("id") ?? "";
            var ch = s.Hub.Subscribe(id);
            try
            {
                JobStatus snapshot;
                await s.Gate.WaitAsync(ctx.RequestAborted);
                try { snapshot = s.BidJobs.GetValueOrDefault(id) ?? new JobStatus(id, false, false, null, "idle", null); }
                finally { s.Gate.Release(); }
                Sse(ctx);
                await Send(ctx, "job", JsonSerializer.Serialize(snapshot, Store.Json));
                while (!ctx.RequestAborted.IsCancellationRequested)
                {
                    using var wait = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
                    wait.CancelAfter(KeepAlive);
                    try
                    {
                        var next = await ch.Reader.ReadAsync(wait.Token);
                        await Send(ctx, "job", JsonSerializer.Serialize(next, Store.Json));
                    }
                    catch (OperationCanceledException) when (!ctx.RequestAborted.IsCancellationRequested)
                    {
                        await Comment(ctx, "ping");
                    }
                }
            }
            catch (OperationCanceledException) { }
            finally { s.Hub.Unsubscribe(id, ch); }
        });

        app.MapGet("/download/procurement-setup.exe", () =>
            Results.File(s.Release.Bytes, "application/vnd.microsoft.portable-executable", (string?)s.Release.Record["filename"] ?? "ProcurementSetup.exe"));

        app.MapGet("/install", () => Results.Content(
            $"<!doctype html><html><body><h1>Keryx {s.Release.Version}</h1><p><a href=\"/download/procurement-setup.exe\">Download the Windows installer</a> " +
            $"({s.Release.Bytes.Length / 1024} KB, SHA-256 {s.Release.Record["sha256"]})</p></body></html>", "text/html"));
    }

    static void Sse(HttpContext ctx)
    {
        ctx.Response.ContentType = "text/event-stream";
        ctx.Response.Headers.CacheControl = "no-cache";
    }

    static async Task Send(HttpContext ctx, string evt, string json)
    {
        await ctx.Response.WriteAsync($"event: {evt}\ndata: {json}\n\n", ctx.RequestAborted);
        await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
    }

    static async Task Comment(HttpContext ctx, string text)
    {
        await ctx.Response.WriteAsync($": {text}\n\n", ctx.RequestAborted);
        await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
    }
}
