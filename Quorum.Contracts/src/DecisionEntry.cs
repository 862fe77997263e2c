/*
 * Immutable record of a room decision with its status, creator and the quoted messages offered as
 * evidence for it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Quorum.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter<DecisionStatus>))]
public enum DecisionStatus
{
    Candidate,
    Adopted,
    Rejected,
    Superseded,
}

/// <summary>
/// SupersedesDecisionId, when set, holds another decision's Id; Status is written to JSON as its
/// name.
/// </summary>
public sealed record DecisionEntry(
    Guid Id,
    Guid RoomId,
    string Title,
    string Summary,
    DecisionStatus Status,
    ActorSummary CreatedBy,
    DateTimeOffset CreatedAt,
    Guid? SupersedesDecisionId,
    IReadOnlyList<MessageEvidence> Evidence);
