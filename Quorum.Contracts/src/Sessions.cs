namespace Quorum.Contracts;

public sealed record AuthSessionResponse(string AccessToken, UserSummary User, bool IsAdmin);
public sealed record RegisterWithInvitationRequest(string InvitationCode, string DisplayName, string Email, string Password);
public sealed record CreateInvitationRequest(int ExpiresInHours);
public sealed record InvitationResponse(string Code, DateTimeOffset ExpiresAt);

/// <summary>
/// Everything the desktop loads after sign-in; Rooms is the only room list the client gets.
/// </summary>
public sealed record BootstrapResponse(UserSummary CurrentUser, string WorkspaceName, bool IsAdmin, IReadOnlyList<RoomSummary> Rooms);
public sealed record PresenceSnapshot(IReadOnlyList<UserSummary> Users);
