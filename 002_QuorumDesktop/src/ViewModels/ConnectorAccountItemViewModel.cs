using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Quorum.Contracts;

namespace Quorum.Desktop.ViewModels;

/// <summary>
/// Per-row presentation wrapper for a service-account integration.
/// </summary>
public sealed partial class ConnectorAccountItemViewModel : ObservableObject
{
    private ConnectorAccountEntry account;
    private bool canManage;
    private Action<ConnectorAccountItemViewModel> editAuthority;
    private Func<ConnectorAccountItemViewModel, Task> delete;

    public ConnectorAccountItemViewModel(
        ConnectorAccountEntry account,
        bool canManage,
        Action<ConnectorAccountItemViewModel> editAuthority,
        Func<ConnectorAccountItemViewModel, Task> delete)
    {
        this.account = account;
        this.canManage = canManage;
        this.editAuthority = editAuthority;
        this.delete = delete;
    }

    public Guid Id => account.Id;

    /// <summary>The provider-neutral account identifier.</summary>
    public string AccountId => account.AccountId;

    public string DisplayName => account.DisplayName;
    public string Address => account.Address;

    /// <summary>
    /// Any provider other than Smtp, including values added later, is labelled as a CalDAV
    /// calendar.
    /// </summary>
    public string ProviderText => account.Provider == ConnectorProvider.Smtp
        ? "SMTP email"
        : "CalDAV calendar";

    /// <summary>
    /// Owner kinds not matched fall to the workspace label. A user-owned account without OwnerUser
    /// shows "Unknown user".
    /// </summary>
    public string OwnerText => account.OwnerKind switch
    {
        ConnectorOwnerKind.User => "Personal account · " + (account.OwnerUser?.DisplayName ?? "Unknown user"),
        ConnectorOwnerKind.QuorumAi => "Quorum AI service account",
        _ => "Workspace service account"
    };

    public string StateText => account.IsEnabled ? "ENABLED" : "DISABLED";

    public string AuthorityText =>
        $"AI authority · internal {account.Authority.SendInternalMail} · external {account.Authority.SendExternalMail} · calendar {account.Authority.CalendarChanges}";

    public bool IsDefault => account.IsDefault;
    /// <summary>
    /// Fixed at construction with no change notification, so a permission change needs a new row.
    /// </summary>
    public bool CanManage => canManage;

    /// <summary>The account's current AI authority.</summary>
    public ToolAuthorityPolicy Authority => account.Authority;

    public IReadOnlyList<string> AllowedDomains => account.AllowedDomains;

    [RelayCommand]
    private void EditAuthority() => editAuthority(this);

    /// <summary>
    /// Returning the delegate's Task makes this an async command. By default it refuses a second
    /// execution while the first is still running.
    /// </summary>
    [RelayCommand]
    private Task DeleteAsync() => delete(this);
}
