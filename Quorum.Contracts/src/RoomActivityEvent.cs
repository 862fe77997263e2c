/*
 * Immutable room activity notice naming the message, author and a preview text.
 */
namespace Quorum.Contracts;

public sealed record RoomActivityEvent(
    Guid RoomId,
    Guid MessageId,
    Guid AuthorUserId,
    string AuthorDisplayName,
    string Preview,
    DateTimeOffset SentAt);
