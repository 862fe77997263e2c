/*
 * Immutable record of how an action ran: its outcome, a summary, an optional external reference
 * and free-form details.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quorum.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter<ReceiptOutcome>))]
public enum ReceiptOutcome
{
    Success,
    Failure,
    Partial,
    Cancelled,
}

/// <summary>
/// Details is a JsonElement, so it can hold JSON of any shape without a fixed type.
/// </summary>
public sealed record ExecutionReceipt(
    Guid Id,
    Guid ActionId,
    ReceiptOutcome Outcome,
    string Summary,
    string? ExternalReference,
    JsonElement Details,
    ActorSummary RecordedBy,
    DateTimeOffset CreatedAt);
