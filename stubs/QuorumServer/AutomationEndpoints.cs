// Stand-in for the Quorum workspace server: each user's automations, their runs, and the loop that runs them when due.
using Cronos;
using Quorum.Contracts;

namespace QuorumServer;

public static class AutomationEndpoints
{
    public static void Map(WebApplication app)
    {
        app.MapGet("api/automations", (HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
            {
                var me = state.Caller(context);
                return state.Automations.Values.Where(entry => entry.OwnerUserId == me.Id).OrderBy(entry => entry.CreatedAt).ToList();
            }
        });

        app.MapPost("api/automations", (SaveAutomationRequest body, HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
            {
                var me = state.Caller(context);
                Check(body);
                var now = DateTimeOffset.UtcNow;
                var entry = new AutomationEntry(Guid.NewGuid(), me.Id, body.Name.Trim(), body.Kind, body.Trigger, body.Enabled,
                    body.ReminderText?.Trim(), body.McpActions?.ToList(), null, null, null, now, now);
                entry = entry with { NextRunAt = AutomationRunner.FirstRun(entry, now) };
                state.Automations[entry.Id] = entry;
                return entry;
            }
        });

        app.MapPut("api/automations/{id:guid}", (Guid id, SaveAutomationRequest body, HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
            {
                var entry = Own(state, id, state.Caller(context));
                Check(body);
                var now = DateTimeOffset.UtcNow;
                entry = entry with
                {
                    Name = body.Name.Trim(), Kind = body.Kind, Trigger = body.Trigger, Enabled = body.Enabled,
                    ReminderText = body.ReminderText?.Trim(), McpActions = body.McpActions?.ToList(), UpdatedAt = now,
                };
                entry = entry with { NextRunAt = AutomationRunner.FirstRun(entry, now) };
                state.Automations[id] = entry;
                return entry;
            }
        });

        app.MapDelete("api/automations/{id:guid}", (Guid id, HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
            {
                state.Automations.Remove(Own(state, id, state.Caller(context)).Id);
                state.AutomationRuns.RemoveAll(run => run.AutomationId == id);
                return Results.NoContent();
            }
        });

        app.MapPost("api/automations/{id:guid}/enable", (Guid id, HttpContext context, ServerState state) => SetEnabled(id, true, context, state));
        app.MapPost("api/automations/{id:guid}/disable", (Guid id, HttpContext context, ServerState state) => SetEnabled(id, false, context, state));

        app.MapPost("api/automations/{id:guid}/run-now", (Guid id, HttpContext context, ServerState state, AutomationRunner runner) =>
        {
            lock (state.Sync)
                Own(state, id, state.Caller(context));
            return runner.RunAsync(id, isManual: true);
        });

        app.MapGet("api/automations/{id:guid}/runs", (Guid id, int? limit, HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
            {
                Own(state, id, state.Caller(context));
                return state.AutomationRuns.Where(run => run.AutomationId == id)
                    .OrderByDescending(run => run.StartedAt)
                    .Take(Math.Clamp(limit ?? 25, 1, 100))
                    .ToList();
            }
        });
    }

    private static IResult SetEnabled(Guid id, bool enabled, HttpContext context, ServerState state)
    {
        lock (state.Sync)
        {
            var entry = Own(state, id, state.Caller(context));
            var now = DateTimeOffset.UtcNow;
            entry = entry with { Enabled = enabled, UpdatedAt = now };
            // Turning it on schedules the next run; a one-time automation that already ran stays done.
            entry = entry with { NextRunAt = entry.Trigger.Kind == AutomationTriggerKind.OneTime && entry.LastRunAt is not null ? null : AutomationRunner.FirstRun(entry, now) };
            state.Automations[id] = entry;
            return Results.NoContent();
        }
    }

    private static AutomationEntry Own(ServerState state, Guid id, UserRecord me)
        => state.Automations.TryGetValue(id, out var entry) && entry.OwnerUserId == me.Id
            ? entry
            : throw ApiException.NotFound("The automation does not exist.");

    private static void Check(SaveAutomationRequest body)
    {
        if (string.IsNullOrWhiteSpace(body.Name))
            throw ApiException.BadRequest("Enter a name for the automation.");
        if (!Enum.IsDefined(body.Kind) || body.Trigger is null || !Enum.IsDefined(body.Trigger.Kind))
            throw ApiException.BadRequest("Choose what the automation does and when.");
        switch (body.Trigger.Kind)
        {
            case AutomationTriggerKind.Interval when body.Trigger.IntervalSeconds is not > 0:
                throw ApiException.BadRequest("An interval needs a number of seconds greater than zero.");
            case AutomationTriggerKind.Cron when string.IsNullOrWhiteSpace(body.Trigger.CronExpression):
                throw ApiException.BadRequest("A cron schedule needs a cron expression.");
            case AutomationTriggerKind.Cron when !CronExpression.TryParse(body.Trigger.CronExpression, out _):
                throw ApiException.BadRequest("The cron expression does not parse; give five fields: minute, hour, day of month, month, day of week.");
            case AutomationTriggerKind.OneTime when body.Trigger.RunAt is null:
                throw ApiException.BadRequest("A one-time automation needs the time to run.");
        }
        if (body.Kind == AutomationKind.Reminder && string.IsNullOrWhiteSpace(body.ReminderText))
            throw ApiException.BadRequest("A reminder needs its text.");
    }
}

/// <summary>Runs automations, by hand (run-now) or when due (the scheduler).</summary>
public sealed class AutomationRunner(ServerState state, Realtime realtime)
{
    /// <summary>The tools the MCP stand-in offers.</summary>
    public static readonly string[] McpTools = ["system.notify", "mail.send", "calendar.create"];

    /// <summary>The next run from now; a cron trigger is read in UTC, as the desktop labels it.</summary>
    public static DateTimeOffset? FirstRun(AutomationEntry entry, DateTimeOffset now)
        => !entry.Enabled ? null
            : entry.Trigger.Kind switch
            {
                AutomationTriggerKind.Interval => now.AddSeconds(entry.Trigger.IntervalSeconds ?? 0),
                AutomationTriggerKind.OneTime => entry.Trigger.RunAt,
                AutomationTriggerKind.Cron => CronExpression.Parse(entry.Trigger.CronExpression!).GetNextOccurrence(now, TimeZoneInfo.Utc),
                _ => null,
            };

    public async Task<AutomationRunEntry> RunAsync(Guid id, bool isManual)
    {
        AutomationRunEntry run;
        MessageRecord? posted = null;
        RoomRecord? openedRoom = null;
        lock (state.Sync)
        {
            if (!state.Automations.TryGetValue(id, out var entry))
                throw ApiException.NotFound("The automation does not exist.");
            var startedAt = DateTimeOffset.UtcNow;
            string? result = null, error = null;
            switch (entry.Kind)
            {
                case AutomationKind.Reminder:
                    var (room, created) = state.AiRoomOf(entry.OwnerUserId);
                    openedRoom = created ? room : null;
                    posted = state.AddMessage(room.Id, ServerState.AiUserId, entry.ReminderText ?? string.Empty, MessageKind.Ai);
                    result = "Posted the reminder to your Quorum AI conversation.";
                    break;
                case AutomationKind.McpActionChain:
                    var steps = entry.McpActions ?? [];
                    var unknown = steps.FirstOrDefault(step => !McpTools.Contains(step.ToolName));
                    if (unknown is not null)
                        error = $"Unknown MCP tool '{unknown.ToolName}'.";
                    else
                        result = steps.Count == 0 ? "No steps to run." : "Ran " + string.Join(", ", steps.Select(step => step.ToolName)) + ".";
                    break;
            }

            var finishedAt = DateTimeOffset.UtcNow;
            run = new AutomationRunEntry(Guid.NewGuid(), id, error is null ? AutomationRunStatus.Succeeded : AutomationRunStatus.Failed,
                startedAt, finishedAt, isManual, 1, error, result);
            state.AutomationRuns.Add(run);
            var next = isManual ? entry.NextRunAt
                : entry.Trigger.Kind is AutomationTriggerKind.Interval or AutomationTriggerKind.Cron ? FirstRun(entry, finishedAt)
                : null;
            state.Automations[id] = entry with { LastRunAt = startedAt, LastError = error, NextRunAt = next };
        }

        if (openedRoom is not null)
            await realtime.DirectConversationOpened(openedRoom);
        if (posted is not null)
            await realtime.MessageCreated(posted);
        return run;
    }

    public async Task RunDueAsync()
    {
        List<Guid> due;
        lock (state.Sync)
        {
            var now = DateTimeOffset.UtcNow;
            due = state.Automations.Values
                .Where(entry => entry.Enabled && entry.NextRunAt <= now)
                .Select(entry => entry.Id)
                .ToList();
        }
        foreach (var id in due)
        {
            try
            {
                await RunAsync(id, isManual: false);
            }
            catch (ApiException)
            {
                // Deleted between the check and the run.
            }
        }
    }
}

public sealed class AutomationScheduler(AutomationRunner runner) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
                await runner.RunDueAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }
}
