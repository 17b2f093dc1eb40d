/*
 * Holds in-memory session state shared across the app. This includes auth and status text, seven
 * sets of opportunity ids grouped by review status, and a persisted hide-reviewed toggle. A server
 * flags response either replaces every set at once or moves a single id. Local status changes go
 * through ApplyFlagChange or ApplyBulkStatus, which strip an id from all seven sets before
 * re-adding it. The flag methods raise Changed once they have touched the sets, so listeners can
 * refresh. PublishReview raises ReviewChanged with an optional row snapshot before Changed, and
 * DocJobChanged fires only through NotifyDocJob.
 */
using ProcurementMaui.Models;

namespace ProcurementMaui.Services;

public sealed class AppSession
{
    /// <summary>
    /// General refresh signal raised by Notify; the plain property setters below do not raise it,
    /// so callers that set Status or Activity must call Notify themselves.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Raised only from PublishReview, always just before Changed, and it carries the id, raw
    /// status string and optional snapshot without touching the id sets.
    /// </summary>
    public event Action<ReviewChange>? ReviewChanged;

    /// <summary>
    /// Starts true, so a fresh session is treated as needing authentication until something clears
    /// it.
    /// </summary>
    public bool AuthNeeded { get; set; } = true;
    public string Status { get; set; } = "";
    public string Activity { get; set; } = "";
    /// <summary>
    /// The seven id sets use ordinal comparison, so ids differing only in case are distinct;
    /// ApplyFlags swaps in new instances, so a reference taken earlier keeps the old contents.
    /// </summary>
    public HashSet<string> InterestedIds { get; private set; } = new(StringComparer.Ordinal);
    public HashSet<string> NotInterestedIds { get; private set; } = new(StringComparer.Ordinal);
    public HashSet<string> FlaggedIds { get; private set; } = new(StringComparer.Ordinal);
    public HashSet<string> BidIds { get; private set; } = new(StringComparer.Ordinal);
    public HashSet<string> MissedIds { get; private set; } = new(StringComparer.Ordinal);
    public HashSet<string> NoFitIds { get; private set; } = new(StringComparer.Ordinal);
    public HashSet<string> NotApplicableIds { get; private set; } = new(StringComparer.Ordinal);
    public bool AuthIsDefault { get; set; }
    public bool AutoConnectAttempted { get; set; }

    /// <summary>
    /// Persisted rather than held in memory: true only when the stored value is exactly "1", and a
    /// missing key reads as "" and so as false.
    /// </summary>
    public bool HideReviewed =>
        Microsoft.Maui.Storage.Preferences.Default.Get("hide_reviewed", "") == "1";

    public void SetHideReviewed(bool value)
    {
        // Clearing removes the key instead of storing "0", which leaves HideReviewed reading the
        // default empty string.
        if (value)
            Microsoft.Maui.Storage.Preferences.Default.Set("hide_reviewed", "1");
        else if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("hide_reviewed"))
            Microsoft.Maui.Storage.Preferences.Default.Remove("hide_reviewed");
        Notify();
    }
    /// <summary>
    /// Separate from Changed, so document-job listeners are not woken by every flag update.
    /// </summary>
    public event Action? DocJobChanged;

    public void NotifyDocJob() => DocJobChanged?.Invoke();

    /// <summary>
    /// Handles two shapes of response: a non-blank OpportunityId means a single-id change,
    /// otherwise the lists are a full snapshot of every status.
    /// </summary>
    public void ApplyFlags(FlagsResponseDto flags)
    {
        if (!string.IsNullOrWhiteSpace(flags.OpportunityId))
        {
            ApplyFlagChange(flags.OpportunityId, flags.Status);
            // Returning here skips the wholesale replacement, so the lists in a single-id response
            // are ignored.
            return;
        }

        // A null list becomes an empty set, so any status the server omits is cleared rather than
        // kept from the previous state.
        InterestedIds = new HashSet<string>(flags.InterestedIds ?? new List<string>(), StringComparer.Ordinal);
        NotInterestedIds = new HashSet<string>(flags.NotInterestedIds ?? new List<string>(), StringComparer.Ordinal);
        FlaggedIds = new HashSet<string>(flags.FlaggedIds ?? new List<string>(), StringComparer.Ordinal);
        BidIds = new HashSet<string>(flags.BidIds ?? new List<string>(), StringComparer.Ordinal);
        MissedIds = new HashSet<string>(flags.MissedIds ?? new List<string>(), StringComparer.Ordinal);
        NoFitIds = new HashSet<string>(flags.NoFitIds ?? new List<string>(), StringComparer.Ordinal);
        NotApplicableIds = new HashSet<string>(flags.NotApplicableIds ?? new List<string>(), StringComparer.Ordinal);
        Notify();
    }

    /// <summary>
    /// Moves one id to the status given; blank ids are ignored without raising Changed.
    /// </summary>
    public void ApplyFlagChange(string opportunityId, string? status)
    {
        if (string.IsNullOrWhiteSpace(opportunityId))
            return;

        // Removing from every set first keeps the id in a single status set at a time (FlaggedIds
        // aside), and a null or unknown status leaves it in none.
        InterestedIds.Remove(opportunityId);
        NotInterestedIds.Remove(opportunityId);
        FlaggedIds.Remove(opportunityId);
        BidIds.Remove(opportunityId);
        MissedIds.Remove(opportunityId);
        NoFitIds.Remove(opportunityId);
        NotApplicableIds.Remove(opportunityId);

        // Status is trimmed and lower-cased before matching, for example " Interested " becomes
        // "interested" and the id goes into both InterestedIds and FlaggedIds.
        switch ((status ?? "").Trim().ToLowerInvariant())
        {
            case "interested":
                // Interested is the only status that also adds to FlaggedIds, so FlaggedIds
                // includes every id marked interested this way.
                InterestedIds.Add(opportunityId);
                FlaggedIds.Add(opportunityId);
                break;
            case "not_interested":
                NotInterestedIds.Add(opportunityId);
                break;
            case "bid":
                BidIds.Add(opportunityId);
                break;
            case "missed":
                MissedIds.Add(opportunityId);
                break;
            case "no_fit":
                NoFitIds.Add(opportunityId);
                break;
            case "not_applicable":
                NotApplicableIds.Add(opportunityId);
                break;
        }

        Notify();
    }

    /// <summary>
    /// Same per-id logic as ApplyFlagChange applied to many ids, but Changed is raised at most once
    /// for the whole batch.
    /// </summary>
    public void ApplyBulkStatus(IEnumerable<string> opportunityIds, string status)
    {
        var changed = false;
        foreach (var opportunityId in opportunityIds)
        {
            if (string.IsNullOrWhiteSpace(opportunityId))
                continue;
            // Set for any non-blank id, even when the status is unknown and the id only ends up
            // removed from every set.
            changed = true;
            InterestedIds.Remove(opportunityId);
            NotInterestedIds.Remove(opportunityId);
            FlaggedIds.Remove(opportunityId);
            BidIds.Remove(opportunityId);
            MissedIds.Remove(opportunityId);
            NoFitIds.Remove(opportunityId);
            NotApplicableIds.Remove(opportunityId);

            switch ((status ?? "").Trim().ToLowerInvariant())
            {
                case "interested":
                    InterestedIds.Add(opportunityId);
                    FlaggedIds.Add(opportunityId);
                    break;
                case "not_interested":
                    NotInterestedIds.Add(opportunityId);
                    break;
                case "bid":
                    BidIds.Add(opportunityId);
                    break;
                case "missed":
                    MissedIds.Add(opportunityId);
                    break;
                case "no_fit":
                    NoFitIds.Add(opportunityId);
                    break;
                case "not_applicable":
                    NotApplicableIds.Add(opportunityId);
                    break;
            }
        }
        // An empty sequence, or one holding only blank ids, raises nothing.
        if (changed)
            Notify();
    }

    /// <summary>
    /// Only announces a review; the id sets stay as they are, so callers wanting the sets updated
    /// also need ApplyFlagChange.
    /// </summary>
    public void PublishReview(string opportunityId, string status, OpportunityRowSnapshot? snapshot = null)
    {
        ReviewChanged?.Invoke(new ReviewChange(opportunityId, status, snapshot));
        Notify();
    }

    public void Notify() => Changed?.Invoke();
}

public sealed record ReviewChange(
    string OpportunityId,
    string Status,
    OpportunityRowSnapshot? Snapshot = null);

/// <summary>
/// Plain copy of an opportunity row's display fields, passed along with ReviewChange so listeners
/// can render the row without a lookup.
/// </summary>
public sealed class OpportunityRowSnapshot
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Url { get; set; }
    public string? Organization { get; set; }
    public string? SourceName { get; set; }
    public string? NoticeType { get; set; }
    public string? PublishedDate { get; set; }
    public string? ClosingDate { get; set; }
    public string? Description { get; set; }
    public double RelevanceScore { get; set; }
    public string? RelevanceBand { get; set; }
    public int? AiScore { get; set; }
    public string? AiRecommendation { get; set; }
}
