using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Quorum.Contracts;
using Quorum.Desktop;
using Quorum.Desktop.Services;
using Quorum.Desktop.ViewModels;
using Quorum.Desktop.Views;
using QuorumServer;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Quorum.Tests.TestHost))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quorum.Tests;

/// <summary>
/// The desktop reads its server address once, so every test runs its own stand-in server on the
/// same loopback port, one test at a time, each with a fresh data folder.
/// </summary>
public static class TestHost
{
    public static readonly int Port = FreeLoopbackPort();
    public static readonly string DataDirectory = Path.Combine(Path.GetTempPath(), "quorum-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("QUORUM_SERVER_URL", $"http://127.0.0.1:{Port}/");
        Environment.SetEnvironmentVariable("QUORUM_DATA_DIR", DataDirectory);
        Environment.SetEnvironmentVariable("BROWSER", Path.Combine(AppContext.BaseDirectory, "open-url.sh"));
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static Uri ServerUrl => new($"http://127.0.0.1:{Port}/");

    public static async Task<StandInServer> StartServerAsync(params string[] settings)
    {
        // Each test starts from clean local files, as a new installation would.
        if (Directory.Exists(DataDirectory))
            Directory.Delete(DataDirectory, recursive: true);
        var app = QuorumServerApp.Build(["--urls", ServerUrl.AbsoluteUri, .. settings]);
        await app.StartAsync();
        return new StandInServer(app, app.Services.GetRequiredService<ServerState>().BootstrapCode);
    }

    /// <summary>
    /// Opens the desktop window the program opens, with its own view model.
    /// </summary>
    public static async Task<(MainWindow Window, MainWindowViewModel ViewModel)> OpenDesktopAsync()
    {
        var window = new MainWindow();
        var viewModel = (MainWindowViewModel)window.DataContext!;
        // The server check answers on the UI thread, which this test holds until it awaits.
        var beforeCheck = viewModel.StatusText;
        await Until(() => viewModel.StatusText != beforeCheck);
        return (window, viewModel);
    }

    /// <summary>
    /// A desktop whose user bootstrapped the workspace, as the first administrator does it.
    /// </summary>
    public static async Task<(MainWindow Window, MainWindowViewModel ViewModel)> BootstrapAdminAsync(
        StandInServer server, string name = "Ada Admin", string email = "ada@quorum.local", string password = "correct horse")
    {
        var (window, vm) = await OpenDesktopAsync();
        vm.BootstrapCode = server.BootstrapCode;
        vm.AuthDisplayName = name;
        vm.AuthEmail = email;
        vm.AuthPassword = password;
        await vm.BootstrapAdministratorCommand.ExecuteAsync(null);
        Assert.True(vm.IsAuthenticated, vm.StatusText);
        return (window, vm);
    }

    /// <summary>
    /// A second desktop whose user registered with an invitation the administrator created.
    /// </summary>
    public static async Task<(MainWindow Window, MainWindowViewModel ViewModel)> RegisterMemberAsync(
        MainWindowViewModel admin, string name, string email, string password = "member pass")
    {
        await admin.CreateInvitationCommand.ExecuteAsync(null);
        var (window, vm) = await OpenDesktopAsync();
        vm.ShowRegistrationCommand.Execute(null);
        vm.InvitationCode = admin.CreatedInvitationCode;
        vm.AuthDisplayName = name;
        vm.AuthEmail = email;
        vm.AuthPassword = password;
        await vm.RegisterCommand.ExecuteAsync(null);
        Assert.True(vm.IsAuthenticated, vm.StatusText);
        return (window, vm);
    }

    /// <summary>Types the text into the composer and sends it, as the Send button does.</summary>
    public static async Task Send(MainWindowViewModel vm, string text)
    {
        await Until(() => vm.SelectedRoom is not null);
        vm.ComposerText = text;
        await vm.SendMessageCommand.ExecuteAsync(null);
    }

    /// <summary>The messages of a room's timeline, without its AI candidates and actions.</summary>
    public static IEnumerable<MessageItemViewModel> Messages(RoomItemViewModel? room)
        => room?.Messages.OfType<MessageItemViewModel>() ?? [];

    public static async Task Until(Func<bool> condition, int timeoutMilliseconds = 10_000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("The condition was not met in time.");
            await Task.Delay(25);
        }
    }

    public static int FreeLoopbackPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

public sealed record StandInServer(WebApplication App, string BootstrapCode) : IAsyncDisposable
{
    /// <summary>
    /// Stops without waiting out the desktops' open realtime connections, which a graceful stop
    /// would wait for until its timeout.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        using var soon = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        await App.StopAsync(soon.Token);
        await App.DisposeAsync();
    }
}
