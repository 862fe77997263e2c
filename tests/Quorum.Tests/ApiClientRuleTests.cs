using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Quorum.Contracts;
using Quorum.Desktop.Services;
using QuorumServer;
using Xunit;
using static Quorum.Tests.TestHost;

namespace Quorum.Tests;

public sealed class ApiClientRuleTests
{
    [Theory]
    [InlineData("text/html", "<html><body>Service Unavailable</body></html>")]
    [InlineData("application/json", "{\"error\":\"overloaded\"}")]
    public async Task A_refused_call_without_an_ApiError_message_names_the_status_code(string contentType, string body)
    {
        // A proxy in front of the server answers instead of it.
        using var listener = new HttpListener();
        var address = $"http://127.0.0.1:{FreeLoopbackPort()}/";
        listener.Prefixes.Add(address);
        listener.Start();
        var cancellation = TestContext.Current.CancellationToken;
        var answer = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = 503;
            context.Response.ContentType = contentType;
            var bytes = Encoding.UTF8.GetBytes(body);
            await context.Response.OutputStream.WriteAsync(bytes, cancellation);
            context.Response.Close();
        }, cancellation);
        await using var client = new QuorumApiClient(new Uri(address));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.LoginAsync("ada@quorum.local", "correct horse", cancellation));
        Assert.Equal("The server returned HTTP 503.", error.Message);
        await answer;
    }

    [Fact]
    public async Task Concurrent_calls_with_a_token_due_for_refresh_share_one_refresh()
    {
        // A 61-second token falls inside the one-minute refresh margin a second after it is issued,
        // and the refreshed one stays outside it for that second.
        await using var server = await StartServerAsync("--Oidc:TokenLifetimeSeconds=61");
        await using var client = new QuorumApiClient(ServerUrl);
        var cancellation = TestContext.Current.CancellationToken;
        var status = await client.GetAuthStatusAsync(cancellation);
        await client.SignInWithOidcAsync(status.OidcProvider!, cancellation);
        await Task.Delay(1200, cancellation);

        // The stand-in rotates refresh tokens, so a second refresh with the old one would fail.
        var calls = await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => client.GetWorkspaceUsersAsync(cancellation)));

        Assert.All(calls, users => Assert.Contains(users, user => user.DisplayName == "Org User"));
        var state = server.App.Services.GetRequiredService<ServerState>();
        lock (state.Sync)
            Assert.Equal(2, state.Sessions.Count);
    }
}
