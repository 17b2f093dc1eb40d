/*
 * Positional record holding four strings; two instances are equal when all four strings match.
 */
namespace ProcurementMaui.ViewModels;

public sealed record DashCloseRow(string Id, string Title, string When, string Organization);
