/*
 * Immutable metadata for one uploaded file, including byte size and SHA-256 string.
 */
namespace Quorum.Contracts;

public sealed record FileAttachment(
    Guid Id,
    string FileName,
    string ContentType,
    long Size,
    string Sha256,
    DateTimeOffset UploadedAt);
