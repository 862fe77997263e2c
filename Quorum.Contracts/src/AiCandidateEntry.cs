namespace Quorum.Contracts;

/// <summary>
/// A candidate that has been stored, together with its review status.
/// </summary>
public sealed record AiCandidateEntry(
    Guid Id,
    Guid RoomId,
    string DecisionTitle,
    string DecisionSummary,
    IReadOnlyList<MessageEvidence> Evidence,
    double Confidence,
    string? Rationale,
    AiActionDraft Action,
    AiCandidateStatus Status,
    string Provider,
    string Model,
    DateTimeOffset CreatedAt,
    Guid RequestedByUserId,
    Guid? ReviewedByUserId,
    DateTimeOffset? ReviewedAt);
