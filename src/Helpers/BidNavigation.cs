namespace ProcurementMaui.Helpers;

// Opens a bid by id without passing the full opportunity object in the navigation
// query; the section picks the part of the detail page to show.
public static class BidNavigation
{
    public static Task OpenAsync(string opportunityId, string section = "overview")
    {
        // A blank id does nothing and returns a completed task.
        if (string.IsNullOrWhiteSpace(opportunityId)) return Task.CompletedTask;
        // Escaping stops an id containing & or = from splitting the query.
        var route = "bid?id=" + Uri.EscapeDataString(opportunityId)
            + "&section=" + Uri.EscapeDataString(section);
        return Shell.Current.GoToAsync(route);
    }
}
