/*
 * Help topics are held in HelpTopics as a list and a lowercase-id lookup. HelpCatalog maps an app
 * location, made of a route path plus optional bid and settings section hints, to a topic id, and
 * falls back to the contents topic. It also parses the small Markdown subset the topics use into
 * HelpBlock records for display.
 */
namespace ProcurementMaui.Services;

/// <summary>
/// Blocks is expression-bodied, so the Markdown is parsed again on every access.
/// </summary>
public sealed record HelpTopic(string Id, string Title, string Markdown)
{
    /// <summary>
    /// Preformatted blocks the help view renders directly.
    /// Lines are CRLF-tolerant.
    /// </summary>
    public IReadOnlyList<HelpBlock> Blocks => HelpCatalog.Parse(Markdown);
}

/// <summary>
/// A preformatted chunk: h1, h2, h3, a bullet, or a paragraph.
/// </summary>
public sealed record HelpBlock(string Kind, string Text);

/// <summary>
/// In-app help: topics and routing.
/// </summary>
public static class HelpCatalog
{
    public const string ContentsId = "contents";
    public const string AboutId = "about";

    public static IReadOnlyList<HelpTopic> All => HelpTopics.All;

    public static HelpTopic Get(string? id)
    {
        // Blank ids mean contents, and unknown ids fall back to it, so Lookup must contain
        // "contents" or the indexer throws.
        var key = string.IsNullOrWhiteSpace(id) ? ContentsId : id.Trim().ToLowerInvariant();
        return HelpTopics.Lookup.TryGetValue(key, out var topic)
            ? topic
            : HelpTopics.Lookup[ContentsId];
    }

    /// <summary>
    /// Maps certain parameters to a concrete topic id.
    /// </summary>
    public static string Resolve(string? location, string? bidSection = null, string? settingsSection = null)
    {
        // Drops the query string, outer slashes and case: "/Bid/42?tab=docs" gives segments "bid"
        // and "42".
        var pathPart = (location ?? "").Split('?')[0].Trim().Trim('/').ToLowerInvariant();
        var segments = pathPart.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var first = segments.FirstOrDefault() ?? "";

        // Portal is checked first, so a path holding both portal-browser and bid resolves to
        // portal.
        var wantsPortal = segments.Contains("portal-browser") || first is "portal-browser" or "portal";
        if (wantsPortal)
        {
            return "portal";
        }

        // A "bid" segment anywhere in the path counts; a section hint "Docs" gives "bid-docs" when
        // that topic exists, otherwise "bid".
        if (segments.Contains("bid"))
        {
            if (!string.IsNullOrWhiteSpace(bidSection))
            {
                var sectionId = "bid-" + bidSection.Trim().ToLowerInvariant();
                if (HelpTopics.Lookup.ContainsKey(sectionId))
                {
                    return sectionId;
                }
            }

            return "bid";
        }

        // An empty path, "contents" or "help" all resolve to the contents topic.
        if (first is ContentsId or "help" or "")
        {
            return first is ContentsId or "help" or "" ? ContentsId : first;
        }

        if (first is "update" or "update-prompt")
        {
            return "update";
        }

        if (first == "settings")
        {
            return ResolveSettings(settingsSection);
        }

        // Only the first segment decides, and only when it is a known topic: "library/abc" gives
        // "library", "unknown" gives contents.
        return HelpTopics.Lookup.ContainsKey(first) ? first : ContentsId;
    }

    /// <summary>
    /// Global settings fly-out section to a per-section topic, or the settings
    /// overview. Unknown sections fall back to the overview.
    /// </summary>
    public static string ResolveSettings(string? section)
    {
        var key = NormalizeSettingsSection(section);
        // For example, "Go to: Key Vault" normalises to "azure" and gives "settings-azure" when
        // that topic exists.
        var id = string.IsNullOrEmpty(key) ? "settings" : "settings-" + key;
        return HelpTopics.Lookup.ContainsKey(id) ? id : "settings";
    }

    /// <summary>
    /// Normalises section hints to: appearance, api, azure, email, matching,
    /// fit, help. Unknown means overview.
    /// </summary>
    public static string NormalizeSettingsSection(string? section)
    {
        var text = (section ?? "").Trim();
        // The "Go to: " prefix is matched case-insensitively and removed.
        if (text.StartsWith("Go to: ", StringComparison.OrdinalIgnoreCase))
        {
            text = text["Go to: ".Length..].Trim();
        }

        var lower = text.ToLowerInvariant();

        if (lower == "appearance")
        {
            return "appearance";
        }

        if (lower is "api" or "api connection" or "api & folders")
        {
            return "api";
        }

        // Checks run in order with substring matches, so "azure email" gives azure, and any text
        // containing "fit", such as "profit", gives fit.
        if (lower.Contains("azure") || lower.Contains("key vault"))
        {
            return "azure";
        }

        if (lower.Contains("email") || lower == "credentials")
        {
            return "email";
        }

        if (lower == "matching")
        {
            return "matching";
        }

        if (lower.Contains("fit"))
        {
            return "fit";
        }

        return lower is "help" or "help & updates" ? "help" : "";
    }

    /// <summary>
    /// Small Markdown subset we author: # title, ## section, - bullets, plain text.
    /// </summary>
    public static IReadOnlyList<HelpBlock> Parse(string? markdown)
    {
        var blocks = new List<HelpBlock>();
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return blocks;
        }

        // CRLF becomes LF before splitting.
        foreach (var rawLine in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var line = rawLine.TrimEnd();
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // A heading needs a space after its hashes, so "#Title" becomes a paragraph; headings
            // keep their "**" marks because only bullets and paragraphs go through StripMarks.
            if (line.StartsWith("### ", StringComparison.Ordinal))
            {
                blocks.Add(new("h3", line[4..].Trim()));
            }
            else if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                blocks.Add(new("h2", line[3..].Trim()));
            }
            else if (line.StartsWith("# ", StringComparison.Ordinal))
            {
                blocks.Add(new("h1", line[2..].Trim()));
            }
            else if (line.StartsWith("- ", StringComparison.Ordinal))
            {
                blocks.Add(new("li", "• " + StripMarks(line[2..].Trim())));
            }
            else
            {
                blocks.Add(new("p", StripMarks(line.Trim())));
            }
        }

        return blocks;
    }

    /// <summary>
    /// Removes only double asterisks; single-asterisk emphasis is left as typed.
    /// </summary>
    static string StripMarks(string text) => text.Replace("**", "", StringComparison.Ordinal);

    /// <summary>
    /// Screen topic ids, including the per-section settings and bid ids that ResolveSettings and
    /// Resolve can return.
    /// </summary>
    public static readonly string[] ScreenIds =
    [
        "connect",
        "dashboard",
        "inbox",
        "interested",
        "all",
        "zallavo",
        "library",
        "settings",
        "settings-appearance",
        "settings-api",
        "settings-azure",
        "settings-email",
        "settings-matching",
        "settings-fit",
        "settings-help",
        "sources",
        "buyer-accounts",
        "log",
        "addons",
        "bid",
        "bid-dashboard",
        "bid-docs",
        "bid-assess",
        "bid-fit",
        "bid-working-docs",
        "bid-evaluate",
        "bid-proposal",
        "bid-assistant",
        "portal",
        "update"
    ];
}
