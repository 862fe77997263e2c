/*
 * Defines immutable data contracts for automations: a trigger, MCP tool steps, a save request, the
 * stored entry and a run record. SaveAutomationRequest carries only caller-editable fields, while
 * AutomationEntry adds identity, owner, run state and timestamps.
 */
namespace Quorum.Contracts;

public sealed record AutomationTrigger(
    AutomationTriggerKind Kind,
    int? IntervalSeconds = null,
    string? CronExpression = null,
    DateTimeOffset? RunAt = null);

/// <summary>
/// Parameters stay an unparsed JsonElement, so this contract does not fix the argument shape of any
/// tool.
/// </summary>
public sealed record McpAutomationStep(
    string ToolName,
    System.Text.Json.JsonElement Parameters);

/// <summary>
/// Enabled defaults to true, so a request that omits it saves an active automation.
/// </summary>
public sealed record SaveAutomationRequest(
    string Name,
    AutomationKind Kind,
    AutomationTrigger Trigger,
    bool Enabled = true,
    string? ReminderText = null,
    IReadOnlyList<McpAutomationStep>? McpActions = null);

public sealed record AutomationEntry(
    Guid Id,
    Guid OwnerUserId,
    string Name,
    AutomationKind Kind,
    AutomationTrigger Trigger,
    bool Enabled,
    string? ReminderText,
    IReadOnlyList<McpAutomationStep>? McpActions,
    DateTimeOffset? LastRunAt,
    DateTimeOffset? NextRunAt,
    string? LastError,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/// <summary>
/// Error is set when the run failed, Result when it succeeded; FinishedAt is null while it runs.
/// </summary>
public sealed record AutomationRunEntry(
    Guid Id,
    Guid AutomationId,
    AutomationRunStatus Status,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    bool IsManual,
    int Attempt,
    string? Error,
    string? Result);
