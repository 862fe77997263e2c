/*
 * Immutable records describing a room summary and a member with their role.
 */
namespace Quorum.Contracts;

/// <summary>
/// Omitted optional values mean a public channel with zero unread, null participants and no delete
/// or member-management rights.
/// </summary>
public sealed record RoomSummary(Guid Id, Guid WorkspaceId, string Name, string Topic, DateTimeOffset CreatedAt, bool CanDelete = false, RoomKind Kind = RoomKind.Channel, IReadOnlyList<UserSummary>? Participants = null, int UnreadCount = 0, bool IsPrivate = false, bool CanManageMembers = false);

public sealed record RoomMemberEntry(UserSummary User, RoomMemberRole Role);
