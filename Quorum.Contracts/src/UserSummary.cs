/*
 * Immutable user profile record; if these arguments are omitted, Availability defaults to Online
 * and StatusMessage to null.
 */
using System;

namespace Quorum.Contracts;

public sealed record UserSummary(
    Guid Id,
    string Email,
    string DisplayName,
    string Initials,
    Guid? WorkspaceId,
    PresenceAvailability Availability = PresenceAvailability.Online,
    string? StatusMessage = null);
