// Stand-in for the Quorum workspace server: the room ledger (decisions with evidence, actions, approvals, receipts).
using System.Text.Json;
using Quorum.Contracts;

namespace QuorumServer;

public static class LedgerEndpoints
{
    public const string AwaitingApproval = "AwaitingApproval";

    public static void Map(WebApplication app)
    {
        app.MapGet("api/rooms/{roomId:guid}/ledger", (Guid roomId, HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
            {
                var room = state.VisibleRoom(roomId, state.Caller(context));
                return state.Ledger(room.Id);
            }
        });

        app.MapPost("api/rooms/{roomId:guid}/decisions", async (Guid roomId, CreateDecisionRequest body, HttpContext context, ServerState state, Realtime realtime) =>
        {
            DecisionEntry decision;
            lock (state.Sync)
            {
                var me = state.Caller(context);
                var room = state.VisibleRoom(roomId, me);
                if (string.IsNullOrWhiteSpace(body.Title))
                    throw ApiException.BadRequest("Enter a title for the decision.");
                var evidence = (body.EvidenceMessageIds ?? []).Distinct().Select(id =>
                    state.RoomMessages(room.Id).FirstOrDefault(message => message.Id == id)
                    ?? throw ApiException.BadRequest("Evidence must be messages of this room.")).ToList();
                if (body.SupersedesDecisionId is { } oldId
                    && !(state.Decisions.TryGetValue(oldId, out var old) && old.RoomId == room.Id))
                    throw ApiException.BadRequest("The decision it replaces is not in this room.");
                decision = AddDecision(state, room.Id, body.Title.Trim(), body.Summary?.Trim() ?? string.Empty, evidence, state.Actor(me), body.SupersedesDecisionId);
            }
            await realtime.LedgerChanged(roomId);
            return decision;
        });

        app.MapPost("api/decisions/{decisionId:guid}/actions", async (Guid decisionId, CreateActionRequest body, HttpContext context, ServerState state, Realtime realtime) =>
        {
            ActionEntry action;
            lock (state.Sync)
            {
                var me = state.Caller(context);
                if (!state.Decisions.TryGetValue(decisionId, out var decision))
                    throw ApiException.NotFound("The decision does not exist.");
                state.VisibleRoom(decision.RoomId, me);
                if (string.IsNullOrWhiteSpace(body.Title) || string.IsNullOrWhiteSpace(body.Capability))
                    throw ApiException.BadRequest("An action needs a title and a capability.");
                if (!Enum.IsDefined(body.Risk) || !Enum.IsDefined(body.RequestedExecutionMode))
                    throw ApiException.BadRequest("Unknown risk or execution mode.");
                action = AddAction(state, decision, body.Title.Trim(), body.Description?.Trim() ?? string.Empty, body.Capability.Trim(),
                    body.Parameters, body.Risk, body.RequestedExecutionMode, state.Actor(me));
            }
            await realtime.LedgerChanged(action.RoomId);
            return action;
        });

        app.MapPost("api/actions/{actionId:guid}/approvals", async (Guid actionId, RecordApprovalRequest body, HttpContext context, ServerState state, Realtime realtime) =>
        {
            ActionEntry action;
            lock (state.Sync)
            {
                var me = state.Caller(context);
                if (!state.Actions.TryGetValue(actionId, out action!))
                    throw ApiException.NotFound("The action does not exist.");
                state.VisibleRoom(action.RoomId, me);
                if (!Enum.IsDefined(body.Verdict))
                    throw ApiException.BadRequest("Unknown verdict.");
                if (action.Status != AwaitingApproval)
                    throw ApiException.Conflict("This action is not awaiting approval.");
                if (action.Approvals.Any(approval => approval.User.Id == me.Id))
                    throw ApiException.Conflict("You have already reviewed this action.");

                var approval = new ApprovalEntry(Guid.NewGuid(), action.Id, state.Summary(me), body.Verdict, body.Comment, DateTimeOffset.UtcNow);
                action = action with { Approvals = [.. action.Approvals, approval] };
                var approvals = action.Approvals.Count(entry => entry.Verdict is ApprovalVerdict.Approve or ApprovalVerdict.ApproveOnceOut);
                action = body.Verdict switch
                {
                    ApprovalVerdict.Reject => action with { Status = "Rejected" },
                    ApprovalVerdict.RequestChanges => action with { Status = "ChangesRequested" },
                    _ when approvals >= action.RequiredApprovals => Execute(state, action),
                    _ => action,
                };
                state.Actions[action.Id] = action;
            }
            await realtime.LedgerChanged(action.RoomId);
            return action;
        });
    }

    /// <summary>Call inside the lock. Marks a superseded decision as such.</summary>
    public static DecisionEntry AddDecision(ServerState state, Guid roomId, string title, string summary,
        IEnumerable<MessageRecord> evidence, ActorSummary createdBy, Guid? supersedes = null)
    {
        var decision = new DecisionEntry(Guid.NewGuid(), roomId, title, summary, DecisionStatus.Adopted, createdBy, DateTimeOffset.UtcNow,
            supersedes, evidence.Select(state.Evidence).ToList());
        if (supersedes is { } oldId)
            state.Decisions[oldId] = state.Decisions[oldId] with { Status = DecisionStatus.Superseded };
        state.Decisions[decision.Id] = decision;
        return decision;
    }

    /// <summary>
    /// Call inside the lock. High risk needs two approvals; an Automatic action runs at once,
    /// Suggest and Draft stay proposed, RequireApproval waits for reviews.
    /// </summary>
    public static ActionEntry AddAction(ServerState state, DecisionEntry decision, string title, string description, string capability,
        JsonElement parameters, ActionRisk risk, ExecutionMode mode, ActorSummary createdBy)
    {
        if (parameters.ValueKind == JsonValueKind.Undefined)
            parameters = JsonSerializer.SerializeToElement(new { });
        var action = new ActionEntry(Guid.NewGuid(), decision.RoomId, decision.Id, title, description, capability, parameters, risk, mode,
            mode == ExecutionMode.RequireApproval ? AwaitingApproval : "Proposed",
            risk == ActionRisk.High ? 2 : 1, createdBy, DateTimeOffset.UtcNow, [], null);
        if (mode == ExecutionMode.Automatic)
            action = Execute(state, action);
        state.Actions[action.Id] = action;
        return action;
    }

    /// <summary>The stand-in carries out nothing outside itself: it records a receipt naming what would run.</summary>
    private static ActionEntry Execute(ServerState state, ActionEntry action)
    {
        var receiptId = Guid.NewGuid();
        var details = JsonSerializer.SerializeToElement(new { capability = action.Capability, parameters = action.Parameters }, JsonSerializerOptions.Web);
        var receipt = new ExecutionReceipt(receiptId, action.Id, ReceiptOutcome.Success,
            $"Ran {action.Capability} with {action.Parameters.GetRawText()}", $"stand-in:{receiptId:N}", details, state.AiActor, DateTimeOffset.UtcNow);
        return action with { Status = "Executed", Receipt = receipt };
    }
}
