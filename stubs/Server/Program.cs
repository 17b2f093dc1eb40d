// Stand-in for the procurement back end that Keryx talks to (the real server can't be had here).
// An ASP.NET Core minimal API answering every path src/Services/ApiClient.cs calls, plus sign-in,
// the release and bid-job event streams and the installer download. State is in memory, seeded
// from data/seed.json (or --data FILE); JSON is snake_case both ways; errors are {"detail": …}.
// Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080
// Options: --data FILE (seed), --token VALUE (a Bearer token accepted without sign-in, for tests),
// --release-version X.Y.Z (the version the release record announces),
// --release-sha256 HEX (a hash the record announces instead of the file's, to see the app refuse it).
using System.Text.Json;
using System.Text.Json.Nodes;
using ProcurementServer;

ServerApp.Build(args).Run();

namespace ProcurementServer
{
    /// <summary>Builds the app; tests start it in-process on http://127.0.0.1:0 and read app.Urls.</summary>
    public static class ServerApp
    {
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            // These options come from the command line only, so a stray environment variable named
            // TOKEN or DATA can't open the API or swap the seed.
            var options = new ConfigurationBuilder().AddCommandLine(args).Build();
            var data = options["data"] ?? Path.Combine(AppContext.BaseDirectory, "data", "seed.json");
            var store = new Store(Path.GetFullPath(data), options["release-version"]);
            if (options["token"] is { Length: > 0 } token) store.Tokens.Add(token);
            if (options["release-sha256"] is { Length: > 0 } sha)
            {
                // Two nodes: a JSON node can sit in one place only.
                store.Release.Record["sha256"] = sha;
                store.Release.Record["windows"]!["sha256"] = sha;
            }
            builder.Services.AddSingleton(store);
            builder.Services.ConfigureHttpJsonOptions(o =>
            {
                o.SerializerOptions.PropertyNamingPolicy = Store.Json.PropertyNamingPolicy;
                o.SerializerOptions.PropertyNameCaseInsensitive = true;
                o.SerializerOptions.DefaultIgnoreCondition = Store.Json.DefaultIgnoreCondition;
                o.SerializerOptions.Encoder = Store.Json.Encoder;
            });

            var app = builder.Build();
            app.Use(async (ctx, next) =>
            {
                var path = ctx.Request.Path.Value ?? "";
                try
                {
                    // The release info and its stream are public (the app checks before sign-in);
                    // every other /api call needs the token that sign-in handed out.
                    if (path.StartsWith("/api/") && !path.StartsWith("/api/desktop/release"))
                    {
                        var auth = ctx.Request.Headers.Authorization.ToString();
                        bool known;
                        lock (store.Tokens) known = auth.StartsWith("Bearer ") && store.Tokens.Contains(auth[7..].Trim());
                        if (!known)
                            throw new ApiError(401, "Sign in again");
                    }
                    // Streams and downloads stay open or run long, so only they skip the gate
                    // that serialises every other request against the in-memory state.
                    if (path.EndsWith("/stream") || path.StartsWith("/download/"))
                    {
                        await next();
                        return;
                    }
                    await store.Gate.WaitAsync(ctx.RequestAborted);
                    try { await next(); }
                    finally { store.Gate.Release(); }
                }
                catch (ApiError e) when (!ctx.Response.HasStarted)
                {
                    ctx.Response.StatusCode = e.Status;
                    await ctx.Response.WriteAsJsonAsync(new { detail = e.Message });
                }
                catch (JsonException e) when (!ctx.Response.HasStarted)
                {
                    ctx.Response.StatusCode = 400;
                    await ctx.Response.WriteAsJsonAsync(new { detail = "Invalid JSON: " + e.Message });
                }
                catch (Exception e) when (!ctx.Response.HasStarted && e is not OperationCanceledException)
                {
                    ctx.Response.StatusCode = 500;
                    await ctx.Response.WriteAsJsonAsync(new { detail = e.Message });
                }
            });

            Opportunities.Map(app, store);
            Documents.Map(app, store);
            BidEndpoints.Map(app, store);
            Requirements.Map(app, store);
            Sources.Map(app, store);
            SettingsEndpoints.Map(app, store);
            Misc.Map(app, store);
            Streams.Map(app, store);
            return app;
        }
    }

    /// <summary>Thrown by handlers; the middleware answers with the status and {"detail": message}.</summary>
    public sealed class ApiError(int status, string message) : Exception(message)
    {
        public int Status { get; } = status;
    }

    /// <summary>Reading request bodies and queries without binding: every body is a partial JSON object.</summary>
    public static class Http
    {
        public static async Task<JsonObject> Body(this HttpRequest r)
        {
            using var reader = new StreamReader(r.Body);
            var text = await reader.ReadToEndAsync();
            return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? new JsonObject();
        }

        public static string? Str(this JsonObject b, string key) =>
            b[key] is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()) : null;

        public static bool Bool(this JsonObject b, string key, bool fallback) =>
            b[key] is JsonValue v && v.TryGetValue<bool>(out var x) ? x : fallback;

        public static double? Num(this JsonObject b, string key) =>
            b[key] is JsonValue v && v.TryGetValue<double>(out var x) ? x : double.TryParse(b.Str(key), out var p) ? p : null;

        public static string? Q(this HttpRequest r, string key) => r.Query[key].FirstOrDefault() is { Length: > 0 } v ? v : null;

        public static bool QBool(this HttpRequest r, string key, bool fallback) => bool.TryParse(r.Q(key), out var b) ? b : fallback;

        public static int QInt(this HttpRequest r, string key, int fallback) => int.TryParse(r.Q(key), out var i) ? i : fallback;

        public static IResult Json(object value) => Results.Json(value, Store.Json);

        public static IResult File(byte[] bytes, string contentType, string name) => Results.File(bytes, contentType, name);

        /// <summary>Copies the body's fields onto a row (a partial update); id and opportunity_id stay.</summary>
        public static T Merge<T>(T row, JsonObject body)
        {
            var node = JsonSerializer.SerializeToNode(row, Store.Json)!.AsObject();
            foreach (var (key, value) in body)
                if (key is not ("id" or "opportunity_id")) node[key] = value?.DeepClone();
            return node.Deserialize<T>(Store.Json)!;
        }
    }
}
