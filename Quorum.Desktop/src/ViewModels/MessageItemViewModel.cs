/*
 * Wraps one ChatMessage as a timeline row. It derives labels and flags from the message and the
 * current user's id, and it routes the reply, edit, delete and reaction actions to callbacks that
 * the owner supplies. Update swaps in a new message, and the attributes on _message raise a change
 * notice for each derived property, so the row refreshes without being rebuilt. Edit mode is local
 * state: BeginEdit copies the body into EditText, and SaveEditAsync hands the trimmed text to the
 * edit callback and then clears it. A GIF present at construction loads in the background, and
 * Dispose cancels that load and releases the loaded source.
 */
using System.Globalization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Labs.Gif;
using Quorum.Contracts;
using Quorum.Desktop.Services;

namespace Quorum.Desktop.ViewModels;

public sealed partial class MessageItemViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Compared against the author id and the mention list; it is Guid.Empty when the caller passes
    /// none.
    /// </summary>
    private readonly Guid _currentUserId;
    /// <summary>
    /// Each of these callbacks may be null, and the matching command then does nothing.
    /// </summary>
    private readonly Action<MessageItemViewModel>? _reply;
    private readonly Func<MessageItemViewModel, string, Task>? _edit;
    private readonly Func<MessageItemViewModel, Task>? _delete;
    private readonly Func<MessageItemViewModel, string, Task>? _toggleReaction;
    /// <summary>
    /// Shared by LoadGifAsync and Dispose: cancelling it stops the download and also tells the
    /// UI-thread callback to discard a source that arrives late.
    /// </summary>
    private readonly CancellationTokenSource _gifLoadCancellation = new();
    /// <summary>
    /// Every derived property below reads Message, so each one is listed here. A new property that
    /// reads Message must be added to this list, or its bindings keep stale values after Update.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AuthorDisplayName))]
    [NotifyPropertyChangedFor(nameof(Initials))]
    [NotifyPropertyChangedFor(nameof(Body))]
    [NotifyPropertyChangedFor(nameof(Timestamp))]
    [NotifyPropertyChangedFor(nameof(SortTimestamp))]
    [NotifyPropertyChangedFor(nameof(HasBody))]
    [NotifyPropertyChangedFor(nameof(ShowBody))]
    [NotifyPropertyChangedFor(nameof(IsAction))]
    [NotifyPropertyChangedFor(nameof(IsAi))]
    [NotifyPropertyChangedFor(nameof(IsDeleted))]
    [NotifyPropertyChangedFor(nameof(IsEdited))]
    [NotifyPropertyChangedFor(nameof(EditedLabel))]
    [NotifyPropertyChangedFor(nameof(ActionText))]
    [NotifyPropertyChangedFor(nameof(HasReply))]
    [NotifyPropertyChangedFor(nameof(ReplyPreview))]
    [NotifyPropertyChangedFor(nameof(CanModify))]
    [NotifyPropertyChangedFor(nameof(HasReactions))]
    [NotifyPropertyChangedFor(nameof(ReactionSummary))]
    [NotifyPropertyChangedFor(nameof(MentionsCurrentUser))]
    [NotifyPropertyChangedFor(nameof(HasGif))]
    [NotifyPropertyChangedFor(nameof(HasFiles))]
    [NotifyPropertyChangedFor(nameof(Files))]
    [NotifyPropertyChangedFor(nameof(GifTitle))]
    [NotifyPropertyChangedFor(nameof(GifAttribution))]
    private ChatMessage _message;

    [ObservableProperty]
    private IGifSource? _gifSource;

    [ObservableProperty]
    private bool _isEvidenceSelected;

    /// <summary>
    /// While the inline editor is open, ShowBody turns false so the body and the editor are not
    /// both shown.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBody))]
    private bool _isEditing;

    [ObservableProperty]
    private string _editText = string.Empty;

    public MessageItemViewModel(
        ChatMessage message,
        Guid currentUserId = default,
        Action<MessageItemViewModel>? reply = null,
        Func<MessageItemViewModel, string, Task>? edit = null,
        Func<MessageItemViewModel, Task>? delete = null,
        Func<MessageItemViewModel, string, Task>? toggleReaction = null)
    {
        _message = message;
        _currentUserId = currentUserId;
        _reply = reply;
        _edit = edit;
        _delete = delete;
        _toggleReaction = toggleReaction;

        if (message.Gif is not null)
        {
            // The task is discarded, so LoadGifAsync catches its own exceptions. Update starts no
            // load, so only a GIF present at construction is ever fetched.
            _ = LoadGifAsync(message.Gif.MediaUrl);
        }
    }

    public Guid Id => Message.Id;
    public string AuthorDisplayName => Message.Author.DisplayName;
    public string Initials => Message.Author.Initials;
    public string Body => IsDeleted ? "Message deleted" : Message.Body;
    /// <summary>
    /// Formats the local time as an abbreviated month, the day, and a 12-hour time with the current
    /// culture's AM/PM marker.
    /// </summary>
    public string Timestamp => Message.SentAt.ToLocalTime().ToString("MMM d, h:mm tt", CultureInfo.CurrentCulture);
    public DateTimeOffset SortTimestamp => Message.SentAt;
    /// <summary>
    /// Only Text messages show a body. A deleted text message still counts as having one, because
    /// it shows the placeholder.
    /// </summary>
    public bool HasBody => Body.Length > 0 && Message.Kind == MessageKind.Text;
    public bool ShowBody => HasBody && !IsEditing;
    public bool IsAction => Message.Kind == MessageKind.Action;
    public bool IsAi => Message.Kind == MessageKind.Ai;
    public bool IsDeleted => Message.DeletedAt is not null;
    public bool IsEdited => Message.EditedAt is not null && !IsDeleted;
    public string EditedLabel => IsEdited ? "edited" : string.Empty;
    public bool HasReply => Message.ReplyToMessageId is not null;
    public string ReplyPreview => Message.ReplyToPreview ?? string.Empty;
    /// <summary>
    /// Only the author can edit or delete, and never on AI or deleted messages. With the default
    /// Guid.Empty user id this is false unless the author id is also empty.
    /// </summary>
    public bool CanModify => Message.Author.Id == _currentUserId && !IsAi && !IsDeleted;
    public bool HasReactions => Message.Reactions is { Count: > 0 };
    /// <summary>
    /// A null mention list counts as empty.
    /// </summary>
    public bool MentionsCurrentUser => (Message.MentionedUserIds ?? Array.Empty<Guid>()).Contains(_currentUserId);
    /// <summary>
    /// Reactions for 👍 with count 2 and 🎉 with count 1 give "👍 2   🎉 1", with three spaces between
    /// entries. A null list gives an empty string.
    /// </summary>
    public string ReactionSummary => string.Join("   ", (Message.Reactions ?? Array.Empty<MessageReactionSummary>()).Select(reaction => $"{reaction.Emoji} {reaction.Count}"));
    /// <summary>
    /// For a deleted action message, this becomes the author's name followed by "Message deleted".
    /// </summary>
    public string ActionText => AuthorDisplayName + " " + Body;
    public bool HasGif => Message.Gif is not null && !IsDeleted;
    public bool HasFiles => Message.Files is { Count: > 0 } && !IsDeleted;
    public IReadOnlyList<FileAttachment> Files => Message.Files ?? [];
    public string GifTitle => Message.Gif?.Title ?? string.Empty;
    public string GifAttribution => Message.Gif?.Attribution ?? string.Empty;

    [RelayCommand]
    private void Reply() => _reply?.Invoke(this);

    [RelayCommand]
    private void BeginEdit()
    {
        if (!CanModify)
            return;

        // Reads the raw Message.Body rather than Body, so the deleted placeholder is never put
        // into the editor.
        EditText = Message.Body;
        IsEditing = true;
    }

    [RelayCommand]
    private void CancelEdit()
    {
        EditText = string.Empty;
        IsEditing = false;
    }

    [RelayCommand]
    private async Task SaveEditAsync()
    {
        var body = EditText.Trim();
        // Whitespace-only text is ignored, and the editor stays open with its text intact.
        if (!CanModify || body.Length == 0 || _edit is null)
            return;

        await _edit(this, body);
        // Runs only after the callback completes. If the callback throws, the editor stays open
        // with the user's text.
        CancelEdit();
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (CanModify && _delete is not null)
            await _delete(this);
    }

    [RelayCommand]
    private async Task ToggleReactionAsync(string emoji)
    {
        // Unlike edit and delete, reactions are allowed on AI messages and on other users'
        // messages; only deleted messages and blank emoji are refused.
        if (!IsDeleted && !string.IsNullOrWhiteSpace(emoji) && _toggleReaction is not null)
            await _toggleReaction(this, emoji);
    }

    /// <summary>
    /// IsEditing and EditText are left untouched, so an edit in progress survives an incoming
    /// update.
    /// </summary>
    public void Update(ChatMessage message)
    {
        Message = message;
    }

    public void Dispose()
    {
        // Cancelled before disposal so that a pending load sees the request.
        _gifLoadCancellation.Cancel();
        _gifLoadCancellation.Dispose();
        (GifSource as IDisposable)?.Dispose();
        GifSource = null;
    }

    private async Task LoadGifAsync(string url)
    {
        try
        {
            var source = await AnimatedGifLoader.LoadAsync(url, _gifLoadCancellation.Token);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // This is checked again on the UI thread, because Dispose may run while the
                // download finishes. A late source is then disposed instead of assigned.
                if (_gifLoadCancellation.IsCancellationRequested)
                {
                    (source as IDisposable)?.Dispose();
                    return;
                }

                GifSource = source;
            });
        }
        catch (Exception) when (_gifLoadCancellation.IsCancellationRequested)
        {
        }
        catch
        {
        }
    }
}
