/*
 * Declares immutable record types that travel as request bodies, responses, errors and change
 * events for messages, reactions, direct conversations, presence and sign-in.
 */
namespace Quorum.Contracts;

public sealed record AddReactionRequest(string Emoji);
/// <summary>
/// Pairs one page of messages with a nullable message id, so callers must handle a page that
/// carries no id.
/// </summary>
public sealed record MessageHistoryResponse(IReadOnlyList<ChatMessage> Messages, Guid? NextBeforeMessageId);
public sealed record SearchMessagesResponse(IReadOnlyList<ChatMessage> Messages);
public sealed record OpenDirectConversationRequest(Guid UserId);
public sealed record UpdatePresenceRequest(PresenceAvailability Availability, string? StatusMessage = null);
public sealed record ApiError(string Code, string Message);
public sealed record OidcProviderInfo(string DisplayName, string Authority, string ClientId);
/// <summary>
/// Thanks to the defaults, a response built with only RequiresBootstrap reports no OIDC provider
/// and local authentication enabled.
/// </summary>
public sealed record AuthStatusResponse(bool RequiresBootstrap, OidcProviderInfo? OidcProvider = null, bool LocalAuthenticationEnabled = true);
public sealed record BootstrapAdminRequest(string BootstrapCode, string DisplayName, string Email, string Password);
public sealed record LoginRequest(string Email, string Password);
/// <summary>
/// A GIF message carries its selection token and an empty body.
/// </summary>
public sealed record SendMessageRequest(string Body, string? GifSelectionToken = null, MessageKind Kind = MessageKind.Text, Guid? ReplyToMessageId = null);
public sealed record EditMessageRequest(string Body);
public sealed record MessageChangedEvent(ChatMessage Message);
