namespace Quorum.Contracts;

/// <summary>
/// A work account the signed-in user connected through the provider's own authorization page.
/// </summary>
public sealed record WorkAccountEntry(
    Guid Id,
    WorkAccountProvider Provider,
    string Email,
    string DisplayName,
    WorkAccountService Services,
    WorkAccountStatus Status,
    ToolAuthorityPolicy Authority,
    DateTimeOffset? ConnectedAt,
    string? LastError);

public sealed record BeginWorkAccountConnectionRequest(ToolAuthorityPolicy Authority);

/// <summary>
/// The desktop opens AuthorizationUrl in the browser and waits for the account that
/// ConnectionToken names to appear as connected.
/// </summary>
public sealed record WorkAccountAuthorizationResponse(Uri AuthorizationUrl, string ConnectionToken, DateTimeOffset ExpiresAt);
