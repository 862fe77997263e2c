/*
 * A selectable row for choosing room members. Identity fields are read from the summary, and
 * IsSelected and IsOwner are observable flags that the owning view sets and binds.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Quorum.Contracts;

namespace Quorum.Desktop.ViewModels;

public sealed partial class RoomMemberOptionViewModel : ObservableObject
{
    private readonly UserSummary _user;

    public RoomMemberOptionViewModel(UserSummary user)
    {
        _user = user;
    }

    public Guid Id => _user.Id;
    public string DisplayName => _user.DisplayName;
    public string Initials => _user.Initials;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isOwner;
}
