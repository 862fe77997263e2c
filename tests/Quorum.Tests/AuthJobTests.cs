using Avalonia.Headless.XUnit;
using Xunit;
using Quorum.Desktop.Services;
using static Quorum.Tests.TestHost;

namespace Quorum.Tests;

public sealed class AuthJobTests
{
    [AvaloniaFact]
    public async Task Start_reports_the_server_check_and_asks_for_bootstrap()
    {
        await using var server = await StartServerAsync();
        var (window, vm) = await OpenDesktopAsync();

        Assert.True(vm.RequiresBootstrap);
        Assert.True(vm.IsLocalAuthenticationEnabled);
        Assert.Contains("bootstrap code", vm.StatusText);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Bootstrap_makes_the_first_administrator()
    {
        await using var server = await StartServerAsync();
        var (window, vm) = await BootstrapAdminAsync(server);

        Assert.True(vm.IsAdmin);
        Assert.Equal("Ada Admin", vm.CurrentUserName);
        Assert.Contains(vm.ChannelRooms, room => room.Name == "general");
        window.Close();
    }
}
