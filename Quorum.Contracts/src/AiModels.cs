using System.Text.Json;

namespace Quorum.Contracts;

/// <summary>
/// One action the AI proposes: a capability the model wants to invoke and
/// the parameters for that invocation.
/// </summary>
public sealed record AiActionDraft(
    string Title,
    string Description,
    string Capability,
    JsonElement Parameters,
    ActionRisk Risk,
    ExecutionMode ExecutionMode = ExecutionMode.RequireApproval);

/// <summary>
/// A step in an AI-proposed workflow, with intra-workflow dependencies
/// expressed by step key rather than index so reordering a proposal stays safe.
/// </summary>
public sealed record AiWorkflowStepDraft(
    string Key,
    AiActionDraft Action,
    IReadOnlyList<string> DependsOn);

/// <summary>
/// A candidate the model has proposed but that has NOT been reviewed yet.
/// Confidence and the proposed action are advisory.
/// </summary>
public sealed record AiCandidateDraft(
    string DecisionTitle,
    string DecisionSummary,
    IReadOnlyList<Guid> EvidenceMessageIds,
    double Confidence,
    string? Rationale,
    AiActionDraft Action);
