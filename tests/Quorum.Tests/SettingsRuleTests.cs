/*
 * Tests settings rules against a test server that each test starts, driving the desktop view
 * models headlessly and checking the outcome through a second API client, the server's in-memory
 * state or the view model's status text. The server tests first bootstrap an admin desktop through
 * the shared TestHost helpers, then act, then wait with Until for the asynchronous result. The
 * others build row view models straight from contract entries and compare the text they show. The
 * draft test works on a temporary folder and reopens it, so it checks what the store writes to
 * disk as well as what it holds in memory.
 */
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Quorum.Contracts;
using Quorum.Desktop.Services;
using Quorum.Desktop.ViewModels;
using QuorumServer;
using Xunit;
using static Quorum.Tests.TestHost;

namespace Quorum.Tests;

/// <summary>The rules the settings jobs rest on: limits, trigger editing, row labels, draft keys, error paths.</summary>
public sealed class SettingsRuleTests
{
    /// <summary>
    /// Its two limits, 2 and 8, are positive, so the save test can show they are replaced rather
    /// than kept; the second, third and fifth modes are the ones the connector row test expects as
    /// internal, external and calendar authority.
    /// </summary>
    private static readonly ToolAuthorityPolicy Authority = new(ToolAuthorityMode.Disabled, ToolAuthorityMode.Automatic,
        ToolAuthorityMode.RequireApproval, ToolAuthorityMode.Disabled, ToolAuthorityMode.Automatic, ToolAuthorityMode.Disabled, 2, 8, "@quorum.local");

    [AvaloniaFact]
    public async Task Saving_authority_replaces_limits_that_are_not_positive_whole_numbers_with_the_defaults()
    {
        // The server is disposed when the test ends, after the window is closed.
        await using var server = await StartServerAsync();
        var (window, vm) = await BootstrapAdminAsync(server);
        // A separate client, independent of the view model, creates the account and later reads
        // back what the save stored.
        var client = new QuorumApiClient(ServerUrl);
        client.SetAccessToken((await client.LoginAsync("ada@quorum.local", "correct horse")).AccessToken);
        // A workspace-owned SMTP account that starts with the limits 2 and 8 from Authority.
        var account = await client.CreateConnectorAccountAsync(new SaveConnectorAccountRequest("smtp", "Mail", ConnectorProvider.Smtp,
            "mail@quorum.local", ConnectorOwnerKind.Workspace, null, Authority, false, true, "mail.quorum.local", 465, "SSL", "mail", "secret", []));
        await vm.OpenConnectorSettingsCommand.ExecuteAsync(null);
        // The account list loads asynchronously, so the test polls until the one account is there.
        await Until(() => vm.ConnectorAccounts.Count == 1);

        // Loads this account's authority into the editor fields that the next two lines overwrite.
        vm.ConnectorAccounts[0].EditAuthorityCommand.Execute(null);
        // "0" is a whole number but not positive, and "many" is not a number, so each limit is
        // invalid in a different way.
        vm.ConnectorBulkRecipientThreshold = "0";
        vm.ConnectorMaximumRecipients = "many";
        await vm.SaveConnectorAuthorityCommand.ExecuteAsync(null);

        var saved = (await client.GetConnectorAccountsAsync()).Single(entry => entry.Id == account.Id).Authority;
        // Both limits come back as the defaults 10 and 250, not as the invalid input and not as
        // the account's earlier 2 and 8.
        Assert.Equal((10, 250), (saved.BulkRecipientThreshold, saved.MaximumRecipients));
        window.Close();
    }

    /// <summary>
    /// In each case only the field of the trigger's own kind is filled: an interval shows its
    /// seconds, and the other kinds leave the interval at 900 and the cron field empty unless the
    /// trigger is Cron.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(AutomationTriggerKind.Interval, "300", "300", "")]
    [InlineData(AutomationTriggerKind.Cron, "0 9 * * 1", "900", "0 9 * * 1")]
    [InlineData(AutomationTriggerKind.OneTime, "2030-05-01T09:00:00+02:00", "900", "")]
    public async Task Editing_an_automation_fills_the_field_of_its_trigger_and_saves_the_same_schedule(
        AutomationTriggerKind kind, string value, string interval, string cron)
    {
        await using var server = await StartServerAsync();
        var (window, vm) = await BootstrapAdminAsync(server);
        await Until(() => vm.SelectedRoom is not null);
        // The trigger sets only the one field that matches its kind and leaves the other two null.
        var trigger = new AutomationTrigger(kind, kind == AutomationTriggerKind.Interval ? int.Parse(value) : null,
            kind == AutomationTriggerKind.Cron ? value : null, kind == AutomationTriggerKind.OneTime ? DateTimeOffset.Parse(value) : null);
        // The automation store is read straight from the server to see exactly what the save
        // wrote.
        var state = server.App.Services.GetRequiredService<ServerState>();
        await vm.OpenAutomationManagerCommand.ExecuteAsync(null);
        // The editor is reset first, so the values checked below can only come from the edited
        // row.
        vm.NewAutomationCommand.Execute(null);
        vm.EditAutomationCommand.Execute(new AutomationItemViewModel(new AutomationEntry(Guid.Empty, Guid.Empty, "x", AutomationKind.Reminder,
            trigger, true, "Ping", null, null, null, null, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow)));
        // For example, the Cron case shows "900" and "0 9 * * 1", and the OneTime case shows "900"
        // and "".
        Assert.Equal((interval, cron), (vm.AutomationIntervalSeconds, vm.AutomationCronExpression));

        // Saved as a new automation, the schedule the editor shows must be the one it had.
        vm.EditingAutomationId = null;
        // With no editing id the save creates a new automation, hence the "created" status.
        await vm.SaveAutomationCommand.ExecuteAsync(null);
        Assert.Equal("Reminder created.", vm.AutomationStatus);
        // The server is new for this test, so the automation just created is the only one.
        var saved = state.Automations.Values.Single().Trigger;
        // DateTimeOffset equality compares instants, so a RunAt stored with a different offset
        // still matches the +02:00 value.
        Assert.Equal((trigger.IntervalSeconds, trigger.CronExpression, trigger.RunAt), (saved.IntervalSeconds, saved.CronExpression, saved.RunAt));
        window.Close();
    }

    /// <summary>
    /// The interval is shown in the largest unit that divides it evenly: 172800 s is exactly 2
    /// days, 90000 s is 25 hours but not whole days, 5400 s is 90 minutes but not whole hours, and
    /// 90 s stays in seconds.
    /// </summary>
    [Theory]
    [InlineData(AutomationTriggerKind.Interval, 172800, null, "Every 2d")]
    [InlineData(AutomationTriggerKind.Interval, 90000, null, "Every 25h")]
    [InlineData(AutomationTriggerKind.Interval, 5400, null, "Every 90m")]
    [InlineData(AutomationTriggerKind.Interval, 90, null, "Every 90s")]
    [InlineData(AutomationTriggerKind.Cron, null, "*/5 * * * *", "Cron */5 * * * * · UTC")]
    [InlineData(AutomationTriggerKind.OneTime, null, null, "Once · Not scheduled")]
    public void Automation_rows_describe_their_trigger(AutomationTriggerKind kind, int? seconds, string? cron, string expected)
    {
        var row = new AutomationItemViewModel(new AutomationEntry(Guid.NewGuid(), Guid.NewGuid(), "x", AutomationKind.McpActionChain,
            new AutomationTrigger(kind, seconds, cron), false, null, null, null, null, null, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow));
        Assert.Equal(expected, row.TriggerText);
        // The entry has no run times, a false flag and no actions, so every row shows these same
        // fallback texts.
        Assert.Equal(("Last: Never", "Next: Disabled", "[]"), (row.LastRunText, row.NextRunText, row.McpActionsJson));
    }

    /// <summary>
    /// Details prefers the error over the result, even when the error is only whitespace, as the
    /// third case shows with " " against a null result; the attempt is labelled only when it is
    /// above 1.
    /// </summary>
    [Theory]
    [InlineData(AutomationRunStatus.Failed, false, 3, "boom", "done", "SCHEDULED", "Attempt 3", "boom")]
    [InlineData(AutomationRunStatus.Succeeded, true, 1, null, "done", "RUN NOW", "", "done")]
    [InlineData(AutomationRunStatus.Succeeded, true, 1, " ", null, "RUN NOW", "", " ")]
    public void Run_rows_label_the_run(AutomationRunStatus status, bool manual, int attempt, string? error, string? result,
        string runType, string attemptText, string details)
    {
        var row = new AutomationRunItemViewModel(new AutomationRunEntry(Guid.NewGuid(), Guid.NewGuid(), status, DateTimeOffset.UtcNow, null,
            manual, attempt, error, result));
        // The status label is just the enum name upper-cased, for example FAILED.
        Assert.Equal((status.ToString().ToUpperInvariant(), runType, attemptText, details), (row.StatusText, row.RunTypeText, row.AttemptText, row.Details));
        // HasDetails ignores whitespace, so the third case shows " " as its details but reports
        // none.
        Assert.Equal(!string.IsNullOrWhiteSpace(error) || !string.IsNullOrWhiteSpace(result), row.HasDetails);
    }

    /// <summary>
    /// A user-owned account whose owner argument is null names the user as unknown, while the
    /// service-account kinds mention no user.
    /// </summary>
    [Theory]
    [InlineData(ConnectorProvider.Smtp, ConnectorOwnerKind.User, "SMTP email", "Personal account · Unknown user")]
    [InlineData(ConnectorProvider.CalDav, ConnectorOwnerKind.QuorumAi, "CalDAV calendar", "Quorum AI service account")]
    [InlineData(ConnectorProvider.CalDav, ConnectorOwnerKind.Workspace, "CalDAV calendar", "Workspace service account")]
    public void Connector_rows_name_provider_owner_and_authority(ConnectorProvider provider, ConnectorOwnerKind owner, string providerText, string ownerText)
    {
        // The final three arguments fill the row's constructor and are no-ops here, since only its
        // labels are checked.
        var row = new ConnectorAccountItemViewModel(new ConnectorAccountEntry(Guid.NewGuid(), "a", "A", ConnectorAccountKind.Email, provider,
            "a@quorum.local", owner, null, Authority, false, false, false, "host", "a", [], DateTimeOffset.UtcNow, DateTimeOffset.UtcNow),
            true, _ => { }, _ => Task.CompletedTask);
        // All three flags in the entry are false, and the state label reads DISABLED for every
        // case.
        Assert.Equal((providerText, ownerText, "DISABLED"), (row.ProviderText, row.OwnerText, row.StateText));
        // Only three of the policy's modes appear in the label; the others and the two limits are
        // left out.
        Assert.Equal("AI authority · internal Automatic · external RequireApproval · calendar Automatic", row.AuthorityText);
    }

    [Fact]
    public async Task Draft_store_keeps_each_users_drafts_apart_and_drops_them_with_no_one_signed_in()
    {
        // A unique folder per run keeps runs from reading each other's drafts; it is deleted at
        // the end.
        var folder = Path.Combine(Path.GetTempPath(), "quorum-drafts-" + Guid.NewGuid().ToString("N"));
        var room = Guid.NewGuid();
        var store = new LocalDraftStore(folder);
        // No scope key has been set yet, so this draft is saved with no one signed in.
        await store.StartSendingAsync(room, "nobody");
        // The two scope keys differ only by server address, so the same user on two servers gets
        // separate drafts.
        store.ScopeKey = "install:http://a:ada";
        await store.MarkSendFailedAsync(room, "ada's", "offline");
        store.ScopeKey = "install:http://b:ada";
        await store.StartSendingAsync(room, "other server");
        // Clearing scope a removes Ada's failed draft there and leaves scope b alone.
        await store.ClearDraftScopeAsync("install:http://a:ada");

        // A fresh store on the same folder can only see drafts that were written to disk.
        var reopened = new LocalDraftStore(folder) { ScopeKey = "install:http://a:ada" };
        Assert.Null(reopened.GetDraft(room));
        reopened.ScopeKey = "install:http://b:ada";
        Assert.Equal(("other server", DraftState.Sending), (reopened.GetDraft(room)!.Body, reopened.GetDraft(room)!.State));
        reopened.ScopeKey = null;
        // With no scope nothing is returned, including the draft started before any scope was set.
        Assert.Null(reopened.GetDraft(room));
        Directory.Delete(folder, recursive: true);
    }

    [AvaloniaFact]
    public async Task Automation_buttons_report_a_server_error_in_the_status_line()
    {
        // This is not await using, because the server is disposed partway through and every
        // request after that must fail.
        var server = await StartServerAsync();
        var (window, vm) = await BootstrapAdminAsync(server);
        // The row exists only on the client; the server is stopped before any command sends it.
        var row = new AutomationItemViewModel(new AutomationEntry(Guid.NewGuid(), Guid.Empty, "x", AutomationKind.Reminder,
            new AutomationTrigger(AutomationTriggerKind.Interval, 60), true, "Ping", null, null, null, null, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow));
        await server.DisposeAsync();

        // Each command reports its failure in the status line with its own prefix instead of
        // throwing.
        await vm.ToggleAutomationCommand.ExecuteAsync(row);
        Assert.StartsWith("Automation could not be changed:", vm.AutomationStatus);
        await vm.RunAutomationNowCommand.ExecuteAsync(row);
        Assert.StartsWith("Automation could not run:", vm.AutomationStatus);
        await vm.DeleteAutomationCommand.ExecuteAsync(row);
        Assert.StartsWith("The reminder could not be deleted:", vm.AutomationStatus);
        window.Close();
    }
}
