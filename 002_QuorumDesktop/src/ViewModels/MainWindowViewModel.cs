using System.Globalization;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Quorum.Contracts;
using Quorum.Desktop.Services;

namespace Quorum.Desktop.ViewModels;

/// <summary>
/// Coordinates Desktop authentication, room navigation, realtime updates, and workspace commands.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    private readonly QuorumApiClient _apiClient;
    private readonly LocalDraftStore _draftStore;
    private readonly DesktopPreferences _preferences;
    private Guid? _joinedRoomId;
    private bool _realtimeStarted;
    private OidcProviderInfo? _oidcProvider;
    private Guid _currentUserId;
    private IReadOnlyList<UserSummary> _workspaceUsers = Array.Empty<UserSummary>();
    private bool _isWindowActive = true;
    private readonly Dictionary<Guid, string> _lastSubmittedComposerText = new();

    [ObservableProperty]
    public partial string WorkspaceName { get; set; } = "The Quorum";

    [ObservableProperty]
    public partial string CurrentUserName { get; set; } = "Alex Rivera";

    [ObservableProperty]
    public partial string CurrentUserInitials { get; set; } = "AR";

    [ObservableProperty]
    public partial string CurrentPresenceText { get; set; } = "Friendly";

    [ObservableProperty]
    public partial string CurrentPresenceColor { get; set; } = "#22C55E";

    [ObservableProperty]
    public partial string StatusText { get; set; } = "Connect to a QuorumApp server, create a space, and start shipping.";

    [ObservableProperty]
    public partial bool IsConnected { get; set; }

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial bool IsAuthenticated { get; set; }

    [ObservableProperty]
    public partial bool RequiresBootstrap { get; set; }

    [ObservableProperty]
    public partial bool IsRegistrationMode { get; set; }

    [ObservableProperty]
    public partial bool IsAdmin { get; set; }

    [ObservableProperty]
    public partial bool IsLocalAuthenticationEnabled { get; set; }

    [ObservableProperty]
    public partial RoomItemViewModel? SelectedRoom { get; set; }

    [ObservableProperty]
    public partial RoomItemViewModel? SelectedChannelRoom { get; set; }

    [ObservableProperty]
    public partial RoomItemViewModel? SelectedDirectRoom { get; set; }

    [ObservableProperty]
    public partial string ComposerText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string NewRoomName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsRoomAdministrationOpen { get; set; }

    [ObservableProperty]
    public partial bool IsCreatingRoom { get; set; }

    [ObservableProperty]
    public partial string RoomAdministrationTitle { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string RoomAdministrationTopic { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool RoomAdministrationIsPrivate { get; set; }

    [ObservableProperty]
    public partial string RoomAdministrationStatus { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string AuthDisplayName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string AuthEmail { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string AuthPassword { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsPasswordVisible { get; set; }

    [ObservableProperty]
    public partial string BootstrapCode { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string InvitationCode { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string CreatedInvitationCode { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string InvitationStatus { get; set; } = string.Empty;

    [ObservableProperty]
    private string _decisionTitle = string.Empty;

    [ObservableProperty]
    private string _decisionSummary = string.Empty;

    [ObservableProperty]
    private bool _isDeleteRoomConfirmationPending;

    [ObservableProperty]
    private DecisionItemViewModel? _selectedActionDecision;

    [ObservableProperty]
    private string _actionTitle = string.Empty;

    [ObservableProperty]
    private string _actionDescription = string.Empty;

    [ObservableProperty]
    private string _actionCapability = "Git";

    /// <summary>
    /// An empty JSON object, meaning no parameters.
    /// </summary>
    [ObservableProperty]
    private string _actionParametersJson = "{}";

    [ObservableProperty]
    private ActionRisk _selectedActionRisk = ActionRisk.Low;

    [ObservableProperty]
    private ExecutionMode _selectedActionExecutionMode = ExecutionMode.Automatic;

    [ObservableProperty]
    private bool _isAiObserverConfigured;

    [ObservableProperty]
    private string _aiObserverName = "AI observer";

    [ObservableProperty]
    private string _automaticObservationText = "Automatic AI observation is off.";

    [ObservableProperty]
    private string _mailboxMonitorText = "Message monitor is idle.";

    [ObservableProperty]
    private bool _isAiObserving;

    [ObservableProperty]
    private bool _isAiAsking;

    [ObservableProperty]
    private bool _isMcpConnected;

    [ObservableProperty]
    private string _mcpStatusText = "MCP setup is off for the selected project.";

    [ObservableProperty]
    private bool _isDecisionComposerOpen;

    [ObservableProperty]
    private bool _isActionComposerOpen;

    [ObservableProperty]
    private bool _isProfileMenuOpen;

    [ObservableProperty]
    private bool _isConnectorSettingsOpen;

    [ObservableProperty]
    private bool _isAutomationManagerOpen;

    [ObservableProperty]
    private string _automationStatus = "No automations yet.";

    [ObservableProperty]
    private Guid? _editingAutomationId;

    [ObservableProperty]
    private string _automationName = string.Empty;

    [ObservableProperty]
    private AutomationKind _selectedAutomationKind = AutomationKind.Reminder;

    [ObservableProperty]
    private AutomationTriggerKind _selectedAutomationTriggerKind = AutomationTriggerKind.Interval;

    /// <summary>
    /// Held as text for binding, so it must be parsed before use; 3600 seconds is one hour.
    /// </summary>
    [ObservableProperty]
    private string _automationIntervalSeconds = "3600";

    /// <summary>
    /// Five-field cron: minute 0 of every hour, so it fires at the top of each hour.
    /// </summary>
    [ObservableProperty]
    private string _automationCronExpression = "0 * * * *";

    /// <summary>
    /// Computed once when the view model is built, so the default stays one hour after construction
    /// and does not move forward. The "o" round-trip format keeps the local offset, e.g.
    /// 2025-...T15:00:00.0000000+02:00.
    /// </summary>
    [ObservableProperty]
    private string _automationRunAt = DateTimeOffset.Now.AddHours(1).ToString("o");

    [ObservableProperty]
    private string _automationReminderText = "Check the project status.";

    /// <summary>
    /// The raw string literal drops the indentation of its closing quotes, so the stored JSON
    /// starts at column zero.
    /// </summary>
    [ObservableProperty]
    private string _automationMcpActionsJson = """
    [
      {
        "ToolName": "system.notify",
        "Parameters": {}
      }
    ]
    """;

    [ObservableProperty]
    private bool _automationEnabled = true;

    /// <summary>
    /// Breadcrumb title for the automation runs view; null when no run list is selected, so
    /// bindings must tolerate a missing title.
    /// </summary>
    [ObservableProperty]
    public partial string? SelectedAutomationRunsTitle { get; set; }

    [ObservableProperty]
    public partial string ConnectorSettingsStatus { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ConnectorAccountId { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ConnectorDisplayName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial ConnectorProvider SelectedConnectorProvider { get; set; } = ConnectorProvider.Smtp;

    [ObservableProperty]
    public partial string ConnectorAddress { get; set; } = string.Empty;

    [ObservableProperty]
    public partial ConnectorOwnerKind SelectedConnectorOwner { get; set; } = ConnectorOwnerKind.Workspace;

    /// <summary>
    /// Every action type starts Disabled, so a new connector grants assistants nothing until a
    /// level is chosen explicitly.
    /// </summary>
    [ObservableProperty]
    public partial ToolAuthorityMode ConnectorReadMailAuthority { get; set; } = ToolAuthorityMode.Disabled;

    [ObservableProperty]
    public partial ToolAuthorityMode ConnectorInternalMailAuthority { get; set; } = ToolAuthorityMode.Disabled;

    [ObservableProperty]
    public partial ToolAuthorityMode ConnectorExternalMailAuthority { get; set; } = ToolAuthorityMode.Disabled;

    [ObservableProperty]
    public partial ToolAuthorityMode ConnectorBulkMailAuthority { get; set; } = ToolAuthorityMode.Disabled;

    [ObservableProperty]
    public partial ToolAuthorityMode ConnectorCalendarAuthority { get; set; } = ToolAuthorityMode.Disabled;

    [ObservableProperty]
    public partial ToolAuthorityMode ConnectorOtherChangesAuthority { get; set; } = ToolAuthorityMode.Disabled;

    /// <summary>
    /// Held as text so the form can show partial or invalid input; it must be parsed to a number
    /// before use, and it starts at 2.
    /// </summary>
    [ObservableProperty]
    public partial string ConnectorBulkRecipientThreshold { get; set; } = "2";

    /// <summary>
    /// Also raw text, starting at 8; it is parsed separately from the bulk threshold, so no
    /// ordering between the two is enforced here.
    /// </summary>
    [ObservableProperty]
    public partial string ConnectorMaximumRecipients { get; set; } = "8";

    [ObservableProperty]
    public partial string ConnectorInternalDomains { get; set; } = "@quorum.local";

    /// <summary>
    /// Null means the form describes a new account; a value means the form edits that existing
    /// account.
    /// </summary>
    [ObservableProperty]
    public partial Guid? EditingConnectorAccountId { get; set; }

    [ObservableProperty]
    public partial ConnectorOwnerUserOption? SelectedConnectorOwnerUser { get; set; }

    [ObservableProperty]
    public partial bool ConnectorIsDefault { get; set; }

    [ObservableProperty]
    public partial bool ConnectorIsEnabled { get; set; } = true;

    [ObservableProperty]
    public partial string ConnectorEndpoint { get; set; } = string.Empty;

    /// <summary>
    /// Port is text so that empty or non-numeric entries can be shown; 443 pairs with the SSL
    /// default below.
    /// </summary>
    [ObservableProperty]
    public partial string ConnectorPort { get; set; } = "443";

    [ObservableProperty]
    public partial string ConnectorSecurity { get; set; } = "SSL";

    [ObservableProperty]
    public partial string ConnectorUsername { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ConnectorPassword { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsConnectorPasswordVisible { get; set; }

    [ObservableProperty]
    public partial string ConnectorAllowedDomains { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to false, so plain HTTP endpoints are off unless this is set.
    /// </summary>
    [ObservableProperty]
    public partial bool ConnectorAllowInsecureHttp { get; set; }

    /// <summary>
    /// The Work authority set is held apart from the Connector set, and it also starts Disabled.
    /// </summary>
    [ObservableProperty]
    public partial ToolAuthorityMode WorkReadMailAuthority { get; set; } = ToolAuthorityMode.Disabled;

    [ObservableProperty]
    public partial ToolAuthorityMode WorkInternalMailAuthority { get; set; } = ToolAuthorityMode.Disabled;

    [ObservableProperty]
    public partial ToolAuthorityMode WorkExternalMailAuthority { get; set; } = ToolAuthorityMode.Disabled;

    [ObservableProperty]
    public partial ToolAuthorityMode WorkBulkMailAuthority { get; set; } = ToolAuthorityMode.Disabled;

    [ObservableProperty] private ToolAuthorityMode _workCalendarAuthority = ToolAuthorityMode.RequireApproval;
    [ObservableProperty] private ToolAuthorityMode _workOtherChangesAuthority = ToolAuthorityMode.RequireApproval;
    [ObservableProperty] private string _workBulkRecipientThreshold = "10";
    [ObservableProperty] private string _workMaximumRecipients = "250";
    [ObservableProperty] private string _workInternalDomains = string.Empty;
    [ObservableProperty] private string _workAllowedRecipientDomains = string.Empty;
    [ObservableProperty] private Guid? _editingWorkAccountId;
    [ObservableProperty] private bool _isConnectingZoho;
    [ObservableProperty] private bool _isAiRailSelected;
    [ObservableProperty] private bool _isGifPickerOpen;
    [ObservableProperty] private bool _isGifProviderConfigured;
    [ObservableProperty] private string _gifProviderName = "GIPHY";
    [ObservableProperty] private string _gifAttribution = "Powered by GIPHY";
    [ObservableProperty] private string _gifSearchPlaceholder = "Search GIPHY";
    [ObservableProperty] private string _gifContentPolicy = "g, pg";
    [ObservableProperty] private string _gifSearchText = string.Empty;
    [ObservableProperty] private string _gifSearchStatus = "Search GIPHY for a GIF.";
    [ObservableProperty] private bool _isGifSearching;
    [ObservableProperty] private bool _canLoadEarlier;
    [ObservableProperty] private bool _isLoadingHistory;
    [ObservableProperty] private MessageItemViewModel? _replyingToMessage;
    [ObservableProperty] private bool _isSearchOpen;
    [ObservableProperty] private bool _isSearchingMessages;
    [ObservableProperty] private string _messageSearchText = string.Empty;
    [ObservableProperty] private string _messageSearchStatus = "Search visible metadata and text converted to Markdown.";
    [ObservableProperty] private bool _notificationsEnabled;
    [ObservableProperty] private bool _closeToTray;


    [RelayCommand]
    private async Task OpenAutomationManager()
    {
        IsConnectorSettingsOpen = false;
        IsDecisionComposerOpen = false;
        IsActionComposerOpen = false;
        IsAutomationManagerOpen = true;
        await RefreshAutomations().ConfigureAwait(false);
    }

    [RelayCommand]
    private void CloseAutomationManager() => IsAutomationManagerOpen = false;

    [RelayCommand]
    private void NewAutomation()
    {
        EditingAutomationId = null;
        AutomationName = string.Empty;
        SelectedAutomationKind = AutomationKind.McpActionChain;
        SelectedAutomationTriggerKind = AutomationTriggerKind.Interval;
        AutomationIntervalSeconds = "900";
        AutomationCronExpression = string.Empty;
        AutomationRunAt = string.Empty;
        AutomationReminderText = string.Empty;
        AutomationMcpActionsJson = "[]";
        AutomationEnabled = true;
        AutomationStatus = "Enter an automation or reminder, then save.";
    }

    [RelayCommand]
    private void EditAutomation(AutomationItemViewModel? automation)
    {
        if (automation is null) return;
        EditingAutomationId = automation.Id;
        AutomationName = automation.Name;
        SelectedAutomationKind = automation.Kind;
        SelectedAutomationTriggerKind = automation.TriggerKind;
        (AutomationIntervalSeconds, AutomationCronExpression) = ParseTriggerForEditor(automation.Trigger);
        // The run time is shown in universal "u" form only for one-time triggers whose stored
        // value parses as a date; other kinds show an empty field.
        AutomationRunAt = automation.TriggerKind == AutomationTriggerKind.OneTime && DateTimeOffset.TryParse(automation.Trigger, out var runAt)
            ? runAt.ToString("u", CultureInfo.InvariantCulture)
            : string.Empty;
        AutomationReminderText = automation.ReminderText;
        AutomationMcpActionsJson = automation.McpActionsJson;
        AutomationEnabled = automation.Enabled;
        AutomationStatus = $"Editing {automation.Name}.";
    }

    [RelayCommand]
    private async Task SaveAutomation()
    {
        if (_joinedRoomId is not { } roomId)
        {
            AutomationStatus = "Select a room before saving an automation.";
            return;
        }
        try
        {
            // Round-tripping the id through its "D" string always succeeds for a Guid, so this
            // branch is not reached even when no user is signed in and the id is Guid.Empty.
            if (!Guid.TryParse(_currentUserId.ToString("D"), out var currentUserId))
            {
                AutomationStatus = "Sign in before saving an automation.";
                return;
            }
            // Interval defaults to "900" seconds when left blank; cron and one-time triggers throw
            // instead, and the catch shows the message in AutomationStatus. A one-time time is
            // read in the current culture and stored in round-trip "O" form, so "2025-03-01 09:00"
            // in a +01:00 zone is saved with that offset.
            var triggerValue = SelectedAutomationTriggerKind switch
            {
                AutomationTriggerKind.Interval => string.IsNullOrWhiteSpace(AutomationIntervalSeconds) ? "900" : AutomationIntervalSeconds.Trim(),
                AutomationTriggerKind.Cron => string.IsNullOrWhiteSpace(AutomationCronExpression) ? throw new InvalidOperationException("Enter a CRON expression.") : AutomationCronExpression.Trim(),
                AutomationTriggerKind.OneTime => string.IsNullOrWhiteSpace(AutomationRunAt) ? throw new InvalidOperationException("Enter a future local time for the reminder.") : DateTimeOffset.Parse(AutomationRunAt, CultureInfo.CurrentCulture).ToString("O", CultureInfo.InvariantCulture),
                _ => string.Empty
            };
            // The draft always uses "UTC" as its time zone, whatever local time was entered.
            var draft = new AutomationDraft(_joinedRoomId, AutomationName, SelectedAutomationKind, SelectedAutomationTriggerKind, triggerValue, AutomationEnabled, AutomationMcpActionsJson, AutomationReminderText, "UTC", currentUserId);
            if (EditingAutomationId is { } id)
            {
                await _apiClient.UpdateAutomationAsync(new AutomationUpdateRequest(draft, _currentUserId)).ConfigureAwait(false);
                AutomationStatus = "Automation saved.";
            }
            else
            {
                await _apiClient.CreateAutomationAsync(draft).ConfigureAwait(false);
                AutomationStatus = draft.Kind == AutomationKind.Reminder ? "Reminder created." : "Automation created.";
                // Reminders are refreshed only after a create; updates refresh the automation list
                // alone.
                await RefreshReminders().ConfigureAwait(false);
            }
            EditingAutomationId = null;
            AutomationName = string.Empty;
            AutomationReminderText = string.Empty;
            AutomationCronExpression = string.Empty;
            IsDecisionComposerOpen = false;
            IsActionComposerOpen = false;
            // The manager is forced open after saving so the refreshed list is visible.
            IsAutomationManagerOpen = true;
            await RefreshAutomations().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AutomationStatus = ex.Message;
        }
    }

    [RelayCommand]
    private async Task ToggleAutomation(AutomationItemViewModel? automation)
    {
        if (automation is null) return;
        var enabled = !automation.Enabled;
        await _apiClient.SetAutomationEnabledAsync(automation.Id, new AutomationEnabledChange(enabled)).ConfigureAwait(false);
        AutomationStatus = enabled ? "Automation enabled." : "Automation paused.";
    }

    [RelayCommand]
    private async Task RunAutomationNow(AutomationItemViewModel? automation)
    {
        if (automation is null) return;
        var run = await _apiClient.RunAutomationNowAsync(automation.Id).ConfigureAwait(false);
        AutomationStatus = run.Status == AutomationRunStatus.Succeeded ? "Automation completed." : $"Automation {run.Status}: {run.Error}";
        await RefreshAutomationRuns(automation.Id).ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task DeleteAutomation(AutomationItemViewModel? automation)
    {
        if (automation is null) return;
        var kind = automation.Kind == AutomationKind.Reminder ? "reminder" : "automation";
        await _apiClient.DeleteAutomationAsync(automation.Id).ConfigureAwait(false);
        // Capitalises the first letter, so "reminder" becomes "Reminder deleted.".
        AutomationStatus = char.ToUpperInvariant(kind[0]) + kind[1..] + " deleted.";
    }

    [RelayCommand]
    private async Task LoadAutomationRuns(AutomationItemViewModel? automation)
    {
        if (automation is null) return;
        await RefreshAutomationRuns(automation.Id).ConfigureAwait(false);
    }

    [RelayCommand]
    private void RequestDeleteRoom()
    {
        if (SelectedRoom is null || !CanDeleteSelectedRoom)
        {
            return;
        }

        IsDeleteRoomConfirmationPending = true;
        RoomAdministrationStatus = "Confirm permanent removal or cancel.";
    }

    [RelayCommand]
    private void CancelDeleteRoom()
    {
        IsDeleteRoomConfirmationPending = false;
        RoomAdministrationStatus = "Deletion cancelled.";
    }

    /// <summary>
    /// Selecting a room clears its unread count, persists the selection and starts loading its
    /// history without awaiting it.
    /// </summary>
    partial void OnSelectedRoomChanged(RoomItemViewModel? value)
    {
        value?.ResetUnreadCount();
        SaveLastRoomSelection();
        _ = LoadSelectedRoomHistoryAsync();
    }

    /// <summary>
    /// A channel selection is routed through SelectedRoom; setting null leaves SelectedRoom as it
    /// was but still saves and reloads history.
    /// </summary>
    partial void OnSelectedChannelRoomChanged(RoomItemViewModel? value)
    {
        if (value is not null)
        {
            SelectedRoom = value;
        }
        SaveLastRoomSelection();
        _ = LoadSelectedRoomHistoryAsync();
    }

    /// <summary>
    /// Same routing as the channel handler, for direct-message rooms.
    /// </summary>
    partial void OnSelectedDirectRoomChanged(RoomItemViewModel? value)
    {
        if (value is not null)
        {
            SelectedRoom = value;
        }
        SaveLastRoomSelection();
        _ = LoadSelectedRoomHistoryAsync();
    }

    [RelayCommand]
    private void ToggleDecisionComposer()
    {
        IsDecisionComposerOpen = !IsDecisionComposerOpen;
        if (IsDecisionComposerOpen)
        {
            IsActionComposerOpen = false;
        }
    }

    /// <summary>
    /// Despite its name, this toggles the connector settings panel for administrators and always
    /// closes the action composer.
    /// </summary>
    [RelayCommand]
    private void ToggleActionComposer()
    {
        if (!IsAdmin)
        {
            StatusText = "Only administrators can manage Zoho accounts.";
            IsActionComposerOpen = false;
            IsDecisionComposerOpen = false;
            IsConnectorSettingsOpen = false;
            return;
        }

        IsConnectorSettingsOpen = !IsConnectorSettingsOpen;
        IsActionComposerOpen = false;
        IsDecisionComposerOpen = false;
    }

    [RelayCommand]
    private void TogglePasswordVisibility() => IsPasswordVisible = !IsPasswordVisible;

    [RelayCommand]
    private void ToggleProfileMenu() => IsProfileMenuOpen = !IsProfileMenuOpen;

    [RelayCommand]
    private async Task OpenConnectorSettings()
    {
        if (!IsAdmin)
        {
            ConnectorSettingsStatus = "Only administrators can manage Zoho accounts.";
            IsConnectorSettingsOpen = false;
            return;
        }

        IsProfileMenuOpen = false;
        IsConnectorSettingsOpen = true;
        IsDecisionComposerOpen = false;
        IsActionComposerOpen = false;
        ConnectorSettingsStatus = "Loading accounts…";
        try
        {
            await RefreshWorkspaceUsers().ConfigureAwait(false);
            await RefreshZohoStatus().ConfigureAwait(false);
            ConnectorSettingsStatus = "Email account settings loaded from the server.";
        }
        catch (Exception exception)
        {
            ConnectorSettingsStatus = $"Account loading failed: {exception.Message}";
        }
    }

    [RelayCommand]
    private async Task ConnectZoho()
    {
        if (!IsAdmin)
        {
            ConnectorSettingsStatus = "Only administrators can manage Zoho accounts.";
            return;
        }

        if (string.IsNullOrWhiteSpace(ConnectorAddress))
        {
            ConnectorSettingsStatus = "Enter the Zoho email address.";
            return;
        }

        IsConnectingZoho = true;
        ConnectorSettingsStatus = "Requesting Zoho OAuth permissions…";
        try
        {
            // The return URL carries the escaped address, so characters such as "+" or "@" survive
            // as query data.
            var returnUrl = $"quorum://connectors/zoho?email={Uri.EscapeDataString(ConnectorAddress.Trim())}";
            var (endpoint, token, _) = await _apiClient.StartZohoAuthorizationAsync(returnUrl).ConfigureAwait(false);
            await Launcher.LaunchUriAsync(endpoint).ConfigureAwait(false);
            // The browser is launched first, then this waits for the authorization tied to the
            // token returned by the start call.
            await AwaitZohoAuthorizationAsync(token).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            ConnectorSettingsStatus = $"Zoho connection failed: {exception.Message}";
        }
        finally
        {
            IsConnectingZoho = false;
        }
    }

    [RelayCommand]
    private void CloseConnectorSettings() => IsConnectorSettingsOpen = false;

    [RelayCommand]
    private void ToggleConnectorPasswordVisibility() => IsConnectorPasswordVisible = !IsConnectorPasswordVisible;

    [RelayCommand]
    private async Task SaveConnectorAccount()
    {
        if (!IsAdmin)
        {
            ConnectorSettingsStatus = "Only administrators can manage Zoho accounts.";
            return;
        }

        try
        {
            if (string.IsNullOrWhiteSpace(ConnectorAccountId) || string.IsNullOrWhiteSpace(ConnectorDisplayName)
                || string.IsNullOrWhiteSpace(ConnectorAddress) || string.IsNullOrWhiteSpace(ConnectorEndpoint)
                || string.IsNullOrWhiteSpace(ConnectorUsername))
            {
                ConnectorSettingsStatus = "Account ID, display name, email address, endpoint, and username are required.";
                return;
            }

            // When no owner is picked, the signed-in user is used if they appear in the workspace
            // user list; otherwise saving stops.
            var ownerId = SelectedConnectorOwnerUser?.Id ?? WorkspaceUsers.FirstOrDefault(user => user.Id == _currentUserId)?.Id;
            if (ownerId is null)
            {
                ConnectorSettingsStatus = "Choose an account owner.";
                return;
            }

            // A port that does not parse as an integer is sent as null rather than rejected.
            // Thresholds fall back to 10 and 250 through ParsePositiveThreshold.
            var draft = new ConnectorAccountDraft(ConnectorAccountId.Trim(), SelectedConnectorProvider.ToString(), ConnectorDisplayName.Trim(),
                ConnectorAddress.Trim(), ConnectorEndpoint.Trim(), ConnectorUsername.Trim(), ConnectorIsDefault, ConnectorIsEnabled, Security: ConnectorSecurity.Trim(),
                Port: int.TryParse(ConnectorPort, out var port) ? port : null,
                OwnerKind: SelectedConnectorOwner, OwnerUserId: ownerId.Value,
                ReadMailAuthority: ConnectorReadMailAuthority, InternalMailAuthority: ConnectorInternalMailAuthority,
                ExternalMailAuthority: ConnectorExternalMailAuthority, BulkMailAuthority: ConnectorBulkMailAuthority,
                CalendarAuthority: ConnectorCalendarAuthority, OtherChangesAuthority: ConnectorOtherChangesAuthority,
                BulkRecipientThreshold: ParsePositiveThreshold(ConnectorBulkRecipientThreshold, 10), MaximumRecipients: ParsePositiveThreshold(ConnectorMaximumRecipients, 250),
                InternalDomains: ConnectorInternalDomains);
            if (EditingConnectorAccountId is { } accountId)
            {
                await _apiClient.UpdateConnectorAccountAsync(accountId, new ConnectorAccountUpdateRequest(draft, Password: ConnectorPassword)).ConfigureAwait(false);
                ConnectorSettingsStatus = "Email account settings saved.";
            }
            else
            {
                await _apiClient.SaveConnectorAccountAsync(draft, ConnectorPassword).ConfigureAwait(false);
                ConnectorSettingsStatus = "Email account connected.";
            }

            EditingConnectorAccountId = null;
            // The password field is cleared only after a successful save; a failure leaves it for
            // retry.
            ConnectorPassword = string.Empty;
            await RefreshZohoStatus().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            ConnectorSettingsStatus = $"Account connection failed: {exception.Message}";
        }
    }

    [RelayCommand]
    private async Task SaveConnectorAuthority()
    {
        if (!IsAdmin)
        {
            ConnectorSettingsStatus = "Only administrators can edit connector authority.";
            return;
        }

        if (EditingConnectorAccountId is not Guid accountId)
        {
            ConnectorSettingsStatus = "Select or create an account before changing connector authority.";
            return;
        }

        try
        {
            await _apiClient.SetConnectorAccountAuthorityAsync(accountId, new ConnectorAccountAuthorityUpdateRequest(ConnectorReadMailAuthority,
                ConnectorInternalMailAuthority, ConnectorExternalMailAuthority, ConnectorBulkMailAuthority, ConnectorCalendarAuthority,
                ConnectorOtherChangesAuthority, ParsePositiveThreshold(ConnectorBulkRecipientThreshold, 10), ParsePositiveThreshold(ConnectorMaximumRecipients, 250), ConnectorInternalDomains)).ConfigureAwait(false);
            ConnectorSettingsStatus = "Zoho authority saved.";
            await RefreshZohoStatus().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            ConnectorSettingsStatus = $"Authority save failed: {exception.Message}";
        }
    }

    [RelayCommand]
    private async Task SaveWorkAccountAuthority()
    {
        // Non-administrators or an unselected work account make this return silently with no
        // status message.
        if (!IsAdmin || EditingWorkAccountId is not Guid accountId) return;
        try
        {
            await _apiClient.SetWorkAccountAuthorityAsync(accountId, new WorkAccountAuthorityUpdateRequest(WorkReadMailAuthority,
                WorkInternalMailAuthority, WorkExternalMailAuthority, WorkBulkMailAuthority, WorkCalendarAuthority, WorkOtherChangesAuthority,
                ParsePositiveThreshold(WorkBulkRecipientThreshold, 10), ParsePositiveThreshold(WorkMaximumRecipients, 250),
                WorkInternalDomains, WorkAllowedRecipientDomains)).ConfigureAwait(false);
            await Dispatcher.UIThread.InvokeAsync(() => ConnectorSettingsStatus = "Work account authority saved.");
        }
        catch (Exception exception)
        {
            await Dispatcher.UIThread.InvokeAsync(() => ConnectorSettingsStatus = $"Save failed: {exception.Message}");
        }
    }

    [RelayCommand]
    private void ToggleMessageSearch()
    {
        IsSearchOpen = !IsSearchOpen;
        MessageSearchStatus = "Search visible metadata and text converted to Markdown.";
    }

    [RelayCommand]
    private void CancelReply() => ReplyingToMessage = null;

    [RelayCommand]
    private async Task LoadEarlier() => await LoadOlderMessagesAsync().ConfigureAwait(false);

    [RelayCommand]
    private async Task SearchMessages()
    {
        if (_joinedRoomId is not { } roomId)
        {
            MessageSearchStatus = "Select a room first.";
            return;
        }

        var query = MessageSearchText.Trim();
        if (query.Length == 0)
        {
            MessageSearchStatus = "Enter a search term.";
            return;
        }

        try
        {
            IsSearchingMessages = true;
            MessageSearchStatus = "Searching…";
            var results = await _apiClient.SearchMessagesAsync(roomId, query).ConfigureAwait(false);

            // Results are applied only if the searched room is still selected, since the user may
            // switch rooms while the request runs.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var selected = SelectedRoom;
                if (selected?.Id != roomId)
                {
                    return;
                }

                // Search results replace the loaded message list, and earlier-history paging is
                // turned off because the list no longer follows the timeline.
                selected.Messages.Clear();
                foreach (var message in results)
                {
                    var viewModel = new MessageItemViewModel(
                        message.Id,
                        message.RoomId,
                        message.AuthorType,
                        message.AuthorName,
                        message.SenderParticipantId,
                        message.Text,
                        message.CreatedAt,
                        message.Attachments,
                        message.Sensitivity,
                        message.GovernedContent is null,
                        message.ReplyToMessageId,
                        _apiClient.BaseUrl,
                        message.ProcessingState,
                        message.ProcessingMessage);
                    viewModel.SetGovernedContent(message.GovernedContent);
                    selected.Messages.Add(viewModel);
                }
                CanLoadEarlier = false;
                MessageSearchStatus = results.Count == 0 ? "No matching messages." : $"{results.Count} result(s), newest first.";
            });
        }
        catch (Exception exception)
        {
            await Dispatcher.UIThread.InvokeAsync(() => MessageSearchStatus = $"Search failed: {exception.Message}");
        }
        finally
        {
            // The busy flag is cleared on the UI thread in finally, so it resets on both success
            // and failure.
            await Dispatcher.UIThread.InvokeAsync(() => IsSearchingMessages = false);
        }
    }

    [RelayCommand] private void ShowPeopleRail() => IsAiRailSelected = false;
    [RelayCommand] private void ShowAiRail() => IsAiRailSelected = true;

    [RelayCommand]
    private async Task SearchGifs()
    {
        IsGifSearching = true;
        GifSearchStatus = "Searching…";
        try
        {
            var result = await _apiClient.SearchGifsAsync(GifSearchText.Trim()).ConfigureAwait(false);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                IsGifProviderConfigured = result.IsConfigured;
                GifProviderName = result.ProviderName;
                GifAttribution = result.Attribution;
                GifSearchPlaceholder = result.SearchPlaceholder;
                GifContentPolicy = result.ContentPolicy;
                GifSearchStatus = result.IsConfigured ? "Choose a GIF to insert as a message." : "GIPHY API key is not configured on the server.";
                // The GIF list is replaced, not appended, on every search.
                Gifs.Clear();
                foreach (var gif in result.Gifs)
                {
                    Gifs.Add(new GifItemViewModel(gif));
                }
            });
        }
        catch (Exception exception)
        {
            await Dispatcher.UIThread.InvokeAsync(() => GifSearchStatus = $"GIF search failed: {exception.Message}");
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() => IsGifSearching = false);
        }
    }

    [RelayCommand] private void InsertClearCommand() => InsertCommand("/clear");
    [RelayCommand] private void InsertGifCommand() => InsertCommand("/gif ");
    [RelayCommand] private void InsertMemeCommand() => InsertCommand("/meme ");
    [RelayCommand] private void InsertMessageCommand() => InsertCommand("/msg ");
    [RelayCommand] private void InsertActionCommand() => InsertCommand("/me ");
    [RelayCommand] private void InsertAwayCommand() => InsertCommand("/away ");
    [RelayCommand] private void InsertBusyCommand() => InsertCommand("/busy");
    [RelayCommand] private void InsertBackCommand() => InsertCommand("/back");
    [RelayCommand] private void InsertTopicCommand() => InsertCommand("/topic ");
    [RelayCommand] private void InsertAiCommand() => InsertCommand("/ai ");

    /// <summary>
    /// Inserting a command replaces whatever is already in the composer.
    /// </summary>
    private void InsertCommand(string? command) => ComposerText = command ?? string.Empty;

    [RelayCommand]
    private async Task SignOut()
    {
        if (!IsAuthenticated)
        {
            return;
        }

        string? serverError = null;
        try
        {
            await _apiClient.LogoutAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            serverError = exception.Message;
        }

        // Local cleanup runs even when the server logout threw, so a failed request still clears
        // drafts, preferences and the realtime connection on this machine.
        try
        {
            SaveLastRoomSelection();
            _preferences.Logout();
            await _apiClient.DisconnectAsync().ConfigureAwait(false);
            // The phase key joins installation id, base URL without a trailing slash and user id,
            // so drafts of other users or other servers on this machine are left alone; for a base
            // URL ending in "/" the slash is dropped before joining.
            var phase = $"{AppConfiguration.Default.InstallationId}:{_apiClient.BaseUrl.TrimEnd('/')}:{_currentUserId:D}";
            await _draftStore.ClearDraftPhaseAsync(phase).ConfigureAwait(false);
            // Only the first stored connection key ending with this phase is cleared; the loop
            // stops after one match.
            foreach (var connection in _draftStore.DraftConnectionKeys())
            {
                if (!connection.EndsWith(phase, StringComparison.Ordinal))
                {
                    continue;
                }

                await _draftStore.ClearDraftConnectionAsync(connection, "exiting user").ConfigureAwait(false);
                break;
            }
        }
        catch
        {
            // Server session expiry remains authoritative even if the local client cannot clear caches.
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            IsAuthenticated = false;
            IsAdmin = false;
            IsDecisionComposerOpen = false;
            IsActionComposerOpen = false;
            IsConnectorSettingsOpen = false;
            IsAutomationManagerOpen = false;
            IsRoomAdministrationOpen = false;
            IsDeleteRoomConfirmationPending = false;
            // Both the bound WorkspaceUsers property and the private _workspaceUsers field are
            // reset here, so neither keeps the previous user's list.
            WorkspaceUsers = Array.Empty<UserSummary>();
            _workspaceUsers = Array.Empty<UserSummary>();
            // Resetting the user id to Guid.Empty makes SendMessage refuse to send until the next
            // sign-in, because it checks for that value first.
            _currentUserId = Guid.Empty;
            CurrentUserName = "Participant";
            CurrentUserInitials = "P";
            CurrentPresenceText = "Active";
            Rooms.Clear();
            ChannelRooms.Clear();
            DirectRooms.Clear();
            SelectedRoom = null;
            SelectedChannelRoom = null;
            SelectedDirectRoom = null;
            ComposerText = string.Empty;
            AuthPassword = string.Empty;
            PendingInteractive = null;
            AuthenticationReturned = null;
            // The server error is shown only after local state is cleared, so the user sees that
            // sign-out took effect locally even if the server call failed.
            StatusText = serverError is null ? "Signed out." : $"Local session cleared; server returned: {serverError}";
        });
    }

    [RelayCommand]
    private async Task ConfirmDeleteRoom()
    {
        if (SelectedRoom is null || !CanDeleteSelectedRoom)
        {
            return;
        }

        await DeleteSelectedRoomAsync().ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task BootstrapAdministrator()
    {
        await Run(async () =>
        {
            if (!Guid.TryParse(_currentUserId.ToString("D"), out var currentUserId))
            {
                throw new InvalidOperationException("Authentication returned an invalid participant identifier.");
            }

            // The post-authentication steps run in order: users and rooms load before joining a
            // room, and the realtime connection starts last.
            var response = await _apiClient.BootstrapAdministratorAsync(new BootstrapAdministratorRequest(BootstrapCode.Trim(), currentUserId));
            ApplyAuthentication(response);
            await Dispatcher.UIThread.InvokeAsync(() => BootstrapCode = string.Empty);
            await RefreshWorkspaceUsers();
            await RefreshRooms();
            await RefreshInvitations();
            await RefreshZohoStatus();
            await JoinSelectedRoom();
            await EnsureRealtimeConnectionAsync();
        });
    }

    [RelayCommand]
    private async Task Login()
    {
        await Run(async () =>
        {
            var response = await _apiClient.LoginAsync(new LoginRequest(AuthEmail.Trim(), AuthPassword));
            ApplyAuthentication(response);
            await Dispatcher.UIThread.InvokeAsync(() => AuthPassword = string.Empty);
            await RefreshWorkspaceUsers();
            await RefreshRooms();
            await RefreshInvitations();
            await RefreshZohoStatus();
            await JoinSelectedRoom();
            await EnsureRealtimeConnectionAsync().ConfigureAwait(false);
        });
    }

    [RelayCommand]
    private async Task SignInWithSso()
    {
        await Run(async () =>
        {
            var provider = _oidcProvider;
            if (provider is null || !provider.IsConfigured)
            {
                throw new InvalidOperationException("The single sign-on provider is not configured.");
            }

            var client = new OidcClient(new OidcClientOptions(
                Issuer: provider.Issuer,
                ClientId: provider.ClientId,
                RedirectUri: provider.RedirectUri,
                Scope: provider.Scope));

            // The OIDC login result must carry both success and a user; a missing identity token
            // is reported separately because the server exchange needs it.
            var result = await client.LoginAsync(new LoginRequest(Policy: new OidcPolicy()));
            if (!result.IsSuccess || result.User is null)
            {
                var reason = result.ErrorDescription ?? result.Error ?? "The sign-in could not be completed.";
                await Dispatcher.UIThread.InvokeAsync(() => StatusText = $"Sign-in failed: {reason}");
                return;
            }

            var idToken = result.User.Tokens.IdToken;
            if (string.IsNullOrWhiteSpace(idToken))
            {
                await Dispatcher.UIThread.InvokeAsync(() => StatusText = "Sign-in did not return an identity token.");
                return;
            }

            // Only the identity token is sent to the server, which returns the Quorum session
            // applied below.
            var response = await _apiClient.ExchangeOidcTokenAsync(idToken);
            ApplyAuthentication(response);
            await RefreshWorkspaceUsers();
            await RefreshRooms();
            await RefreshInvitations();
            await RefreshZohoStatus();
            await JoinSelectedRoom();
            await EnsureRealtimeConnectionAsync().ConfigureAwait(false);
        });
    }

    [RelayCommand]
    private async Task Register()
    {
        await Run(async () =>
        {
            // Registration does not refresh invitations or Zoho status, unlike the other sign-in
            // paths.
            var response = await _apiClient.RegisterAsync(new RegisterRequest(InvitationCode.Trim(), AuthDisplayName.Trim(), AuthEmail.Trim(), AuthPassword));
            ApplyAuthentication(response);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                InvitationCode = string.Empty;
                AuthPassword = string.Empty;
                IsRegistrationMode = false;
            });
            await RefreshWorkspaceUsers();
            await RefreshRooms();
            await JoinSelectedRoom();
            await EnsureRealtimeConnectionAsync();
        });
    }

    [RelayCommand]
    private void ShowRegistration()
    {
        if (!IsLocalAuthenticationEnabled)
        {
            StatusText = "Self-service registration is disabled by administrator policy.";
            return;
        }

        IsRegistrationMode = true;
        StatusText = "Enter Administrator’s invitation code, then create an account and password.";
    }

    [RelayCommand]
    private void ShowLogin()
    {
        IsRegistrationMode = false;
        StatusText = "Sign in with your Quorum password or continue with your organisation account.";
    }

    [RelayCommand]
    private async Task CreateInvitation()
    {
        await Run(async () =>
        {
            var invitation = await _apiClient.CreateInvitationAsync(_currentUserId);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                CreatedInvitationCode = invitation.Code;
                // Only the first 8 characters of the code appear in the status line; the full code
                // is kept in CreatedInvitationCode. A code shorter than 8 characters would throw
                // here.
                InvitationStatus = $"Invitation {invitation.Code.Substring(0, 8)}… expires {invitation.ExpiresAt:u}.";
            });
        });
    }

    [RelayCommand]
    private async Task SendMessage()
    {
        if (_currentUserId == Guid.Empty)
        {
            await Dispatcher.UIThread.InvokeAsync(() => StatusText = "Sign in before sending workspace updates.");
            return;
        }

        if (string.IsNullOrWhiteSpace(ComposerText))
        {
            await Dispatcher.UIThread.InvokeAsync(() => StatusText = "Type a message before sending.");
            return;
        }

        if (_joinedRoomId is not { } roomId)
        {
            await Dispatcher.UIThread.InvokeAsync(() => StatusText = "Select a Room or Direct Message before sending.");
            return;
        }

        // Body and reply target are captured before the awaited work, so edits to the composer or
        // reply selection during the send do not change what is sent.
        var body = ComposerText.Trim();
        var replyTo = ReplyingToMessage?.MessageId;
        await Run(async () =>
        {
            try
            {
                await EnsureHubAsync();
                // The draft store records the body as sending before the hub call; on failure the
                // catch below marks it failed and queues it in the outbox, then rethrows so Run
                // still reports the error.
                await _draftStore.StartSendingAsync(roomId, body).ConfigureAwait(false);
                // The last submitted text is kept per room and written on the UI thread, where the
                // dictionary is also read.
                await Dispatcher.UIThread.InvokeAsync(() => _lastSubmittedComposerText[roomId] = body);
                await SendRoomMessageAsync(roomId, body, replyTo);
                await Dispatcher.UIThread.InvokeAsync(() => ReplyingToMessage = null);
            }
            catch (Exception exception)
            {
                await _draftStore.MarkSendFailedAsync(roomId, body, exception.Message).ConfigureAwait(false);
                await _draftStore.QueueOutboxAsync(roomId, body, exception.Message).ConfigureAwait(false);
                // After queueing, the draft is reloaded from the server so the composer reflects
                // the stored state for this room.
                await RefreshDraftFromServerAsync(roomId).ConfigureAwait(false);
                throw;
            }
        });
    }

    [RelayCommand]
    private async Task CaptureDecision()
    {
        if (_joinedRoomId is not { } roomId || string.IsNullOrWhiteSpace(DecisionTitle) || string.IsNullOrWhiteSpace(DecisionSummary))
        {
            await Dispatcher.UIThread.InvokeAsync(() => StatusText = "Select a room and complete the decision title and summary.");
            return;
        }

        var title = DecisionTitle.Trim();
        var summary = DecisionSummary.Trim();
        await Run(async () =>
        {
            await EnsureHubAsync().ConfigureAwait(false);
            await _apiClient.CaptureDecisionAsync(roomId, title, summary, _currentUserId);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                DecisionTitle = string.Empty;
                DecisionSummary = string.Empty;
                IsDecisionComposerOpen = false;
            });
            await RefreshDecisions();
            await RefreshMessages();
        });
    }

    [RelayCommand]
    private async Task ProposeAction()
    {
        if (_joinedRoomId is not { } roomId || string.IsNullOrWhiteSpace(ActionTitle) || string.IsNullOrWhiteSpace(ActionDescription))
        {
            await Dispatcher.UIThread.InvokeAsync(() => StatusText = "Select a room and complete the action title and bounded description.");
            return;
        }

        await Run(async () =>
        {
            await EnsureHubAsync().ConfigureAwait(false);
            var decisionId = SelectedActionDecision?.Id;
            var title = ActionTitle.Trim();
            var description = ActionDescription.Trim();
            var capability = ActionCapability.Trim();
            var parameters = ActionParametersJson.Trim();
            var risk = SelectedActionRisk;
            var mode = SelectedActionExecutionMode;
            var participantId = _currentUserId;
            await _apiClient.ProposeActionAsync(roomId, decisionId, title, description, capability, parameters, risk, mode, participantId);
            await Dispatcher.UIThread.InvokeAsync(() => IsActionComposerOpen = false);
            await RefreshActionsAndApprovals();
            await RefreshMessages();
        });
    }

    [RelayCommand]
    private async Task ObserveRoom()
    {
        if (_joinedRoomId is not { } roomId)
        {
            await Dispatcher.UIThread.InvokeAsync(() => StatusText = "Select a room before observing it.");
            return;
        }

        await Run(async () =>
        {
            await EnsureHubAsync().ConfigureAwait(false);
            await _apiClient.ObserveRoomAsync(roomId, _currentUserId);
            await RefreshMessages();
        });
    }

    [RelayCommand]
    private void OpenNewRoomAdministration()
    {
        if (!IsAdmin)
        {
            StatusText = "Only administrators can create rooms.";
            IsRoomAdministrationOpen = false;
            return;
        }

        IsRoomAdministrationOpen = true;
        IsCreatingRoom = true;
        RoomAdministrationTitle = string.Empty;
        RoomAdministrationTopic = string.Empty;
        RoomAdministrationIsPrivate = false;
        RoomAdministrationStatus = "Name the room and confirm whether it is private.";
        // The user list is refreshed without awaiting so the panel opens immediately.
        _ = Run(RefreshWorkspaceUsers);
    }

    [RelayCommand]
    private async Task OpenSelectedRoomMembers()
    {
        if (SelectedRoom is null)
        {
            StatusText = "Select a room before managing its people.";
            return;
        }

        // Non-administrators may manage a room only when they are the user recorded in
        // ModifiedById.
        if (!IsAdmin && SelectedRoom.ModifiedById != _currentUserId)
        {
            StatusText = "Only the room creator or an administrator can manage private-room people.";
            return;
        }

        IsCreatingRoom = false;
        IsRoomAdministrationOpen = true;
        RoomAdministrationTitle = SelectedRoom.Title;
        RoomAdministrationTopic = SelectedRoom.Topic;
        // Direct-message rooms are never shown as private rooms in the editor.
        RoomAdministrationIsPrivate = SelectedRoom.IsPrivate && !SelectedRoom.IsDirectMessage;
        RoomAdministrationStatus = "Edit this private room or manage people after the server confirms the current title.";
        await Run(RefreshWorkspaceUsers).ConfigureAwait(false);
    }

    [RelayCommand]
    private void CloseRoomAdministration()
    {
        IsDeleteRoomConfirmationPending = false;
        IsRoomAdministrationOpen = false;
        // Cancelling room creation opens the first channel, or the first direct room if there are
        // no channels.
        if (IsCreatingRoom)
        {
            if (ChannelRooms.Count > 0)
            {
                _ = OpenRoomAsync(ChannelRooms[0].Id);
            }
            else if (DirectRooms.Count > 0)
            {
                _ = OpenRoomAsync(DirectRooms[0].Id);
            }
        }
    }

    [RelayCommand]
    private async Task SaveRoomAdministration()
    {
        var name = RoomAdministrationTitle.Trim();
        if (name.Length == 0)
        {
            await Dispatcher.UIThread.InvokeAsync(() => RoomAdministrationStatus = "Enter a room name.");
            return;
        }

        await Run(async () =>
        {
            if (IsCreatingRoom)
            {
                var room = await _apiClient.CreateRoomAsync(name, _currentUserId, RoomAdministrationIsPrivate, RoomAdministrationTopic.Trim());
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    IsCreatingRoom = false;
                    IsRoomAdministrationOpen = false;
                });
                // Rooms are refreshed before opening the new room so its id is present in the
                // loaded lists.
                await RefreshRooms();
                await OpenRoomAsync(room.Id);
                return;
            }

            if (_joinedRoomId is not { } roomId)
            {
                await Dispatcher.UIThread.InvokeAsync(() => StatusText = "Select a room first.");
                return;
            }

            // This check repeats the one in OpenSelectedRoomMembers because the selection can
            // change while the panel is open.
            if (!IsAdmin && SelectedRoom?.ModifiedById != _currentUserId)
            {
                await Dispatcher.UIThread.InvokeAsync(() => StatusText = "Only the room creator or an administrator can manage private-room people.");
                return;
            }

            await _apiClient.UpdateRoomAsync(roomId, name, _currentUserId, RoomAdministrationIsPrivate, RoomAdministrationTopic.Trim());
            await RefreshRooms();
            await OpenRoomAsync(roomId);
            await Dispatcher.UIThread.InvokeAsync(() => RoomAdministrationStatus = "Room settings saved.");
        });
    }

    /// <summary>
    /// Rebuilds the member picker from the workspace user list and marks users found in members as
    /// selected. Members missing from the workspace list get no option.
    /// </summary>
    private void PopulateRoomMemberOptions(IReadOnlyList<RoomMemberEntry> members)
    {
        // Keyed by user id for lookup. ToDictionary throws if members holds the same user id
        // twice.
        var selectedMembersById = members.ToDictionary(member => member.User.Id);
        // The list is cleared first so that repeated calls replace the options instead of adding
        // to them.
        RoomMemberOptions.Clear();

        // The AI user is left out, so it can never be picked or made owner through this list.
        foreach (var user in _workspaceUsers.Where(user => user.Id != QuorumDefaults.AiUserId))
        {
            var option = new RoomMemberOptionViewModel(user);
            if (selectedMembersById.TryGetValue(user.Id, out var selectedMember))
            {
                option.IsSelected = true;
                // Any role other than Owner leaves the option selected as a plain member.
                option.IsOwner = selectedMember.Role == RoomMemberRole.Owner;
            }
            else if (IsCreatingRoom && user.Id == _currentUserId)
            {
                // A new room starts with the current user selected as owner. If members already
                // lists that user, the branch above runs and their stored role is used instead.
                option.IsSelected = true;
                option.IsOwner = true;
            }

            RoomMemberOptions.Add(option);
        }
    }
}
