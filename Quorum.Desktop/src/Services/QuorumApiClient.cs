/*
 * Wraps a chat server's HTTP API and its SignalR hub in one client, so the desktop app sees typed
 * async methods and C# events instead of raw requests. Every HTTP request and every hub connect or
 * reconnect gets its bearer token from GetValidAccessTokenAsync. That method returns the stored
 * token, or refreshes it under a semaphore when an SSO session is close to expiry. Credentials are
 * shared state, set by SetAccessToken or SignInWithOidcAsync and cleared by ClearAccessToken or
 * LogoutAsync. StartRealtimeAsync must connect the hub before JoinRoomAsync or LeaveRoomAsync, and
 * it relays hub pushes to the public events. Calls checked by EnsureSuccessAsync turn error
 * responses into InvalidOperationException, while the plain GetFromJsonAsync reads throw the
 * library's HttpRequestException.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Quorum.Contracts;
using Microsoft.AspNetCore.SignalR.Client;

namespace Quorum.Desktop.Services;

/// <summary>
/// One instance owns an HTTP client, a hub connection, an OIDC client and a semaphore, and
/// DisposeAsync releases all four. Each instance is bound to the single server address given to its
/// constructor.
/// </summary>
public sealed class QuorumApiClient : IAsyncDisposable
{
    /// <summary>GetMessagesAsync asks for at most this many messages; a full page may have older ones.</summary>
    public const int InitialHistoryLimit = 200;
    /// <summary>
    /// The handler chain is AccessTokenHandler over a SocketsHttpHandler. The client is disposed
    /// last in DisposeAsync.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Built once in the constructor and never replaced. Its event handlers are attached on the
    /// first StartRealtimeAsync call, not at construction.
    /// </summary>
    private readonly HubConnection _hubConnection;
    /// <summary>
    /// Runs the browser sign-in and the token refresh for SSO sessions.
    /// </summary>
    private readonly OidcPkceClient _oidcClient = new();
    /// <summary>
    /// Initial and maximum count are both 1, so it acts as an async mutex. It is used only around
    /// the refresh in GetValidAccessTokenAsync.
    /// </summary>
    private readonly SemaphoreSlim _tokenRefreshLock = new(1, 1);
    /// <summary>
    /// When this is null or blank, AccessTokenHandler sends requests without an Authorization
    /// header.
    /// </summary>
    private string? _accessToken;
    /// <summary>
    /// Set only by an SSO sign-in or refresh. A password session keeps it null.
    /// </summary>
    private string? _refreshToken;
    /// <summary>
    /// Null for password sessions. GetValidAccessTokenAsync then never refreshes and returns
    /// _accessToken as is.
    /// </summary>
    private DateTimeOffset? _accessTokenExpiresAt;
    /// <summary>
    /// A non-null value marks the session as SSO. It is also the issuer passed to RefreshAsync.
    /// </summary>
    private OidcProviderInfo? _oidcProvider;
    /// <summary>
    /// Set to true once and never reset, so the handlers in StartRealtimeAsync are attached at most
    /// once per instance, even across stop and start cycles.
    /// </summary>
    private bool _hubHandlersRegistered;

    /// <summary>
    /// Only builds the HTTP client and the hub. No request is sent and nothing connects until a
    /// method is called.
    /// </summary>
    public QuorumApiClient(Uri serverBaseAddress)
    {
        // A null address throws ArgumentNullException before any field is set.
        ArgumentNullException.ThrowIfNull(serverBaseAddress);

        // The base address must end with a slash. Without it, a relative path such as "api/rooms"
        // would replace the last segment of the base path instead of being appended to it.
        var normalizedBase = serverBaseAddress.AbsoluteUri.EndsWith('/')
            ? serverBaseAddress
            : new Uri(serverBaseAddress.AbsoluteUri + "/", UriKind.Absolute);

        // Every request goes through AccessTokenHandler, so each call gets the current bearer
        // token and, for SSO sessions, triggers a refresh when it is due.
        _httpClient = new HttpClient(new AccessTokenHandler(GetValidAccessTokenAsync) { InnerHandler = new SocketsHttpHandler() })
        {
            BaseAddress = normalizedBase,
            Timeout = TimeSpan.FromMinutes(2)
        };

        _hubConnection = new HubConnectionBuilder()
            .WithUrl(
                new Uri(normalizedBase, "hubs/chat"),
                options => options.AccessTokenProvider = () => GetValidAccessTokenAsync(CancellationToken.None))
            .WithAutomaticReconnect()
            .Build();
    }

    /// <summary>
    /// Returns the normalized address with its trailing slash, which can differ from the Uri passed
    /// to the constructor. The null-forgiving operator holds because the constructor always sets
    /// BaseAddress.
    /// </summary>
    public Uri ServerBaseAddress => _httpClient.BaseAddress!;

    /// <summary>
    /// Each of these events is raised from a hub callback registered in StartRealtimeAsync, on a
    /// SignalR thread rather than the UI thread. Listeners that touch UI state must marshal to it
    /// themselves. A handler that throws runs inside the SignalR callback.
    /// </summary>
    public event Action<ChatMessage>? MessageReceived;

    public event Action<RoomSummary>? RoomCreated;

    public event Action<RoomSummary>? DirectConversationOpened;

    public event Action<RoomDeletedEvent>? RoomDeleted;

    public event Action<RoomTopicChangedEvent>? RoomTopicChanged;

    public event Action<RoomActivityEvent>? RoomActivity;

    public event Action<MessageChangedEvent>? MessageChanged;

    public event Action<LedgerChangedEvent>? LedgerChanged;

    public event Action<PresenceSnapshot>? PresenceChanged;

    /// <summary>
    /// Raised with "Connected" after StartRealtimeAsync connects, and from the hub's Reconnecting,
    /// Reconnected and Closed callbacks.
    /// </summary>
    public event Action<string>? ConnectionStateChanged;

    /// <summary>
    /// If no token is stored, the handler sends this without an Authorization header, so it works
    /// before sign-in. A non-success status throws HttpRequestException from GetFromJsonAsync,
    /// without the server's ApiError text.
    /// </summary>
    public async Task<AuthStatusResponse> GetAuthStatusAsync(CancellationToken cancellationToken = default)
    {
        // The auth status, bootstrap, GIF status, AI status and MCP status calls throw on an empty
        // body, because the caller has no usable default for them. List and snapshot calls return
        // an empty value instead.
        return await _httpClient.GetFromJsonAsync<AuthStatusResponse>("api/auth/status", cancellationToken)
            ?? throw new InvalidOperationException("The server returned an empty authentication status.");
    }

    /// <summary>
    /// The method stores nothing from the returned session. Later calls are authenticated only
    /// after the caller passes a token to SetAccessToken.
    /// </summary>
    public Task<AuthSessionResponse> BootstrapAdministratorAsync(
        string bootstrapCode,
        string displayName,
        string email,
        string password,
        CancellationToken cancellationToken = default)
    {
        return PostForAsync<AuthSessionResponse>(
            "api/auth/bootstrap",
            new BootstrapAdminRequest(bootstrapCode, displayName, email, password),
            cancellationToken);
    }

    /// <summary>
    /// As with bootstrap, a successful login does not change this client's credentials by itself.
    /// Bad credentials come back as an InvalidOperationException built by EnsureSuccessAsync from
    /// the server's error.
    /// </summary>
    public Task<AuthSessionResponse> LoginAsync(
        string email,
        string password,
        CancellationToken cancellationToken = default)
    {
        return PostForAsync<AuthSessionResponse>(
            "api/auth/login",
            new LoginRequest(email, password),
            cancellationToken);
    }

    /// <summary>
    /// The invitation code, name, email and password are sent as given, with no checks on this
    /// side. Any validation message comes from the server through EnsureSuccessAsync.
    /// </summary>
    public Task<AuthSessionResponse> RegisterAsync(
        string invitationCode,
        string displayName,
        string email,
        string password,
        CancellationToken cancellationToken = default)
    {
        return PostForAsync<AuthSessionResponse>(
            "api/auth/register",
            new RegisterWithInvitationRequest(invitationCode, displayName, email, password),
            cancellationToken);
    }

    /// <summary>
    /// Posts a request with a fixed argument that callers cannot change. The server's answer is
    /// returned through PostForAsync.
    /// </summary>
    public Task<InvitationResponse> CreateInvitationAsync(CancellationToken cancellationToken = default)
    {
        return PostForAsync<InvitationResponse>(
            "api/admin/invitations",
            new CreateInvitationRequest(72),
            cancellationToken);
    }

    /// <summary>
    /// This is for password sessions. It clears any SSO state, so GetValidAccessTokenAsync never
    /// tries to refresh this token.
    /// </summary>
    public void SetAccessToken(string accessToken)
    {
        // A null value throws ArgumentNullException and a blank one throws ArgumentException, in
        // both cases before any field changes. Use ClearAccessToken to go back to anonymous
        // requests.
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        _accessToken = accessToken;
        _refreshToken = null;
        _accessTokenExpiresAt = null;
        _oidcProvider = null;
    }

    /// <summary>
    /// The provider is kept so that later refreshes go to the same issuer that issued the tokens.
    /// </summary>
    public async Task SignInWithOidcAsync(OidcProviderInfo provider, CancellationToken cancellationToken = default)
    {
        // The fields below are assigned only after SignInAsync returns, so a failed or cancelled
        // sign-in leaves the previous session in place.
        var tokens = await _oidcClient.SignInAsync(provider, cancellationToken);
        _accessToken = tokens.AccessToken;
        _refreshToken = tokens.RefreshToken;
        _accessTokenExpiresAt = tokens.ExpiresAt;
        _oidcProvider = provider;
    }

    /// <summary>
    /// This clears only local credentials. The server session and the hub connection are left
    /// untouched.
    /// </summary>
    public void ClearAccessToken()
    {
        // After this, AccessTokenHandler sends requests without an Authorization header.
        // GetValidAccessTokenAsync takes its first branch and returns null.
        _accessToken = null;
        _refreshToken = null;
        _accessTokenExpiresAt = null;
        _oidcProvider = null;
    }

    /// <summary>
    /// A non-success status throws HttpRequestException here. A JSON null body throws the
    /// InvalidOperationException below.
    /// </summary>
    public async Task<BootstrapResponse> GetBootstrapAsync(CancellationToken cancellationToken = default)
    {
        return await _httpClient.GetFromJsonAsync<BootstrapResponse>("api/bootstrap", cancellationToken)
            ?? throw new InvalidOperationException("The server returned an empty bootstrap response.");
    }

    /// <summary>
    /// A JSON null body yields a snapshot built from an empty collection, so callers never receive
    /// null.
    /// </summary>
    public async Task<PresenceSnapshot> GetPresenceAsync(CancellationToken cancellationToken = default)
    {
        return await _httpClient.GetFromJsonAsync<PresenceSnapshot>("api/presence", cancellationToken)
            ?? new PresenceSnapshot([]);
    }

    /// <summary>
    /// Like the other list reads, this returns an empty array, not null, when the body is JSON
    /// null.
    /// </summary>
    public async Task<IReadOnlyList<UserSummary>> GetWorkspaceUsersAsync(CancellationToken cancellationToken = default)
    {
        return await _httpClient.GetFromJsonAsync<IReadOnlyList<UserSummary>>("api/users", cancellationToken)
            ?? Array.Empty<UserSummary>();
    }

    public async Task<IReadOnlyList<ConnectorAccountEntry>> GetConnectorAccountsAsync(CancellationToken cancellationToken = default)
    {
        return await _httpClient.GetFromJsonAsync<IReadOnlyList<ConnectorAccountEntry>>(
            "api/connector-accounts", cancellationToken) ?? Array.Empty<ConnectorAccountEntry>();
    }

    /// <summary>
    /// Serialized, posted and checked through PostForAsync, which also throws on a null response
    /// body.
    /// </summary>
    public Task<ConnectorAccountEntry> CreateConnectorAccountAsync(
        SaveConnectorAccountRequest request, CancellationToken cancellationToken = default)
        => PostForAsync<ConnectorAccountEntry>("api/admin/connector-accounts", request, cancellationToken);

    /// <summary>
    /// The "D" format writes the GUID as 32 hex digits with hyphens and no braces, which is the
    /// path form used by every id route in this class.
    /// </summary>
    public async Task<ConnectorAccountEntry> UpdateConnectorAccountAsync(
        Guid id, SaveConnectorAccountRequest request, CancellationToken cancellationToken = default)
    {
        // The using statement disposes the response after its body has been read below.
        using var response = await _httpClient.PutAsJsonAsync($"api/admin/connector-accounts/{id:D}", request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ConnectorAccountEntry>(cancellationToken)
               ?? throw new InvalidOperationException("The server returned an empty connector account.");
    }

    /// <summary>
    /// No response body is read. Success is signalled only by EnsureSuccessAsync returning without
    /// an exception.
    /// </summary>
    public async Task DeleteConnectorAccountAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"api/admin/connector-accounts/{id:D}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Only the authority policy is sent. The account's other settings go through
    /// UpdateConnectorAccountAsync.
    /// </summary>
    public async Task UpdateConnectorAuthorityAsync(
        Guid id, ToolAuthorityPolicy authority, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PutAsJsonAsync(
            $"api/admin/connector-accounts/{id:D}/authority",
            new UpdateToolAuthorityRequest(authority), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// A JSON null body yields an empty array.
    /// </summary>
    public async Task<IReadOnlyList<WorkAccountEntry>> GetWorkAccountsAsync(CancellationToken cancellationToken = default)
    {
        return await _httpClient.GetFromJsonAsync<IReadOnlyList<WorkAccountEntry>>(
            "api/work-accounts", cancellationToken) ?? Array.Empty<WorkAccountEntry>();
    }

    /// <summary>
    /// This only posts the request and returns the server's authorization response. It opens
    /// nothing by itself; OpenExternalUriAsync is the separate step for showing a URI in the
    /// browser.
    /// </summary>
    public Task<WorkAccountAuthorizationResponse> BeginZohoConnectionAsync(
        ToolAuthorityPolicy authority, CancellationToken cancellationToken = default)
        => PostForAsync<WorkAccountAuthorizationResponse>(
            "api/work-accounts/zoho/connect", new BeginWorkAccountConnectionRequest(authority), cancellationToken);

    /// <summary>
    /// Static and independent of any instance state or token, so no sign-in is needed. It delegates
    /// to the OIDC client's browser launcher.
    /// </summary>
    public static Task OpenExternalUriAsync(Uri uri, CancellationToken cancellationToken = default)
        => OidcPkceClient.OpenBrowserAsync(uri, cancellationToken);

    public async Task DeleteWorkAccountAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"api/work-accounts/{id:D}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task UpdateWorkAccountAuthorityAsync(
        Guid id, ToolAuthorityPolicy authority, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PutAsJsonAsync(
            $"api/work-accounts/{id:D}/authority",
            new UpdateToolAuthorityRequest(authority), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// The server's updated snapshot is returned, so the caller can show it without waiting for the
    /// PresenceChanged push.
    /// </summary>
    public Task<PresenceSnapshot> UpdatePresenceAsync(
        PresenceAvailability availability,
        string statusMessage,
        CancellationToken cancellationToken = default)
    {
        return PostForAsync<PresenceSnapshot>(
            "api/presence/status",
            new UpdatePresenceRequest(availability, statusMessage),
            cancellationToken);
    }

    /// <summary>
    /// Posts the other user's id and returns the room the server opens or reuses for that pair.
    /// </summary>
    public Task<RoomSummary> OpenDirectConversationAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        return PostForAsync<RoomSummary>(
            "api/direct-conversations",
            new OpenDirectConversationRequest(userId),
            cancellationToken);
    }

    /// <summary>
    /// The empty anonymous object serializes as "{}", so the request carries a JSON body with no
    /// fields.
    /// </summary>
    public Task<RoomSummary> OpenAiConversationAsync(CancellationToken cancellationToken = default)
    {
        return PostForAsync<RoomSummary>(
            "api/direct-conversations/ai",
            new { },
            cancellationToken);
    }

    /// <summary>
    /// Throws when the status body is JSON null, because there is no safe default for provider
    /// availability.
    /// </summary>
    public async Task<GifProviderStatusResponse> GetGifProviderStatusAsync(CancellationToken cancellationToken = default)
    {
        return await _httpClient.GetFromJsonAsync<GifProviderStatusResponse>("api/gifs/status", cancellationToken)
            ?? throw new InvalidOperationException("The server returned an empty GIF provider status.");
    }

    public async Task<GifSearchResponse> SearchGifsAsync(
        string query,
        int limit = 16,
        string? cursor = null,
        CancellationToken cancellationToken = default)
    {
        // The query and cursor are escaped, so characters such as '&' or '#' in a search term
        // cannot break the query string.
        var path = $"api/gifs/search?q={Uri.EscapeDataString(query)}&limit={limit}";
        // The cursor is added only when it is present. An empty or blank cursor requests the first
        // page.
        if (!string.IsNullOrWhiteSpace(cursor))
            path += $"&cursor={Uri.EscapeDataString(cursor)}";

        // Example: query "cats & dogs", limit 16 and cursor "abc" give
        // "api/gifs/search?q=cats%20%26%20dogs&limit=16&cursor=abc". The limit is not clamped
        // here. Unlike the GetFromJsonAsync reads, this uses EnsureSuccessAsync, so the server's
        // error text reaches the caller.
        using var response = await _httpClient.GetAsync(path, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<GifSearchResponse>(cancellationToken)
            ?? throw new InvalidOperationException("The server returned an empty GIF search response.");
    }

    /// <summary>
    /// The server is told first. If the logout request fails, an exception is thrown, and the hub
    /// and local tokens stay as they were.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        // For an SSO session whose refresh fails, the exception comes from the handler before the
        // request is sent, and nothing below runs.
        using var response = await _httpClient.PostAsJsonAsync("api/auth/logout", new { }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // The hub is stopped before the token is cleared, so it does not try to reconnect with a
        // token that is already gone.
        await StopRealtimeAsync(cancellationToken);
        // Runs only after the server accepted the logout and the hub is stopped.
        ClearAccessToken();
    }

    /// <summary>
    /// Example path: "api/rooms/&lt;id&gt;/messages?limit=200". Receiving 200 messages means older
    /// ones may exist. Fewer than 200 is a complete first load.
    /// </summary>
    public async Task<IReadOnlyList<ChatMessage>> GetMessagesAsync(Guid roomId, CancellationToken cancellationToken = default)
    {
        // The first load is capped at 200 messages. Older messages come from
        // GetMessageHistoryAsync, starting before a given message ID.
        return await _httpClient.GetFromJsonAsync<IReadOnlyList<ChatMessage>>(
            $"api/rooms/{roomId:D}/messages?limit={InitialHistoryLimit}", cancellationToken) ?? Array.Empty<ChatMessage>();
    }

    /// <summary>
    /// Example with the default limit:
    /// "api/rooms/&lt;room&gt;/messages/history?before=&lt;message&gt;&amp;limit=50". A JSON null
    /// body yields an empty list with a null second value.
    /// </summary>
    public async Task<MessageHistoryResponse> GetMessageHistoryAsync(
        Guid roomId,
        Guid beforeMessageId,
        int limit = 50,
        CancellationToken cancellationToken = default)
    {
        return await _httpClient.GetFromJsonAsync<MessageHistoryResponse>(
            $"api/rooms/{roomId:D}/messages/history?before={beforeMessageId:D}&limit={limit}",
            cancellationToken) ?? new MessageHistoryResponse([], null);
    }

    /// <summary>
    /// A null throughMessageId is sent as a null field. This client adds no meaning of its own to
    /// it.
    /// </summary>
    public async Task<RoomReadState> MarkRoomReadAsync(
        Guid roomId,
        Guid? throughMessageId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PutAsJsonAsync(
            $"api/rooms/{roomId:D}/read",
            new MarkRoomReadRequest(throughMessageId),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<RoomReadState>(cancellationToken)
               ?? throw new InvalidOperationException("The server returned an empty room-read response.");
    }

    /// <summary>
    /// A null query makes Uri.EscapeDataString throw ArgumentNullException before any request. An
    /// empty query is sent as "q=". The room filter is added only when a room id is given, for
    /// example "api/messages/search?q=plan&amp;roomId=&lt;id&gt;".
    /// </summary>
    public async Task<SearchMessagesResponse> SearchMessagesAsync(
        string query,
        Guid? roomId = null,
        CancellationToken cancellationToken = default)
    {
        var path = "api/messages/search?q=" + Uri.EscapeDataString(query);
        if (roomId is not null)
            path += $"&roomId={roomId:D}";

        return await _httpClient.GetFromJsonAsync<SearchMessagesResponse>(path, cancellationToken)
            ?? new SearchMessagesResponse([]);
    }

    /// <summary>
    /// A JSON null body yields a ledger built from three empty collections.
    /// </summary>
    public async Task<RoomLedgerResponse> GetLedgerAsync(Guid roomId, CancellationToken cancellationToken = default)
    {
        return await _httpClient.GetFromJsonAsync<RoomLedgerResponse>($"api/rooms/{roomId:D}/ledger", cancellationToken)
            ?? new RoomLedgerResponse([], [], []);
    }

    /// <summary>
    /// Throws on a JSON null body, like the other status reads.
    /// </summary>
    public async Task<AiObserverStatusResponse> GetAiObserverStatusAsync(CancellationToken cancellationToken = default)
    {
        return await _httpClient.GetFromJsonAsync<AiObserverStatusResponse>("api/ai/status", cancellationToken)
            ?? throw new InvalidOperationException("The server returned an empty AI observer status.");
    }

    public async Task<McpStatusResponse> GetMcpStatusAsync(CancellationToken cancellationToken = default)
    {
        return await _httpClient.GetFromJsonAsync<McpStatusResponse>("api/mcp/status", cancellationToken)
            ?? throw new InvalidOperationException("The server returned an empty MCP status.");
    }

    /// <summary>
    /// The route keeps its trailing slash, so it resolves to ".../api/automations/". The same form
    /// is used for creation below.
    /// </summary>
    public async Task<IReadOnlyList<AutomationEntry>> GetAutomationsAsync(CancellationToken cancellationToken = default)
    {
        return await _httpClient.GetFromJsonAsync<IReadOnlyList<AutomationEntry>>(
            "api/automations/", cancellationToken) ?? Array.Empty<AutomationEntry>();
    }

    public Task<AutomationEntry> CreateAutomationAsync(
        SaveAutomationRequest request, CancellationToken cancellationToken = default)
        => PostForAsync<AutomationEntry>("api/automations/", request, cancellationToken);

    public async Task<AutomationEntry> UpdateAutomationAsync(
        Guid id, SaveAutomationRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PutAsJsonAsync($"api/automations/{id:D}", request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AutomationEntry>(cancellationToken)
               ?? throw new InvalidOperationException("The server returned an empty automation.");
    }

    public async Task DeleteAutomationAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"api/automations/{id:D}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// The flag selects the route, for example true posts to "api/automations/&lt;id&gt;/enable"
    /// and false to ".../disable". Both send an empty JSON body.
    /// </summary>
    public async Task SetAutomationEnabledAsync(Guid id, bool enabled, CancellationToken cancellationToken = default)
    {
        var path = enabled ? "enable" : "disable";
        using var response = await _httpClient.PostAsJsonAsync(
            $"api/automations/{id:D}/{path}",
            new { },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Posts an empty JSON body and returns the run entry the server reports.
    /// </summary>
    public Task<AutomationRunEntry> RunAutomationNowAsync(Guid id, CancellationToken cancellationToken = default)
        => PostForAsync<AutomationRunEntry>($"api/automations/{id:D}/run-now", new { }, cancellationToken);

    public async Task<IReadOnlyList<AutomationRunEntry>> GetAutomationRunsAsync(
        Guid id, int limit = 25, CancellationToken cancellationToken = default)
    {
        // The limit is clamped to 1 through 100 before it goes into the query. For example 0
        // becomes 1, 500 becomes 100 and the default 25 is unchanged.
        return await _httpClient.GetFromJsonAsync<IReadOnlyList<AutomationRunEntry>>(
            $"api/automations/{id:D}/runs?limit={Math.Clamp(limit, 1, 100)}",
            cancellationToken) ?? Array.Empty<AutomationRunEntry>();
    }

    /// <summary>
    /// Throws InvalidOperationException both for a failed status and for a JSON null observation.
    /// </summary>
    public async Task<ObserveRoomResponse> ObserveRoomAsync(Guid roomId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"api/rooms/{roomId:D}/ai/observe", new { }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ObserveRoomResponse>(cancellationToken)
            ?? throw new InvalidOperationException("The server returned an empty AI observation.");
    }

    /// <summary>
    /// The question text is sent unmodified inside AskAiRequest. Any length or content rule is left
    /// to the server.
    /// </summary>
    public Task<AskAiResponse> AskAiAsync(Guid roomId, string question, CancellationToken cancellationToken = default)
    {
        return PostForAsync<AskAiResponse>(
            $"api/rooms/{roomId:D}/ai/ask",
            new AskAiRequest(question),
            cancellationToken);
    }

    /// <summary>
    /// Same route shape as AskAiAsync, but it posts an ExecuteAiRequest to the "execute" endpoint.
    /// </summary>
    public Task<ExecuteAiResponse> ExecuteAiAsync(Guid roomId, string instruction, CancellationToken cancellationToken = default)
    {
        return PostForAsync<ExecuteAiResponse>(
            $"api/rooms/{roomId:D}/ai/execute",
            new ExecuteAiRequest(instruction),
            cancellationToken);
    }

    /// <summary>
    /// Takes only the candidate id. The request body is an empty JSON object.
    /// </summary>
    public Task<StageAiCandidateResponse> StageAiCandidateAsync(
        Guid candidateId,
        CancellationToken cancellationToken = default)
    {
        return PostForAsync<StageAiCandidateResponse>(
            $"api/ai/candidates/{candidateId:D}/stage",
            new { },
            cancellationToken);
    }

    /// <summary>
    /// No response body is read. The method completes normally only on a success status.
    /// </summary>
    public async Task DismissAiCandidateAsync(Guid candidateId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"api/ai/candidates/{candidateId:D}/dismiss",
            new { },
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// The evidence ids are serialized as a JSON array in the order given.
    /// </summary>
    public async Task<DecisionEntry> CreateDecisionAsync(
        Guid roomId,
        string title,
        string summary,
        IReadOnlyList<Guid> evidenceMessageIds,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"api/rooms/{roomId:D}/decisions",
            new CreateDecisionRequest(title, summary, evidenceMessageIds),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<DecisionEntry>(cancellationToken)
            ?? throw new InvalidOperationException("The server returned an empty decision response.");
    }

    /// <summary>
    /// The JsonElement parameters are written into the request as they are, without re-parsing or
    /// validation here.
    /// </summary>
    public async Task<ActionEntry> CreateActionAsync(
        Guid decisionId,
        string title,
        string description,
        string capability,
        JsonElement parameters,
        ActionRisk risk,
        ExecutionMode requestedExecutionMode,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"api/decisions/{decisionId:D}/actions",
            new CreateActionRequest(title, description, capability, parameters, risk, requestedExecutionMode),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ActionEntry>(cancellationToken)
            ?? throw new InvalidOperationException("The server returned an empty action response.");
    }

    public async Task<ActionEntry> ReviewActionAsync(
        Guid actionId,
        ApprovalVerdict verdict,
        CancellationToken cancellationToken = default)
    {
        // The second RecordApprovalRequest value is always null from this client, so only the
        // verdict is sent.
        using var response = await _httpClient.PostAsJsonAsync(
            $"api/actions/{actionId:D}/approvals",
            new RecordApprovalRequest(verdict, null),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ActionEntry>(cancellationToken)
            ?? throw new InvalidOperationException("The server returned an empty action response.");
    }

    /// <summary>
    /// A null member list is passed through as null, not as an empty list.
    /// </summary>
    public async Task<RoomSummary> CreateRoomAsync(
        string name,
        string topic,
        bool isPrivate = false,
        IReadOnlyList<Guid>? memberUserIds = null,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            "api/rooms",
            new CreateRoomRequest(name, topic, isPrivate, memberUserIds),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<RoomSummary>(cancellationToken)
               ?? throw new InvalidOperationException("The server returned an empty room response.");
    }

    /// <summary>
    /// The collection expression gives an empty list when the body is JSON null.
    /// </summary>
    public async Task<IReadOnlyList<RoomMemberEntry>> GetRoomMembersAsync(Guid roomId, CancellationToken cancellationToken = default)
    {
        return await _httpClient.GetFromJsonAsync<IReadOnlyList<RoomMemberEntry>>(
            $"api/rooms/{roomId:D}/members", cancellationToken) ?? [];
    }

    /// <summary>
    /// The returned list is the member set the server reports after the update. A JSON null body
    /// yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<RoomMemberEntry>> UpdateRoomMembersAsync(
        Guid roomId,
        IReadOnlyList<Guid> memberUserIds,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PutAsJsonAsync(
            $"api/rooms/{roomId:D}/members",
            new UpdateRoomMembersRequest(memberUserIds),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<IReadOnlyList<RoomMemberEntry>>(cancellationToken) ?? [];
    }

    /// <summary>
    /// The parameter order (name, isPrivate, topic) differs from UpdateRoomRequest's order (name,
    /// topic, isPrivate), and the arguments are rearranged below. Keep that mapping in mind when
    /// changing either signature.
    /// </summary>
    public async Task<RoomSummary> UpdateRoomAsync(
        Guid roomId,
        string name,
        bool isPrivate,
        string topic,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PutAsJsonAsync(
            $"api/rooms/{roomId:D}",
            new UpdateRoomRequest(name, topic, isPrivate),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<RoomSummary>(cancellationToken)
               ?? throw new InvalidOperationException("The server returned an empty room response.");
    }

    public async Task DeleteRoomAsync(Guid roomId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"api/rooms/{roomId:D}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Returns the same event type that the RoomTopicChanged hub push carries.
    /// </summary>
    public async Task<RoomTopicChangedEvent> UpdateRoomTopicAsync(
        Guid roomId,
        string topic,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PutAsJsonAsync(
            $"api/rooms/{roomId:D}/topic",
            new UpdateRoomTopicRequest(topic),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<RoomTopicChangedEvent>(cancellationToken)
               ?? throw new InvalidOperationException("The server returned an empty room-topic response.");
    }

    /// <summary>
    /// The second SendMessageRequest value is null for text messages. SendGifAsync fills that slot
    /// and leaves the body empty.
    /// </summary>
    public async Task<ChatMessage> SendMessageAsync(
        Guid roomId,
        string body,
        MessageKind kind = MessageKind.Text,
        Guid? replyToMessageId = null,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"api/rooms/{roomId:D}/messages",
            new SendMessageRequest(body, null, kind, replyToMessageId),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<ChatMessage>(cancellationToken)
               ?? throw new InvalidOperationException("The server returned an empty message response.");
    }

    /// <summary>
    /// The edited message comes back in full, so the caller can replace its local copy.
    /// </summary>
    public async Task<ChatMessage> EditMessageAsync(
        Guid messageId,
        string body,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PutAsJsonAsync(
            $"api/messages/{messageId:D}",
            new EditMessageRequest(body),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<ChatMessage>(cancellationToken)
               ?? throw new InvalidOperationException("The server returned an empty edited-message response.");
    }

    /// <summary>
    /// A delete returns the server's resulting message rather than nothing, so the caller can
    /// update the message in place.
    /// </summary>
    public async Task<ChatMessage> DeleteMessageAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"api/messages/{messageId:D}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<ChatMessage>(cancellationToken)
               ?? throw new InvalidOperationException("The server returned an empty deleted-message response.");
    }

    /// <summary>
    /// PUT with the emoji in the body. RemoveReactionAsync instead carries the emoji in the path.
    /// </summary>
    public async Task<ChatMessage> AddReactionAsync(
        Guid messageId,
        string emoji,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PutAsJsonAsync(
            $"api/messages/{messageId:D}/reactions",
            new AddReactionRequest(emoji),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<ChatMessage>(cancellationToken)
               ?? throw new InvalidOperationException("The server returned an empty reaction response.");
    }

    /// <summary>
    /// The emoji is percent-encoded as a path segment. For example "+1" becomes "%2B1", and emoji
    /// characters become their UTF-8 byte escapes.
    /// </summary>
    public async Task<ChatMessage> RemoveReactionAsync(
        Guid messageId,
        string emoji,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync(
            $"api/messages/{messageId:D}/reactions/{Uri.EscapeDataString(emoji)}",
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<ChatMessage>(cancellationToken)
               ?? throw new InvalidOperationException("The server returned an empty reaction response.");
    }

    /// <summary>
    /// The message body is empty and the selection token picks the GIF. Kind and reply use
    /// SendMessageRequest's own defaults.
    /// </summary>
    public async Task<ChatMessage> SendGifAsync(
        Guid roomId,
        string selectionToken,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"api/rooms/{roomId:D}/messages",
            new SendMessageRequest(string.Empty, selectionToken),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<ChatMessage>(cancellationToken)
               ?? throw new InvalidOperationException("The server returned an empty GIF message response.");
    }

    /// <summary>
    /// With an empty files list, the form holds only the body field. Each stream is read from its
    /// current position when the request is sent.
    /// </summary>
    public async Task<ChatMessage> UploadFilesAsync(
        Guid roomId,
        string body,
        IReadOnlyList<QuorumUploadFile> files,
        CancellationToken cancellationToken = default)
    {
        using var form = new MultipartFormDataContent();
        // A null body is sent as an empty string, so the "body" form field is always present.
        form.Add(new StringContent(body ?? string.Empty), "body");

        foreach (var file in files)
        {
            // The caller keeps ownership of each file stream. Disposing the form when this method
            // ends also disposes the stream content built on it.
            var content = new StreamContent(file.Content);
            // Parse throws FormatException for a malformed content type before anything is sent.
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(file.ContentType);
            // Every file goes under the same "files" field name, each with its own file name and
            // content type.
            form.Add(content, "files", file.FileName);
        }

        // The 2-minute client timeout covers the whole upload, so large files on a slow link can
        // time out.
        using var response = await _httpClient.PostAsync($"api/rooms/{roomId:D}/files", form, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<ChatMessage>(cancellationToken)
               ?? throw new InvalidOperationException("The server returned an empty file-message response.");
    }

    /// <summary>
    /// The destination stream is neither rewound nor disposed; the caller owns it.
    /// </summary>
    public async Task DownloadFileAsync(Guid artifactId, Stream destination, CancellationToken cancellationToken = default)
    {
        // ResponseHeadersRead streams the body into the destination instead of buffering it all in
        // memory. The client timeout then covers only the wait for headers, not the copy below.
        using var response = await _httpClient.GetAsync(
            $"api/files/{artifactId:D}",
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        await response.Content.CopyToAsync(destination, cancellationToken);
    }

    /// <summary>
    /// Calling this while the hub is already connected or connecting makes StartAsync throw. Call
    /// StopRealtimeAsync first.
    /// </summary>
    public async Task StartRealtimeAsync(CancellationToken cancellationToken = default)
    {
        // Handlers are registered once per client. Calling On again after StartRealtimeAsync runs
        // a second time would add duplicate handlers, and each event would then fire twice.
        if (!_hubHandlersRegistered)
        {
            _hubConnection.On<ChatMessage>("MessageCreated", message => MessageReceived?.Invoke(message));
            _hubConnection.On<RoomSummary>("RoomCreated", room => RoomCreated?.Invoke(room));
            _hubConnection.On<RoomSummary>("DirectConversationOpened", room => DirectConversationOpened?.Invoke(room));
            _hubConnection.On<RoomDeletedEvent>("RoomDeleted", deleted => RoomDeleted?.Invoke(deleted));
            _hubConnection.On<RoomTopicChangedEvent>("RoomTopicChanged", change => RoomTopicChanged?.Invoke(change));
            _hubConnection.On<RoomActivityEvent>("RoomActivity", activity => RoomActivity?.Invoke(activity));
            _hubConnection.On<MessageChangedEvent>("MessageChanged", change => MessageChanged?.Invoke(change));
            _hubConnection.On<LedgerChangedEvent>("LedgerChanged", change => LedgerChanged?.Invoke(change));
            _hubConnection.On<PresenceSnapshot>("PresenceChanged", snapshot => PresenceChanged?.Invoke(snapshot));
            // Hub lifecycle events are mapped to the three state strings "Reconnecting",
            // "Connected" and "Disconnected" that listeners receive through
            // ConnectionStateChanged.
            _hubConnection.Reconnecting += _ =>
            {
                ConnectionStateChanged?.Invoke("Reconnecting");
                return Task.CompletedTask;
            };
            _hubConnection.Reconnected += _ =>
            {
                ConnectionStateChanged?.Invoke("Connected");
                return Task.CompletedTask;
            };
            _hubConnection.Closed += _ =>
            {
                ConnectionStateChanged?.Invoke("Disconnected");
                return Task.CompletedTask;
            };
            _hubHandlersRegistered = true;
        }

        // If StartAsync throws, "Connected" is not raised. The handlers stay registered, so a
        // retry does not duplicate them.
        await _hubConnection.StartAsync(cancellationToken);
        // The initial start does not raise Reconnected, so "Connected" is reported here.
        ConnectionStateChanged?.Invoke("Connected");
    }

    /// <summary>
    /// A running hub raises its Closed callback when stopped, so listeners receive "Disconnected".
    /// </summary>
    public async Task StopRealtimeAsync(CancellationToken cancellationToken = default)
    {
        // StopAsync is skipped when the hub is already disconnected, so calling logout or stop
        // twice does nothing the second time.
        if (_hubConnection.State != HubConnectionState.Disconnected)
            await _hubConnection.StopAsync(cancellationToken);
    }

    public Task JoinRoomAsync(Guid roomId, CancellationToken cancellationToken = default)
    {
        // Join and leave are sent over the hub, so they fail if StartRealtimeAsync has not
        // connected it.
        return _hubConnection.InvokeAsync("JoinRoom", roomId, cancellationToken);
    }

    /// <summary>
    /// Like JoinRoomAsync, this needs a connected hub.
    /// </summary>
    public Task LeaveRoomAsync(Guid roomId, CancellationToken cancellationToken = default)
    {
        return _hubConnection.InvokeAsync("LeaveRoom", roomId, cancellationToken);
    }

    /// <summary>
    /// The hub is disposed first, so it stops asking for tokens before the refresh lock and the
    /// HTTP client are disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _hubConnection.DisposeAsync();
        // After these calls the instance cannot be used again, and any method that touches these
        // members throws.
        _oidcClient.Dispose();
        _tokenRefreshLock.Dispose();
        _httpClient.Dispose();
    }

    /// <summary>
    /// Example: with expiry at 10:00, a call at 09:58:30 returns the cached token because 10:00 is
    /// later than 09:59:30. A call at 09:59:10 compares 10:00 with 10:00:10 and goes on to refresh.
    /// </summary>
    private async Task<string?> GetValidAccessTokenAsync(CancellationToken cancellationToken)
    {
        // Only SSO sessions with a known expiry are refreshed; a password session or a token set
        // through SetAccessToken is returned as is, even if it is null.
        if (_oidcProvider is null ||
            _accessTokenExpiresAt is null ||
            _accessTokenExpiresAt.Value > DateTimeOffset.UtcNow.AddMinutes(1))
        {
            return _accessToken;
        }

        // If the refresh token is missing, the session cannot be renewed, so every request fails
        // here until the user signs in again.
        if (string.IsNullOrWhiteSpace(_refreshToken))
            throw new InvalidOperationException("The SSO session expired. Sign in again.");

        // Only one refresh runs at a time. Concurrent HTTP requests and the hub's token provider
        // can all reach this point at once, and each refresh replaces the refresh token.
        await _tokenRefreshLock.WaitAsync(cancellationToken);
        try
        {
            // Check the expiry again after taking the lock. A caller that waited behind a finished
            // refresh then reuses the new token and does not refresh a second time with a refresh
            // token that has already been replaced.
            if (_accessTokenExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1))
                return _accessToken;

            // This reads _oidcProvider and _refreshToken, which were checked outside the lock. A
            // ClearAccessToken call in between would pass null values here.
            var tokens = await _oidcClient.RefreshAsync(_oidcProvider, _refreshToken, cancellationToken);
            // The three token fields are written together inside the lock, so later callers see
            // the new expiry and do not refresh again.
            _accessToken = tokens.AccessToken;
            // RefreshAsync's new refresh token replaces the old one. The replacement is the reason
            // only one refresh may run at a time.
            _refreshToken = tokens.RefreshToken;
            _accessTokenExpiresAt = tokens.ExpiresAt;
            return _accessToken;
        }
        finally
        {
            // Released in finally, so a refresh that throws or is cancelled does not block later
            // callers. The old tokens then stay, and the next call tries the refresh again.
            _tokenRefreshLock.Release();
        }
    }

    /// <summary>
    /// The token delegate is called once for each request, right before it is sent, so every
    /// request picks up the latest token or refresh.
    /// </summary>
    private sealed class AccessTokenHandler(
        Func<CancellationToken, Task<string?>> getAccessToken) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // A refresh failure thrown here surfaces from the HttpClient call, and the request is
            // never sent.
            var accessToken = await getAccessToken(cancellationToken);
            // When there is no token, any Authorization header is removed, so requests such as the
            // auth status check go out anonymously.
            request.Headers.Authorization = string.IsNullOrWhiteSpace(accessToken)
                ? null
                : new AuthenticationHeaderValue("Bearer", accessToken);
            // Passes the request on to the inner SocketsHttpHandler set in the constructor.
            return await base.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>
    /// A non-success response becomes an InvalidOperationException that carries the server's error
    /// message when the body parses as ApiError. Otherwise the message is only the status code, for
    /// example "The server returned HTTP 503."
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Any 2xx status counts as success. Nothing is read from the body in that case.
        if (response.IsSuccessStatusCode)
            return;

        ApiError? error = null;
        try
        {
            // A body that is not JSON, such as an HTML error page from a proxy, is ignored, and
            // the exception falls back to the status code.
            error = await response.Content.ReadFromJsonAsync<ApiError>(cancellationToken);
        }
        catch (JsonException)
        {
        }

        // An empty body also throws JsonException during reading and falls back to the status-code
        // message. For example, a 404 with no body gives "The server returned HTTP 404."
        throw new InvalidOperationException(
            error?.Message ?? $"The server returned HTTP {(int)response.StatusCode}.");
    }

    /// <summary>
    /// This is the shared path for POST calls that return a body. It throws both on failure and on
    /// an empty or null JSON response.
    /// </summary>
    private async Task<TResponse> PostForAsync<TResponse>(
        string path,
        object body,
        CancellationToken cancellationToken)
    {
        // The body is declared as object, so System.Text.Json serializes its runtime type. An
        // anonymous "new { }" becomes "{}".
        using var response = await _httpClient.PostAsJsonAsync(path, body, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        // The message here is generic. Callers that need endpoint-specific wording, like the PUT
        // methods above, read the body themselves.
        return await response.Content.ReadFromJsonAsync<TResponse>(cancellationToken)
               ?? throw new InvalidOperationException("The server returned an empty response.");
    }
}
