using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Quorum.Contracts;

namespace Quorum.Desktop.ViewModels;

/// <summary>
/// Per-row presentation wrapper for a work account the user connected through the provider.
/// </summary>
public sealed partial class WorkAccountItemViewModel : ObservableObject
{
    private readonly Action<WorkAccountItemViewModel> _editAuthority;
    private readonly Func<WorkAccountItemViewModel, Task> _disconnect;

    public WorkAccountItemViewModel(
        WorkAccountEntry account,
        Action<WorkAccountItemViewModel> editAuthority,
        Func<WorkAccountItemViewModel, Task> disconnect)
    {
        Account = account;
        _editAuthority = editAuthority;
        _disconnect = disconnect;
    }

    public WorkAccountEntry Account { get; }

    public Guid Id => Account.Id;

    /// <summary>An account without a display name shows its email address.</summary>
    public string Title => string.IsNullOrWhiteSpace(Account.DisplayName) ? Account.Email : Account.DisplayName;

    public string StatusBadge => Account.Status.ToString().ToUpperInvariant();

    public string Subtitle => $"{Account.Provider} · {Account.Email}";

    /// <summary>
    /// Services is a flags value, so each single service it holds is named; None and the All
    /// combination are not services of their own.
    /// </summary>
    public string Description
    {
        get
        {
            var services = Enum.GetValues<WorkAccountService>()
                .Where(service => service is not WorkAccountService.None and not WorkAccountService.All
                    && Account.Services.HasFlag(service))
                .ToList();
            return services.Count == 0 ? "No services" : "Reaches " + string.Join(", ", services);
        }
    }

    public string ScopeSummary =>
        $"AI authority · read {Account.Authority.ReadMail} · internal {Account.Authority.SendInternalMail} · external {Account.Authority.SendExternalMail} · calendar {Account.Authority.CalendarChanges}";

    /// <summary>A last error wins over the connected time, so a failing account says why.</summary>
    public string DetailText => !string.IsNullOrWhiteSpace(Account.LastError)
        ? Account.LastError
        : Account.ConnectedAt is { } connectedAt
            ? "Connected " + connectedAt.ToLocalTime().ToString("MMM d, h:mm tt", CultureInfo.CurrentCulture)
            : "Not connected yet";

    [RelayCommand]
    private void EditAuthority() => _editAuthority(this);

    [RelayCommand]
    private Task DisconnectAsync() => _disconnect(this);
}
