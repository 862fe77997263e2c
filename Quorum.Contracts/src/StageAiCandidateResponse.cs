/*
 * Returns a DecisionEntry and its ActionEntry together as one immutable record.
 */
namespace Quorum.Contracts;

public sealed record StageAiCandidateResponse(DecisionEntry Decision, ActionEntry Action);
