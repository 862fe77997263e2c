/*
 * Records announcing a room's deletion or topic change, identified by room id.
 */
namespace Quorum.Contracts;

public sealed record RoomDeletedEvent(Guid RoomId);

public sealed record RoomTopicChangedEvent(Guid RoomId, string Topic);
