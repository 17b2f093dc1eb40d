using System.Net.Http.Headers;
using System.Text.Json;
using ProcurementMaui.Models;

namespace ProcurementMaui.Services;

/// <summary>
/// Push channel for bid batch jobs. One SSE stream per open proposal; the API sends a snapshot on
/// connect and a frame on every job transition so the UI never polls while something is running.
/// Reconnects with capped backoff while the stream is being watched.
/// </summary>
public sealed class BidJobStreamService : IDisposable
{
    private readonly ApiClient _api;
    private readonly AppSettings _settings;
    /// <summary>
    /// Infinite timeout because an SSE response stays open indefinitely; a finite timeout would
    /// abort every healthy stream. Cancellation alone ends it.
    /// </summary>
    private readonly HttpClient _sseHttp = new() { Timeout = Timeout.InfiniteTimeSpan };
    private CancellationTokenSource? _watchCts;
    private string _opportunityId = "";

    public BidJobStreamService(ApiClient api, AppSettings settings)
    {
        _api = api;
        _settings = settings;
    }

    /// <summary>Latest job state for the opportunity. Fires for snapshots and every transition.</summary>
    public event Action<BatchJobStatusDto>? Updated;

    /// <summary>
    /// Start following jobs for this opportunity; a no-op when already following it.
    /// </summary>
    public void Watch(string? opportunityId)
    {
        var id = (opportunityId ?? "").Trim();
        var current = _watchCts;
        // Re-watching the same id while the token is live keeps the current stream instead of
        // dropping and reconnecting.
        if (string.Equals(_opportunityId, id, StringComparison.Ordinal) && current is not null && !current.IsCancellationRequested)
            return;

        // Stop clears the id, so the new id is stored only after it; an empty id leaves nothing
        // running.
        Stop();
        _opportunityId = id;
        if (id.Length == 0)
            return;

        _watchCts = new CancellationTokenSource();
        // Fire-and-forget: the loop swallows its own failures and exits only through cancellation.
        _ = ListenLoopAsync(_watchCts.Token);
    }

    public void Stop()
    {
        try
        {
            _watchCts?.Cancel();
        }
        catch
        {
            /* ignore */
        }

        // Stop can run more than once; nulling after Dispose keeps a second call from touching the
        // disposed source.
        _watchCts?.Dispose();
        _watchCts = null;
        _opportunityId = "";
    }

    private async Task ListenLoopAsync(CancellationToken ct)
    {
        var delay = TimeSpan.FromSeconds(2);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await ListenOnceAsync(ct).ConfigureAwait(false);
                // A stream that ended without throwing resets the backoff, so the next failure
                // waits 2 seconds again.
                delay = TimeSpan.FromSeconds(2);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch
            {
                try
                {
                    await Task.Delay(delay, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // Backoff doubles after each wait and is capped: 2, 4, 8, 16, 30, 30 seconds.
                delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 30));
            }
        }
    }

    private async Task ListenOnceAsync(CancellationToken ct)
    {
        // A missing base URL throws like any other failure, so the loop keeps retrying with
        // backoff until settings supply one.
        var baseUrl = (_settings.ApiBaseUrl ?? "").Trim().TrimEnd('/');
        if (baseUrl.Length == 0)
            throw new InvalidOperationException("API base URL is not set.");

        var url = baseUrl + "/api/bid/jobs/stream?id=" + Uri.EscapeDataString(_opportunityId);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

        var bearer = _api.BearerToken;
        if (!string.IsNullOrWhiteSpace(bearer))
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearer);

        // ResponseHeadersRead returns once headers arrive; buffering the whole content would never
        // finish on an endless stream.
        using var response = await _sseHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);

        string? eventName = null;
        var data = new System.Text.StringBuilder();

        while (!ct.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            // End of stream counts as a failure so the loop reconnects after the backoff delay.
            if (line is null)
                throw new IOException("Bid job stream closed.");
            if (line.StartsWith(':'))
                continue; // ": ping" keepalive

            if (line.StartsWith("event:", StringComparison.Ordinal))
            {
                eventName = line["event:".Length..].Trim();
                continue;
            }
            if (line.StartsWith("data:", StringComparison.Ordinal))
            {
                // Several data lines in one frame join with newlines, as SSE specifies.
                if (data.Length > 0)
                    data.Append('\n');
                data.Append(line["data:".Length..].TrimStart());
                continue;
            }
            // A blank line with no accumulated data, and any unrecognised field such as id or
            // retry, is skipped without ending a frame.
            if (line.Length != 0 || data.Length == 0)
                continue;

            // Blank line ends one event frame.
            var evt = eventName ?? "message";
            var payload = data.ToString();
            eventName = null;
            data.Clear();

            // Frames without an event name default to "message" and are dropped; only "job" frames
            // reach subscribers.
            if (!string.Equals(evt, "job", StringComparison.OrdinalIgnoreCase))
                continue;
            BatchJobStatusDto? job;
            try
            {
                job = JsonSerializer.Deserialize<BatchJobStatusDto>(payload, JsonOptions);
            }
            catch
            {
                // A malformed payload skips only that frame; the stream stays connected.
                continue;
            }

            // Updated fires on the stream's background thread, not the UI thread.
            if (job is not null)
                Updated?.Invoke(job);
        }
    }

    public void Dispose()
    {
        Stop();
        _sseHttp.Dispose();
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };
}
