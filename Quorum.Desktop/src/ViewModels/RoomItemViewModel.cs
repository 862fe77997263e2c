/*
 * Represents one room in the room list and holds its message timeline. A direct room takes its
 * name from the other participant and, when no topic is set, a fixed phrase as its topic. A direct
 * room that includes the AI user is flagged and gets its own symbol. Topic and UnreadCount are
 * observable and change only through UpdateTopic, IncrementUnread and MarkRead. Name, IsDirect,
 * IsAiDirect and CanDelete are fixed when the item is built.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Quorum.Contracts;
using Quorum.Desktop.Services;

namespace Quorum.Desktop.ViewModels;

public sealed partial class RoomItemViewModel : ObservableObject
{
    [ObservableProperty]
    private string _topic;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnread))]
    private int _unreadCount;

    public RoomItemViewModel(RoomSummary room, Guid currentUserId = default)
    {
        Id = room.Id;
        Room = room;
        IsDirect = room.Kind == RoomKind.Direct;
        IsAiDirect = room.Kind == RoomKind.Direct
            && (room.Participants ?? Array.Empty<UserSummary>()).Any(participant => participant.Id == QuorumDefaults.AiUserId);
        // The name is computed once, so a later change in participants does not rename the row.
        Name = room.Kind == RoomKind.Direct ? GetDirectName(room, currentUserId) : room.Name;
        _topic = GetTopicDisplay(room);
        _unreadCount = room.UnreadCount;
        CanDelete = room.CanDelete;
    }

    public Guid Id { get; }
    public RoomSummary Room { get; private set; }
    public bool IsDirect { get; }
    public bool IsAiDirect { get; }
    /// <summary>
    /// The checks run in order: an AI direct room shows ✦, any other direct room shows @, a private
    /// room shows 🔒, and everything else shows #.
    /// </summary>
    public string Symbol => IsAiDirect ? "✦" : IsDirect ? "@" : Room.IsPrivate ? "🔒" : "#";
    public bool IsPrivate => Room.IsPrivate;
    public string Name { get; }
    public bool HasUnread => UnreadCount > 0;
    public bool CanDelete { get; }
    /// <summary>
    /// The room's timeline: MessageItemViewModel, AiCandidateItemViewModel and ActionItemViewModel
    /// rows together, kept in SortTimestamp order by whoever fills it.
    /// </summary>
    public ObservableCollection<object> Messages { get; } = [];

    public void UpdateTopic(string topic)
    {
        // Room is rebuilt with the new topic so that GetTopicDisplay and later reads of Room see
        // it.
        Room = Room with { Topic = topic };
        Topic = GetTopicDisplay(Room);
    }

    public void IncrementUnread() => UnreadCount++;

    public void MarkRead() => UnreadCount = 0;

    /// <summary>
    /// For a direct room with a null topic and the AI user as a participant, this gives "Private
    /// conversation with Quorum AI". A null topic on a group room gives "No topic yet". An empty
    /// topic string is kept, since only null is replaced.
    /// </summary>
    private static string GetTopicDisplay(RoomSummary value)
        => value.Kind == RoomKind.Direct
            ? value.Topic ?? ((value.Participants ?? Array.Empty<UserSummary>()).Any(participant => participant.Id == QuorumDefaults.AiUserId)
                ? "Private conversation with Quorum AI"
                : "Private conversation")
            : value.Topic ?? "No topic yet";

    /// <summary>
    /// For participants made up of the current user and one other, this returns the other user's
    /// name. With only the current user it returns that name plus " (you)", and with no
    /// participants it returns "Direct message".
    /// </summary>
    private static string GetDirectName(RoomSummary direct, Guid currentUserId)
    {
        var participants = direct.Participants ?? Array.Empty<UserSummary>();
        var other = participants.FirstOrDefault(user => user.Id != currentUserId);
        if (other is not null)
            return other.DisplayName;

        var self = participants.FirstOrDefault(user => user.Id == currentUserId)
                   ?? (participants.Count > 0 ? participants[0] : null);
        return self is not null ? self.DisplayName + " (you)" : "Direct message";
    }
}
