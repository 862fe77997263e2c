namespace Quorum.Contracts;

/// <summary>The kind of external account a Connector connects to.</summary>
public enum ConnectorAccountKind { Email, Calendar }

/// <summary>Who owns the Connector itself (not the underlying Accounts).</summary>
public enum ConnectorOwnerKind
{
    Workspace,

    User,

    QuorumAi
}

/// <summary>
/// With no converter, these serialize as numbers by default, so add new members only at the end.
/// </summary>
public enum ConnectorProvider { Smtp, CalDav }
