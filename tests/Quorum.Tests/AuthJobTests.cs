using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using QuorumServer;
using Xunit;
using static Quorum.Tests.TestHost;

namespace Quorum.Tests;

public sealed class AuthJobTests
{
    [AvaloniaFact]
    public async Task Start_reports_the_server_check_and_asks_for_bootstrap()
    {
        // Disposed when the test ends, so the next test starts its own server.
        await using var server = await StartServerAsync();
        var (window, vm) = await OpenDesktopAsync();

        // No administrator exists yet on a freshly started server, so the desktop asks for the
        // bootstrap code.
        Assert.True(vm.RequiresBootstrap);
        Assert.True(vm.IsLocalAuthenticationEnabled);
        Assert.Contains("bootstrap code", vm.StatusText);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Start_without_a_server_says_so_and_keeps_the_window_open()
    {
        // No stand-in runs on the desktop's port in this test.
        var (window, vm) = await OpenDesktopAsync();

        Assert.StartsWith($"The server at {ServerUrl} cannot be reached:", vm.StatusText);
        Assert.False(vm.IsAuthenticated);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Bootstrap_refuses_a_wrong_code_then_makes_the_first_administrator()
    {
        await using var server = await StartServerAsync();
        var (window, vm) = await OpenDesktopAsync();
        // A wrong code comes first; the refusal must leave the view model signed out so the same
        // form can then succeed with the server's code.
        vm.BootstrapCode = "NOTTHECODE";
        vm.AuthDisplayName = "Ada Admin";
        vm.AuthEmail = "ada@quorum.local";
        vm.AuthPassword = "correct horse";

        await vm.BootstrapAdministratorCommand.ExecuteAsync(null);
        Assert.False(vm.IsAuthenticated);
        Assert.Equal("The bootstrap code is not correct.", vm.StatusText);

        vm.BootstrapCode = server.BootstrapCode;
        await vm.BootstrapAdministratorCommand.ExecuteAsync(null);
        // StatusText is the failure message, so a failed sign-in shows the server's reason.
        Assert.True(vm.IsAuthenticated, vm.StatusText);
        Assert.True(vm.IsAdmin);
        Assert.False(vm.RequiresBootstrap);
        Assert.Equal("Ada Admin", vm.CurrentUserName);
        Assert.Contains(vm.ChannelRooms, room => room.Name == "general");
        Assert.Contains(vm.People, person => person.IsCurrentUser);
        Assert.StartsWith("Create an invitation code", vm.InvitationStatus);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Password_sign_in_refuses_a_wrong_password_and_signs_out_and_in_again()
    {
        await using var server = await StartServerAsync();
        // The administrator is made in another window, so this window meets a server that no
        // longer needs bootstrap.
        var (adminWindow, _) = await BootstrapAdminAsync(server);
        var (window, vm) = await OpenDesktopAsync();
        Assert.False(vm.RequiresBootstrap);
        Assert.StartsWith("Sign in with your Quorum password", vm.StatusText);

        // Sign-in can only succeed with the credentials BootstrapAdminAsync registered.
        vm.AuthEmail = "ada@quorum.local";
        vm.AuthPassword = "wrong horse";
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.False(vm.IsAuthenticated);
        Assert.Equal("The email or password is not correct.", vm.StatusText);

        vm.AuthPassword = "correct horse";
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.True(vm.IsAuthenticated, vm.StatusText);
        Assert.True(vm.IsAdmin);
        Assert.Equal(string.Empty, vm.AuthPassword);
        Assert.NotEmpty(vm.Rooms);

        await vm.SignOutCommand.ExecuteAsync(null);
        Assert.Equal("Signed out.", vm.StatusText);
        Assert.False(vm.IsAuthenticated);
        Assert.False(vm.IsAdmin);
        Assert.Equal("Participant", vm.CurrentUserName);
        Assert.Empty(vm.Rooms);
        Assert.Null(vm.SelectedRoom);

        // The email is still filled in after sign-out, so only the password is entered again.
        vm.AuthPassword = "correct horse";
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.True(vm.IsAuthenticated, vm.StatusText);
        Assert.Contains(vm.ChannelRooms, room => room.Name == "general");
        window.Close();
        adminWindow.Close();
    }

    [AvaloniaFact]
    public async Task Invitation_registers_one_member_and_is_refused_when_used_or_wrong()
    {
        await using var server = await StartServerAsync();
        var (adminWindow, admin) = await BootstrapAdminAsync(server);
        await admin.CreateInvitationCommand.ExecuteAsync(null);
        var code = admin.CreatedInvitationCode;
        // The server changes its collections under state.Sync, so the test reads them under the
        // same lock.
        var state = server.App.Services.GetRequiredService<ServerState>();
        DateTimeOffset expiresAt;
        lock (state.Sync)
            expiresAt = state.Invitations[code].ExpiresAt;
        // Expected text: the code's first eight characters, an ellipsis, then the expiry in the
        // "u" form, yyyy-MM-dd HH:mm:ssZ.
        Assert.Equal($"Invitation {code[..8]}… expires {expiresAt:u}.", admin.InvitationStatus);

        var (memberWindow, member) = await RegisterAsync(code, "bob@quorum.local");
        Assert.True(member.IsAuthenticated, member.StatusText);
        Assert.False(member.IsAdmin);
        Assert.Equal("Bob Member", member.CurrentUserName);
        Assert.False(member.IsRegistrationMode);

        // The same code for a second email shows that an invitation is single-use; a wrong code
        // then gives a different message.
        var (usedWindow, used) = await RegisterAsync(code, "carol@quorum.local");
        Assert.False(used.IsAuthenticated);
        Assert.Equal("This invitation has already been used.", used.StatusText);
        used.InvitationCode = "not-a-code";
        await used.RegisterCommand.ExecuteAsync(null);
        Assert.Equal("The invitation code is not valid.", used.StatusText);
        usedWindow.Close();
        memberWindow.Close();
        adminWindow.Close();
    }

    [AvaloniaFact]
    public async Task Organisation_sign_in_loads_the_user_and_refreshes_its_short_lived_token()
    {
        // Thirty-second tokens are always within the client's one-minute refresh margin.
        await using var server = await StartServerAsync("--Oidc:TokenLifetimeSeconds=30");
        var (window, vm) = await OpenDesktopAsync();

        await vm.SignInWithSsoCommand.ExecuteAsync(null);
        Assert.True(vm.IsAuthenticated, vm.StatusText);
        Assert.Equal("Org User", vm.CurrentUserName);
        Assert.False(vm.IsAdmin);
        Assert.Contains(vm.ChannelRooms, room => room.Name == "general");

        // The code exchange made one session; every later call first traded the rotating refresh
        // token for a new one, so the user holds more sessions and still exactly one refresh token.
        var state = server.App.Services.GetRequiredService<ServerState>();
        lock (state.Sync)
        {
            var user = state.FindUserByEmail("org.user@quorum.local")!;
            Assert.True(state.Sessions.Values.Count(session => session.UserId == user.Id) > 1);
            Assert.Single(state.RefreshTokens.Values, id => id == user.Id);
        }
        window.Close();
    }

    /// <summary>
    /// Opens a new window in registration mode and submits the invitation. The display name and
    /// password are always the same, so two calls differ only by email and by whether the code is
    /// still unused.
    /// </summary>
    private static async Task<(Quorum.Desktop.Views.MainWindow Window, Quorum.Desktop.ViewModels.MainWindowViewModel ViewModel)> RegisterAsync(
        string code, string email)
    {
        var (window, vm) = await OpenDesktopAsync();
        vm.ShowRegistrationCommand.Execute(null);
        vm.InvitationCode = code;
        vm.AuthDisplayName = "Bob Member";
        vm.AuthEmail = email;
        vm.AuthPassword = "member pass";
        await vm.RegisterCommand.ExecuteAsync(null);
        return (window, vm);
    }
}
