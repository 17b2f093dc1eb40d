/*
 * Builds the fit snapshot, the header score texts and the overview panel for one opportunity's
 * workspace, plus the helpers that format reasons, scores, weights, stages and sizes.
 * RebuildFitSnapshot gathers rows from the optional ai_fit_json detail, the rule relevance
 * reasons, the stored triage fields and the workspace requirements into local match and gap lists,
 * trims each to twelve, then calls RefreshHeaderScores and RefreshOverview so all three views are
 * rebuilt from the same Workspace state. The Display and Stored helpers convert between stored
 * codes and picker labels. SaveBytesAsync and OpenBytesAsync put exported bytes in front of the
 * user.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Markdig;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using ProcurementMaui.Helpers;
using ProcurementMaui.Models;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

// The single biggest screen in the app: everything about ONE opportunity.
public partial class BidWorkspaceViewModel : BaseViewModel
{
    /// <summary>
    /// Source order matters: DedupSnapshot keeps the first copy of a text and stops at twelve rows,
    /// so AI rows win over rule reasons, which win over triage and then requirements. Everything is
    /// cleared first so a null Workspace leaves an empty snapshot.
    /// </summary>
    private void RebuildFitSnapshot()
    {
        MatchItems.Clear();
        GapItems.Clear();
        AiCaveats.Clear();
        AiHonestTake = "";
        FitSnapshotMeta = "";
        FitExplainText = "";
        // Raised here so the caveat and explain sections also hide when the method returns early
        // on a null Workspace.
        OnPropertyChanged(nameof(HasAiCaveats));
        OnPropertyChanged(nameof(HasFitExplain));
        if (Workspace == null)
        {
            return;
        }

        var opp = Workspace.Opportunity;
        var matches = new List<FitSnapshotRow>();
        var gaps = new List<FitSnapshotRow>();
        // A parse error partway through keeps the rows already put in the local lists and falls
        // through to the rules section; FitSnapshotMeta then stays empty and gets the fallback
        // line near the end.
        if (opp.Details != null
            && opp.Details.TryGetValue("ai_fit_json", out var aiJson)
            && !string.IsNullOrWhiteSpace(aiJson))
        {
            try
            {
                using var doc = JsonDocument.Parse(aiJson);
                var root = doc.RootElement;
                // ReadYn yields lower-cased text, and AddDimension adds a row only for "yes" or
                // "no", so "unclear", a missing key or any other value adds nothing.
                AddDimension(matches, gaps, "Software solution", ReadYn(root, "software_solution"));
                AddDimension(matches, gaps, "Asset / EAM / CMMS", ReadYn(root, "asset_management"));
                AddDimension(matches, gaps, "Safety management", ReadYn(root, "safety_management"));
                if (root.TryGetProperty("meets", out var meets) && meets.ValueKind == JsonValueKind.Array)
                {
                    // Take(10) comes before the checks inside the loop, so skipped entries still
                    // use up the ten slots.
                    foreach (var m in meets.EnumerateArray().Take(10))
                    {
                        if (m.ValueKind != JsonValueKind.Object)
                        {
                            continue;
                        }
                        var label = m.TryGetProperty("label", out var lbl) ? lbl.GetString() : null;
                        var expl = m.TryGetProperty("explanation", out var ex) ? ex.GetString() : null;
                        var refRaw = m.TryGetProperty("id", out var mid) ? mid.GetString() : null;
                        // The label wins and the explanation is the fallback text; the explanation
                        // also rides along as the row detail. For example, {"id":"R3","label":"
                        // Fleet GPS "} gives the text "[R3] Fleet GPS".
                        var text = string.IsNullOrWhiteSpace(label) ? expl : label;
                        if (string.IsNullOrWhiteSpace(text))
                        {
                            continue;
                        }
                        var refPrefix = string.IsNullOrWhiteSpace(refRaw) ? "" : $"[{refRaw}] ";
                        matches.Add(new FitSnapshotRow("AI meet", refPrefix + text.Trim(), expl, "meet"));
                    }
                }
                if (root.TryGetProperty("gaps", out var gapEl) && gapEl.ValueKind == JsonValueKind.Array)
                {
                    // Same shape as the meets loop, but the rows go to the gap list and are marked
                    // "gap".
                    foreach (var g in gapEl.EnumerateArray().Take(10))
                    {
                        if (g.ValueKind != JsonValueKind.Object)
                        {
                            continue;
                        }
                        var label = g.TryGetProperty("label", out var lbl) ? lbl.GetString() : null;
                        var expl = g.TryGetProperty("explanation", out var ex) ? ex.GetString() : null;
                        var refRaw = g.TryGetProperty("id", out var mid) ? mid.GetString() : null;
                        var text = string.IsNullOrWhiteSpace(label) ? expl : label;
                        if (string.IsNullOrWhiteSpace(text))
                        {
                            continue;
                        }
                        var refPrefix = string.IsNullOrWhiteSpace(refRaw) ? "" : $"[{refRaw}] ";
                        gaps.Add(new FitSnapshotRow("AI gap", refPrefix + text.Trim(), expl, "gap"));
                    }
                }
                if (root.TryGetProperty("signals", out var sig) && sig.ValueKind == JsonValueKind.Array)
                {
                    // Signals are plain strings, not objects, and each non-blank one counts as a
                    // match.
                    foreach (var s in sig.EnumerateArray().Take(8))
                    {
                        var t = s.GetString();
                        if (!string.IsNullOrWhiteSpace(t))
                        {
                            matches.Add(new FitSnapshotRow("AI signal", t.Trim(), null, "meet"));
                        }
                    }
                }

                // Only a value that fits an Int32 counts, so a fit_score of 72.5 leaves the score
                // null and drops it from the meta line.
                int? score = root.TryGetProperty("fit_score", out var scEl) && scEl.TryGetInt32(out var sci)
                    ? sci
                    : null;
                var rec = root.TryGetProperty("recommendation", out var recEl) ? recEl.GetString() : null;
                var rationale = root.TryGetProperty("rationale", out var ratEl) ? ratEl.GetString() : null;
                if (!string.IsNullOrWhiteSpace(rationale))
                {
                    AiHonestTake = rationale.Trim();
                }
                // Each caveat goes to AiCaveats and also becomes a gap row, so it shows in both
                // places.
                if (root.TryGetProperty("caveats", out var cavEl) && cavEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var cEl in cavEl.EnumerateArray().Take(8))
                    {
                        var cs = cEl.GetString();
                        if (!string.IsNullOrWhiteSpace(cs))
                        {
                            var t = cs.Trim();
                            AiCaveats.Add(t);
                            gaps.Add(new FitSnapshotRow("Caveat", t, null, "gap"));
                        }
                    }
                }

                // Blank parts are dropped before joining. For example, score 72, recommendation
                // "bid", RelevanceScore 14.4 and band "high" give "AI fit 72/100 · bid (advisory)
                // · Rules 14 (high)", because the "0" format rounds 14.4 to 14.
                FitSnapshotMeta = string.Join(" · ", new[]
                {
                    score.HasValue ? $"AI fit {score}/100" : null,
                    string.IsNullOrWhiteSpace(rec) ? null : $"{rec} (advisory)",
                    opp.RelevanceScore > 0 ? $"Rules {opp.RelevanceScore:0} ({opp.RelevanceBand})" : null
                }.Where(x => !string.IsNullOrWhiteSpace(x)));
            }
            catch
            {
                // Optional blob — never block the workspace on a bad JSON row.
            }
        }

        foreach (var reason in opp.RelevanceReasons ?? new List<string>())
        {
            if (string.IsNullOrWhiteSpace(reason))
            {
                continue;
            }

            var trimmed = reason.Trim();
            // Reasons with the ai_triage: prefix are skipped here; triage comes from the Details
            // keys read below. RefreshOverview skips the same prefix.
            if (trimmed.StartsWith("ai_triage:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A reason is a gap when it starts with "unrelated_" or carries negative points in its
            // last parentheses; every other reason is a match.
            if (IsNegativeReason(trimmed))
            {
                gaps.Add(new FitSnapshotRow("Rules", FormatReason(trimmed), null, "gap"));
            }
            else
            {
                matches.Add(new FitSnapshotRow("Rules", FormatReason(trimmed), null, "meet"));
            }
        }

        if (opp.Details != null)
        {
            // A missing key leaves the out value null, and the blank checks below treat that like
            // an empty string.
            opp.Details.TryGetValue("ai_triage_recommendation", out var triage);
            opp.Details.TryGetValue("ai_triage_rationale", out var rationale);
            opp.Details.TryGetValue("ai_triage_fit_score", out var score);
            // A score alone adds no row. For example, score "40", triage "skip" and rationale "out
            // of scope" give "40/100 · skip · out of scope" as a gap; any triage other than "skip"
            // (case ignored) makes it a match.
            if (!string.IsNullOrWhiteSpace(triage) || !string.IsNullOrWhiteSpace(rationale))
            {
                var line = string.Join(" · ", new[]
                {
                    string.IsNullOrWhiteSpace(score) ? null : $"{score}/100",
                    triage,
                    rationale
                }.Where(x => !string.IsNullOrWhiteSpace(x)));
                if (!string.IsNullOrWhiteSpace(line))
                {
                    if (string.Equals(triage, "skip", StringComparison.OrdinalIgnoreCase))
                    {
                        gaps.Add(new FitSnapshotRow("Triage", line, null, "gap"));
                    }
                    else
                    {
                        matches.Add(new FitSnapshotRow("Triage", line, null, "meet"));
                    }
                }
            }
        }

        // Status is compared exactly and case-sensitively, so only "met" counts, and at most six
        // such requirements are looked at.
        foreach (var r in Workspace.Requirements.Where(x => x.Status == "met").Take(6))
        {
            if (string.IsNullOrWhiteSpace(r.RequirementText))
            {
                continue;
            }
            var pre = string.IsNullOrWhiteSpace(r.ExternalRef) ? "" : $"[{r.ExternalRef}] ";
            matches.Add(new FitSnapshotRow("Req met", pre + r.RequirementText.Trim(), null, "meet"));
        }
        // Only mandatory requirements whose status is unmet, partial, null or empty become gaps,
        // up to eight, and partial ones get a "Partial: " prefix ahead of the reference.
        foreach (var r in Workspace.Requirements
                     .Where(x => x.Status is "unmet" or "partial" or null or "")
                     .Where(x => string.Equals(x.Category, "mandatory", StringComparison.OrdinalIgnoreCase))
                     .Take(8))
        {
            if (string.IsNullOrWhiteSpace(r.RequirementText))
            {
                continue;
            }
            var pre = string.IsNullOrWhiteSpace(r.ExternalRef) ? "" : $"[{r.ExternalRef}] ";
            var kind = r.Status == "partial" ? "Partial: " : "";
            gaps.Add(new FitSnapshotRow("Req gap", kind + pre + r.RequirementText.Trim(), null, "gap"));
        }

        // Each list is deduplicated and cut to twelve rows on its own.
        foreach (var row in DedupSnapshot(matches, 12))
        {
            MatchItems.Add(row);
        }

        foreach (var row in DedupSnapshot(gaps, 12))
        {
            GapItems.Add(row);
        }

        // Raised again now that AiCaveats holds this run's caveats.
        OnPropertyChanged(nameof(HasAiCaveats));

        // Meta is still blank when there is no AI JSON, when it failed to parse, or when it had no
        // score, no recommendation and a zero rule score. "No AI fit yet" is added only when
        // HasAiFitJson is false.
        if (string.IsNullOrWhiteSpace(FitSnapshotMeta))
        {
            FitSnapshotMeta = string.Join(" · ", new[]
            {
                opp.RelevanceScore > 0 ? $"Rules {opp.RelevanceScore:0} ({opp.RelevanceBand})" : null,
                HasAiFitJson ? null : "No AI fit yet"
            }.Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        RefreshHeaderScores();
        RefreshOverview();
    }

    /// <summary>
    /// Parses ai_fit_json again independently of RebuildFitSnapshot, so the header still updates
    /// when this runs by itself. The texts use two spaces as separators.
    /// </summary>
    private void RefreshHeaderScores()
    {
        var opp = Workspace?.Opportunity;
        if (opp == null)
        {
            HeaderHeuristicText = "Rules  —";
            HeaderAiText = "AI  —";
            return;
        }

        // A score of zero or less shows the dash, and the band is appended only when it is not
        // blank.
        HeaderHeuristicText = opp.RelevanceScore > 0
            ? string.IsNullOrWhiteSpace(opp.RelevanceBand)
                ? $"Rules  {opp.RelevanceScore:0}"
                : $"Rules  {opp.RelevanceScore:0}  {opp.RelevanceBand}"
            : "Rules  —";

        var ai = "AI  —";
        if (opp.Details != null
            && opp.Details.TryGetValue("ai_fit_json", out var aiJson)
            && !string.IsNullOrWhiteSpace(aiJson))
        {
            try
            {
                using var doc = JsonDocument.Parse(aiJson);
                var root = doc.RootElement;
                int? score = root.TryGetProperty("fit_score", out var scEl) && scEl.TryGetInt32(out var sci)
                    ? sci
                    : null;
                var rec = root.TryGetProperty("recommendation", out var recEl) ? recEl.GetString() : null;
                // A recommendation without a score leaves "AI  —"; score 72 with "bid" gives "AI
                // 72  bid".
                if (score.HasValue)
                {
                    ai = string.IsNullOrWhiteSpace(rec) ? $"AI  {score}" : $"AI  {score}  {rec}";
                }
            }
            catch
            {
                // ignore bad JSON
            }
        }

        HeaderAiText = ai;
    }

    /// <summary>
    /// Reads Decision, WeightClass, SuggestedDecision, NextActionLabel, DocReportSummary and
    /// Requirements from the view model, so the lines reflect their values at the moment of the
    /// call.
    /// </summary>
    private void RefreshOverview()
    {
        var opp = Workspace?.Opportunity;
        if (opp == null)
        {
            OverviewTitle = "";
            OverviewDescription = "";
            OverviewNoticeLine = "";
            OverviewUrl = "";
            OverviewDecisionLine = "";
            OverviewDocsLine = "";
            OverviewFacts.Clear();
            OverviewReasons.Clear();
            NotifyOverviewFlags();
            return;
        }

        OverviewTitle = string.IsNullOrWhiteSpace(opp.Title) ? "Untitled notice" : opp.Title.Trim();
        OverviewDescription = (opp.Description ?? "").Trim();
        OverviewUrl = opp.Url?.Trim() ?? "";

        OverviewNoticeLine = string.Join(" · ", new[] { opp.NoticeType, opp.Category, opp.NormalizedStatus }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

        // Decision values "—" and "" are left out, and so is a WeightClass that is blank or "—".
        OverviewDecisionLine = string.Join(" · ", new[]
        {
            Decision is "—" or "" ? null : $"Decision {Decision}",
            string.IsNullOrWhiteSpace(WeightClass) || WeightClass == "—" ? null : WeightClass,
            string.IsNullOrWhiteSpace(SuggestedDecision) ? null : $"Suggested {SuggestedDecision}",
            string.IsNullOrWhiteSpace(NextActionLabel) ? null : $"Next: {NextActionLabel}"
        }.Where(s => !string.IsNullOrWhiteSpace(s)));

        // Requirements marked "met" or "na" both count as settled; for example, 3 such rows out of
        // 5 give "3/5 requirements settled", and no requirements drop the part.
        var reqTotal = Requirements.Count;
        var reqMet = Requirements.Count(r => r.Status is "met" or "na");
        OverviewDocsLine = string.Join(" · ", new[]
        {
            string.IsNullOrWhiteSpace(DocReportSummary) ? null : DocReportSummary,
            reqTotal == 0 ? null : $"{reqMet}/{reqTotal} requirements settled"
        }.Where(s => !string.IsNullOrWhiteSpace(s)));

        OverviewFacts.Clear();
        // Facts appear in this fixed order, and AddOverviewFact skips blank values, so absent
        // fields leave no empty rows.
        AddOverviewFact("Published", opp.PublishedDate);
        AddOverviewFact("Closes", opp.ClosingDate);
        AddOverviewFact("Reference", opp.ReferenceNumber);
        AddOverviewFact("Solicitation", opp.SolicitationNumber);
        AddOverviewFact("Procurement", opp.ProcurementNumber);
        AddOverviewFact("Region", opp.Region);
        AddOverviewFact("Jurisdiction", opp.Jurisdiction);
        // Name, email and phone are joined with the blank ones dropped; if all three are blank the
        // joined text is empty and no Contact fact is added.
        AddOverviewFact("Contact", string.Join(" · ", new[]
            {
                opp.ContactName,
                opp.ContactEmail,
                opp.ContactPhone
            }.Where(s => !string.IsNullOrWhiteSpace(s))));
        AddOverviewFact("UNSPSC", opp.Unspsc);
        AddOverviewFact("GSIN", opp.Gsin);

        OverviewReasons.Clear();
        // Unlike the snapshot, the overview lists reasons trimmed but not reformatted by
        // FormatReason, and it does not split them into positive and negative.
        foreach (var reason in opp.RelevanceReasons ?? new List<string>())
        {
            if (string.IsNullOrWhiteSpace(reason))
            {
                continue;
            }

            var trimmed = reason.Trim();
            if (trimmed.StartsWith("ai_triage:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            OverviewReasons.Add(trimmed);
        }

        NotifyOverviewFlags();
    }

    private void AddOverviewFact(string label, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        OverviewFacts.Add(new OverviewFact { Label = label, Value = value.Trim() });
    }

    /// <summary>
    /// Called after every overview rebuild, including the empty case, so bound visibility flags
    /// re-read their state.
    /// </summary>
    private void NotifyOverviewFlags()
    {
        OnPropertyChanged(nameof(HasOverviewDescription));
        OnPropertyChanged(nameof(HasOverviewUrl));
        OnPropertyChanged(nameof(HasOverviewAssessment));
        OnPropertyChanged(nameof(HasOverviewFacts));
        OnPropertyChanged(nameof(HasOverviewReasons));
        OnPropertyChanged(nameof(HasOverviewNotes));
    }

    /// <summary>
    /// The toolkit generates OpenOverviewUrlCommand from this method; it does nothing while
    /// HasOverviewUrl is false.
    /// </summary>
    [RelayCommand]
    private async Task OpenOverviewUrlAsync()
    {
        if (!HasOverviewUrl)
        {
            return;
        }

        await PortalBrowser.OpenAsync(
            OverviewUrl,
            Title,
            "Aggregator listing. Use What next if the buyer site is not obvious.");
    }

    [RelayCommand]
    private Task OpenBuyerPortalAsync()
    {
        // A buyer_url stored in the details is preferred; a blank or missing one falls back to the
        // listing URL, and with neither the user gets an alert.
        var url = Workspace?.Opportunity.Details is { } d
                  && d.TryGetValue("buyer_url", out var buyer)
            ? buyer
            : null;
        url = string.IsNullOrWhiteSpace(url) ? OverviewUrl : url;
        if (string.IsNullOrWhiteSpace(url))
        {
            return PageActions.AlertAsync(
                "Buyer site",
                "No listing or buyer URL is stored yet.");
        }

        return PortalBrowser.OpenAsync(
            url,
            Title,
            "Download the files from the buyer site, then use Documents → Read files to text.");
    }

    /// <summary>
    /// A null Qty or UnitCost counts as zero, so incomplete lines add nothing, and "C" formats the
    /// total in the current culture's currency.
    /// </summary>
    private void UpdatePricingTotal()
    {
        var total = Pricing.Sum(p => (p.Qty ?? 0) * (p.UnitCost ?? 0));
        PricingTotal = total.ToString("C");
    }

    /// <summary>
    /// Returns "" when the scorecard, the key or the value is missing. JsonElement strings give
    /// their text, numbers their raw JSON text, booleans "true" or "false", and objects, arrays and
    /// JSON null give "".
    /// </summary>
    private string ScoreValue(string key)
    {
        if (Workspace?.Meta.Scorecard == null)
        {
            return "";
        }

        if (!Workspace.Meta.Scorecard.TryGetValue(key, out var obj) || obj == null)
        {
            return "";
        }

        if (obj is JsonElement el)
        {
            return el.ValueKind switch
            {
                JsonValueKind.String => el.GetString() ?? "",
                JsonValueKind.Number => el.ToString(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => ""
            };
        }

        return obj.ToString() ?? "";
    }

    /// <summary>
    /// Both overloads pass the work to CollectionMerge.ByKey; this one takes the key from
    /// CollectionMerge.IdKey&lt;T&gt;(), the next takes it from the caller.
    /// </summary>
    private static void ReplaceCollection<T>(ObservableCollection<T> target, IEnumerable<T> items)
        => CollectionMerge.ByKey(target, items, CollectionMerge.IdKey<T>());

    private static void ReplaceCollection<T, TKey>(ObservableCollection<T> target, IEnumerable<T> items, Func<T, TKey> key)
        => CollectionMerge.ByKey(target, items, key);

    /// <summary>
    /// Null when there is no current application, no window, or the first window has no page.
    /// </summary>
    private static Page? GetPage() => Application.Current?.Windows.FirstOrDefault()?.Page;

    // Try the platform save dialog first; if it fails, fall back to a temp file
    // opened with the default app so the export still lands somewhere usable.
    private static async Task SaveBytesAsync(byte[] bytes, string filename, string contentType)
    {
        try
        {
            using var stream = new MemoryStream(bytes);
            // A failed or cancelled save comes back in the result; EnsureSuccess throws it here.
            (await FileSaver.Default.SaveAsync(filename, stream, CancellationToken.None)).EnsureSuccess();
        }
        catch
        {
            // A cancelled save also lands here, because EnsureSuccess throws for it, so the file
            // is then opened from the cache instead. WriteAllBytesAsync replaces any cached file
            // with the same name.
            var dest = Path.Combine(FileSystem.CacheDirectory, filename);
            await File.WriteAllBytesAsync(dest, bytes);
            await Launcher.Default.OpenAsync(new OpenFileRequest { File = new ReadOnlyFile(dest, contentType) });
        }
    }

    // Writes the bytes to the cache folder and opens them with the default app.
    private static async Task OpenBytesAsync(byte[] bytes, string filename, string contentType)
    {
        // Writing to the same cache name again replaces the earlier file before it opens.
        var dest = Path.Combine(FileSystem.CacheDirectory, filename);
        await File.WriteAllBytesAsync(dest, bytes);
        await Launcher.Default.OpenAsync(new OpenFileRequest { File = new ReadOnlyFile(dest, contentType) });
    }

    /// <summary>
    /// Counts as a zip only if it is downloaded, did not itself come out of a zip, and has "zip" in
    /// its media type or a path or title ending in ".zip".
    /// </summary>
    private static bool IsZipAttachment(BidAttachmentDto a) =>
        string.Equals(a.Status, "downloaded", StringComparison.OrdinalIgnoreCase)
        && !IsExtractedMember(a)
        && ((a.MediaType ?? "").Contains("zip", StringComparison.OrdinalIgnoreCase)
            || (a.LocalPath ?? "").EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
            || (a.Title ?? "").EndsWith(".zip", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Attachments pulled out of an archive are told apart by a SourceUrl that starts with
    /// "zipmember:".
    /// </summary>
    private static bool IsExtractedMember(BidAttachmentDto a) =>
        !string.IsNullOrWhiteSpace(a.SourceUrl) &&
        a.SourceUrl.StartsWith("zipmember:", StringComparison.OrdinalIgnoreCase);

    private static bool IsProponentSide(string? side) =>
        string.Equals(side, "proponent", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A file counts as the bidder's own when its side is "proponent" or its kind is "proposal",
    /// case ignored either way.
    /// </summary>
    private static bool IsProponentFile(BidFileDto f) =>
        IsProponentSide(f.Side) || string.Equals(f.Kind, "proposal", StringComparison.OrdinalIgnoreCase);

    private static void AddDimension(List<FitSnapshotRow> matches, List<FitSnapshotRow> gaps, string label, string yn)
    {
        // Compares exactly against the lower-cased text from ReadYn.
        if (yn == "yes")
        {
            matches.Add(new FitSnapshotRow("AI dim", $"{label}: yes — notice asks for this", null, "meet"));
        }
        else if (yn == "no")
        {
            gaps.Add(new FitSnapshotRow("AI dim", $"{label}: no — notice is outside this lane", null, "gap"));
        }
    }

    /// <summary>
    /// A missing property or a JSON null both become "unclear"; any other string is trimmed and
    /// lower-cased, so " Yes " reads as "yes".
    /// </summary>
    private static string ReadYn(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) ? (el.GetString() ?? "unclear").Trim().ToLowerInvariant() : "unclear";

    // Negative rule reasons belong with the gaps, not the matches.
    private static bool IsNegativeReason(string reason)
    {
        if (reason.ToLowerInvariant().StartsWith("unrelated_"))
        {
            return true;
        }

        // For example, "keyword_hit: fleet (+6)" gives 6 and stays a match, "penalty: retail (-4)"
        // gives -4 and becomes a gap, and a reason without a number in parentheses is never
        // negative on points.
        return TryParseReasonPoints(reason, out var points) && points < 0;
    }

    private static bool TryParseReasonPoints(string reason, out double points)
    {
        points = 0;
        // The last parentheses are used, so "scope (draft) (-3)" reads -3, and ")" before "("
        // fails the parse.
        var open = reason.LastIndexOf('(');
        var close = reason.LastIndexOf(')');
        if (open < 0 || close <= open)
        {
            return false;
        }

        // A leading plus is stripped before the invariant-culture parse, so "+6" reads as 6 and
        // "+2.5" as 2.5.
        var num = reason[(open + 1)..close].Trim().TrimStart('+');
        return double.TryParse(num, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out points);
    }

    // Rule reasons look like "scope_fit_match: ai_meet_vehicle_fleet (+6)".
    private static string FormatReason(string reason)
    {
        // A missing colon or one at the very start returns the text unchanged.
        var colon = reason.IndexOf(':');
        if (colon <= 0)
        {
            return reason;
        }

        // Underscores are replaced only in the part before the first colon, so the example above
        // becomes "scope fit match: ai_meet_vehicle_fleet (+6)".
        var head = reason[..colon].Trim().Replace('_', ' ');
        var tail = reason[(colon + 1)..].Trim();
        return $"{head}: {tail}";
    }

    /// <summary>
    /// Skipped duplicates do not count toward the limit, and the scan stops as soon as the limit is
    /// reached.
    /// </summary>
    private static List<FitSnapshotRow> DedupSnapshot(List<FitSnapshotRow> items, int limit)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var outRows = new List<FitSnapshotRow>();
        foreach (var row in items)
        {
            // Texts are duplicates when their first 160 characters match with case ignored, so two
            // long texts that differ only later count as one.
            var key = row.Text.Length > 160 ? row.Text[..160] : row.Text;
            if (!seen.Add(key))
            {
                continue;
            }

            // A 300-character text becomes its first 217 characters plus "…"; texts of 220
            // characters or fewer pass unchanged.
            var t = row.Text.Length > 220 ? row.Text[..217] + "…" : row.Text;
            outRows.Add(row with { Text = t });
            if (outRows.Count >= limit)
            {
                break;
            }
        }

        return outRows;
    }

    private static string DisplayChoice(string? raw) =>
        string.IsNullOrWhiteSpace(raw) ? "—" : raw.Trim();

    /// <summary>
    /// For example, "4.4" normalises to "4", and the first label beginning with "4 " is shown from
    /// EffortLabels for the "effort" key and from FitQualityLabels otherwise; with no such label
    /// the bare digit is shown.
    /// </summary>
    private static string DisplayScore(string key, string? raw)
    {
        var n = NormalizeScore(raw);
        if (n.Length == 0)
        {
            return "—";
        }

        var labels = key == "effort" ? EffortLabels : FitQualityLabels;
        return labels.FirstOrDefault(l => l.StartsWith(n + " ", StringComparison.Ordinal)) ?? n;
    }

    /// <summary>
    /// The first label that starts with the stored text, case ignored, is shown; with no such label
    /// the stored text is shown as is.
    /// </summary>
    private static string DisplayWeight(string? raw)
    {
        var w = (raw ?? "").Trim();
        if (w.Length == 0)
        {
            return "—";
        }

        return WeightLabels.FirstOrDefault(l => l.StartsWith(w, StringComparison.OrdinalIgnoreCase)) ?? w;
    }

    /// <summary>
    /// Turns the placeholder "—" or a blank back into null, the reverse of DisplayChoice.
    /// </summary>
    private static string? StoredChoice(string raw) =>
        string.IsNullOrWhiteSpace(raw) || raw.Trim() == "—" ? null : raw.Trim();

    private static string? StoredScore(string? raw)
    {
        var n = NormalizeScore(raw ?? "");
        return n.Length == 0 ? null : n;
    }

    private static string? StoredWeight(string? raw)
    {
        var label = (raw ?? "").Trim();
        if (label.Length == 0 || label == "—")
        {
            return null;
        }

        // Keeps only the text before the first em dash, so a label like "B — something" stores
        // "B".
        var code = label.Split('—')[0].Trim();
        return code.Length == 0 ? null : code;
    }

    /// <summary>
    /// Maps text to a digit from "1" to "5" or to "". For example, "3 — Good" gives "3", "2 - Low"
    /// splits on the spaced hyphen to give "2", "4.5" rounds away from zero to "5", and "0.4" or
    /// "6" give "".
    /// </summary>
    private static string NormalizeScore(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || raw.Trim() == "—")
        {
            return "";
        }

        raw = raw.Trim();
        var dash = raw.IndexOf('—');
        if (dash < 0)
        {
            dash = raw.IndexOf(" - ", StringComparison.Ordinal);
        }

        // A dash at position zero or a hyphen without spaces does not split, so "2-Low" fails both
        // parses and gives "".
        var head = dash > 0 ? raw[..dash].Trim() : raw;
        if (int.TryParse(head, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n) && n is >= 1 and <= 5)
        {
            return n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        if (double.TryParse(head, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d))
        {
            var rounded = (int)Math.Round(d, MidpointRounding.AwayFromZero);
            if (rounded is >= 1 and <= 5)
            {
                return rounded.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        return "";
    }

    /// <summary>
    /// Null or blank input is returned unchanged; otherwise only the first character is upper-cased
    /// and every underscore becomes a space, so "in_review" becomes "In review".
    /// </summary>
    public static string FormatStage(string? s) =>
        string.IsNullOrWhiteSpace(s) ? s! : char.ToUpperInvariant(s![0]) + s[1..].Replace('_', ' ');

    /// <summary>
    /// Keys without their own case go through FormatStage, so "price_risk" becomes "Price risk".
    /// </summary>
    public static string FormatScoreKey(string key) => key switch
    {
        "tech_match" => "Tech match",
        "past_performance" => "Past performance",
        _ => FormatStage(key)
    };

    /// <summary>
    /// For example, 1023 gives "1023 B", 1536 gives "1.5 KB", 2048 gives "2 KB" because "0.#" drops
    /// a trailing zero, and 3,670,016 gives "3.5 MB"; megabytes are the largest unit used.
    /// </summary>
    public static string FormatBytes(long n)
    {
        if (n < 1024)
        {
            return $"{n} B";
        }

        if (n < 1024 * 1024)
        {
            return $"{n / 1024.0:0.#} KB";
        }

        return $"{n / (1024.0 * 1024.0):0.#} MB";
    }
}
