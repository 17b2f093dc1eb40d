/*
 * Declares two init-only data holders for proposal work: the inputs for building a proposal pack,
 * and the paths that make up a proposal's folder tree. Members marked required must be set in the
 * object initializer.
 */
using ProcurementMaui.Models;

namespace ProcurementMaui.Services;

/// <summary>Input for building a proposal pack: a workspace snapshot plus its optional
/// pre-fetched/precomputed companions.</summary>
public sealed class ProposalPackContext
{
    /// <summary>
    /// The only required input; every companion below may be null.
    /// </summary>
    public required BidWorkspaceDto Workspace { get; init; }
    public PursuitJudgmentDto? Judgment { get; init; }
    public string? InventoryWatermark { get; init; }
    public string? OperatorFacts { get; init; }
    public ZallavoTrustOpsDto? Trust { get; init; }
    public string? FitExplain { get; init; }
}

/// <summary>The paths of a proposal's RFx folder hierarchy.</summary>
public sealed class ProposalFolderInfo
{
    /// <summary>
    /// Every path is required, so an instance cannot exist with part of the folder tree unset.
    /// </summary>
    public required string RootPath { get; init; }
    public required string ProposalPath { get; init; }
    public required string OpportunityPath { get; init; }
    public required string RfpPath { get; init; }
    public required string AddendaPath { get; init; }
    public required string RequirementsPath { get; init; }
    public required string ResponsesPath { get; init; }
    public required string FitPath { get; init; }
    public required string ProponentPath { get; init; }
    public required string ProposalDraftsPath { get; init; }
    public required string WorkingPath { get; init; }
    public required string ToolsPath { get; init; }
    public required string ExtractsPath { get; init; }
    /// <summary>
    /// FolderName and OpportunityId are also required, while Title is the only optional member.
    /// </summary>
    public required string FolderName { get; init; }
    public required string OpportunityId { get; init; }
    public string? Title { get; init; }
}
