// Stand-in for the Quorum workspace server: bearer sessions, bootstrap, password sign-in, invitations.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Quorum.Contracts;

namespace QuorumServer;

/// <summary>
/// A bearer token is a random session key. The hub's WebSocket carries it in the access_token
/// query string, since browsers and the SignalR client cannot set headers there. The user id
/// becomes the NameIdentifier claim, which SignalR also uses as the user identifier.
/// </summary>
public sealed class BearerSessionHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    ServerState state) : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "QuorumBearer";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        string? token = null;
        var header = Request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            token = header["Bearer ".Length..].Trim();
        else if (Request.Path.StartsWithSegments("/hubs"))
            token = Request.Query["access_token"].ToString();
        if (string.IsNullOrEmpty(token))
            return Task.FromResult(AuthenticateResult.NoResult());

        Guid userId;
        lock (state.Sync)
        {
            if (!state.Sessions.TryGetValue(token, out var session) || session.ExpiresAt < DateTimeOffset.UtcNow)
                return Task.FromResult(AuthenticateResult.Fail("Unknown or expired session."));
            userId = session.UserId;
        }

        var identity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, userId.ToString("D"))], SchemeName);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName)));
    }

    protected override async Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        Response.StatusCode = StatusCodes.Status401Unauthorized;
        await Response.WriteAsJsonAsync(new ApiError("unauthorized", "Sign in first."));
    }
}

public static class AuthEndpoints
{
    public static void Map(WebApplication app)
    {
        app.MapGet("api/auth/status", (HttpRequest request, ServerState state) =>
        {
            lock (state.Sync)
            {
                return new AuthStatusResponse(
                    !state.BootstrapDone,
                    new OidcProviderInfo("Stand-in organisation", QuorumServerApp.ServerBase(request) + "/oidc", StandInEndpoints.OidcClientId),
                    LocalAuthenticationEnabled: true);
            }
        });

        app.MapPost("api/auth/bootstrap", (BootstrapAdminRequest body, ServerState state) =>
        {
            lock (state.Sync)
            {
                if (state.BootstrapDone)
                    throw ApiException.Conflict("The workspace already has its first administrator.");
                if (!string.Equals(body.BootstrapCode?.Trim(), state.BootstrapCode, StringComparison.OrdinalIgnoreCase))
                    throw ApiException.Unauthorized("The bootstrap code is not correct.");
                var user = NewAccount(state, body.DisplayName, body.Email, body.Password, isAdmin: true);
                state.BootstrapDone = true;
                return new AuthSessionResponse(state.CreateSession(user.Id), state.Summary(user), true);
            }
        });

        app.MapPost("api/auth/login", (LoginRequest body, ServerState state) =>
        {
            lock (state.Sync)
            {
                var user = string.IsNullOrWhiteSpace(body.Email) ? null : state.FindUserByEmail(body.Email);
                if (user is null || !ServerState.VerifyPassword(user, body.Password ?? string.Empty))
                    throw ApiException.Unauthorized("The email or password is not correct.");
                return new AuthSessionResponse(state.CreateSession(user.Id), state.Summary(user), user.IsAdmin);
            }
        });

        app.MapPost("api/auth/register", async (RegisterWithInvitationRequest body, ServerState state, Realtime realtime) =>
        {
            AuthSessionResponse session;
            lock (state.Sync)
            {
                if (string.IsNullOrWhiteSpace(body.InvitationCode) || !state.Invitations.TryGetValue(body.InvitationCode.Trim(), out var invitation))
                    throw ApiException.BadRequest("The invitation code is not valid.");
                if (invitation.Used)
                    throw ApiException.Conflict("This invitation has already been used.");
                if (invitation.ExpiresAt < DateTimeOffset.UtcNow)
                    throw ApiException.BadRequest("This invitation has expired.");
                var user = NewAccount(state, body.DisplayName, body.Email, body.Password, isAdmin: false);
                state.Invitations[invitation.Code] = invitation with { Used = true };
                session = new AuthSessionResponse(state.CreateSession(user.Id), state.Summary(user), false);
            }
            // The people list of everyone signed in gains the newcomer.
            await realtime.PresenceChanged();
            return session;
        });

        app.MapPost("api/auth/logout", (HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
            {
                state.Caller(context);
                var token = context.Request.Headers.Authorization.ToString()["Bearer ".Length..].Trim();
                state.Sessions.Remove(token);
                return Results.NoContent();
            }
        });

        app.MapPost("api/admin/invitations", (CreateInvitationRequest body, HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
            {
                ServerState.RequireAdmin(state.Caller(context));
                if (body.ExpiresInHours <= 0)
                    throw ApiException.BadRequest("The invitation must be valid for at least one hour.");
                var invitation = new Invitation(ServerState.NewToken(24), DateTimeOffset.UtcNow.AddHours(body.ExpiresInHours), false);
                state.Invitations[invitation.Code] = invitation;
                return new InvitationResponse(invitation.Code, invitation.ExpiresAt);
            }
        });
    }

    private static UserRecord NewAccount(ServerState state, string? displayName, string? email, string? password, bool isAdmin)
    {
        if (string.IsNullOrWhiteSpace(displayName))
            throw ApiException.BadRequest("Enter a display name.");
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            throw ApiException.BadRequest("Enter a valid email address.");
        if (string.IsNullOrEmpty(password))
            throw ApiException.BadRequest("Enter a password.");
        if (state.FindUserByEmail(email) is not null)
            throw ApiException.Conflict("An account with this email already exists.");
        return state.AddUser(email, displayName, password, isAdmin);
    }
}
