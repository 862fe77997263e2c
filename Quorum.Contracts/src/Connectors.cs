/*
 * Defines two immutable records for connector accounts, one describing a stored account and one
 * carrying the fields submitted to save an account.
 */
namespace Quorum.Contracts;

/// <summary>
/// Unlike the save request, this record carries no password, port or security setting, and it gives
/// the owner as a user summary rather than an id.
/// </summary>
public sealed record ConnectorAccountEntry(
    Guid Id,
    string AccountId,
    string DisplayName,
    ConnectorAccountKind Kind,
    ConnectorProvider Provider,
    string Address,
    ConnectorOwnerKind OwnerKind,
    UserSummary? OwnerUser,
    ToolAuthorityPolicy Authority,
    bool IsDefault,
    bool IsEnabled,
    bool IsRuntimeAvailable,
    string Endpoint,
    string Username,
    IReadOnlyList<string> AllowedDomains,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/// <summary>
/// AllowInsecureHttp is false when omitted, and OwnerUserId and Port may be null.
/// </summary>
public sealed record SaveConnectorAccountRequest(
    string AccountId,
    string DisplayName,
    ConnectorProvider Provider,
    string Address,
    ConnectorOwnerKind OwnerKind,
    Guid? OwnerUserId,
    ToolAuthorityPolicy Authority,
    bool IsDefault,
    bool IsEnabled,
    string Endpoint,
    int? Port,
    string Security,
    string Username,
    string Password,
    IReadOnlyList<string> AllowedDomains,
    bool AllowInsecureHttp = false);
