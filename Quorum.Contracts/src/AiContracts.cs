/*
 * Immutable request and response records for the AI features: observer status, room observation
 * candidates, question and instruction exchanges that yield chat messages, decisions and actions,
 * and a connection status.
 */
namespace Quorum.Contracts;

/// <summary>
/// The automatic-observation and mailbox fields default to false or zero, so callers may supply
/// only the first three.
/// </summary>
public sealed record AiObserverStatusResponse(
    bool IsConfigured,
    string DisplayName,
    string Model,
    bool AutomaticObservationEnabled = false,
    int AutomaticObservationIdleSeconds = 0,
    int AutomaticObservationMinimumMessages = 0,
    bool MailboxMonitoringEnabled = false,
    int MailboxMonitoringPollSeconds = 0);

public sealed record ObserveRoomResponse(IReadOnlyList<AiCandidateEntry> Candidates, DateTimeOffset ObservedAt);
public sealed record AskAiRequest(string Question);
public sealed record AskAiResponse(string Question, ChatMessage RequestMessage, ChatMessage ReplyMessage);
public sealed record ExecuteAiRequest(string Instruction);

/// <summary>
/// Actions is optional and stays null when omitted, next to the required single Action.
/// </summary>
public sealed record ExecuteAiResponse(
    string Instruction,
    ChatMessage RequestMessage,
    ChatMessage ReplyMessage,
    DecisionEntry Decision,
    ActionEntry Action,
    IReadOnlyList<ActionEntry>? Actions = null);

public sealed record StageAiWorkflowResponse(
    DecisionEntry Decision,
    IReadOnlyList<ActionEntry> Actions);

public sealed record McpStatusResponse(bool IsConnected, string Message);
