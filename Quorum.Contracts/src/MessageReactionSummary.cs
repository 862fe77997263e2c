/*
 * Per-emoji reaction count, flagging whether the current user reacted.
 */
namespace Quorum.Contracts;

public sealed record MessageReactionSummary(string Emoji, int Count, bool ReactedByCurrentUser);
