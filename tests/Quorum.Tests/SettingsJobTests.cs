/*
 * Exercises the settings side of the desktop view model against a live test server. Automations
 * are created, edited, toggled, run and deleted, and their validation messages come in a fixed
 * order. Connector accounts can be managed only by administrators, and a work account is connected
 * through a browser link that the test visits itself. Local drafts survive a failed send and are
 * cleared per server scope on sign-out, while preferences outlive a restart and MCP status comes
 * from the server. Two helpers fill the automation and connector forms, so every save sets the
 * same fields.
 */
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Quorum.Contracts;
using Quorum.Desktop.Services;
using Quorum.Desktop.ViewModels;
using QuorumServer;
using Xunit;
using static Quorum.Tests.TestHost;

namespace Quorum.Tests;

/// <summary>Jobs 18–23: automations, connector and work accounts, drafts, preferences, MCP status.</summary>
public sealed class SettingsJobTests
{
    [AvaloniaFact]
    public async Task Automations_are_created_listed_edited_toggled_run_and_deleted()
    {
        await using var server = await StartServerAsync();
        var (window, vm) = await BootstrapAdminAsync(server);
        await Until(() => vm.SelectedRoom is not null);
        await vm.OpenAutomationManagerCommand.ExecuteAsync(null);

        // An interval of 7200 seconds is shown as "Every 2h".
        await SaveAutomationAsync(vm, "Stand-up", AutomationKind.Reminder, AutomationTriggerKind.Interval, "7200", reminder: "Stand up");
        Assert.Equal("Reminder created.", vm.AutomationStatus);
        // The chain steps are passed as a JSON array of tool calls, each with a tool name and
        // parameters.
        await SaveAutomationAsync(vm, "Notify", AutomationKind.McpActionChain, AutomationTriggerKind.Cron, "0 9 * * 1",
            steps: """[{"ToolName":"system.notify","Parameters":{"text":"hi"}}]""");
        // The one-time reminder takes local time text; the date lies far ahead so it passes the
        // future-time check.
        await SaveAutomationAsync(vm, "Once", AutomationKind.Reminder, AutomationTriggerKind.OneTime, "2030-05-01 09:00", reminder: "Later");
        await Until(() => vm.Automations.Count == 3);
        // The indexes below rely on the list keeping creation order: interval, cron, then
        // one-time.
        var interval = vm.Automations[0];
        // An automation that has never run reads "Last: Never".
        Assert.Equal(("REMINDER", "Every 2h", "Last: Never"), (interval.KindText, interval.TriggerText, interval.LastRunText));
        Assert.Equal(("MCP ACTION CHAIN", "Cron 0 9 * * 1 · UTC"), (vm.Automations[1].KindText, vm.Automations[1].TriggerText));
        Assert.Contains("system.notify", vm.Automations[1].McpActionsJson);
        Assert.StartsWith("Once · May 1", vm.Automations[2].TriggerText);
        // Enabled interval and cron automations both get a computed next run.
        Assert.NotEqual("Next: Not scheduled", interval.NextRunText);
        Assert.NotEqual("Next: Not scheduled", vm.Automations[1].NextRunText);

        // Editing loads the chosen item into the form, so the save updates it; the count later
        // falls from three to two, not four.
        vm.EditAutomationCommand.Execute(interval);
        vm.AutomationName = "Stretch";
        await vm.SaveAutomationCommand.ExecuteAsync(null);
        await Until(() => vm.Automations.Any(item => item.Name == "Stretch"));

        // Toggle takes the row as its parameter; the first call pauses it, which shows "Next:
        // Disabled", and the second resumes it.
        await vm.ToggleAutomationCommand.ExecuteAsync(vm.Automations[0]);
        await Until(() => !vm.Automations[0].Enabled);
        Assert.Equal(("Automation paused.", "Next: Disabled"), (vm.AutomationStatus, vm.Automations[0].NextRunText));
        await vm.ToggleAutomationCommand.ExecuteAsync(vm.Automations[0]);
        await Until(() => vm.Automations[0].Enabled);

        // Running the cron chain now records one run, and the runs panel title names that
        // automation.
        await vm.RunAutomationNowCommand.ExecuteAsync(vm.Automations[1]);
        await Until(() => vm.AutomationRuns.Count == 1);
        Assert.Equal(("Automation completed.", "SUCCEEDED", "RUN NOW"), (vm.AutomationStatus, vm.AutomationRuns[0].StatusText, vm.AutomationRuns[0].RunTypeText));
        Assert.Equal("Recent runs · Notify", vm.SelectedAutomationRunsTitle);

        // Index 0 is the renamed reminder, so the status names the reminder kind.
        await vm.DeleteAutomationCommand.ExecuteAsync(vm.Automations[0]);
        await Until(() => vm.Automations.Count == 2);
        Assert.Equal("Reminder deleted.", vm.AutomationStatus);

        // A cron made only of whitespace counts as empty.
        await SaveAutomationAsync(vm, "No cron", AutomationKind.McpActionChain, AutomationTriggerKind.Cron, " ", steps: "[]");
        Assert.Equal("Enter a CRON expression.", vm.AutomationStatus);
        await SaveAutomationAsync(vm, "No time", AutomationKind.Reminder, AutomationTriggerKind.OneTime, "", reminder: "x");
        Assert.Equal("Enter a future local time for the reminder.", vm.AutomationStatus);

        // Signed out there is no open room either, so that refusal is the one that answers first.
        await vm.SignOutCommand.ExecuteAsync(null);
        await SaveAutomationAsync(vm, "Orphan", AutomationKind.Reminder, AutomationTriggerKind.Interval, "60", reminder: "x");
        // The missing-room refusal comes before any field checks.
        Assert.Equal("Select a room before saving an automation.", vm.AutomationStatus);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Connector_accounts_are_managed_by_administrators_only()
    {
        await using var server = await StartServerAsync();
        var (window, vm) = await BootstrapAdminAsync(server);
        var (memberWindow, member) = await RegisterMemberAsync(vm, "Max Member", "max@quorum.local");
        await vm.OpenConnectorSettingsCommand.ExecuteAsync(null);
        // The owner candidates are the administrator and the one registered member.
        await Until(() => vm.ConnectorOwnerCandidates.Count == 2);

        FillConnector(vm, "smtp-1", "Team mail", ConnectorProvider.Smtp);
        // This account is owned by one user instead of the workspace, so its owner text names that
        // person.
        vm.SelectedConnectorOwner = ConnectorOwnerKind.User;
        vm.SelectedConnectorOwnerUser = vm.ConnectorOwnerCandidates.Single(option => option.DisplayName == "Max Member");
        vm.ConnectorExternalMailAuthority = ToolAuthorityMode.RequireApproval;
        vm.ConnectorMaximumRecipients = "20";
        // The domain list is written with a space after the comma; the stored account comes back
        // trimmed into two entries.
        vm.ConnectorAllowedDomains = "quorum.local, example.org";
        await vm.SaveConnectorAccountCommand.ExecuteAsync(null);
        Assert.Equal("Email account connected.", vm.ConnectorSettingsStatus);
        FillConnector(vm, "cal-1", "Team calendar", ConnectorProvider.CalDav);
        await vm.SaveConnectorAccountCommand.ExecuteAsync(null);
        await Until(() => vm.ConnectorAccounts.Count == 2);

        // Index 0 is the mail account saved first; the calendar is index 1.
        var smtp = vm.ConnectorAccounts[0];
        Assert.Equal(("SMTP email", "Personal account · Max Member"), (smtp.ProviderText, smtp.OwnerText));
        Assert.Equal(["quorum.local", "example.org"], smtp.AllowedDomains);
        Assert.Equal(20, smtp.Authority.MaximumRecipients);
        Assert.Equal("CalDAV calendar", vm.ConnectorAccounts[1].ProviderText);

        // EditAuthority loads this account's authority into the form, and only the authority is
        // saved.
        smtp.EditAuthorityCommand.Execute(null);
        vm.ConnectorCalendarAuthority = ToolAuthorityMode.Automatic;
        await vm.SaveConnectorAuthorityCommand.ExecuteAsync(null);
        Assert.Equal("Zoho authority saved.", vm.ConnectorSettingsStatus);
        await Until(() => vm.ConnectorAccounts[0].Authority.CalendarChanges == ToolAuthorityMode.Automatic);

        // The removal status uses the account's display name.
        await vm.ConnectorAccounts[1].DeleteCommand.ExecuteAsync(null);
        await Until(() => vm.ConnectorAccounts.Count == 1);
        Assert.Equal("Team calendar removed.", vm.ConnectorSettingsStatus);

        // The form still holds the calendar fields, so clearing the username alone triggers the
        // required-fields message.
        vm.ConnectorUsername = "";
        await vm.SaveConnectorAccountCommand.ExecuteAsync(null);
        Assert.Equal("Account ID, display name, email address, endpoint, and username are required.", vm.ConnectorSettingsStatus);

        // A member is refused before the panel opens, and the reason is shown in the connector
        // status.
        await member.OpenConnectorSettingsCommand.ExecuteAsync(null);
        Assert.False(member.IsConnectorSettingsOpen);
        Assert.Equal("Only administrators can manage Zoho accounts.", member.ConnectorSettingsStatus);
        memberWindow.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task Work_account_connects_through_the_browser_then_changes_authority_and_disconnects()
    {
        await using var server = await StartServerAsync();
        var (window, vm) = await BootstrapAdminAsync(server);
        await vm.OpenConnectorSettingsCommand.ExecuteAsync(null);

        // The connect command is started but not awaited; it completes only after the authorize
        // link has been visited.
        var connecting = vm.ConnectZohoCommand.ExecuteAsync(null);
        // The headless launcher opens nothing, so the test visits the link as the browser would.
        var state = server.App.Services.GetRequiredService<ServerState>();
        string? token = null;
        // The lambda assigns token as it checks it, so the loop ends holding the first non-null
        // token.
        await Until(() => (token = state.WorkAccounts.Values.FirstOrDefault()?.ConnectionToken) is not null);
        using (var browser = new HttpClient())
            (await browser.GetAsync(new Uri(ServerUrl, $"stub/zoho/authorize?token={Uri.EscapeDataString(token!)}"))).EnsureSuccessStatusCode();
        await connecting;
        Assert.Equal("Zoho account ada@quorum.local connected.", vm.ConnectorSettingsStatus);
        var account = Assert.Single(vm.WorkAccounts);
        Assert.Equal("CONNECTED", account.StatusBadge);

        account.EditAuthorityCommand.Execute(null);
        // Opening authority editing for a connected account allows saving.
        Assert.True(vm.CanSaveWorkAuthority);
        vm.WorkReadMailAuthority = ToolAuthorityMode.Automatic;
        await vm.SaveWorkAccountAuthorityCommand.ExecuteAsync(null);
        Assert.Equal("Work account authority saved.", vm.ConnectorSettingsStatus);
        account = Assert.Single(vm.WorkAccounts);
        Assert.StartsWith("AI authority · read Automatic", account.ScopeSummary);

        // Disconnecting removes the only work account and reports it by the account's display
        // name.
        await account.DisconnectCommand.ExecuteAsync(null);
        Assert.Empty(vm.WorkAccounts);
        Assert.Equal("Ada Admin disconnected.", vm.ConnectorSettingsStatus);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Failed_send_is_kept_as_a_draft_and_sign_out_clears_only_this_servers_drafts()
    {
        // The server is not declared with await using because it is disposed partway through to
        // make the send fail.
        var server = await StartServerAsync();
        // An earlier run against another server left its outbox here; this sign-out must keep it.
        var other = new LocalDraftStore { ScopeKey = "other-install:http://elsewhere:user" };
        // One outbox entry is queued under the other scope before the app signs in.
        await other.QueueOutboxAsync(Guid.NewGuid(), "elsewhere", "offline");
        var (window, vm) = await BootstrapAdminAsync(server);
        await Until(() => vm.SelectedRoom is not null);
        var roomId = vm.SelectedRoom!.Id;

        // With the server gone, the next send cannot reach it.
        await server.DisposeAsync();
        vm.ComposerText = "lost in transit";
        await vm.SendMessageCommand.ExecuteAsync(null);
        // The failed send leaves the text in the composer.
        Assert.Equal("lost in transit", vm.ComposerText);
        var me = vm.People.Single(person => person.IsCurrentUser).Id;
        // The scope key is the installation id, the server URL without a trailing slash, and the
        // user id in D format; any mismatch makes the draft lookup return null.
        var store = new LocalDraftStore { ScopeKey = $"{AppConfiguration.Default.InstallationId}:{ServerUrl.AbsoluteUri.TrimEnd('/')}:{me:D}" };
        Assert.Equal(DraftState.Failed, store.GetDraft(roomId)!.State);
        // drafts.json holds an Outbox object keyed by "outbox:" plus the scope key, and its array
        // holds the one failed body.
        using (var file = JsonDocument.Parse(File.ReadAllText(Path.Combine(DataDirectory, "drafts.json"))))
        {
            var outbox = file.RootElement.GetProperty("Outbox").GetProperty("outbox:" + store.ScopeKey);
            Assert.Equal("lost in transit", Assert.Single(outbox.EnumerateArray()).GetProperty("Body").GetString());
        }

        await vm.SignOutCommand.ExecuteAsync(null);
        // A fresh store rereads the file, so the check sees what sign-out wrote.
        var after = new LocalDraftStore { ScopeKey = store.ScopeKey };
        Assert.Null(after.GetDraft(roomId));
        // Only the other server's outbox survives sign-out.
        Assert.Equal(["outbox:" + other.ScopeKey], after.OutboxKeys());
        window.Close();
    }

    [AvaloniaFact]
    public async Task Preferences_persist_across_restarts_and_close_to_tray_keeps_the_window()
    {
        var server = await StartServerAsync();
        var (window, vm) = await BootstrapAdminAsync(server);
        vm.NotificationsEnabled = false;
        vm.CloseToTray = true;
        var closed = false;
        window.Closed += (_, _) => closed = true;
        window.Close();
        // With close-to-tray on, Close neither raises Closed nor leaves the window visible.
        Assert.False(closed || window.IsVisible);

        // A second desktop window starts from the saved preferences.
        var (again, restarted) = await OpenDesktopAsync();
        Assert.False(restarted.NotificationsEnabled);
        Assert.True(restarted.CloseToTray);

        // With close-to-tray off, Close really closes the window and raises Closed.
        restarted.CloseToTray = false;
        again.Closed += (_, _) => closed = true;
        again.Close();
        Assert.True(closed);
        window.Close();
        // The server is disposed by hand here because it was not declared with await using.
        await server.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task Mcp_status_comes_from_the_server()
    {
        await using var server = await StartServerAsync();
        var (window, vm) = await BootstrapAdminAsync(server);
        // MCP status arrives after sign-in, so the test waits for the connected flag.
        await Until(() => vm.IsMcpConnected);
        Assert.Equal("Stand-in MCP server with tools: system.notify, mail.send, calendar.create.", vm.McpStatusText);
        window.Close();
    }

    /// <summary>
    /// NewAutomation resets the form; only the field matching the trigger kind is set, while
    /// reminder text and steps are always written.
    /// </summary>
    private static async Task SaveAutomationAsync(MainWindowViewModel vm, string name, AutomationKind kind, AutomationTriggerKind trigger,
        string value, string reminder = "", string steps = "[]")
    {
        vm.NewAutomationCommand.Execute(null);
        vm.AutomationName = name;
        vm.SelectedAutomationKind = kind;
        vm.SelectedAutomationTriggerKind = trigger;
        if (trigger == AutomationTriggerKind.Interval) vm.AutomationIntervalSeconds = value;
        if (trigger == AutomationTriggerKind.Cron) vm.AutomationCronExpression = value;
        if (trigger == AutomationTriggerKind.OneTime) vm.AutomationRunAt = value;
        vm.AutomationReminderText = reminder;
        vm.AutomationMcpActionsJson = steps;
        await vm.SaveAutomationCommand.ExecuteAsync(null);
    }

    private static void FillConnector(MainWindowViewModel vm, string id, string name, ConnectorProvider provider)
    {
        // A null editing id makes the save create a new account instead of updating one.
        vm.EditingConnectorAccountId = null;
        vm.ConnectorAccountId = id;
        vm.ConnectorDisplayName = name;
        vm.SelectedConnectorProvider = provider;
        vm.SelectedConnectorOwner = ConnectorOwnerKind.Workspace;
        // The address is derived from the account id, so each filled account gets its own address.
        vm.ConnectorAddress = id + "@quorum.local";
        vm.ConnectorEndpoint = "mail.quorum.local";
        vm.ConnectorUsername = id;
        vm.ConnectorPassword = "secret";
    }
}
