// Stand-in for the Quorum workspace server: builds the web application (services, authentication, errors, routes, hub).
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;
using Quorum.Contracts;

namespace QuorumServer;

public static class QuorumServerApp
{
    /// <summary>
    /// Builds the server without starting it, so a test can host it in-process and read
    /// <see cref="ServerState.BootstrapCode"/> from <c>app.Services</c>.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        builder.Services.AddSingleton<ServerState>();
        builder.Services.AddSingleton<Realtime>();
        builder.Services.AddSingleton<AutomationRunner>();
        builder.Services.AddHostedService<AutomationScheduler>();
        builder.Services.AddSignalR();
        builder.Services
            .AddAuthentication(BearerSessionHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, BearerSessionHandler>(BearerSessionHandler.SchemeName, null);
        builder.Services.AddAuthorization();
        // Nothing here protects data across restarts, so the keys the authentication stack asks
        // for stay in memory instead of being written to the user's profile.
        builder.Services.AddDataProtection().UseEphemeralDataProtectionProvider();
        // A malformed body throws instead of answering an empty 400, so the error middleware can
        // turn it into the ApiError body the desktop shows.
        builder.Services.Configure<RouteHandlerOptions>(options => options.ThrowOnBadRequest = true);
        // JSON stays at the web defaults (camelCase) with no global enum converter: each contract
        // enum decides whether it travels as a name or a number.

        var app = builder.Build();

        var state = app.Services.GetRequiredService<ServerState>();
        app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"Bootstrap code: {state.BootstrapCode}"));

        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (ApiException error) when (!context.Response.HasStarted)
            {
                context.Response.Clear();
                context.Response.StatusCode = error.StatusCode;
                await context.Response.WriteAsJsonAsync(new ApiError(error.Code, error.Message));
            }
            catch (BadHttpRequestException error) when (!context.Response.HasStarted)
            {
                context.Response.Clear();
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await context.Response.WriteAsJsonAsync(new ApiError("bad_request", error.Message));
            }
        });
        app.UseAuthentication();
        app.UseAuthorization();

        AuthEndpoints.Map(app);
        RoomEndpoints.Map(app);
        MessageEndpoints.Map(app);
        LedgerEndpoints.Map(app);
        AiStandIn.Map(app);
        AccountEndpoints.Map(app);
        AutomationEndpoints.Map(app);
        StandInEndpoints.Map(app);
        app.MapHub<ChatHub>("hubs/chat");

        return app;
    }

    /// <summary>
    /// The address the caller used to reach this server, so links handed out (OIDC authority,
    /// Zoho page, GIF images) work with whatever port the server was given.
    /// </summary>
    public static string ServerBase(HttpRequest request) => $"{request.Scheme}://{request.Host}{request.PathBase}";
}

/// <summary>
/// Thrown by any route; the error middleware answers it as an ApiError body with this status.
/// </summary>
public sealed class ApiException(int statusCode, string code, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
    public string Code { get; } = code;

    public static ApiException BadRequest(string message) => new(StatusCodes.Status400BadRequest, "bad_request", message);
    public static ApiException Unauthorized(string message) => new(StatusCodes.Status401Unauthorized, "unauthorized", message);
    public static ApiException Forbidden(string message) => new(StatusCodes.Status403Forbidden, "forbidden", message);
    public static ApiException NotFound(string message) => new(StatusCodes.Status404NotFound, "not_found", message);
    public static ApiException Conflict(string message) => new(StatusCodes.Status409Conflict, "conflict", message);
}
