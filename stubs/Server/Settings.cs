// Part of the stand-in for the procurement back end (see Program.cs): the settings endpoints.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ProcurementServer;

/// <summary>Settings: the public view (secrets only as has_* flags), partial saves, secret clearing, tests, the relevance profile and mail senders.</summary>
public static class SettingsEndpoints
{
    static readonly string[] Derived = ["relevance_profile", "relevance_learned_terms", "relevance_learned_at"];

    public static void Map(WebApplication app, Store s)
    {
        app.MapGet("/api/settings", () => Http.Json(Public(s)));

        app.MapPatch("/api/settings", async (HttpRequest r) =>
        {
            var changed = new List<string>();
            foreach (var (key, value) in await r.Body())
            {
                if (Store.SecretKeys.Contains(key))
                {
                    // A blank secret means "unchanged"; clearing has its own call.
                    if (value is JsonValue v && v.TryGetValue<string>(out var secret) && secret.Trim().Length > 0) { s.Secrets[key] = secret.Trim(); changed.Add(key); }
                    continue;
                }
                if (!s.Settings.ContainsKey(key) || Derived.Contains(key)) throw new ApiError(400, $"Unknown setting \"{key}\".");
                var old = s.Settings[key];
                s.Settings[key] = old is JsonValue o && o.GetValueKind() == JsonValueKind.Number && value is JsonValue n && n.TryGetValue<string>(out var text)
                    ? (double.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : throw new ApiError(400, $"{key} must be a number."))
                    : value?.DeepClone();
                changed.Add(key);
            }
            s.Write("settings", "Saved " + (changed.Count == 0 ? "nothing" : string.Join(", ", changed)));
            return Http.Json(Public(s));
        });

        app.MapDelete("/api/settings/secrets/{key}", (string key) =>
        {
            if (!Store.SecretKeys.Contains(key)) throw new ApiError(404, $"No secret \"{key}\".");
            s.Secrets.Remove(key);
            s.Write("settings", $"Cleared {key}");
            return Http.Json(Public(s));
        });

        app.MapPost("/api/settings/test/{target}", (string target) =>
        {
            (bool Ok, string Message) result = target switch
            {
                "gmail" => s.CredentialsConfigured("gmail") ? (true, $"Address and app password stored for {s.Setting("gmail_address")}.") : (false, "Save the Gmail address and app password first."),
                "key_vault" => Uri.TryCreate(s.Setting("azure_key_vault_url"), UriKind.Absolute, out var kv) && kv.Scheme == "https"
                    ? (true, $"Key Vault {kv.Host} is set.") : (false, "Set an https:// Key Vault URL first."),
                "azure_ai" => s.AzureConfigured ? (true, $"Endpoint {s.Setting("azure_ai_endpoint")}, deployment {s.Setting("azure_ai_deployment")}: key stored.") : (false, "Save the Azure AI endpoint and primary key first."),
                "nbon" or "bids" or "ontario" or "sap_bn" => Portal(s, target switch { "bids" => "bidsandtenders", "ontario" => "ontario_tenders", var t => t }),
                _ => throw new ApiError(400, $"Unknown test target \"{target}\"."),
            };
            s.Write("settings", $"Test {target}: {(result.Ok ? "ok" : "failed")}");
            return Http.Json(new { ok = result.Ok, message = result.Message });
        });

        app.MapPut("/api/settings/relevance-profile", async (HttpRequest r) =>
        {
            var profile = await r.Body();
            if (profile["bands"] is not JsonArray { Count: > 0 }) throw new ApiError(400, "The profile needs at least one band.");
            s.Settings["relevance_profile"] = profile;
            Scoring.RescoreAll(s);
            s.Write("settings", $"Relevance profile saved; {s.Opps.Count} notice(s) rescored");
            return Http.Json(Public(s));
        });

        app.MapPost("/api/settings/relevance-profile/reset", async (HttpRequest r) =>
        {
            s.Settings["relevance_profile"] = s.Seed["settings"]!["relevance_profile"]!.DeepClone();
            var rescored = 0;
            if ((await r.Body()).Bool("rescore", true)) { Scoring.RescoreAll(s); rescored = s.Opps.Count; }
            var result = Public(s);
            result["profile"] = s.Settings["relevance_profile"]!.DeepClone();
            result["rescored"] = rescored;
            return Http.Json(result);
        });

        app.MapPost("/api/settings/senders", async (HttpRequest r) =>
        {
            var sender = ((await r.Body()).Str("sender") ?? "").Trim().ToLowerInvariant();
            if (!sender.Contains('@') && !sender.Contains('.')) throw new ApiError(400, "Give a mail address or a domain.");
            var list = Senders(s);
            if (!list.Contains(sender)) list.Add(sender);
            s.Settings["procurement_senders"] = new JsonArray(list.Select(x => (JsonNode)x).ToArray());
            return Http.Json(new { ok = true, senders = list, sender });
        });
    }

    static List<string> Senders(Store s) => s.Settings["procurement_senders"]?.AsArray().Select(x => (string)x!).ToList() ?? [];

    static (bool, string) Portal(Store s, string prefix) => s.CredentialsConfigured(prefix)
        ? (true, $"Login stored for {s.Setting(prefix + "_username")}.")
        : (false, "Save the username and password first.");

    public static JsonObject Public(Store s)
    {
        var view = s.Settings.DeepClone().AsObject();
        foreach (var key in Store.SecretKeys) view["has_" + key] = s.Has(key);
        view["secret_backend"] = s.Setting("azure_key_vault_url").Length > 0 ? "key-vault" : "env-only";
        view["relevance_learned_term_count"] = view["relevance_learned_terms"]?.AsArray().Count ?? 0;
        view["portal_accounts"] = new JsonArray(s.Sources.Where(x => x.CredentialSetting is { } c && c != "gmail").Select(x => (JsonNode)new JsonObject
        {
            ["id"] = x.CredentialSetting, ["name"] = x.Name, ["username"] = s.Setting(x.CredentialSetting + "_username"),
            ["has_password"] = s.Has(x.CredentialSetting + "_password"), ["credentials_configured"] = s.CredentialsConfigured(x.CredentialSetting!),
            ["official_url"] = x.OfficialUrl, ["login_url"] = x.LoginUrl, ["register_url"] = x.RegisterUrl,
        }).ToArray());
        return view;
    }
}
