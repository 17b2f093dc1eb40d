/*
 * Runs a browser sign-in by opening the site's mobile Google login page and then waiting on a
 * local HTTP listener for the redirect back. AuthenticateAsync cleans up the base URL and hands it
 * to AuthenticateLoopbackAsync. That method picks a free loopback port, starts a listener on it,
 * launches the browser with a callback address and waits up to four minutes for one request. The
 * request's query string becomes the case-insensitive dictionary returned to the caller, and the
 * browser tab gets a short HTML page saying whether sign-in finished. The listener is stopped
 * whether the wait succeeds, times out or throws.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace ProcurementMaui.Helpers;

public static class GoogleSignIn
{
    public static async Task<IReadOnlyDictionary<string, string>> AuthenticateAsync(
        string apiBaseUrl,
        CancellationToken ct = default)
    {
        // A null URL becomes empty and trailing slashes are cut, so a base ending in "/" does not
        // produce "//mobile/login/google" below.
        var baseUrl = (apiBaseUrl ?? "").Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new InvalidOperationException("Set the Telrevan site URL first.");
        }

        return await AuthenticateLoopbackAsync(baseUrl, ct);
    }

    private static async Task<IReadOnlyDictionary<string, string>> AuthenticateLoopbackAsync(
        string baseUrl,
        CancellationToken ct)
    {
        // The port comes from a probe socket that is closed before the listener binds it.
        var port = GetFreePort();
        var callbackPrefix = $"http://127.0.0.1:{port}/";

        using var listener = new HttpListener();
        listener.Prefixes.Add(callbackPrefix);
        listener.Start();

        try
        {
            // The callback is escaped as a whole so its "://" and port survive as one query value.
            // It carries a state value of this sign-in's own, which the redirect brings back.
            var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var callback = Uri.EscapeDataString(callbackPrefix + "?state=" + state);
            var url = baseUrl + "/mobile/login/google?callback=" + callback;
            await Launcher.Default.OpenAsync(url);

            // Only the first request that reaches the listener is handled; any later one is never
            // answered because the listener stops.
            var contextTask = listener.GetContextAsync();
            // Cancelling the token ends the delay task first, so cancellation surfaces as the same
            // TimeoutException rather than as an OperationCanceledException.
            var completed = await Task.WhenAny(
                contextTask,
                Task.Delay(TimeSpan.FromMinutes(4), ct));
            if (completed != contextTask)
            {
                throw new TimeoutException("Google sign-in timed out. Try again.");
            }

            var context = await contextTask;
            // A request with no query string yields an empty dictionary, which has no token and
            // gets the not-finished page.
            var result = ParseQuery(context.Request.Url?.Query ?? "");
            // A request without that state value was not sent by the site's redirect, so its token
            // is not taken and the sign-in counts as not finished.
            if (!result.TryGetValue("state", out var returned) || returned != state)
                result.Remove("token");
            // The page is chosen after the state check, so a request whose token was removed is
            // told sign-in did not finish.
            WriteClosePage(context.Response, result.ContainsKey("token"));
            return result;
        }
        finally
        {
            // Errors from Stop are swallowed so they cannot replace the returned result or the
            // exception already in flight.
            try { listener.Stop(); }
            catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Binding to port 0 lets the operating system choose an unused port, which is read back from
    /// the bound endpoint.
    /// </summary>
    private static int GetFreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// The length is set before the body is written, and closing the output stream sends the
    /// response to the browser.
    /// </summary>
    private static void WriteClosePage(HttpListenerResponse response, bool signedIn)
    {
        var html = signedIn
            ? "<html><body><p>Signed in. You can close this tab and return to Telrevan.</p><script>window.close();</script></body></html>"
            : "<html><body><p>Sign-in did not finish. You can close this tab and try again in Telrevan.</p></body></html>";
        var bytes = Encoding.UTF8.GetBytes(html);
        response.StatusCode = 200;
        response.ContentType = "text/html; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
        response.OutputStream.Close();
    }

    /// <summary>Legacy WebAuthenticator broker path; not called.</summary>
    private static async Task<IReadOnlyDictionary<string, string>> AuthenticateBrokerAsync(string baseUrl)
    {
        var options = new WebAuthenticatorOptions
        {
            Url = new Uri(baseUrl + "/mobile/login/google"),
            CallbackUrl = new Uri("procurement://auth"),
            PrefersEphemeralWebBrowserSession = true,
        };
        var props = (await WebAuthenticator.Default.AuthenticateAsync(options)).Properties;
        return props.Where(p => !string.IsNullOrWhiteSpace(p.Key))
                    .ToDictionary(p => p.Key, p => p.Value ?? "", StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Splits on "&amp;", then splits each pair on the first "=" only, so
    /// "?token=a%3Db&amp;x&amp;=y" gives token "a=b" and x "", and the empty key is dropped. A
    /// repeated key keeps its last value.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var trimmed = query.StartsWith('?') ? query[1..] : query;
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return dict;
        }

        var pairs = trimmed.Split('&', StringSplitOptions.RemoveEmptyEntries);
        foreach (var pair in pairs)
        {
            var kv = pair.Split('=', 2);
            var key = Uri.UnescapeDataString(kv[0]);
            var val = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
            if (!string.IsNullOrWhiteSpace(key))
            {
                dict[key] = val;
            }
        }

        return dict;
    }
}
