using System.Collections.Generic;
using Avalonia;
using Avalonia.Input.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Labs.Gif;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.AspNetCore.SignalR.Client;
using Quorum.Contracts;
using System.Net.Http.Json;
using System.Linq;

namespace Quorum.Desktop.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Rebuilds the member picker from the workspace user list and marks users found in members as
    /// selected. Members missing from the workspace list get no option.
    /// </summary>
    private void PopulateRoomMemberOptions(IReadOnlyList<RoomMemberEntry> members)
    {
        // Keyed by user id for lookup. ToDictionary throws if members holds the same user id
        // twice.
        var selectedMembersById = members.ToDictionary(member => member.User.Id);
        // The list is cleared first so that repeated calls replace the options instead of adding
        // to them.
        RoomMemberOptions.Clear();

        // The AI user is left out, so it can never be picked or made owner through this list.
        foreach (var user in _workspaceUsers.Where(user => user.Id != QuorumDefaults.AiUserId))
        {
            var option = new RoomMemberOptionViewModel(user);
            if (selectedMembersById.TryGetValue(user.Id, out var selectedMember))
            {
                option.IsSelected = true;
                // Any role other than Owner leaves the option selected as a plain member.
                option.IsOwner = selectedMember.Role == RoomMemberRole.Owner;
            }
            else if (IsCreatingRoom && user.Id == _currentUserId)
            {
                // A new room starts with the current user selected as owner. If members already
                // lists that user, the branch above runs and their stored role is used instead.
                option.IsSelected = true;
                option.IsOwner = true;
            }

            RoomMemberOptions.Add(option);
        }
    }

    [ObservableProperty]
    public partial string WorkspaceName { get; set; } = "The Quorum";

    [ObservableProperty]
    public partial string CurrentUserName { get; set; } = "Alex Rivera";

    [ObservableProperty]
    public partial string CurrentUserInitials { get; set; } = "AR";

    [ObservableProperty]
    public partial string CurrentPresenceText { get; set; } = "Friendly";

    [ObservableProperty]
    public partial string CurrentPresenceColor { get; set; } = "#22C55E";

    [ObservableProperty]
    public partial string StatusText { get; set; } = "Connect to a QuorumApp server, create a space, and start shipping.";

    [ObservableProperty]
    public partial bool IsConnected { get; set; }

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial bool IsAuthenticated { get; set; }

    [ObservableProperty]
    public partial bool RequiresBootstrap { get; set; }

    [ObservableProperty]
    public partial bool IsRegistrationMode { get; set; }

    [ObservableProperty]
    public partial bool IsAdmin { get; set; }

    [ObservableProperty]
    public partial bool IsLocalAuthenticationEnabled { get; set; }

    [ObservableProperty]
    public partial RoomItemViewModel? SelectedRoom { get; set; }

    [ObservableProperty]
    public partial RoomItemViewModel? SelectedChannelRoom { get; set; }

    [ObservableProperty]
    public partial RoomItemViewModel? SelectedDirectRoom { get; set; }

    [ObservableProperty]
    public partial string ComposerText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string NewRoomName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsRoomAdministrationOpen { get; set; }

    [ObservableProperty]
    public partial bool IsCreatingRoom { get; set; }

    [ObservableProperty]
    public partial string RoomAdministrationTitle { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string RoomAdministrationTopic { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool RoomAdministrationIsPrivate { get; set; }

    [ObservableProperty]
    public partial string RoomAdministrationStatus { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string AuthDisplayName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string AuthEmail { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string AuthPassword { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsPasswordVisible { get; set; }

    [ObservableProperty]
    public partial string BootstrapCode { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string InvitationCode { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string CreatedInvitationCode { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string InvitationStatus { get; set; } = string.Empty;
}
