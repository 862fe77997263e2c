using System.Text.Json;

namespace Quorum.Desktop.Services;

/// <summary>
/// Per-machine settings in preferences.json of the data folder: the last room of each user,
/// notifications and close-to-tray. Every change is written at once.
/// </summary>
public sealed class DesktopPreferences
{
    private readonly string _path;
    private readonly State _state;

    public DesktopPreferences(string? dataDirectory = null)
    {
        var directory = dataDirectory ?? AppConfiguration.Default.DataDirectory;
        _path = Path.Combine(directory, "preferences.json");
        _state = File.Exists(_path)
            ? JsonSerializer.Deserialize<State>(File.ReadAllText(_path)) ?? new State()
            : new State();
    }

    /// <summary>
    /// The signed-in user whose last room is read and written; null after Logout.
    /// </summary>
    public Guid? CurrentUserId { get; set; }

    public bool NotificationsEnabled
    {
        get => _state.NotificationsEnabled;
        set { _state.NotificationsEnabled = value; Save(); }
    }

    public bool CloseToTray
    {
        get => _state.CloseToTray;
        set { _state.CloseToTray = value; Save(); }
    }

    public Guid? LastRoomId
    {
        get => CurrentUserId is { } user && _state.LastRoomByUser.TryGetValue(user, out var room) ? room : null;
        set
        {
            if (CurrentUserId is not { } user)
                return;
            if (value is { } room)
                _state.LastRoomByUser[user] = room;
            else
                _state.LastRoomByUser.Remove(user);
            Save();
        }
    }

    /// <summary>
    /// Forgets who is signed in, so nothing more is saved for that user; their last room stays for
    /// the next sign-in.
    /// </summary>
    public void Logout() => CurrentUserId = null;

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(_state));
    }

    private sealed class State
    {
        public bool NotificationsEnabled { get; set; } = true;
        public bool CloseToTray { get; set; }
        public Dictionary<Guid, Guid> LastRoomByUser { get; set; } = new();
    }
}
