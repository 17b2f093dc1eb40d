using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using ProcurementMaui.Models;

namespace ProcurementMaui.Helpers;

/// <summary>
/// Builds a paste-board prompt for Cursor (evaluate RFP requirements vs this repo)
/// and applies the pasted reply back onto requirement drafts.
/// </summary>
public static class CursorRequirementPrompt
{
    /// <summary>
    /// One parsed reply line. Ref is the label with markdown decoration removed, and Code is always
    /// Y, C, N, D or P. Reason holds every cell after the third, rejoined.
    /// </summary>
    public sealed record EvalRow(string Ref, string Code, string PortalComment, string Reason);

    public static string Build(
        string opportunityId,
        string title,
        string organization,
        IEnumerable<BidRequirementDto> requirements)
    {
        // Only rows that are not finalized and have non-blank text are listed, so the printed
        // count and the numbering cover exactly what the reply can refer to.
        var open = requirements
            .Where(r => !r.Finalized && !string.IsNullOrWhiteSpace(r.RequirementText))
            .ToList();

        var sb = new StringBuilder();
        sb.AppendLine("I am in Cursor with the Zallavo / Tenders codebase open.");
        sb.AppendLine("Evaluate the remaining RFP requirements below against what Zallavo actually is — use the product catalog, operator facts, and the code.");
        sb.AppendLine();
        sb.AppendLine("For each item, decide:");
        sb.AppendLine("- Y — fully met in product / standard configuration");
        sb.AppendLine("- C — met with configuration, customization, or phased delivery");
        sb.AppendLine("- N — not met today");
        sb.AppendLine("- D — cannot judge yet / needs clarification");
        sb.AppendLine();
        sb.AppendLine("Also give a short buyer-facing portal comment (one line) and a one-line internal reason that cites a capability id or code path when you claim Y or C.");
        sb.AppendLine("Be conservative. Do not invent capabilities that are not in this repo.");
        sb.AppendLine();
        sb.AppendLine($"Opportunity: {NullDash(title)}");
        sb.AppendLine($"Organization: {NullDash(organization)}");
        sb.AppendLine($"Id: {NullDash(opportunityId)}");
        sb.AppendLine($"Remaining to respond: {open.Count}");
        sb.AppendLine();

        // With nothing open, the prompt ends here and leaves out the reply-format instructions.
        if (open.Count == 0)
        {
            sb.AppendLine("There are no open requirements left.");
            return sb.ToString();
        }

        var i = 0;
        foreach (var r in open)
        {
            i++;
            // Rows without an external ref are labelled "#Id". StripDecor drops the leading '#'
            // and RowKeys yields the bare Id for such rows, so a reply quoting "#42" still matches
            // row 42.
            var refLabel = string.IsNullOrWhiteSpace(r.ExternalRef)
                ? $"#{r.Id}"
                : r.ExternalRef.Trim();

            sb.AppendLine($"### {i}. {refLabel}");
            if (!string.IsNullOrWhiteSpace(r.Priority) || !string.IsNullOrWhiteSpace(r.Category))
            {
                // Priority wins over Category when both are set; a blank Priority counts as unset.
                sb.AppendLine($"Priority: {NullDash(string.IsNullOrWhiteSpace(r.Priority) ? r.Category : r.Priority)}");
            }

            // Joins only the non-blank parts. For example, TableCode "T3" with a blank Module
            // gives "T3", and if both are blank the result is empty and no line is written.
            var scope = string.Join(" / ", new[] { r.TableCode, r.Module }.Where(s => !string.IsNullOrWhiteSpace(s)));
            if (scope.Length > 0)
            {
                sb.AppendLine($"Table/module: {scope}");
            }

            if (!string.IsNullOrWhiteSpace(r.PageRef))
            {
                sb.AppendLine($"Source: {r.PageRef.Trim()}");
            }

            sb.AppendLine();
            sb.AppendLine(r.RequirementText.Trim());
            sb.AppendLine();

            if (!string.IsNullOrWhiteSpace(r.SourceExcerpt))
            {
                sb.AppendLine("RFP excerpt:");
                sb.AppendLine(r.SourceExcerpt.Trim());
                sb.AppendLine();
            }

            // Earlier draft values are joined with middle dots and marked as hints, so the reply
            // can ignore them.
            var hints = new List<string>();
            if (!string.IsNullOrWhiteSpace(r.DraftCode))
            {
                hints.Add("draft=" + r.DraftCode);
            }

            if (!string.IsNullOrWhiteSpace(r.AiMatch))
            {
                hints.Add("ai_match=" + r.AiMatch);
            }

            if (!string.IsNullOrWhiteSpace(r.AiMatchReason))
            {
                hints.Add(r.AiMatchReason.Trim());
            }

            if (hints.Count > 0)
            {
                sb.AppendLine("Existing draft (hint only, not final): " + string.Join(" · ", hints));
                sb.AppendLine();
            }
        }

        // This layout must stay in step with Parse, which reads the first cell as the ref, the
        // second as the code, the third as the comment, and everything after that as the reason.
        sb.AppendLine("Reply as a compact list, one line per item:");
        sb.AppendLine("ref | Y/C/N/D | portal comment | reason");
        sb.AppendLine();
        sb.AppendLine("I will paste that list back into Tenders with Apply Cursor reply.");
        return sb.ToString();
    }

    /// <summary>
    /// Prompt for the feature database check: the rows settled or drafted as gaps (N) or partial
    /// (P), so Cursor can say whether the product already has the capability under another name.
    /// Uses the same reply format as Build, so Apply Cursor reply reads the answer.
    /// </summary>
    public static string BuildFeatureDb(
        string opportunityId,
        string title,
        string organization,
        IEnumerable<BidRequirementDto> requirements)
    {
        // A row counts as a gap when Status is "unmet" or "partial", or when its code is N, P or
        // No. The code is FinalCode, falling back to DraftCode only if FinalCode is null. Unlike
        // Build, finalized rows are included.
        var gaps = requirements
            .Where(r => !string.IsNullOrWhiteSpace(r.RequirementText)
                        && (r.Status is "unmet" or "partial"
                            || (r.FinalCode ?? r.DraftCode) is "N" or "P" or "No"))
            .ToList();

        var sb = new StringBuilder();
        sb.AppendLine("I am in Cursor with the Zallavo / Tenders codebase open.");
        sb.AppendLine("The requirements below came out as gaps or partial for this bid. For each one, check the feature database (FeatureBank / product catalog) and the code:");
        sb.AppendLine("- if the capability exists, give its capability id and where it lives;");
        sb.AppendLine("- if it is only partly there, say what is missing;");
        sb.AppendLine("- if it is not there, say so. Do not invent capabilities.");
        sb.AppendLine();
        sb.AppendLine($"Opportunity: {NullDash(title)}");
        sb.AppendLine($"Organization: {NullDash(organization)}");
        sb.AppendLine($"Id: {NullDash(opportunityId)}");
        sb.AppendLine($"Rows to check: {gaps.Count}");
        sb.AppendLine();

        foreach (var r in gaps)
        {
            var refLabel = string.IsNullOrWhiteSpace(r.ExternalRef) ? $"#{r.Id}" : r.ExternalRef.Trim();
            sb.AppendLine($"### {refLabel} ({NullDash(r.Status)})");
            // The null-forgiving operator relies on the filter above, which drops rows whose
            // RequirementText is blank.
            sb.AppendLine(r.RequirementText!.Trim());
            if (!string.IsNullOrWhiteSpace(r.CapabilityIds))
                sb.AppendLine("Capability ids so far: " + r.CapabilityIds.Trim());
            sb.AppendLine();
        }

        sb.AppendLine("Reply as a compact list, one line per item:");
        // Uses the same four columns as Build, so Parse and ApplyDraft handle this reply
        // unchanged.
        sb.AppendLine("ref | Y/C/N/D | portal comment | reason with capability id");
        return sb.ToString();
    }

    /// <summary>
    /// Returns an empty list for null or blank input. Otherwise it works in two passes: first
    /// rejoin wrapped lines into logical lines, then split each logical line into cells.
    /// </summary>
    public static IReadOnlyList<EvalRow> Parse(string? text)
    {
        var rows = new List<EvalRow>();
        if (string.IsNullOrWhiteSpace(text))
        {
            return rows;
        }

        // Chat UIs often hard-wrap a long "reason" onto the next line. Re-join those continuation lines.
        var cleaned = text.Replace("\r\n", "\n").Replace('\r', '\n');
        var logical = new List<string>();
        foreach (var raw in cleaned.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            // A line without a pipe is appended to the previous line only when that line has one.
            // For example, "4.1 | Y | Supported | see" followed by "exports module" becomes a
            // single line. Pipe-less lines that come before any table line stay separate and are
            // dropped in the second pass.
            if (logical.Count > 0 && !line.Contains('|', StringComparison.Ordinal)
                && logical[logical.Count - 1].Contains('|', StringComparison.Ordinal))
            {
                logical[logical.Count - 1] = logical[logical.Count - 1] + " " + line;
                continue;
            }

            logical.Add(line);
        }

        foreach (var raw in logical)
        {
            var line = raw.Trim();
            if (line.Length == 0 || !line.Contains('|'))
            {
                continue;
            }

            // Markdown table rows such as "| 4.1 | Y | ok |" lose their outer pipes so the ref
            // lands in cells[0]. A line with only a leading pipe keeps an empty first cell and is
            // skipped below.
            if (line.StartsWith('|') && line.EndsWith('|'))
            {
                line = line.Trim('|').Trim();
            }

            var cells = line.Split('|', StringSplitOptions.TrimEntries);
            if (cells.Length < 3)
            {
                continue;
            }

            var reference = StripDecor(cells[0]);
            var code = NormalizeCode(cells[1]);
            // This also drops markdown separator rows: in "---|---|---", the code cell normalizes
            // to an empty string.
            if (reference.Length == 0 || code.Length == 0)
            {
                continue;
            }

            // Skips a header line echoed back from the prompt, whose ref cell reads "ref",
            // "reference" or "id".
            if (LooksLikeHeader(reference, code))
            {
                continue;
            }

            var comment = StripDecor(cells[2]);
            // Cells past the third are rejoined with " | ", so a reason that contains pipes
            // survives intact. With exactly three cells, Reason is empty.
            var reason = cells.Length > 3 ? string.Join(" | ", cells.Skip(3)).Trim() : "";
            rows.Add(new EvalRow(reference, code, comment, reason));
        }

        return rows;
    }

    /// <summary>
    /// Picks the open row that best matches the model's ref, or null if not confident.
    /// </summary>
    public static BidRequirementDto? FindRow(IEnumerable<BidRequirementDto> requirements, EvalRow eval)
    {
        // Finalized rows are never candidates and a row needs a positive score. The highest score
        // wins, but if two or more rows share the top score the result is null. For example,
        // scores 95, 70 and 95 leave tieCount at 2, so nothing is returned.
        BidRequirementDto? best = null;
        var bestScore = 0;
        var tieCount = 0;

        foreach (var row in requirements)
        {
            if (row.Finalized)
            {
                continue;
            }

            var score = MatchScore(row, eval.Ref);
            if (score <= 0)
            {
                continue;
            }

            if (score > bestScore)
            {
                best = row;
                bestScore = score;
                tieCount = 1;
                continue;
            }

            if (score == bestScore)
            {
                tieCount++;
            }
        }

        return tieCount == 1 ? best : null;
    }

    /// <summary>
    /// DraftCode is always overwritten. The comment and reason replace existing values only when
    /// the reply gave non-blank text, and capability ids found in the reason are merged into the
    /// existing list rather than replacing it.
    /// </summary>
    public static void ApplyDraft(BidRequirementDto row, EvalRow eval)
    {
        row.DraftCode = eval.Code;

        if (!string.IsNullOrWhiteSpace(eval.PortalComment))
        {
            row.DraftComment = eval.PortalComment.Trim();
        }

        if (!string.IsNullOrWhiteSpace(eval.Reason))
        {
            row.AiMatchReason = eval.Reason.Trim();
        }

        var caps = ExtractCapabilityIds(eval.Reason);
        if (caps.Count > 0)
        {
            row.CapabilityIds = MergeCapabilityIds(row.CapabilityIds, caps);
        }
    }

    // ------------------------------------------------------------------
    // Matching helpers
    // ------------------------------------------------------------------

    internal static int MatchScore(BidRequirementDto row, string evalRef)
    {
        // Scores are 100 for an exact normalized match on any key, 95 when compact forms match,
        // and 70 when one side is the other followed by a space and more words. Failing those,
        // word tokens can give 80 or 50. A score of 0 means no match.
        var target = NormalizeRef(evalRef);
        if (target.Length == 0)
        {
            return 0;
        }

        var keys = RowKeys(row).ToList();
        var targetCompact = CompactRef(evalRef);
        var best = 0;
        foreach (var key in keys)
        {
            var candidate = NormalizeRef(key);
            var compact = CompactRef(key);
            if (candidate.Length > 0 && candidate == target)
            {
                return 100;
            }

            if (targetCompact.Length > 0 && compact.Length > 0 && targetCompact == compact)
            {
                best = Math.Max(best, 95);
            }

            // For example, key "4.1" and ref "4.1 exports" normalize to "4.1" and "4.1 exports",
            // which scores 70.
            if (candidate.Length > 0 && (candidate.StartsWith(target + " ", StringComparison.Ordinal)
                 || target.StartsWith(candidate + " ", StringComparison.Ordinal)))
            {
                best = Math.Max(best, 70);
            }
        }

        // Extra tokens are the words left after a leading number, longer than two characters and
        // not "the", "and" or "for". If every token appears in the row's combined lowercase ref,
        // table, module and text, the ref can be accepted without a key match.
        var extra = ExtraTokens(evalRef);
        if (extra.Count == 0)
        {
            return best;
        }

        var hayWide = $"{row.ExternalRef} {row.TableCode} {row.Module} {row.RequirementText}".ToLowerInvariant();
        if (!extra.All(t => hayWide.Contains(t, StringComparison.Ordinal)))
        {
            return best;
        }

        var prefix = NumberPrefix(evalRef);
        var prefixCompact = CompactRef(prefix);
        var tableCompact = CompactRef(row.TableCode ?? "");
        var extractorRef = NormalizeRef(row.ExternalRef ?? "");

        // Scores 80 when the ref's number prefix also lines up with the row's external ref, or
        // when the prefix starts with the row's table code; otherwise the score is 50. For
        // example, ref "9.2 Audit logging" against a row with ExternalRef "9.2.1" whose text
        // contains "audit" and "logging" scores 80.
        if (prefix.Length > 0
            && (extractorRef.StartsWith(NormalizeRef(prefix), StringComparison.Ordinal)
                || CompactRef(row.ExternalRef ?? "").StartsWith(prefixCompact, StringComparison.Ordinal)
                || (tableCompact.Length > 0 && prefixCompact.StartsWith(tableCompact, StringComparison.Ordinal))))
        {
            return Math.Max(best, 80);
        }

        return Math.Max(best, 50);
    }

    /// <summary>
    /// All labels that might identify this requirement the way Cursor will write them.
    /// </summary>
    private static IEnumerable<string> RowKeys(BidRequirementDto row)
    {
        // The external ref, or the Id when the ref is blank, comes first. Combined keys such as
        // "table.ref", "table (ref)", "table ref" and "module ref" are produced only when the ref
        // is non-blank.
        var xref = (row.ExternalRef ?? "").Trim();
        var table = (row.TableCode ?? "").Trim();
        var module = (row.Module ?? "").Trim();

        if (xref.Length > 0)
        {
            yield return xref;
        }
        else
        {
            // Build labels a row without a ref "#Id", so the reply names it by its id.
            yield return row.Id.ToString();
        }

        if (table.Length > 0)
        {
            yield return table;
        }

        if (table.Length > 0 && xref.Length > 0)
        {
            yield return table + "." + xref;
            yield return table + " (" + xref + ")";
            yield return table + " " + xref;
        }

        if (module.Length > 0 && xref.Length > 0)
        {
            yield return module + " " + xref;
        }
    }

    internal static List<string> ExtractCapabilityIds(string? reason)
    {
        var found = new List<string>();
        if (string.IsNullOrWhiteSpace(reason))
        {
            return found;
        }

        // Capability ids are dotted uppercase tokens with at least two segments of two or more
        // characters, for example "INV.EXPORT_CSV". Single words and lowercase text do not match.
        // Each id is kept once, in first-seen order.
        foreach (Match m in Regex.Matches(reason, @"\b[A-Z][A-Z0-9]+(?:\.[A-Z][A-Z0-9_]+)+\b"))
        {
            if (!found.Contains(m.Value, StringComparer.Ordinal))
            {
                found.Add(m.Value);
            }
        }

        return found;
    }

    private static string MergeCapabilityIds(string? existing, IReadOnlyList<string> added)
    {
        // Existing ids may be separated by commas, semicolons, spaces or newlines, and the result
        // is rewritten with ", " separators. The check ignores case, so an existing "inv.export"
        // blocks "INV.EXPORT".
        var set = (existing ?? "")
            .Split([',', ';', ' ', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();

        foreach (var id in added)
        {
            if (!set.Contains(id, StringComparer.OrdinalIgnoreCase))
            {
                set.Add(id);
            }
        }

        return string.Join(", ", set);
    }

    private static bool LooksLikeHeader(string reference, string code)
    {
        // Spaces are removed and the text is lowercased, so "Ref", "REF" and "Re f" all count as a
        // header.
        var a = reference.Replace(" ", "", StringComparison.Ordinal).ToLowerInvariant();
        if (a == "ref" || a == "reference" || a == "id")
        {
            return true;
        }

        return code.Equals("Y/C/N/D", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeCode(string raw)
    {
        // Single letters pass as they are, including P, which the Build prompt does not offer.
        // Anything starting with YES maps to Y and anything starting with NO maps to N. Everything
        // else, such as "PARTIAL", becomes empty, which makes Parse drop the line.
        var value = StripDecor(raw).ToUpperInvariant();
        if (value is "Y" or "C" or "N" or "D" or "P")
        {
            return value;
        }

        if (value.StartsWith("YES", StringComparison.Ordinal))
        {
            return "Y";
        }

        if (value.StartsWith("NO", StringComparison.Ordinal))
        {
            return "N";
        }

        return "";
    }

    private static string StripDecor(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        // Removes markdown emphasis, code and link characters anywhere in the text, then leading
        // '#', '.' and spaces. For example, "**#4.1**" gives "4.1", and "TABLE_A" gives "TABLEA".
        // Both sides of every comparison pass through here, so the result stays consistent.
        var sb = new StringBuilder(value.Length);
        foreach (var ch in value.Trim())
        {
            if (ch is '*' or '[' or ']' or '_' or '`')
            {
                continue;
            }

            sb.Append(ch);
        }

        return sb.ToString().Trim().TrimStart('#', '.', ' ');
    }

    private static string NormalizeRef(string value)
    {
        var v = StripDecor(value);
        v = Regex.Replace(v, @"\((\d+)\)", ".$1");
        v = Regex.Replace(v, @"\s+", " ");
        return v.Trim().ToLowerInvariant();
    }

    /// <summary>Strips spaces, parens, punctuation — 9.2.3(5) and 9.2.3 (5) and 9.2.3.5 all compare equal.</summary>
    private static string CompactRef(string value)
    {
        var v = StripDecor(value);
        v = Regex.Replace(v, @"\((\d+)\)", ".$1");
        var sb = new StringBuilder(v.Length);
        // Keeps only letters, digits and dots, so hyphens, slashes and spaces all vanish: "A-1"
        // and "A 1" both become "a1".
        foreach (var ch in v.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch) || ch == '.')
            {
                sb.Append(ch);
            }
        }

        return sb.ToString();
    }

    private static string NumberPrefix(string value)
    {
        var v = StripDecor(value);
        // Captures a leading dotted number with an optional parenthesized part, so "9.2.3 (5)
        // Audit trail" gives "9.2.3 (5)". A ref that starts with a letter gives an empty prefix,
        // which rules out the 80 score.
        var m = Regex.Match(v, @"^\d+(?:\.\d+)*(?:\s*\(\d+\))?");
        return m.Success ? m.Value : "";
    }

    private static List<string> ExtraTokens(string value)
    {
        var n = NormalizeRef(value);
        // Only a leading dotted number is removed. Parentheses have already become dots, so
        // "9.2.3(5) audit log" yields the tokens "audit" and "log".
        n = Regex.Replace(n, @"^\d+(?:\.\d+)*\s*", "");
        return n.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(t => t.Length > 2 && t != "the" && t != "and" && t != "for")
            .ToList();
    }

    /// <summary>
    /// A blank value prints as an em dash, so each header line in the prompt is still written.
    /// </summary>
    private static string NullDash(string? value)
        => string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();
}
