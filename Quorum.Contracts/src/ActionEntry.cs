using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quorum.Contracts;

/// <summary>
/// Written by member name, so the risk reads the same in JSON and in a proposal's text.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ActionRisk>))]
public enum ActionRisk
{
    Low,
    Medium,
    High,
}

/// <summary>
/// Status is plain text set by the server (for example "AwaitingApproval", "Approved", "Rejected");
/// Receipt stays null until the action has run. WorkflowStepKey and DependsOn follow
/// AiWorkflowStepDraft and are null for an action proposed on its own.
/// </summary>
public sealed record ActionEntry(
    Guid Id,
    Guid RoomId,
    Guid DecisionId,
    string Title,
    string Description,
    string Capability,
    JsonElement Parameters,
    ActionRisk Risk,
    ExecutionMode ExecutionMode,
    string Status,
    int RequiredApprovals,
    ActorSummary CreatedBy,
    DateTimeOffset CreatedAt,
    IReadOnlyList<ApprovalEntry> Approvals,
    ExecutionReceipt? Receipt,
    string? WorkflowStepKey = null,
    IReadOnlyList<string>? DependsOn = null);
