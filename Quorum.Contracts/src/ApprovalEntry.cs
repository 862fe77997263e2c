/*
 * Immutable record of one user's verdict on an action, with an optional comment; the converter
 * writes verdicts to JSON as names, not numbers.
 */
using System;
using System.Text.Json.Serialization;

namespace Quorum.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter<ApprovalVerdict>))]
public enum ApprovalVerdict
{
    Approve,
    ApproveOnceOut,
    Reject,
    RequestChanges,
}

public sealed record ApprovalEntry(
    Guid Id,
    Guid ActionId,
    UserSummary User,
    ApprovalVerdict Verdict,
    string? Comment,
    DateTimeOffset CreatedAt);
