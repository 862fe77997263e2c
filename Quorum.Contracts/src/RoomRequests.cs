namespace Quorum.Contracts;

/// <summary>
/// MemberUserIds matters only for a private room; a public room is open to the whole workspace.
/// </summary>
public sealed record CreateRoomRequest(string Name, string Topic, bool IsPrivate, IReadOnlyList<Guid>? MemberUserIds);
public sealed record UpdateRoomRequest(string Name, string Topic, bool IsPrivate);
public sealed record UpdateRoomMembersRequest(IReadOnlyList<Guid> MemberUserIds);
public sealed record UpdateRoomTopicRequest(string Topic);
public sealed record MarkRoomReadRequest(Guid? ThroughMessageId);
public sealed record RoomReadState(Guid RoomId, Guid? LastReadMessageId, int UnreadCount);
public sealed record RoomLedgerResponse(
    IReadOnlyList<DecisionEntry> Decisions,
    IReadOnlyList<ActionEntry> Actions,
    IReadOnlyList<AiCandidateEntry> Candidates);
public sealed record LedgerChangedEvent(Guid RoomId);
