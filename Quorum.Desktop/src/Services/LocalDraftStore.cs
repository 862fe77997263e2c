using System.Diagnostics;
using System.Text.Json;

namespace Quorum.Desktop.Services;

/// <summary>
/// Composer drafts and the outbox of unsent messages, kept in drafts.json of the data folder.
/// Drafts are stored under a scope key ("installation:server:user") and the outbox under the
/// outbox key "outbox:" + scope key, so one user's state on one server never leaks into another's.
/// The VM sets ScopeKey at sign-in; calls made with no scope key set are dropped.
/// </summary>
public sealed class LocalDraftStore
{
    private const string OutboxPrefix = "outbox:";
    private readonly string _path;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly Dictionary<string, Dictionary<Guid, DraftEntry>> _drafts;
    private readonly Dictionary<string, List<OutboxEntry>> _outbox;

    public LocalDraftStore(string? dataDirectory = null)
    {
        _path = Path.Combine(dataDirectory ?? AppConfiguration.Default.DataDirectory, "drafts.json");
        var file = File.Exists(_path)
            ? JsonSerializer.Deserialize<StoreFile>(File.ReadAllText(_path)) ?? new StoreFile()
            : new StoreFile();
        _drafts = file.Drafts;
        _outbox = file.Outbox;
    }

    public string? ScopeKey { get; set; }

    public Task StartSendingAsync(Guid roomId, string body)
        => UpdateAsync(() => SetDraft(roomId, new DraftEntry(body, DraftState.Sending, null, DateTimeOffset.UtcNow)));

    public Task MarkSendFailedAsync(Guid roomId, string body, string error)
        => UpdateAsync(() => SetDraft(roomId, new DraftEntry(body, DraftState.Failed, error, DateTimeOffset.UtcNow)));

    public Task QueueOutboxAsync(Guid roomId, string body, string error)
        => UpdateAsync(() =>
        {
            if (ScopeKey is null) return;
            var key = OutboxPrefix + ScopeKey;
            if (!_outbox.TryGetValue(key, out var queue))
                _outbox[key] = queue = new List<OutboxEntry>();
            queue.Add(new OutboxEntry(roomId, body, error, DateTimeOffset.UtcNow));
        });

    public DraftEntry? GetDraft(Guid roomId)
        => ScopeKey is not null && _drafts.TryGetValue(ScopeKey, out var drafts) && drafts.TryGetValue(roomId, out var draft) ? draft : null;

    public Task ClearDraftScopeAsync(string scopeKey) => UpdateAsync(() => _drafts.Remove(scopeKey));

    public IReadOnlyList<string> OutboxKeys() => _outbox.Keys.ToArray();

    public Task ClearOutboxAsync(string outboxKey, string reason)
        => UpdateAsync(() =>
        {
            if (_outbox.Remove(outboxKey, out var queue))
                Debug.WriteLine($"Cleared {queue.Count} outbox message(s) of {outboxKey}: {reason}");
        });

    private void SetDraft(Guid roomId, DraftEntry draft)
    {
        if (ScopeKey is null) return;
        if (!_drafts.TryGetValue(ScopeKey, out var drafts))
            _drafts[ScopeKey] = drafts = new Dictionary<Guid, DraftEntry>();
        drafts[roomId] = draft;
    }

    private async Task UpdateAsync(Action change)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            change();
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(new StoreFile { Drafts = _drafts, Outbox = _outbox })).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    private sealed class StoreFile
    {
        public Dictionary<string, Dictionary<Guid, DraftEntry>> Drafts { get; set; } = new();
        public Dictionary<string, List<OutboxEntry>> Outbox { get; set; } = new();
    }
}

public enum DraftState { Sending, Failed }

public sealed record DraftEntry(string Body, DraftState State, string? Error, DateTimeOffset UpdatedAt);

public sealed record OutboxEntry(Guid RoomId, string Body, string Error, DateTimeOffset QueuedAt);
