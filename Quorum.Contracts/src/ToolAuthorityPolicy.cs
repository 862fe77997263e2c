namespace Quorum.Contracts;

/// <summary>
/// What the AI may do through one mail or calendar account. Domains travel as the comma-separated
/// text the settings form edits; AutomaticRecipientDomains is empty for connector accounts.
/// </summary>
public sealed record ToolAuthorityPolicy(
    ToolAuthorityMode ReadMail,
    ToolAuthorityMode SendInternalMail,
    ToolAuthorityMode SendExternalMail,
    ToolAuthorityMode SendBulkMail,
    ToolAuthorityMode CalendarChanges,
    ToolAuthorityMode OtherChanges,
    int BulkRecipientThreshold,
    int MaximumRecipients,
    string InternalDomains,
    string AutomaticRecipientDomains = "");

public sealed record UpdateToolAuthorityRequest(ToolAuthorityPolicy Authority);
