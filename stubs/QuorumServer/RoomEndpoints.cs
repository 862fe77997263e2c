// Stand-in for the Quorum workspace server: workspace bootstrap, people, presence, rooms, members, direct conversations, read state.
using Quorum.Contracts;

namespace QuorumServer;

public static class RoomEndpoints
{
    public static void Map(WebApplication app)
    {
        app.MapGet("api/bootstrap", (HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
            {
                var me = state.Caller(context);
                return new BootstrapResponse(state.Summary(me), ServerState.WorkspaceName, me.IsAdmin,
                    state.RoomsVisibleTo(me).Select(room => state.RoomFor(room, me)).ToList());
            }
        });

        app.MapGet("api/users", (HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
            {
                state.Caller(context);
                return state.Users.Values.Select(state.Summary).ToList();
            }
        });

        app.MapGet("api/presence", (HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
            {
                state.Caller(context);
                return state.Presence();
            }
        });

        app.MapPost("api/presence/status", async (UpdatePresenceRequest body, HttpContext context, ServerState state, Realtime realtime) =>
        {
            PresenceSnapshot snapshot;
            lock (state.Sync)
            {
                var me = state.Caller(context);
                if (!Enum.IsDefined(body.Availability))
                    throw ApiException.BadRequest("Unknown availability.");
                me.Availability = body.Availability;
                me.StatusMessage = string.IsNullOrWhiteSpace(body.StatusMessage) ? null : body.StatusMessage.Trim();
                snapshot = state.Presence();
            }
            await realtime.PresenceChanged();
            return snapshot;
        });

        app.MapPost("api/rooms", async (CreateRoomRequest body, HttpContext context, ServerState state, Realtime realtime) =>
        {
            RoomRecord room;
            RoomSummary result;
            lock (state.Sync)
            {
                var me = state.Caller(context);
                ServerState.RequireAdmin(me);
                if (string.IsNullOrWhiteSpace(body.Name))
                    throw ApiException.BadRequest("Enter a room name.");
                room = new RoomRecord { Id = Guid.NewGuid(), Name = body.Name.Trim(), Topic = body.Topic?.Trim() ?? string.Empty, Kind = RoomKind.Channel, IsPrivate = body.IsPrivate };
                if (body.IsPrivate)
                {
                    foreach (var memberId in CheckUsers(state, body.MemberUserIds ?? []))
                        room.Members[memberId] = RoomMemberRole.Member;
                }
                room.Members[me.Id] = RoomMemberRole.Owner;
                state.Rooms[room.Id] = room;
                result = state.RoomFor(room, me);
            }
            await realtime.RoomCreated(room);
            return result;
        });

        app.MapPut("api/rooms/{roomId:guid}", async (Guid roomId, UpdateRoomRequest body, HttpContext context, ServerState state, Realtime realtime) =>
        {
            RoomRecord room;
            RoomSummary result;
            bool topicChanged;
            List<Guid> before, after;
            lock (state.Sync)
            {
                var me = state.Caller(context);
                room = state.VisibleRoom(roomId, me);
                if (room.Kind == RoomKind.Direct)
                    throw ApiException.BadRequest("A direct conversation has no name or privacy to change.");
                if (!state.CanManage(room, me))
                    throw ApiException.Forbidden("Only an administrator or the room's owner can change it.");
                if (string.IsNullOrWhiteSpace(body.Name))
                    throw ApiException.BadRequest("Enter a room name.");
                before = state.Audience(room);
                var topic = body.Topic?.Trim() ?? string.Empty;
                topicChanged = topic != room.Topic;
                room.Name = body.Name.Trim();
                room.Topic = topic;
                room.IsPrivate = body.IsPrivate;
                // The one who makes a room private keeps it, so it never ends up with no one in it.
                if (room.IsPrivate && !room.Members.ContainsKey(me.Id))
                    room.Members[me.Id] = RoomMemberRole.Owner;
                after = state.Audience(room);
                result = state.RoomFor(room, me);
            }
            await AnnounceAudienceChange(realtime, room, before, after);
            if (topicChanged)
                await realtime.RoomTopicChanged(room);
            return result;
        });

        app.MapDelete("api/rooms/{roomId:guid}", async (Guid roomId, HttpContext context, ServerState state, Realtime realtime) =>
        {
            List<Guid> audience;
            lock (state.Sync)
            {
                var me = state.Caller(context);
                if (!state.Rooms.TryGetValue(roomId, out var room))
                    throw ApiException.NotFound("The room does not exist.");
                ServerState.RequireAdmin(me);
                audience = state.Audience(room);
                state.Rooms.Remove(roomId);
                state.Messages.RemoveAll(message => message.RoomId == roomId);
                foreach (var file in state.Files.Values.Where(file => file.RoomId == roomId).ToList())
                    state.Files.Remove(file.Attachment.Id);
                foreach (var decision in state.Decisions.Values.Where(entry => entry.RoomId == roomId).ToList())
                    state.Decisions.Remove(decision.Id);
                foreach (var action in state.Actions.Values.Where(entry => entry.RoomId == roomId).ToList())
                    state.Actions.Remove(action.Id);
                foreach (var candidate in state.Candidates.Values.Where(entry => entry.RoomId == roomId).ToList())
                    state.Candidates.Remove(candidate.Id);
                state.RoomConnections.Remove(roomId);
            }
            await realtime.RoomDeleted(roomId, audience);
            return Results.NoContent();
        });

        app.MapGet("api/rooms/{roomId:guid}/members", (Guid roomId, HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
            {
                var room = state.VisibleRoom(roomId, state.Caller(context));
                return Members(state, room);
            }
        });

        app.MapPut("api/rooms/{roomId:guid}/members", async (Guid roomId, UpdateRoomMembersRequest body, HttpContext context, ServerState state, Realtime realtime) =>
        {
            RoomRecord room;
            List<RoomMemberEntry> result;
            List<Guid> before, after;
            lock (state.Sync)
            {
                var me = state.Caller(context);
                room = state.VisibleRoom(roomId, me);
                if (room.Kind == RoomKind.Direct)
                    throw ApiException.BadRequest("The members of a direct conversation cannot change.");
                if (!state.CanManage(room, me))
                    throw ApiException.Forbidden("Only an administrator or the room's owner can change its members.");
                var wanted = CheckUsers(state, body.MemberUserIds ?? []);
                before = state.Audience(room);
                // Owners stay; everyone else is replaced by the given list.
                foreach (var memberId in room.Members.Where(pair => pair.Value != RoomMemberRole.Owner).Select(pair => pair.Key).ToList())
                    room.Members.Remove(memberId);
                foreach (var memberId in wanted)
                    room.Members.TryAdd(memberId, RoomMemberRole.Member);
                after = state.Audience(room);
                result = Members(state, room);
            }
            await AnnounceAudienceChange(realtime, room, before, after);
            return result;
        });

        app.MapPut("api/rooms/{roomId:guid}/topic", async (Guid roomId, UpdateRoomTopicRequest body, HttpContext context, ServerState state, Realtime realtime) =>
        {
            RoomRecord room;
            RoomTopicChangedEvent change;
            lock (state.Sync)
            {
                room = state.VisibleRoom(roomId, state.Caller(context));
                room.Topic = body.Topic?.Trim() ?? string.Empty;
                change = new RoomTopicChangedEvent(room.Id, room.Topic);
            }
            await realtime.RoomTopicChanged(room);
            return change;
        });

        app.MapPut("api/rooms/{roomId:guid}/read", (Guid roomId, MarkRoomReadRequest body, HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
            {
                var me = state.Caller(context);
                var room = state.VisibleRoom(roomId, me);
                var through = body.ThroughMessageId is { } messageId
                    ? state.RoomMessages(room.Id).FirstOrDefault(message => message.Id == messageId)
                      ?? throw ApiException.NotFound("The message is not in this room.")
                    : state.RoomMessages(room.Id).LastOrDefault();
                if (through is null)
                    state.ReadMarks.Remove((me.Id, room.Id));
                else
                    state.ReadMarks[(me.Id, room.Id)] = new ReadMark(through.Id, through.Sequence);
                return new RoomReadState(room.Id, through?.Id, state.UnreadCount(room.Id, me.Id));
            }
        });

        app.MapPost("api/direct-conversations", async (OpenDirectConversationRequest body, HttpContext context, ServerState state, Realtime realtime) =>
        {
            RoomRecord room;
            RoomSummary result;
            lock (state.Sync)
            {
                var me = state.Caller(context);
                if (!state.Users.ContainsKey(body.UserId))
                    throw ApiException.NotFound("That person is not in this workspace.");
                if (body.UserId == ServerState.AiUserId)
                {
                    room = state.AiRoomOf(me.Id).Room;
                }
                else
                {
                    var pair = new HashSet<Guid> { me.Id, body.UserId };
                    room = state.Rooms.Values.FirstOrDefault(existing => existing.Kind == RoomKind.Direct && existing.Members.Keys.ToHashSet().SetEquals(pair))
                           ?? NewDirectRoom(state, pair);
                }
                result = state.RoomFor(room, me);
            }
            await realtime.DirectConversationOpened(room);
            return result;
        });

        app.MapPost("api/direct-conversations/ai", async (HttpContext context, ServerState state, Realtime realtime) =>
        {
            RoomRecord room;
            RoomSummary result;
            lock (state.Sync)
            {
                var me = state.Caller(context);
                room = state.AiRoomOf(me.Id).Room;
                result = state.RoomFor(room, me);
            }
            await realtime.DirectConversationOpened(room);
            return result;
        });
    }

    private static RoomRecord NewDirectRoom(ServerState state, HashSet<Guid> participants)
    {
        var room = new RoomRecord { Id = Guid.NewGuid(), Name = "Direct conversation", Topic = "Private conversation", Kind = RoomKind.Direct, IsPrivate = true };
        foreach (var userId in participants)
            room.Members[userId] = RoomMemberRole.Member;
        state.Rooms[room.Id] = room;
        return room;
    }

    private static List<Guid> CheckUsers(ServerState state, IEnumerable<Guid> userIds)
    {
        var ids = userIds.Distinct().ToList();
        if (ids.Any(id => !state.Users.ContainsKey(id)))
            throw ApiException.BadRequest("A chosen member is not in this workspace.");
        return ids;
    }

    /// <summary>A public channel's members are every person in the workspace.</summary>
    private static List<RoomMemberEntry> Members(ServerState state, RoomRecord room)
    {
        var ids = room.IsPublicChannel ? state.HumanUsers.Select(user => user.Id) : room.Members.Keys;
        return ids.Select(id => new RoomMemberEntry(state.Summary(id),
            room.Members.TryGetValue(id, out var role) ? role : RoomMemberRole.Member)).ToList();
    }

    /// <summary>People who now see the room get it as created; people who lost it get it as deleted.</summary>
    private static async Task AnnounceAudienceChange(Realtime realtime, RoomRecord room, List<Guid> before, List<Guid> after)
    {
        var gained = after.Except(before).ToList();
        var lost = before.Except(after).ToList();
        if (gained.Count > 0)
            await realtime.RoomCreated(room, gained);
        if (lost.Count > 0)
            await realtime.RoomDeleted(room.Id, lost);
    }
}
