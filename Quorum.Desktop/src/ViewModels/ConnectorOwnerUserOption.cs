/*
 * Immutable user choice whose ToString returns DisplayName rather than the record's generated
 * text.
 */
namespace Quorum.Desktop.ViewModels;

public sealed record ConnectorOwnerUserOption(Guid Id, string DisplayName)
{
    public override string ToString() => DisplayName;
}
