/*
 * Wraps one connector account for a list row and reads each display value from the stored entry on
 * every access. Edit and delete requests go to caller-supplied callbacks, which receive the row
 * itself.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Quorum.Contracts;

namespace Quorum.Desktop.ViewModels;

/// <summary>
/// Per-row presentation wrapper for a service-account integration.
/// </summary>
public sealed partial class ConnectorAccountItemViewModel : ObservableObject
{
    private readonly ConnectorAccountEntry _account;
    /// <summary>
    /// Fixed at construction, so a change in permission needs a new row.
    /// </summary>
    private readonly bool _canManage;
    private readonly Action<ConnectorAccountItemViewModel> _editAuthority;
    private readonly Func<ConnectorAccountItemViewModel, Task> _delete;

    public ConnectorAccountItemViewModel(
        ConnectorAccountEntry account,
        bool canManage,
        Action<ConnectorAccountItemViewModel> editAuthority,
        Func<ConnectorAccountItemViewModel, Task> delete)
    {
        _account = account;
        _canManage = canManage;
        _editAuthority = editAuthority;
        _delete = delete;
    }

    public Guid Id => _account.Id;

    /// <summary>The provider-neutral account identifier.</summary>
    public string AccountId => _account.AccountId;

    public string DisplayName => _account.DisplayName;
    public string Address => _account.Address;

    /// <summary>
    /// Any provider other than Smtp, including values added later, is labelled as a CalDAV
    /// calendar.
    /// </summary>
    public string ProviderText => _account.Provider == ConnectorProvider.Smtp
        ? "SMTP email"
        : "CalDAV calendar";

    /// <summary>
    /// A User owner without OwnerUser shows "Unknown user"; any kind other than User or QuorumAi
    /// gets the workspace label.
    /// </summary>
    public string OwnerText => _account.OwnerKind switch
    {
        ConnectorOwnerKind.User => "Personal account · " + (_account.OwnerUser?.DisplayName ?? "Unknown user"),
        ConnectorOwnerKind.QuorumAi => "Quorum AI service account",
        _ => "Workspace service account"
    };

    public string StateText => _account.IsEnabled ? "ENABLED" : "DISABLED";

    /// <summary>
    /// Writes the three authority values with their own ToString, always in the order internal,
    /// external, calendar.
    /// </summary>
    public string AuthorityText =>
        $"AI authority · internal {_account.Authority.SendInternalMail} · external {_account.Authority.SendExternalMail} · calendar {_account.Authority.CalendarChanges}";

    public bool IsDefault => _account.IsDefault;
    public bool CanManage => _canManage;

    /// <summary>The account's current AI authority.</summary>
    public ToolAuthorityPolicy Authority => _account.Authority;

    public IReadOnlyList<string> AllowedDomains => _account.AllowedDomains;

    /// <summary>
    /// Passes the row itself, so the handler can read Authority and AllowedDomains without another
    /// lookup.
    /// </summary>
    [RelayCommand]
    private void EditAuthority() => _editAuthority(this);

    /// <summary>
    /// Returns the callback's task directly, so the generated async command tracks the delete until
    /// it completes.
    /// </summary>
    [RelayCommand]
    private Task DeleteAsync() => _delete(this);
}
