/*
 * Immutable chat message record with author, body, timestamps and optional GIF, reply, reactions,
 * mentions and files; the extras default to null, kind to Text and revision to zero.
 */
namespace Quorum.Contracts;

public sealed record ChatMessage(
    Guid Id,
    Guid RoomId,
    UserSummary Author,
    string Body,
    DateTimeOffset SentAt,
    DateTimeOffset? EditedAt,
    GifAttachment? Gif = null,
    MessageKind Kind = MessageKind.Text,
    Guid? ReplyToMessageId = null,
    string? ReplyToPreview = null,
    DateTimeOffset? DeletedAt = null,
    int Revision = 0,
    IReadOnlyList<MessageReactionSummary>? Reactions = null,
    IReadOnlyList<Guid>? MentionedUserIds = null,
    IReadOnlyList<FileAttachment>? Files = null);
