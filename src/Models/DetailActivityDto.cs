/*
 * Snapshot of detail-fetch activity: whether it runs, phase, pending and done counts, batch size,
 * delay and cooldown in seconds, last error and current item. Most fields are nullable, so a
 * missing value stays distinct from zero or false.
 */
namespace ProcurementMaui.Models;

public sealed class DetailActivityDto
{
    public bool? Running { get; set; }
    public bool InProgress { get; set; }
    public string? Phase { get; set; }
    public int? Pending { get; set; }
    public int? Done { get; set; }
    public int? BatchSize { get; set; }
    public double? DelayMaxS { get; set; }
    public double? CooldownForS { get; set; }
    public string? LastError { get; set; }
    public CurrentDetailDto? Current { get; set; }
    public string? PublishedFrom { get; set; }
    public int? EffectiveWindowDays { get; set; }
}

public sealed class CurrentDetailDto
{
    public string? Title { get; set; }
}

public sealed class PublishedRangeDto
{
    public string? Min { get; set; }
    public string? Max { get; set; }
}
