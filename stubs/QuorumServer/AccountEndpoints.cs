// Stand-in for the Quorum workspace server: connector accounts (admin) and the caller's work accounts, each with its AI authority.
using Quorum.Contracts;

namespace QuorumServer;

public static class AccountEndpoints
{
    public static void Map(WebApplication app)
    {
        app.MapGet("api/connector-accounts", (HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
            {
                state.Caller(context);
                return state.ConnectorAccounts.Values.Select(record => record.Entry).OrderBy(entry => entry.CreatedAt).ToList();
            }
        });

        app.MapPost("api/admin/connector-accounts", (SaveConnectorAccountRequest body, HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
            {
                ServerState.RequireAdmin(state.Caller(context));
                var record = SaveConnector(state, body, null);
                state.ConnectorAccounts[record.Entry.Id] = record;
                return record.Entry;
            }
        });

        app.MapPut("api/admin/connector-accounts/{id:guid}", (Guid id, SaveConnectorAccountRequest body, HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
            {
                ServerState.RequireAdmin(state.Caller(context));
                var record = SaveConnector(state, body, Connector(state, id));
                state.ConnectorAccounts[id] = record;
                return record.Entry;
            }
        });

        app.MapDelete("api/admin/connector-accounts/{id:guid}", (Guid id, HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
            {
                ServerState.RequireAdmin(state.Caller(context));
                state.ConnectorAccounts.Remove(Connector(state, id).Entry.Id);
                return Results.NoContent();
            }
        });

        app.MapPut("api/admin/connector-accounts/{id:guid}/authority", (Guid id, UpdateToolAuthorityRequest body, HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
            {
                ServerState.RequireAdmin(state.Caller(context));
                var record = Connector(state, id);
                state.ConnectorAccounts[id] = record with
                {
                    Entry = record.Entry with { Authority = CheckAuthority(body?.Authority), UpdatedAt = DateTimeOffset.UtcNow },
                };
                return Results.NoContent();
            }
        });

        app.MapGet("api/work-accounts", (HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
            {
                var me = state.Caller(context);
                return state.WorkAccounts.Values.Where(record => record.OwnerUserId == me.Id).Select(record => record.Entry).ToList();
            }
        });

        app.MapPost("api/work-accounts/zoho/connect", (BeginWorkAccountConnectionRequest body, HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
            {
                var me = state.Caller(context);
                var entry = new WorkAccountEntry(Guid.NewGuid(), WorkAccountProvider.Zoho, me.Email, me.DisplayName,
                    WorkAccountService.Mail | WorkAccountService.Calendar, WorkAccountStatus.Pending, CheckAuthority(body.Authority), null, null);
                var record = new WorkAccountRecord(me.Id, entry, ServerState.NewToken(), DateTimeOffset.UtcNow.AddMinutes(15));
                state.WorkAccounts[entry.Id] = record;
                var url = new Uri($"{QuorumServerApp.ServerBase(context.Request)}/stub/zoho/authorize?token={Uri.EscapeDataString(record.ConnectionToken)}");
                return new WorkAccountAuthorizationResponse(url, record.ConnectionToken, record.TokenExpiresAt);
            }
        });

        app.MapDelete("api/work-accounts/{id:guid}", (Guid id, HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
            {
                state.WorkAccounts.Remove(OwnWorkAccount(state, id, state.Caller(context)).Entry.Id);
                return Results.NoContent();
            }
        });

        app.MapPut("api/work-accounts/{id:guid}/authority", (Guid id, UpdateToolAuthorityRequest body, HttpContext context, ServerState state) =>
        {
            lock (state.Sync)
            {
                var record = OwnWorkAccount(state, id, state.Caller(context));
                state.WorkAccounts[id] = record with { Entry = record.Entry with { Authority = CheckAuthority(body?.Authority) } };
                return Results.NoContent();
            }
        });
    }

    private static ConnectorRecord Connector(ServerState state, Guid id)
        => state.ConnectorAccounts.TryGetValue(id, out var record) ? record : throw ApiException.NotFound("The connector account does not exist.");

    private static WorkAccountRecord OwnWorkAccount(ServerState state, Guid id, UserRecord me)
        => state.WorkAccounts.TryGetValue(id, out var record) && record.OwnerUserId == me.Id
            ? record
            : throw ApiException.NotFound("The work account does not exist.");

    public static ToolAuthorityPolicy CheckAuthority(ToolAuthorityPolicy? authority)
    {
        if (authority is null)
            throw ApiException.BadRequest("The AI authority is missing.");
        if (authority.BulkRecipientThreshold <= 0 || authority.MaximumRecipients <= 0)
            throw ApiException.BadRequest("Recipient limits must be positive numbers.");
        return authority with
        {
            InternalDomains = authority.InternalDomains ?? string.Empty,
            AutomaticRecipientDomains = authority.AutomaticRecipientDomains ?? string.Empty,
        };
    }

    /// <summary>An empty password on update keeps the stored one, since the entry never shows it.</summary>
    private static ConnectorRecord SaveConnector(ServerState state, SaveConnectorAccountRequest body, ConnectorRecord? existing)
    {
        if (string.IsNullOrWhiteSpace(body.AccountId) || string.IsNullOrWhiteSpace(body.DisplayName) || string.IsNullOrWhiteSpace(body.Address)
            || string.IsNullOrWhiteSpace(body.Endpoint) || string.IsNullOrWhiteSpace(body.Username))
            throw ApiException.BadRequest("Account id, name, address, server and user name are required.");
        if (string.IsNullOrEmpty(body.Password) && existing is null)
            throw ApiException.BadRequest("Enter the account's password.");
        if (!Enum.IsDefined(body.Provider) || !Enum.IsDefined(body.OwnerKind))
            throw ApiException.BadRequest("Unknown provider or owner.");
        if (body.Port is < 1 or > 65535)
            throw ApiException.BadRequest("The port must be between 1 and 65535.");
        UserSummary? owner = null;
        if (body.OwnerKind == ConnectorOwnerKind.User)
        {
            if (body.OwnerUserId is not { } ownerId || !state.Users.TryGetValue(ownerId, out var ownerUser) || ownerId == ServerState.AiUserId)
                throw ApiException.BadRequest("Choose the person who owns this account.");
            owner = state.Summary(ownerUser);
        }

        var now = DateTimeOffset.UtcNow;
        var entry = new ConnectorAccountEntry(existing?.Entry.Id ?? Guid.NewGuid(), body.AccountId.Trim(), body.DisplayName.Trim(),
            body.Provider == ConnectorProvider.Smtp ? ConnectorAccountKind.Email : ConnectorAccountKind.Calendar,
            body.Provider, body.Address.Trim(), body.OwnerKind, owner, CheckAuthority(body.Authority), body.IsDefault, body.IsEnabled,
            body.IsEnabled, body.Endpoint.Trim(), body.Username.Trim(),
            (body.AllowedDomains ?? []).Select(domain => domain.Trim()).Where(domain => domain.Length > 0).ToList(),
            existing?.Entry.CreatedAt ?? now, now);
        var password = string.IsNullOrEmpty(body.Password) ? existing!.Password : body.Password;
        return new ConnectorRecord(entry, password, body.Port, body.Security ?? string.Empty, body.AllowInsecureHttp);
    }
}
