// Stand-in for the Quorum workspace server: messages, history, edits, deletes, reactions, search, files.
using System.Security.Cryptography;
using Quorum.Contracts;

namespace QuorumServer;

public static class MessageEndpoints
{
    public static void Map(WebApplication app)
    {
        app.MapGet("api/rooms/{roomId:guid}/messages", (Guid roomId, int? limit, HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
            {
                var me = state.Caller(context);
                var room = state.VisibleRoom(roomId, me);
                var messages = state.RoomMessages(room.Id).ToList();
                var take = Math.Clamp(limit ?? 50, 1, 500);
                return messages.Skip(Math.Max(0, messages.Count - take)).Select(message => state.MessageFor(message, me.Id)).ToList();
            }
        });

        app.MapGet("api/rooms/{roomId:guid}/messages/history", (Guid roomId, Guid before, int? limit, HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
            {
                var me = state.Caller(context);
                var room = state.VisibleRoom(roomId, me);
                var messages = state.RoomMessages(room.Id).ToList();
                var index = messages.FindIndex(message => message.Id == before);
                if (index < 0)
                    throw ApiException.NotFound("The message is not in this room.");
                var take = Math.Clamp(limit ?? 50, 1, 500);
                var start = Math.Max(0, index - take);
                var page = messages.GetRange(start, index - start);
                // The next page starts before the oldest one returned, as long as older ones exist.
                var next = start > 0 && page.Count > 0 ? page[0].Id : (Guid?)null;
                return new MessageHistoryResponse(page.Select(message => state.MessageFor(message, me.Id)).ToList(), next);
            }
        });

        app.MapPost("api/rooms/{roomId:guid}/messages", async (Guid roomId, SendMessageRequest body, HttpContext context, ServerState state, Realtime realtime) =>
        {
            MessageRecord message;
            ChatMessage result;
            lock (state.Sync)
            {
                var me = state.Caller(context);
                var room = state.VisibleRoom(roomId, me);
                if (!Enum.IsDefined(body.Kind))
                    throw ApiException.BadRequest("Unknown message kind.");
                GifAttachment? gif = null;
                if (!string.IsNullOrEmpty(body.GifSelectionToken) && !state.GifSelections.TryGetValue(body.GifSelectionToken, out gif))
                    throw ApiException.BadRequest("This GIF is no longer available. Search again.");
                if (gif is null && string.IsNullOrWhiteSpace(body.Body))
                    throw ApiException.BadRequest("A message cannot be empty.");
                message = state.AddMessage(room.Id, me.Id, body.Body ?? string.Empty, body.Kind, gif, body.ReplyToMessageId);
                result = state.MessageFor(message, me.Id);
            }
            await realtime.MessageCreated(message);
            return result;
        });

        app.MapPut("api/messages/{messageId:guid}", async (Guid messageId, EditMessageRequest body, HttpContext context, ServerState state, Realtime realtime) =>
        {
            MessageRecord message;
            ChatMessage result;
            lock (state.Sync)
            {
                var me = state.Caller(context);
                message = OwnMessage(state, messageId, me);
                if (string.IsNullOrWhiteSpace(body.Body))
                    throw ApiException.BadRequest("A message cannot be empty.");
                message.Body = body.Body;
                message.MentionedUserIds = state.MentionsIn(body.Body);
                message.EditedAt = DateTimeOffset.UtcNow;
                message.Revision++;
                result = state.MessageFor(message, me.Id);
            }
            await realtime.MessageChanged(message);
            return result;
        });

        app.MapDelete("api/messages/{messageId:guid}", async (Guid messageId, HttpContext context, ServerState state, Realtime realtime) =>
        {
            MessageRecord message;
            ChatMessage result;
            lock (state.Sync)
            {
                var me = state.Caller(context);
                message = OwnMessage(state, messageId, me);
                message.Body = string.Empty;
                message.Gif = null;
                foreach (var file in message.Files ?? [])
                    state.Files.Remove(file.Id);
                message.Files = null;
                message.MentionedUserIds = [];
                message.DeletedAt = DateTimeOffset.UtcNow;
                message.Revision++;
                result = state.MessageFor(message, me.Id);
            }
            await realtime.MessageChanged(message);
            return result;
        });

        app.MapPut("api/messages/{messageId:guid}/reactions", (Guid messageId, AddReactionRequest body, HttpContext context, ServerState state, Realtime realtime)
            => React(messageId, body.Emoji, add: true, context, state, realtime));

        app.MapDelete("api/messages/{messageId:guid}/reactions/{emoji}", (Guid messageId, string emoji, HttpContext context, ServerState state, Realtime realtime)
            => React(messageId, emoji, add: false, context, state, realtime));

        app.MapGet("api/messages/search", (string? q, Guid? roomId, HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
            {
                var me = state.Caller(context);
                if (string.IsNullOrWhiteSpace(q))
                    throw ApiException.BadRequest("Enter something to search for.");
                if (roomId is { } id)
                    state.VisibleRoom(id, me);
                var query = q.Trim();
                var found = state.Messages
                    .Where(message => message.DeletedAt is null
                                      && (roomId is null || message.RoomId == roomId)
                                      && state.CanSee(state.Rooms[message.RoomId], me.Id)
                                      && message.Body.Contains(query, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(message => message.Sequence)
                    .Take(100)
                    .Select(message => state.MessageFor(message, me.Id))
                    .ToList();
                return new SearchMessagesResponse(found);
            }
        });

        app.MapPost("api/rooms/{roomId:guid}/files", async (Guid roomId, HttpContext context, ServerState state, Realtime realtime) =>
        {
            lock (state.Sync)
                state.VisibleRoom(roomId, state.Caller(context));
            if (!context.Request.HasFormContentType)
                throw ApiException.BadRequest("Send the files as multipart form data.");
            var form = await context.Request.ReadFormAsync();
            var uploads = form.Files.GetFiles("files");
            if (uploads.Count == 0)
                throw ApiException.BadRequest("Choose at least one file.");

            var stored = new List<StoredFile>();
            foreach (var upload in uploads)
            {
                using var buffer = new MemoryStream();
                await upload.CopyToAsync(buffer);
                var bytes = buffer.ToArray();
                var attachment = new FileAttachment(Guid.NewGuid(), Path.GetFileName(upload.FileName),
                    string.IsNullOrWhiteSpace(upload.ContentType) ? "application/octet-stream" : upload.ContentType,
                    bytes.LongLength, Convert.ToHexStringLower(SHA256.HashData(bytes)), DateTimeOffset.UtcNow);
                stored.Add(new StoredFile(attachment, roomId, bytes));
            }

            MessageRecord message;
            ChatMessage result;
            lock (state.Sync)
            {
                var me = state.Caller(context);
                var room = state.VisibleRoom(roomId, me);
                foreach (var file in stored)
                    state.Files[file.Attachment.Id] = file;
                message = state.AddMessage(room.Id, me.Id, form["body"].ToString(), files: stored.Select(file => file.Attachment).ToList());
                result = state.MessageFor(message, me.Id);
            }
            await realtime.MessageCreated(message);
            return result;
        });

        app.MapGet("api/files/{fileId:guid}", (Guid fileId, HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
            {
                var me = state.Caller(context);
                if (!state.Files.TryGetValue(fileId, out var file))
                    throw ApiException.NotFound("The file does not exist.");
                state.VisibleRoom(file.RoomId, me);
                return Results.File(file.Content, file.Attachment.ContentType, file.Attachment.FileName);
            }
        });
    }

    private static MessageRecord OwnMessage(ServerState state, Guid messageId, UserRecord me)
    {
        var message = state.FindMessage(messageId);
        state.VisibleRoom(message.RoomId, me);
        if (message.AuthorId != me.Id)
            throw ApiException.Forbidden("Only the author can change this message.");
        if (message.DeletedAt is not null)
            throw ApiException.BadRequest("This message has been deleted.");
        return message;
    }

    private static async Task<ChatMessage> React(Guid messageId, string? emoji, bool add, HttpContext context, ServerState state, Realtime realtime)
    {
        MessageRecord message;
        ChatMessage result;
        lock (state.Sync)
        {
            var me = state.Caller(context);
            message = state.FindMessage(messageId);
            state.VisibleRoom(message.RoomId, me);
            if (string.IsNullOrWhiteSpace(emoji))
                throw ApiException.BadRequest("Choose an emoji.");
            if (message.DeletedAt is not null)
                throw ApiException.BadRequest("This message has been deleted.");
            var index = message.Reactions.FindIndex(reaction => reaction.Emoji == emoji);
            if (add)
            {
                if (index < 0)
                    message.Reactions.Add((emoji, [me.Id]));
                else
                    message.Reactions[index].Users.Add(me.Id);
            }
            else if (index >= 0)
            {
                message.Reactions[index].Users.Remove(me.Id);
                if (message.Reactions[index].Users.Count == 0)
                    message.Reactions.RemoveAt(index);
            }
            message.Revision++;
            result = state.MessageFor(message, me.Id);
        }
        await realtime.MessageChanged(message);
        return result;
    }
}
