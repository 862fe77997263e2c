/*
 * Immutable record of a quoted message: its author, body text and send time.
 */
using System;

namespace Quorum.Contracts;

public sealed record MessageEvidence(
    Guid MessageId,
    UserSummary Author,
    string Body,
    DateTimeOffset SentAt);
