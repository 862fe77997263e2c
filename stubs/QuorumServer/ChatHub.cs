// Stand-in for the Quorum workspace server: the SignalR hub hubs/chat and the nine events it sends.
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Quorum.Contracts;

namespace QuorumServer;

[Authorize]
public sealed class ChatHub(ServerState state) : Hub
{
    private Guid UserId => Guid.Parse(Context.User!.FindFirstValue(ClaimTypes.NameIdentifier)!);

    public override Task OnConnectedAsync()
    {
        lock (state.Sync)
            state.ConnectionUsers[Context.ConnectionId] = UserId;
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        lock (state.Sync)
        {
            state.ConnectionUsers.Remove(Context.ConnectionId);
            foreach (var connections in state.RoomConnections.Values)
                connections.Remove(Context.ConnectionId);
        }
        return base.OnDisconnectedAsync(exception);
    }

    public void JoinRoom(Guid roomId)
    {
        lock (state.Sync)
        {
            if (!state.Rooms.TryGetValue(roomId, out var room))
                throw new HubException("The room does not exist.");
            if (!state.CanSee(room, UserId))
                throw new HubException("You are not a member of this room.");
            if (!state.RoomConnections.TryGetValue(roomId, out var connections))
                state.RoomConnections[roomId] = connections = new HashSet<string>(StringComparer.Ordinal);
            connections.Add(Context.ConnectionId);
        }
    }

    public void LeaveRoom(Guid roomId)
    {
        lock (state.Sync)
        {
            if (state.RoomConnections.TryGetValue(roomId, out var connections))
                connections.Remove(Context.ConnectionId);
        }
    }
}

/// <summary>
/// Sends the hub events. Payloads are built inside the state lock (each user gets their own view:
/// reactions, room names, permissions) and sent after it is released.
/// </summary>
public sealed class Realtime(IHubContext<ChatHub> hub, ServerState state)
{
    /// <summary>MessageCreated to the room's joined connections, RoomActivity to everyone who can see the room.</summary>
    public Task MessageCreated(MessageRecord message)
    {
        var sends = new List<Task>();
        lock (state.Sync)
        {
            if (!state.Rooms.TryGetValue(message.RoomId, out var room))
                return Task.CompletedTask;
            foreach (var (connectionId, userId) in JoinedConnections(room))
                sends.Add(hub.Clients.Client(connectionId).SendAsync("MessageCreated", state.MessageFor(message, userId)));
            var author = state.Users[message.AuthorId];
            var activity = new RoomActivityEvent(room.Id, message.Id, author.Id, author.DisplayName, ServerState.Preview(message), message.SentAt);
            sends.Add(hub.Clients.Users(state.Audience(room).Select(id => id.ToString("D")).ToList()).SendAsync("RoomActivity", activity));
        }
        return Task.WhenAll(sends);
    }

    public Task MessageChanged(MessageRecord message)
    {
        var sends = new List<Task>();
        lock (state.Sync)
        {
            if (!state.Rooms.TryGetValue(message.RoomId, out var room))
                return Task.CompletedTask;
            foreach (var (connectionId, userId) in JoinedConnections(room))
                sends.Add(hub.Clients.Client(connectionId).SendAsync("MessageChanged", new MessageChangedEvent(state.MessageFor(message, userId))));
        }
        return Task.WhenAll(sends);
    }

    /// <summary>RoomCreated to the given users (default: everyone who can see it), each with their own summary.</summary>
    public Task RoomCreated(RoomRecord room, IEnumerable<Guid>? users = null) => SendRoom("RoomCreated", room, users);

    public Task DirectConversationOpened(RoomRecord room) => SendRoom("DirectConversationOpened", room, null);

    /// <summary>The audience is taken before the room is gone (or before they lost sight of it).</summary>
    public Task RoomDeleted(Guid roomId, IEnumerable<Guid> users)
        => hub.Clients.Users(users.Select(id => id.ToString("D")).ToList()).SendAsync("RoomDeleted", new RoomDeletedEvent(roomId));

    public Task RoomTopicChanged(RoomRecord room)
    {
        List<string> users;
        RoomTopicChangedEvent change;
        lock (state.Sync)
        {
            users = state.Audience(room).Select(id => id.ToString("D")).ToList();
            change = new RoomTopicChangedEvent(room.Id, room.Topic);
        }
        return hub.Clients.Users(users).SendAsync("RoomTopicChanged", change);
    }

    public Task LedgerChanged(Guid roomId)
    {
        List<string> connections;
        lock (state.Sync)
        {
            if (!state.Rooms.TryGetValue(roomId, out var room))
                return Task.CompletedTask;
            connections = JoinedConnections(room).Select(pair => pair.ConnectionId).ToList();
        }
        return hub.Clients.Clients(connections).SendAsync("LedgerChanged", new LedgerChangedEvent(roomId));
    }

    public Task PresenceChanged()
    {
        PresenceSnapshot snapshot;
        lock (state.Sync)
            snapshot = state.Presence();
        return hub.Clients.All.SendAsync("PresenceChanged", snapshot);
    }

    private Task SendRoom(string eventName, RoomRecord room, IEnumerable<Guid>? users)
    {
        var sends = new List<Task>();
        lock (state.Sync)
        {
            foreach (var userId in users ?? state.Audience(room))
            {
                if (state.Users.TryGetValue(userId, out var user) && userId != ServerState.AiUserId)
                    sends.Add(hub.Clients.User(userId.ToString("D")).SendAsync(eventName, state.RoomFor(room, user)));
            }
        }
        return Task.WhenAll(sends);
    }

    /// <summary>Connections that joined the room and whose user may still see it. Call inside the lock.</summary>
    private List<(string ConnectionId, Guid UserId)> JoinedConnections(RoomRecord room)
        => state.RoomConnections.TryGetValue(room.Id, out var connections)
            ? connections
                .Where(id => state.ConnectionUsers.TryGetValue(id, out var userId) && state.CanSee(room, userId))
                .Select(id => (id, state.ConnectionUsers[id]))
                .ToList()
            : [];
}
