/*
 * Immutable records carry requests to propose an action, record an approval verdict or an
 * execution receipt, and the audit event entries that are read back; free-form payloads are kept
 * as JsonElement.
 */
using System;
using System.Text.Json;

namespace Quorum.Contracts;

public sealed record CreateActionRequest(
    string Title,
    string Description,
    string Capability,
    JsonElement Parameters,
    ActionRisk Risk,
    ExecutionMode RequestedExecutionMode);

public sealed record RecordApprovalRequest(
    ApprovalVerdict Verdict,
    string? Comment);

public sealed record RecordReceiptRequest(
    ReceiptOutcome Outcome,
    string Summary,
    string? ExternalReference,
    JsonElement Details);

/// <summary>
/// ActorUserId is nullable, so an entry can have no user id.
/// </summary>
public sealed record AuditEventEntry(
    Guid Id,
    Guid RoomId,
    string EventType,
    string SubjectType,
    Guid SubjectId,
    ActorKind ActorKind,
    Guid? ActorUserId,
    JsonElement Data,
    DateTimeOffset CreatedAt);
