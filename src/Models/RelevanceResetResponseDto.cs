/*
 * Settings response after a relevance reset, adding the profile and rescore count.
 */
namespace ProcurementMaui.Models;

public sealed class RelevanceResetResponseDto : SettingsPublicDto
{
    public ScoringProfileDto? Profile { get; set; }
    public int Rescored { get; set; }
}
