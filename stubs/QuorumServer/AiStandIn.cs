// Stand-in for the AI model: no model runs; observation, answers and instructions are built from the room's own messages.
using System.Text.Json;
using Quorum.Contracts;

namespace QuorumServer;

public static class AiStandIn
{
    private const string Provider = "stand-in";
    private const string Model = "stand-in-observer";

    public static void Map(WebApplication app)
    {
        app.MapGet("api/ai/status", (HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
                state.Caller(context);
            return new AiObserverStatusResponse(true, "Quorum AI", Model);
        });

        app.MapPost("api/rooms/{roomId:guid}/ai/observe", async (Guid roomId, HttpContext context, ServerState state, Realtime realtime) =>
        {
            AiCandidateEntry candidate;
            lock (state.Sync)
            {
                var me = state.Caller(context);
                var room = state.VisibleRoom(roomId, me);
                var recent = state.RoomMessages(room.Id)
                    .Where(message => message.DeletedAt is null && message.Kind != MessageKind.Ai && message.AuthorId != ServerState.AiUserId
                                      && message.Body.Length > 0)
                    .TakeLast(5)
                    .ToList();
                if (recent.Count == 0)
                    throw ApiException.BadRequest("There are no messages in this room to observe yet.");

                var summary = Clip(string.Join(" · ", recent.Select(message => $"{state.Users[message.AuthorId].DisplayName}: {message.Body}")), 400);
                var parameters = JsonSerializer.SerializeToElement(new { summary }, JsonSerializerOptions.Web);
                candidate = new AiCandidateEntry(Guid.NewGuid(), room.Id,
                    "Follow up: " + Clip(recent[^1].Body, 60),
                    summary,
                    recent.Select(state.Evidence).ToList(),
                    Math.Min(0.9, 0.4 + 0.1 * recent.Count),
                    $"Drawn from the room's last {recent.Count} message(s).",
                    new AiActionDraft("Notify the room", "Share this summary with the room.", "system.notify", parameters, ActionRisk.Low),
                    AiCandidateStatus.Pending, Provider, Model, DateTimeOffset.UtcNow, me.Id, null, null);
                state.Candidates[candidate.Id] = candidate;
            }
            await realtime.LedgerChanged(roomId);
            return new ObserveRoomResponse([candidate], candidate.CreatedAt);
        });

        app.MapPost("api/ai/candidates/{candidateId:guid}/stage", async (Guid candidateId, HttpContext context, ServerState state, Realtime realtime) =>
        {
            DecisionEntry decision;
            ActionEntry action;
            lock (state.Sync)
            {
                var me = state.Caller(context);
                var candidate = PendingCandidate(state, candidateId, me);
                var evidence = candidate.Evidence
                    .Select(entry => state.Messages.FirstOrDefault(message => message.Id == entry.MessageId))
                    .OfType<MessageRecord>();
                decision = LedgerEndpoints.AddDecision(state, candidate.RoomId, candidate.DecisionTitle, candidate.DecisionSummary, evidence, state.AiActor);
                var draft = candidate.Action;
                action = LedgerEndpoints.AddAction(state, decision, draft.Title, draft.Description, draft.Capability, draft.Parameters,
                    draft.Risk, ExecutionMode.RequireApproval, state.AiActor);
                state.Candidates[candidate.Id] = candidate with { Status = AiCandidateStatus.Staged, ReviewedByUserId = me.Id, ReviewedAt = DateTimeOffset.UtcNow };
            }
            await realtime.LedgerChanged(decision.RoomId);
            return new StageAiCandidateResponse(decision, action);
        });

        app.MapPost("api/ai/candidates/{candidateId:guid}/dismiss", async (Guid candidateId, HttpContext context, ServerState state, Realtime realtime) =>
        {
            Guid roomId;
            lock (state.Sync)
            {
                var me = state.Caller(context);
                var candidate = PendingCandidate(state, candidateId, me);
                state.Candidates[candidate.Id] = candidate with { Status = AiCandidateStatus.Dismissed, ReviewedByUserId = me.Id, ReviewedAt = DateTimeOffset.UtcNow };
                roomId = candidate.RoomId;
            }
            await realtime.LedgerChanged(roomId);
            return Results.NoContent();
        });

        app.MapPost("api/rooms/{roomId:guid}/ai/ask", async (Guid roomId, AskAiRequest body, HttpContext context, ServerState state, Realtime realtime) =>
        {
            MessageRecord question, answer;
            AskAiResponse result;
            lock (state.Sync)
            {
                var me = state.Caller(context);
                var room = state.VisibleRoom(roomId, me);
                if (string.IsNullOrWhiteSpace(body.Question))
                    throw ApiException.BadRequest("Ask a question.");
                var earlier = state.RoomMessages(room.Id).ToList();
                question = state.AddMessage(room.Id, me.Id, body.Question.Trim());
                answer = state.AddMessage(room.Id, ServerState.AiUserId, Answer(state, body.Question, earlier), MessageKind.Ai);
                result = new AskAiResponse(question.Body, state.MessageFor(question, me.Id), state.MessageFor(answer, me.Id));
            }
            await realtime.MessageCreated(question);
            await realtime.MessageCreated(answer);
            return result;
        });

        app.MapPost("api/rooms/{roomId:guid}/ai/execute", async (Guid roomId, ExecuteAiRequest body, HttpContext context, ServerState state, Realtime realtime) =>
        {
            MessageRecord request, reply;
            ExecuteAiResponse result;
            lock (state.Sync)
            {
                var me = state.Caller(context);
                var room = state.VisibleRoom(roomId, me);
                if (string.IsNullOrWhiteSpace(body.Instruction))
                    throw ApiException.BadRequest("Give the AI an instruction.");
                var instruction = body.Instruction.Trim();
                request = state.AddMessage(room.Id, me.Id, instruction);
                reply = state.AddMessage(room.Id, ServerState.AiUserId,
                    $"I have proposed this for approval: {instruction}", MessageKind.Ai);
                var decision = LedgerEndpoints.AddDecision(state, room.Id, "Carry out: " + Clip(instruction, 60), instruction, [request], state.AiActor);
                var action = LedgerEndpoints.AddAction(state, decision, Clip(instruction, 60), instruction, "system.notify",
                    JsonSerializer.SerializeToElement(new { instruction }, JsonSerializerOptions.Web),
                    ActionRisk.Low, ExecutionMode.RequireApproval, state.AiActor);
                result = new ExecuteAiResponse(instruction, state.MessageFor(request, me.Id), state.MessageFor(reply, me.Id), decision, action, [action]);
            }
            await realtime.MessageCreated(request);
            await realtime.MessageCreated(reply);
            await realtime.LedgerChanged(roomId);
            return result;
        });
    }

    /// <summary>Quotes the room's messages that share a word (four letters or more) with the question.</summary>
    private static string Answer(ServerState state, string question, List<MessageRecord> earlier)
    {
        var words = Words(question).Where(word => word.Length >= 4).ToHashSet();
        var matches = earlier
            .Where(message => message.DeletedAt is null && message.Kind != MessageKind.Ai && Words(message.Body).Any(words.Contains))
            .TakeLast(3)
            .Select(message => $"“{Clip(message.Body, 120)}” ({state.Users[message.AuthorId].DisplayName})")
            .ToList();
        return matches.Count > 0
            ? "From this room: " + string.Join("; ", matches)
            : $"None of this room's messages mention {(words.Count > 0 ? string.Join(", ", words) : "that")} yet.";
    }

    private static IEnumerable<string> Words(string text)
        => text.Split(text.Where(c => !char.IsLetterOrDigit(c)).Distinct().ToArray(), StringSplitOptions.RemoveEmptyEntries)
            .Select(word => word.ToLowerInvariant());

    private static AiCandidateEntry PendingCandidate(ServerState state, Guid candidateId, UserRecord me)
    {
        if (!state.Candidates.TryGetValue(candidateId, out var candidate))
            throw ApiException.NotFound("The AI suggestion does not exist.");
        state.VisibleRoom(candidate.RoomId, me);
        if (candidate.Status != AiCandidateStatus.Pending)
            throw ApiException.Conflict("This AI suggestion has already been reviewed.");
        return candidate;
    }

    private static string Clip(string text, int length) => text.Length > length ? text[..length].TrimEnd() + "…" : text;
}
