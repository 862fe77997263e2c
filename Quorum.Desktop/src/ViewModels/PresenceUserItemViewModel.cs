/*
 * Shows one user in the presence list. Its identity fields are copied once at construction, while
 * Detail and StatusColor are recomputed from the stored summary on each read. The open command
 * passes this user's id to the owner's callback. No change notices are raised, so a new presence
 * state needs a new instance.
 */
using CommunityToolkit.Mvvm.Input;
using Quorum.Contracts;

namespace Quorum.Desktop.ViewModels;

public sealed class PresenceUserItemViewModel
{
    private readonly UserSummary _user;

    public PresenceUserItemViewModel(
        UserSummary user,
        bool isCurrentUser,
        Func<Guid, Task> openDirectConversation)
    {
        _user = user;
        Id = _user.Id;
        DisplayName = _user.DisplayName;
        Initials = _user.Initials;
        IsCurrentUser = isCurrentUser;
        OpenDirectConversationCommand = new AsyncRelayCommand(
            () => openDirectConversation(_user.Id));
    }

    public Guid Id { get; }

    public string DisplayName { get; }

    public string Initials { get; }

    public bool IsCurrentUser { get; }

    public string Detail
    {
        get
        {
            // Any value other than Away or Busy is shown as Online.
            var availability = _user.Availability switch
            {
                PresenceAvailability.Away => "Away",
                PresenceAvailability.Busy => "Busy",
                _ => "Online"
            };

            var prefixed = IsCurrentUser
                ? $"You · {availability}"
                : availability;

            // For the current user with Busy status and the message "In a meeting", this gives
            // "You · Busy · In a meeting". A blank status message drops the last part.
            return string.IsNullOrWhiteSpace(_user.StatusMessage)
                ? prefixed
                : $"{prefixed} · {_user.StatusMessage}";
        }
    }

    /// <summary>
    /// The mapping falls through the same way as Detail, so an unmatched value gets the Online
    /// colour.
    /// </summary>
    public string StatusColor => _user.Availability switch
    {
        PresenceAvailability.Away => "#D8B36A",
        PresenceAvailability.Busy => "#FF7C8B",
        _ => "#72D39B"
    };

    public IAsyncRelayCommand OpenDirectConversationCommand { get; }
}
