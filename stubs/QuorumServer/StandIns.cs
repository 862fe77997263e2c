// Stand-in for the outside services: the organisation's identity provider (OIDC), Zoho's authorization page,
// the GIF provider and the MCP tool server. None of them reaches anything outside this process.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Quorum.Contracts;

namespace QuorumServer;

/// <summary>
/// The status check always reports the MCP server as available and lists the automation runner's
/// own tools, where a real MCP server reports what it actually offers.
/// </summary>
public static class StandInEndpoints
{
    public const string OidcClientId = "quorum-desktop";
    private const string GifProvider = "Stand-in GIFs";

    public static void Map(WebApplication app)
    {
        MapOidc(app);
        MapZoho(app);
        MapGifs(app);

        app.MapGet("api/mcp/status", (HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
                state.Caller(context);
            return new McpStatusResponse(true, "Stand-in MCP server with tools: " + string.Join(", ", AutomationRunner.McpTools) + ".");
        });
    }

    /// <summary>
    /// Stand-in identity provider: authorize answers the redirect at once for a stand-in identity
    /// (the login_hint email, else org.user@quorum.local); the token endpoint checks PKCE and hands
    /// out ordinary Quorum sessions that expire after Oidc:TokenLifetimeSeconds.
    /// </summary>
    private static void MapOidc(WebApplication app)
    {
        app.MapGet("oidc/.well-known/openid-configuration", (HttpRequest request) =>
        {
            var authority = QuorumServerApp.ServerBase(request) + "/oidc";
            // This discovery document has only the issuer and two endpoints; a real OpenID
            // provider's document also names its signing keys (jwks_uri) and its supported
            // response types.
            return Results.Json(new Dictionary<string, string>
            {
                ["issuer"] = authority,
                ["authorization_endpoint"] = authority + "/authorize",
                ["token_endpoint"] = authority + "/token",
            });
        });

        app.MapGet("oidc/authorize", (HttpRequest request, ServerState state) =>
        {
            var query = request.Query;
            string redirectUri = query["redirect_uri"].ToString(), challenge = query["code_challenge"].ToString();
            if (query["response_type"] != "code" || query["client_id"] != OidcClientId)
                throw ApiException.BadRequest("Unsupported response type or unknown client.");
            if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out _))
                throw ApiException.BadRequest("The redirect_uri is missing or not absolute.");
            if (string.IsNullOrEmpty(challenge) || query["code_challenge_method"] != "S256")
                throw ApiException.BadRequest("A PKCE code_challenge with method S256 is required.");

            var hint = query["login_hint"].ToString().Trim();
            var email = hint.Contains('@') ? hint : "org.user@quorum.local";
            var code = ServerState.NewToken();
            lock (state.Sync)
                state.OidcCodes[code] = new OidcCode(email, challenge, redirectUri, OidcClientId, DateTimeOffset.UtcNow.AddMinutes(5));

            var target = QueryHelpers.AddQueryString(redirectUri, "code", code);
            if (query.ContainsKey("state"))
                target = QueryHelpers.AddQueryString(target, "state", query["state"].ToString());
            return Results.Redirect(target);
        });

        app.MapPost("oidc/token", async (HttpRequest request, ServerState state, Realtime realtime, IConfiguration configuration) =>
        {
            if (!request.HasFormContentType)
                return OAuthError("invalid_request", "Send the token request as a form.");
            var form = await request.ReadFormAsync();
            var lifetime = configuration.GetValue("Oidc:TokenLifetimeSeconds", 3600);
            bool newUser;
            object answer;
            lock (state.Sync)
            {
                if (form["client_id"] != OidcClientId)
                    return OAuthError("invalid_client", "Unknown client.");
                UserRecord? user;
                switch (form["grant_type"].ToString())
                {
                    case "authorization_code":
                        var code = form["code"].ToString();
                        if (!state.OidcCodes.Remove(code, out var issued) || issued.ExpiresAt < DateTimeOffset.UtcNow)
                            return OAuthError("invalid_grant", "The code is unknown, used or expired.");
                        if (form["redirect_uri"] != issued.RedirectUri)
                            return OAuthError("invalid_grant", "The redirect_uri does not match.");
                        var verifierHash = ServerState.Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())));
                        if (verifierHash != issued.CodeChallenge)
                            return OAuthError("invalid_grant", "The code_verifier does not match the code_challenge.");
                        user = state.FindUserByEmail(issued.Email);
                        newUser = user is null;
                        user ??= state.AddUser(issued.Email, DisplayNameFromEmail(issued.Email), null, isAdmin: false);
                        break;
                    case "refresh_token":
                        // Each refresh token works once; the answer carries its replacement.
                        if (!state.RefreshTokens.Remove(form["refresh_token"].ToString(), out var userId) || !state.Users.TryGetValue(userId, out user))
                            return OAuthError("invalid_grant", "The refresh token is unknown or already used.");
                        newUser = false;
                        break;
                    default:
                        return OAuthError("unsupported_grant_type", "Use authorization_code or refresh_token.");
                }

                var accessToken = state.CreateSession(user.Id, DateTimeOffset.UtcNow.AddSeconds(lifetime));
                var refreshToken = ServerState.NewToken();
                state.RefreshTokens[refreshToken] = user.Id;
                // No id_token is returned here, unlike a real OpenID Connect token endpoint, which
                // returns one next to the access token.
                answer = new Dictionary<string, object>
                {
                    ["access_token"] = accessToken,
                    ["token_type"] = "Bearer",
                    ["expires_in"] = lifetime,
                    ["refresh_token"] = refreshToken,
                };
            }
            if (newUser)
                await realtime.PresenceChanged();
            return Results.Json(answer);
        });
    }

    private static IResult OAuthError(string error, string description)
        => Results.Json(new Dictionary<string, string> { ["error"] = error, ["error_description"] = description }, statusCode: StatusCodes.Status400BadRequest);

    /// <summary>"ada.lovelace@example.org" becomes "Ada Lovelace".</summary>
    private static string DisplayNameFromEmail(string email)
    {
        var local = email[..email.IndexOf('@')];
        var words = local.Split(['.', '_', '-', '+'], StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 0 ? email : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(string.Join(' ', words).ToLowerInvariant());
    }

    /// <summary>Stand-in for Zoho's authorization page: visiting the link connects the pending work account.</summary>
    private static void MapZoho(WebApplication app)
    {
        // A visit alone connects the account, with no Zoho sign-in or consent step as on Zoho's
        // real page.
        app.MapGet("stub/zoho/authorize", (string? token, ServerState state) =>
        {
            lock (state.Sync)
            {
                var record = state.WorkAccounts.Values.FirstOrDefault(entry => entry.ConnectionToken == token);
                if (record is null || (record.Entry.Status == WorkAccountStatus.Pending && record.TokenExpiresAt < DateTimeOffset.UtcNow))
                    return Results.Content("<!doctype html><title>Zoho (stand-in)</title><p>This link is unknown or has expired.</p>", "text/html", statusCode: StatusCodes.Status404NotFound);
                // A second visit (a reload) finds the account already connected and says so again.
                if (record.Entry.Status == WorkAccountStatus.Pending)
                {
                    state.WorkAccounts[record.Entry.Id] = record with
                    {
                        Entry = record.Entry with { Status = WorkAccountStatus.Connected, ConnectedAt = DateTimeOffset.UtcNow },
                    };
                }
                return Results.Content("<!doctype html><title>Zoho (stand-in)</title><p>Your Zoho account is connected to Quorum. You can close this window.</p>", "text/html");
            }
        });
    }

    /// <summary>
    /// Stand-in GIF provider: results are made from the query; every image is the same blank GIF,
    /// served here without sign-in (the desktop loads GIFs with a plain HTTP client).
    /// </summary>
    private static void MapGifs(WebApplication app)
    {
        app.MapGet("api/gifs/status", (HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
                state.Caller(context);
            return new GifProviderStatusResponse(true, GifProvider, "GIFs by the stand-in provider",
                "Search stand-in GIFs", "Stand-in images are blank and safe for every audience.");
        });

        app.MapGet("api/gifs/search", (string? q, int? limit, string? cursor, HttpContext context, ServerState state) =>
        {
            if (string.IsNullOrWhiteSpace(q))
                throw ApiException.BadRequest("Enter something to search for.");
            var query = q.Trim();
            var start = int.TryParse(cursor, out var offset) && offset > 0 ? offset : 0;
            var count = Math.Clamp(limit ?? 16, 1, 50);
            var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var baseUrl = QuorumServerApp.ServerBase(context.Request);
            lock (state.Sync)
            {
                state.Caller(context);
                var results = Enumerable.Range(start, count).Select(index =>
                {
                    var id = "standin-" + Hash($"{query.ToLowerInvariant()}:{index}")[..16];
                    // Titles rotate through the query's words so each result reads differently.
                    var title = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(
                        string.Join(' ', words.Skip(index % words.Length).Concat(words.Take(index % words.Length))).ToLowerInvariant()) + $" #{index + 1}";
                    var url = $"{baseUrl}/stub/gifs/{id}.gif";
                    var token = "gif-" + Hash($"selection:{query}:{index}")[..32];
                    state.GifSelections[token] = new GifAttachment(GifProvider, id, title, url, url, url, BlankGif.Width, BlankGif.Height, "Stand-in GIFs");
                    return new GifSearchResult(id, title, url, url, url, BlankGif.Width, BlankGif.Height, "Stand-in GIFs", token);
                }).ToList();
                return new GifSearchResponse(results, (start + count).ToString(CultureInfo.InvariantCulture));
            }
        });

        app.MapGet("stub/gifs/{id}.gif", (string id) => Results.File(BlankGif.Bytes, "image/gif"));
    }

    private static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}

/// <summary>
/// A blank GIF89a: a grey logical screen of Width x Height holding a single 1x1 pixel of the same
/// colour, so it displays at a useful size while staying a few dozen bytes.
/// </summary>
public static class BlankGif
{
    public const int Width = 160;
    public const int Height = 120;

    public static readonly byte[] Bytes = Build();

    private static byte[] Build()
    {
        var gif = new List<byte>();
        gif.AddRange("GIF89a"u8.ToArray());
        gif.AddRange([Width & 0xFF, Width >> 8, Height & 0xFF, Height >> 8]);
        gif.AddRange([0x80, 0x00, 0x00]);                   // global colour table of 2 entries, background index 0
        gif.AddRange([0xCC, 0xCC, 0xCC, 0x00, 0x00, 0x00]); // grey, black
        gif.Add(0x2C);                                      // image descriptor: 1x1 at 0,0
        gif.AddRange([0, 0, 0, 0, 1, 0, 1, 0, 0]);
        gif.AddRange([0x02, 0x02, 0x44, 0x01, 0x00]);       // LZW: clear, index 0, end
        gif.Add(0x3B);                                      // trailer
        return gif.ToArray();
    }
}
