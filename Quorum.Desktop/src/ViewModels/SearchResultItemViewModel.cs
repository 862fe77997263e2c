/*
 * A read-only search hit that shows the message's author, raw body and local timestamp, using the
 * same format as timeline rows. Its command opens the message's room by passing RoomId, not the
 * message id, to the callback.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Quorum.Contracts;

namespace Quorum.Desktop.ViewModels;

public sealed class SearchResultItemViewModel
{
    public SearchResultItemViewModel(ChatMessage message, Func<Guid, Task> openRoom)
    {
        Message = message;
        OpenCommand = new AsyncRelayCommand(() => openRoom(message.RoomId));
    }

    public ChatMessage Message { get; }

    public string Author => Message.Author.DisplayName;

    public string Body => Message.Body;

    public string Timestamp => Message.SentAt.ToLocalTime().ToString("MMM d, h:mm tt", CultureInfo.CurrentCulture);

    public IAsyncRelayCommand OpenCommand { get; }
}
