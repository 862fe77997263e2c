namespace Quorum.Desktop.Services;

/// <summary>
/// Where the desktop finds its server and keeps its local files. The server address comes from
/// QUORUM_SERVER_URL and the data folder from QUORUM_DATA_DIR, so two desktops or a test can run
/// side by side on one machine.
/// </summary>
public sealed class AppConfiguration
{
    private const string DefaultServerUrl = "http://127.0.0.1:5080/";

    public static AppConfiguration Default { get; } = new(
        Environment.GetEnvironmentVariable("QUORUM_SERVER_URL"),
        Environment.GetEnvironmentVariable("QUORUM_DATA_DIR"));

    public AppConfiguration(string? serverUrl, string? dataDirectory)
    {
        ServerBaseAddress = new Uri(string.IsNullOrWhiteSpace(serverUrl) ? DefaultServerUrl : serverUrl, UriKind.Absolute);
        DataDirectory = string.IsNullOrWhiteSpace(dataDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quorum")
            : dataDirectory;
    }

    public Uri ServerBaseAddress { get; }

    public string DataDirectory { get; }

    /// <summary>
    /// A random id made once per data folder, so local drafts of this installation never mix with
    /// another one's.
    /// </summary>
    public string InstallationId => _installationId ??= LoadInstallationId();

    private string? _installationId;

    private string LoadInstallationId()
    {
        var path = Path.Combine(DataDirectory, "installation-id");
        if (File.Exists(path))
            return File.ReadAllText(path).Trim();

        Directory.CreateDirectory(DataDirectory);
        var id = Guid.NewGuid().ToString("N");
        File.WriteAllText(path, id);
        return id;
    }
}
