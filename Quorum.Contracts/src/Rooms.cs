/*
 * Room kinds and member roles; Channel and Owner are each their enum's default value, 0.
 */
namespace Quorum.Contracts;

public enum RoomKind { Channel, Direct }
public enum RoomMemberRole { Owner, Member }
