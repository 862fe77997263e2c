using System.Collections.ObjectModel;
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
using Quorum.Desktop.Views;

namespace Quorum.Desktop.ViewModels;

/// <summary>
/// Coordinates Desktop authentication, room navigation, realtime updates, and workspace commands.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    private readonly QuorumApiClient _apiClient;
    private readonly LocalDraftStore _draftStore;
    private readonly DesktopPreferences _preferences;
    private readonly MainWindow _window;
    private Guid? _joinedRoomId;
    private bool _realtimeStarted;
    private OidcProviderInfo? _oidcProvider;
    private Guid _currentUserId;
    private IReadOnlyList<UserSummary> _workspaceUsers = Array.Empty<UserSummary>();
    private bool _isWindowActive = true;
    private readonly Dictionary<Guid, string> _lastSubmittedComposerText = new();
    /// <summary>
    /// Set while the hub reconnects on its own: the server forgets the groups of the lost
    /// connection, so the open room is joined again once it is back.
    /// </summary>
    private bool _hubReconnecting;
    /// <summary>
    /// Counts history loads, so a load that a later room switch overtook drops its result instead
    /// of filling the newer room's timeline.
    /// </summary>
    private int _historyLoadVersion;
        /// <summary>How long ConnectZoho waits for the browser authorization to connect an account.</summary>
    private static readonly TimeSpan ZohoAuthorizationTimeLimit = TimeSpan.FromMinutes(5);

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
    [NotifyPropertyChangedFor(nameof(ShowAdvancedConnector), nameof(CanSaveConnectorAuthority), nameof(CanSaveWorkAuthority))]
    public partial bool IsAdmin { get; set; }

    [ObservableProperty]
    public partial bool IsLocalAuthenticationEnabled { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDeleteSelectedRoom), nameof(CanEditDetails))]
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
    [NotifyPropertyChangedFor(nameof(CanEditDetails), nameof(SaveButtonText))]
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
    [NotifyPropertyChangedFor(nameof(AutomationEditorLabel))]
    private Guid? _editingAutomationId;

    [ObservableProperty]
    private string _automationName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MessageEditorVisible), nameof(McpActionsEditorVisible))]
    private AutomationKind _selectedAutomationKind = AutomationKind.Reminder;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IntervalEditorVisible), nameof(CronEditorVisible), nameof(OnceEditorVisible))]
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
    [NotifyPropertyChangedFor(nameof(IsSmtpConnector))]
    public partial ConnectorProvider SelectedConnectorProvider { get; set; } = ConnectorProvider.Smtp;

    [ObservableProperty]
    public partial string ConnectorAddress { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPersonalConnectorOwnership))]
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
    [NotifyPropertyChangedFor(nameof(CanSaveConnectorAuthority))]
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
    [NotifyPropertyChangedFor(nameof(ConnectorPasswordChar))]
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
    [NotifyPropertyChangedFor(nameof(CanSaveWorkAuthority))]
    [ObservableProperty] private Guid? _editingWorkAccountId;
    [NotifyPropertyChangedFor(nameof(ConnectWorkplaceButtonText))]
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

    [ObservableProperty]
    public partial IReadOnlyList<UserSummary> WorkspaceUsers { get; set; } = Array.Empty<UserSummary>();

    public ObservableCollection<RoomItemViewModel> Rooms { get; } = [];
    public ObservableCollection<RoomItemViewModel> ChannelRooms { get; } = [];
    public ObservableCollection<RoomItemViewModel> DirectRooms { get; } = [];
    public ObservableCollection<PresenceUserItemViewModel> People { get; } = [];
    public ObservableCollection<DecisionItemViewModel> Decisions { get; } = [];
    public ObservableCollection<ActionItemViewModel> Actions { get; } = [];
    public ObservableCollection<AiCandidateItemViewModel> AiCandidates { get; } = [];
    public ObservableCollection<RoomMemberOptionViewModel> RoomMemberOptions { get; } = [];
    public ObservableCollection<GifResultItemViewModel> Gifs { get; } = [];
    public ObservableCollection<AutomationItemViewModel> Automations { get; } = [];
    public ObservableCollection<AutomationRunItemViewModel> AutomationRuns { get; } = [];
    public ObservableCollection<ConnectorAccountItemViewModel> ConnectorAccounts { get; } = [];
    public ObservableCollection<WorkAccountItemViewModel> WorkAccounts { get; } = [];
    public ObservableCollection<ConnectorOwnerUserOption> ConnectorOwnerCandidates { get; } = [];

    /// <summary>The window's launcher, taken once at construction; ConnectZoho opens the browser with it.</summary>
    public ILauncher Launcher { get; }

    /// <summary>
    /// The organisation sign-in waiting in the browser; SignOut clears it with the rest of the
    /// session.
    /// </summary>
    private Task? PendingInteractive { get; set; }

    /// <summary>The bootstrap that answered the last organisation sign-in.</summary>
    private BootstrapResponse? AuthenticationReturned { get; set; }

    public bool CanDeleteSelectedRoom => SelectedRoom?.CanDelete == true;
    /// <summary>A direct conversation has no name, topic or privacy of its own to edit.</summary>
    public bool CanEditDetails => IsCreatingRoom || SelectedRoom?.IsDirect == false;
    public string SaveButtonText => IsCreatingRoom ? "Create room" : "Save room";

    /// <summary>The mailbox monitor is built in, so only reminders and action chains are created here.</summary>
    public IReadOnlyList<AutomationKind> AutomationKinds { get; } = [AutomationKind.Reminder, AutomationKind.McpActionChain];
    public IReadOnlyList<AutomationTriggerKind> ScheduleKinds { get; } = Enum.GetValues<AutomationTriggerKind>();
    public bool IntervalEditorVisible => SelectedAutomationTriggerKind == AutomationTriggerKind.Interval;
    public bool CronEditorVisible => SelectedAutomationTriggerKind == AutomationTriggerKind.Cron;
    public bool OnceEditorVisible => SelectedAutomationTriggerKind == AutomationTriggerKind.OneTime;
    public bool MessageEditorVisible => SelectedAutomationKind == AutomationKind.Reminder;
    public bool McpActionsEditorVisible => SelectedAutomationKind == AutomationKind.McpActionChain;
    public string AutomationEditorLabel => EditingAutomationId is null ? "Create automation" : "Save automation";

    public string ConnectWorkplaceButtonText => IsConnectingZoho ? "Waiting for Zoho authorization…" : "Connect Zoho Workplace";
    public bool HasWorkAccounts => WorkAccounts.Count > 0;
    public bool HasConnectorAccounts => ConnectorAccounts.Count > 0;
    public bool CanSaveWorkAuthority => IsAdmin && EditingWorkAccountId is not null;
    /// <summary>The null character shows the password as typed.</summary>
    public char ConnectorPasswordChar => IsConnectorPasswordVisible ? '\0' : '•';
    /// <summary>Connector accounts are workspace settings, so only administrators see the form.</summary>
    public bool ShowAdvancedConnector => IsAdmin;
    public IReadOnlyList<ConnectorProvider> ConnectorProviders { get; } = Enum.GetValues<ConnectorProvider>();
    public IReadOnlyList<ConnectorOwnerKind> ConnectorOwnershipOptions { get; } = Enum.GetValues<ConnectorOwnerKind>();
    public bool IsPersonalConnectorOwnership => SelectedConnectorOwner == ConnectorOwnerKind.User;
    public bool CanSaveConnectorAuthority => IsAdmin && EditingConnectorAccountId is not null;
    /// <summary>Port and security apply to SMTP only; CalDAV takes a URL.</summary>
    public bool IsSmtpConnector => SelectedConnectorProvider == ConnectorProvider.Smtp;
    public IReadOnlyList<ToolAuthorityMode> AiAuthorityOptions { get; } = Enum.GetValues<ToolAuthorityMode>();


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
        if (_joinedRoomId is null)
        {
            AutomationStatus = "Select a room before saving an automation.";
            return;
        }
        try
        {
            // SignOut resets the id to Guid.Empty, so an empty id means no one is signed in and the
            // server would refuse the request anyway.
            if (_currentUserId == Guid.Empty)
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
            // The trigger carries only the value its kind uses; MCP steps are sent only for an
            // action chain, parsed from the editor's JSON (a parse error lands in the catch below).
            var draft = new SaveAutomationRequest(AutomationName, SelectedAutomationKind,
                new AutomationTrigger(SelectedAutomationTriggerKind,
                    SelectedAutomationTriggerKind == AutomationTriggerKind.Interval ? int.Parse(triggerValue, CultureInfo.InvariantCulture) : null,
                    SelectedAutomationTriggerKind == AutomationTriggerKind.Cron ? triggerValue : null,
                    SelectedAutomationTriggerKind == AutomationTriggerKind.OneTime ? DateTimeOffset.Parse(triggerValue, CultureInfo.InvariantCulture) : null),
                AutomationEnabled, AutomationReminderText,
                SelectedAutomationKind == AutomationKind.McpActionChain ? JsonSerializer.Deserialize<List<McpAutomationStep>>(AutomationMcpActionsJson) : null);
            if (EditingAutomationId is { } id)
            {
                await _apiClient.UpdateAutomationAsync(id, draft).ConfigureAwait(false);
                AutomationStatus = "Automation saved.";
            }
            else
            {
                await _apiClient.CreateAutomationAsync(draft).ConfigureAwait(false);
                AutomationStatus = draft.Kind == AutomationKind.Reminder ? "Reminder created." : "Automation created.";
                // Reminders live in the automation list, so a create refreshes that list here and
                // again below; updates refresh it once.
                await RefreshAutomations().ConfigureAwait(false);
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
        // A server error is shown in the status line; thrown out of the command it would end the program.
        try
        {
            await _apiClient.SetAutomationEnabledAsync(automation.Id, enabled).ConfigureAwait(false);
            AutomationStatus = enabled ? "Automation enabled." : "Automation paused.";
            await RefreshAutomations().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            await Dispatcher.UIThread.InvokeAsync(() => AutomationStatus = $"Automation could not be changed: {exception.Message}");
        }
    }

    [RelayCommand]
    private async Task RunAutomationNow(AutomationItemViewModel? automation)
    {
        if (automation is null) return;
        try
        {
            var run = await _apiClient.RunAutomationNowAsync(automation.Id).ConfigureAwait(false);
            AutomationStatus = run.Status == AutomationRunStatus.Succeeded ? "Automation completed." : $"Automation {run.Status}: {run.Error}";
            await RefreshAutomationRuns(automation.Id).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            await Dispatcher.UIThread.InvokeAsync(() => AutomationStatus = $"Automation could not run: {exception.Message}");
        }
    }

    [RelayCommand]
    private async Task DeleteAutomation(AutomationItemViewModel? automation)
    {
        if (automation is null) return;
        var kind = automation.Kind == AutomationKind.Reminder ? "reminder" : "automation";
        try
        {
            await _apiClient.DeleteAutomationAsync(automation.Id).ConfigureAwait(false);
            // Capitalises the first letter, so "reminder" becomes "Reminder deleted.".
            AutomationStatus = char.ToUpperInvariant(kind[0]) + kind[1..] + " deleted.";
            await RefreshAutomations().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            await Dispatcher.UIThread.InvokeAsync(() => AutomationStatus = $"The {kind} could not be deleted: {exception.Message}");
        }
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
        value?.MarkRead();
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
            // The other list lets go of its room, or clicking that room again would not select it.
            SelectedDirectRoom = null;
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
            SelectedChannelRoom = null;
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
    /// Toggles the action composer for administrators; opening it closes the other panels.
    /// </summary>
    [RelayCommand]
    private void ToggleActionComposer()
    {
        if (!IsAdmin)
        {
            StatusText = "Only administrators can propose actions.";
            IsActionComposerOpen = false;
            IsDecisionComposerOpen = false;
            IsConnectorSettingsOpen = false;
            return;
        }

        IsActionComposerOpen = !IsActionComposerOpen;
        IsConnectorSettingsOpen = false;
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
            await RefreshAccounts().ConfigureAwait(false);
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

        IsConnectingZoho = true;
        ConnectorSettingsStatus = "Requesting Zoho OAuth permissions…";
        try
        {
            // The account is chosen on Zoho's own page, so the request carries only the authority
            // the new account starts with, taken from the Work* fields.
            var (endpoint, token, _) = await _apiClient.BeginZohoConnectionAsync(WorkAuthorityPolicy()).ConfigureAwait(false);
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
            var draft = new SaveConnectorAccountRequest(ConnectorAccountId.Trim(), ConnectorDisplayName.Trim(), SelectedConnectorProvider,
                ConnectorAddress.Trim(), Endpoint: ConnectorEndpoint.Trim(), Username: ConnectorUsername.Trim(), IsDefault: ConnectorIsDefault, IsEnabled: ConnectorIsEnabled, Security: ConnectorSecurity.Trim(),
                Port: int.TryParse(ConnectorPort, out var port) ? port : null,
                OwnerKind: SelectedConnectorOwner, OwnerUserId: ownerId.Value,
                Authority: ConnectorAuthorityPolicy(),
                Password: ConnectorPassword, AllowedDomains: ConnectorAllowedDomains.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                AllowInsecureHttp: ConnectorAllowInsecureHttp);
            if (EditingConnectorAccountId is { } accountId)
            {
                await _apiClient.UpdateConnectorAccountAsync(accountId, draft).ConfigureAwait(false);
                ConnectorSettingsStatus = "Email account settings saved.";
            }
            else
            {
                await _apiClient.CreateConnectorAccountAsync(draft).ConfigureAwait(false);
                ConnectorSettingsStatus = "Email account connected.";
            }

            EditingConnectorAccountId = null;
            // The password field is cleared only after a successful save; a failure leaves it for
            // retry.
            ConnectorPassword = string.Empty;
            await RefreshAccounts().ConfigureAwait(false);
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
            await _apiClient.UpdateConnectorAuthorityAsync(accountId, ConnectorAuthorityPolicy()).ConfigureAwait(false);
            ConnectorSettingsStatus = "Zoho authority saved.";
            await RefreshAccounts().ConfigureAwait(false);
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
            await _apiClient.UpdateWorkAccountAuthorityAsync(accountId, WorkAuthorityPolicy()).ConfigureAwait(false);
            // The row shows the authority it was built with, so the list is reloaded to show the new one.
            await RefreshAccounts().ConfigureAwait(false);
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
            var results = (await _apiClient.SearchMessagesAsync(query, roomId).ConfigureAwait(false)).Messages;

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
                    selected.Messages.Add(CreateMessageItem(message));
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
            // The provider's status decides the labels; a provider that is not configured is not
            // searched at all.
            var result = await _apiClient.GetGifProviderStatusAsync().ConfigureAwait(false);
            var search = result.IsConfigured
                ? await _apiClient.SearchGifsAsync(GifSearchText.Trim()).ConfigureAwait(false)
                : new GifSearchResponse([], null);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                IsGifProviderConfigured = result.IsConfigured;
                GifProviderName = result.Provider;
                GifAttribution = result.Attribution;
                GifSearchPlaceholder = result.SearchPlaceholder;
                GifContentPolicy = result.ContentPolicy;
                GifSearchStatus = result.IsConfigured ? "Choose a GIF to insert as a message." : "GIPHY API key is not configured on the server.";
                // The GIF list is replaced, not appended, on every search.
                // The old items stop loading their previews.
                foreach (var gif in Gifs)
                {
                    gif.Dispose();
                }
                Gifs.Clear();
                foreach (var gif in search.Results)
                {
                    Gifs.Add(new GifResultItemViewModel(gif, SendGifAsync));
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
    /// Inserting a command replaces whatever is already in the composer, which then takes the focus
    /// so the user can type the command's argument.
    /// </summary>
    private void InsertCommand(string? command)
    {
        ComposerText = command ?? string.Empty;
        _window.FocusSend();
    }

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
            await _apiClient.StopRealtimeAsync().ConfigureAwait(false);
            // The scope key joins installation id, base URL without a trailing slash and user id,
            // so drafts of other users or other servers on this machine are left alone; for a base
            // URL ending in "/" the slash is dropped before joining.
            var scopeKey = $"{AppConfiguration.Default.InstallationId}:{_apiClient.ServerBaseAddress.AbsoluteUri.TrimEnd('/')}:{_currentUserId:D}";
            await _draftStore.ClearDraftScopeAsync(scopeKey).ConfigureAwait(false);
            // Only the first stored outbox key ending with this scope key is cleared; the loop
            // stops after one match.
            foreach (var outboxKey in _draftStore.OutboxKeys())
            {
                if (!outboxKey.EndsWith(scopeKey, StringComparison.Ordinal))
                {
                    continue;
                }

                await _draftStore.ClearOutboxAsync(outboxKey, "exiting user").ConfigureAwait(false);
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
            // Up in an empty composer must not hand the next person this user's last message.
            _lastSubmittedComposerText.Clear();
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
            // The post-authentication steps run in order: users and rooms load before joining a
            // room, and the realtime connection starts last.
            var response = await _apiClient.BootstrapAdministratorAsync(BootstrapCode.Trim(), AuthDisplayName.Trim(), AuthEmail.Trim(), AuthPassword);
            ApplyAuthentication(response);
            await Dispatcher.UIThread.InvokeAsync(() => BootstrapCode = string.Empty);
            await RefreshWorkspaceUsers();
            await RefreshRooms();
            await RefreshInvitations();
            await RefreshAccounts();
            await JoinSelectedRoom();
            await EnsureRealtimeConnectionAsync();
        });
    }

    [RelayCommand]
    private async Task Login()
    {
        await Run(async () =>
        {
            var response = await _apiClient.LoginAsync(AuthEmail.Trim(), AuthPassword);
            ApplyAuthentication(response);
            await Dispatcher.UIThread.InvokeAsync(() => AuthPassword = string.Empty);
            await RefreshWorkspaceUsers();
            await RefreshRooms();
            await RefreshInvitations();
            await RefreshAccounts();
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
            if (provider is null)
            {
                throw new InvalidOperationException("The single sign-on provider is not configured.");
            }

            // The client runs the browser sign-in (authorization code with PKCE) and keeps the
            // tokens, refreshing them itself; no token passes through here. A failed or abandoned
            // sign-in throws, and Run shows the reason.
            PendingInteractive = _apiClient.SignInWithOidcAsync(provider);
            await PendingInteractive;
            // The organisation's token is a Quorum session, so the bootstrap names the user and
            // whether they administer the workspace.
            AuthenticationReturned = await _apiClient.GetBootstrapAsync();
            ApplySignedInUser(AuthenticationReturned.CurrentUser, AuthenticationReturned.IsAdmin);
            await RefreshWorkspaceUsers();
            await RefreshRooms();
            await RefreshInvitations();
            await RefreshAccounts();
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
            var response = await _apiClient.RegisterAsync(InvitationCode.Trim(), AuthDisplayName.Trim(), AuthEmail.Trim(), AuthPassword);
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
            var invitation = await _apiClient.CreateInvitationAsync();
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
        var replyTo = ReplyingToMessage?.Id;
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
                // After queueing, the draft is reloaded from the store so the composer reflects
                // the stored state for this room.
                await RefreshDraftFromStoreAsync(roomId).ConfigureAwait(false);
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
        // The evidence is the messages ticked in the open timeline when the decision is captured.
        var evidence = SelectedRoom?.Messages.OfType<MessageItemViewModel>().Where(message => message.IsEvidenceSelected).Select(message => message.Id).ToList() ?? [];
        await Run(async () =>
        {
            await EnsureHubAsync().ConfigureAwait(false);
            await _apiClient.CreateDecisionAsync(roomId, title, summary, evidence);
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
            // An action carries out a decision, so one must be chosen; the parameters must be JSON.
            await _apiClient.CreateActionAsync(decisionId ?? throw new InvalidOperationException("Choose the decision this action carries out."),
                title, description, capability, ParseActionParameters(parameters), risk, mode);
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

        IsAiObserving = true;
        await Run(async () =>
        {
            await EnsureHubAsync().ConfigureAwait(false);
            await _apiClient.ObserveRoomAsync(roomId);
            await RefreshMessages();
        });
        await Dispatcher.UIThread.InvokeAsync(() => IsAiObserving = false);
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
        // The member picker starts from the users loaded at sign-in (presence adds anyone who
        // joined since), with the current user as owner.
        PopulateRoomMemberOptions([]);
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

        // Non-administrators may manage a room only when the server says they can manage its
        // members (its owners).
        if (!IsAdmin && !SelectedRoom.Room.CanManageMembers)
        {
            StatusText = "Only the room creator or an administrator can manage private-room people.";
            return;
        }

        IsCreatingRoom = false;
        IsRoomAdministrationOpen = true;
        RoomAdministrationTitle = SelectedRoom.Name;
        RoomAdministrationTopic = SelectedRoom.Topic;
        // Direct-message rooms are never shown as private rooms in the editor.
        RoomAdministrationIsPrivate = SelectedRoom.IsPrivate && !SelectedRoom.IsDirect;
        RoomAdministrationStatus = "Edit this private room or manage people after the server confirms the current title.";
        var roomId = SelectedRoom.Id;
        await Run(RefreshWorkspaceUsers).ConfigureAwait(false);
        // The picker marks the room's current members once the user list it is built from is in.
        await Run(async () =>
        {
            var members = await _apiClient.GetRoomMembersAsync(roomId);
            await Dispatcher.UIThread.InvokeAsync(() => PopulateRoomMemberOptions(members));
        }).ConfigureAwait(false);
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
                var room = await _apiClient.CreateRoomAsync(name, RoomAdministrationTopic.Trim(), RoomAdministrationIsPrivate, RoomMemberOptions.Where(option => option.IsSelected).Select(option => option.Id).ToList());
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
            if (!IsAdmin && SelectedRoom?.Room.CanManageMembers != true)
            {
                await Dispatcher.UIThread.InvokeAsync(() => StatusText = "Only the room creator or an administrator can manage private-room people.");
                return;
            }

            await _apiClient.UpdateRoomAsync(roomId, name, RoomAdministrationIsPrivate, RoomAdministrationTopic.Trim());
            // Only a private room has a member list of its own; a public room is open to everyone.
            if (RoomAdministrationIsPrivate)
            {
                await _apiClient.UpdateRoomMembersAsync(roomId, RoomMemberOptions.Where(option => option.IsSelected).Select(option => option.Id).ToList());
            }
            await RefreshRooms();
            await OpenRoomAsync(roomId);
            await Dispatcher.UIThread.InvokeAsync(() => RoomAdministrationStatus = "Room settings saved.");
        });
    }

    /// <summary>
    /// Wires the client, drafts and preferences to this window and starts the server check, whose
    /// answer decides which sign-in form shows.
    /// </summary>
    public MainWindowViewModel(MainWindow window)
    {
        _window = window;
        Launcher = window.Launcher;
        _apiClient = new QuorumApiClient(AppConfiguration.Default.ServerBaseAddress);
        _draftStore = new LocalDraftStore();
        _preferences = new DesktopPreferences();
        NotificationsEnabled = _preferences.NotificationsEnabled;
        CloseToTray = _preferences.CloseToTray;

        // The client raises its events on the hub's threads; each handler runs on the UI thread,
        // where the bound collections and properties may change.
        _apiClient.MessageReceived += message => Dispatcher.UIThread.Post(() => OnMessageReceived(message));
        _apiClient.MessageChanged += change => Dispatcher.UIThread.Post(() => SelectedRoom?.Messages.OfType<MessageItemViewModel>().FirstOrDefault(item => item.Id == change.Message.Id)?.Update(change.Message));
        _apiClient.RoomCreated += room => Dispatcher.UIThread.Post(() => AddRoom(room));
        _apiClient.DirectConversationOpened += room => Dispatcher.UIThread.Post(() => AddRoom(room));
        _apiClient.RoomDeleted += deleted => Dispatcher.UIThread.Post(() => RemoveRoom(deleted.RoomId));
        _apiClient.RoomTopicChanged += change => Dispatcher.UIThread.Post(() => Rooms.FirstOrDefault(room => room.Id == change.RoomId)?.UpdateTopic(change.Topic));
        _apiClient.RoomActivity += activity => Dispatcher.UIThread.Post(() => OnRoomActivity(activity));
        _apiClient.LedgerChanged += change => Dispatcher.UIThread.Post(() => OnLedgerChanged(change.RoomId));
        _apiClient.PresenceChanged += snapshot => Dispatcher.UIThread.Post(() => ApplyPresence(snapshot.Users));
        _apiClient.ConnectionStateChanged += state => Dispatcher.UIThread.Post(() => OnConnectionStateChanged(state));
        WorkAccounts.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasWorkAccounts));
        ConnectorAccounts.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasConnectorAccounts));
        window.Activated += (_, _) => OnWindowActivated();
        window.Deactivated += (_, _) => _isWindowActive = false;

        _ = CheckServerAsync();
    }

    /// <summary>
    /// Asks the server how to sign in. A server that cannot be reached leaves the sign-in form as
    /// it is, with the reason in StatusText.
    /// </summary>
    private async Task CheckServerAsync()
    {
        try
        {
            var status = await _apiClient.GetAuthStatusAsync();
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                RequiresBootstrap = status.RequiresBootstrap;
                IsLocalAuthenticationEnabled = status.LocalAuthenticationEnabled;
                _oidcProvider = status.OidcProvider;
                StatusText = status.RequiresBootstrap
                    ? "Enter the bootstrap code the server printed, then create the first administrator."
                    : "Sign in with your Quorum password or continue with your organisation account.";
            });
        }
        catch (Exception exception)
        {
            await Dispatcher.UIThread.InvokeAsync(() => StatusText = $"The server at {_apiClient.ServerBaseAddress} cannot be reached: {exception.Message}");
        }
    }

    partial void OnNotificationsEnabledChanged(bool value) => _preferences.NotificationsEnabled = value;

    partial void OnCloseToTrayChanged(bool value) => _preferences.CloseToTray = value;

    public async ValueTask DisposeAsync()
    {
        await _apiClient.DisposeAsync();
    }

    /// <summary>
    /// Runs a server operation with the busy flag set. A failure becomes the status line instead
    /// of an exception, so no command can take the window down.
    /// </summary>
    private async Task Run(Func<Task> operation)
    {
        await Dispatcher.UIThread.InvokeAsync(() => IsBusy = true);
        try
        {
            await operation();
        }
        catch (Exception exception)
        {
            await Dispatcher.UIThread.InvokeAsync(() => StatusText = exception.Message);
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() => IsBusy = false);
        }
    }

    /// <summary>A password session: the client sends this token from now on.</summary>
    private void ApplyAuthentication(AuthSessionResponse response)
    {
        _apiClient.SetAccessToken(response.AccessToken);
        ApplySignedInUser(response.User, response.IsAdmin);
    }

    /// <summary>
    /// Makes the user the signed-in one. Preferences and drafts are kept per user; the scope key
    /// is the same key SignOut clears. The properties are set before this returns, because the
    /// sign-in steps that follow read IsAdmin.
    /// </summary>
    private void ApplySignedInUser(UserSummary user, bool isAdmin)
    {
        _currentUserId = user.Id;
        _preferences.CurrentUserId = user.Id;
        _draftStore.ScopeKey = $"{AppConfiguration.Default.InstallationId}:{_apiClient.ServerBaseAddress.AbsoluteUri.TrimEnd('/')}:{user.Id:D}";
        Dispatcher.UIThread.Invoke(() =>
        {
            IsAdmin = isAdmin;
            CurrentUserName = user.DisplayName;
            CurrentUserInitials = user.Initials;
            RequiresBootstrap = false;
            IsAuthenticated = true;
            StatusText = $"Signed in as {user.DisplayName}.";
        });
    }

    /// <summary>
    /// Loads the workspace users with their presence into People, and the owners a personal
    /// connector account may have.
    /// </summary>
    private async Task RefreshWorkspaceUsers()
    {
        var users = await _apiClient.GetWorkspaceUsersAsync();
        var presence = await _apiClient.GetPresenceAsync();
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _workspaceUsers = users;
            ApplyPresence(presence.Users);
            // Clearing the list clears the owner picked in the form, so it is put back afterwards.
            var owner = SelectedConnectorOwnerUser;
            ConnectorOwnerCandidates.Clear();
            foreach (var user in _workspaceUsers.Where(user => user.Id != QuorumDefaults.AiUserId))
            {
                ConnectorOwnerCandidates.Add(new ConnectorOwnerUserOption(user.Id, user.DisplayName));
            }
            SelectedConnectorOwnerUser = owner;
        });
    }

    /// <summary>
    /// Lays a presence snapshot over the workspace users and rebuilds People. Users the snapshot
    /// does not name keep their last known presence; users it names that are not known yet (just
    /// registered) are added.
    /// </summary>
    private void ApplyPresence(IReadOnlyList<UserSummary> presence)
    {
        var known = _workspaceUsers.Select(user => presence.FirstOrDefault(current => current.Id == user.Id) ?? user);
        var joined = presence.Where(current => _workspaceUsers.All(user => user.Id != current.Id));
        _workspaceUsers = known.Concat(joined).ToList();
        WorkspaceUsers = _workspaceUsers;
        People.Clear();
        foreach (var user in _workspaceUsers)
        {
            var person = new PresenceUserItemViewModel(user, user.Id == _currentUserId, OpenDirectConversationAsync);
            People.Add(person);
            if (person.IsCurrentUser)
            {
                CurrentPresenceColor = person.StatusColor;
                CurrentPresenceText = (user.Availability switch
                {
                    PresenceAvailability.Away => "Away",
                    PresenceAvailability.Busy => "Busy",
                    _ => "Active"
                }) + (string.IsNullOrWhiteSpace(user.StatusMessage) ? string.Empty : $" · {user.StatusMessage}");
            }
        }
    }

    private Task OpenDirectConversationAsync(Guid userId) => Run(() => OpenDirectRoomAsync(userId));

    /// <summary>
    /// Opens (creating it on first use) the direct conversation with a user and shows it. The AI
    /// has a route of its own.
    /// </summary>
    private async Task<RoomSummary> OpenDirectRoomAsync(Guid userId)
    {
        var room = userId == QuorumDefaults.AiUserId
            ? await _apiClient.OpenAiConversationAsync()
            : await _apiClient.OpenDirectConversationAsync(userId);
        await Dispatcher.UIThread.InvokeAsync(() => AddRoom(room));
        await OpenRoomAsync(room.Id);
        return room;
    }

    /// <summary>
    /// Reloads the room lists, workspace name and role from the bootstrap, with the AI and MCP
    /// status the rail shows. The lists are rebuilt, so every caller opens a room afterwards.
    /// </summary>
    private async Task RefreshRooms()
    {
        var bootstrap = await _apiClient.GetBootstrapAsync();
        var ai = await _apiClient.GetAiObserverStatusAsync();
        var mcp = await _apiClient.GetMcpStatusAsync();
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            WorkspaceName = bootstrap.WorkspaceName;
            IsAdmin = bootstrap.IsAdmin;
            Rooms.Clear();
            ChannelRooms.Clear();
            DirectRooms.Clear();
            foreach (var room in bootstrap.Rooms)
            {
                AddRoom(room);
            }

            IsAiObserverConfigured = ai.IsConfigured;
            AiObserverName = ai.DisplayName;
            AutomaticObservationText = ai.AutomaticObservationEnabled
                ? $"Observes a room after {ai.AutomaticObservationIdleSeconds}s of quiet and {ai.AutomaticObservationMinimumMessages} new messages."
                : "Automatic AI observation is off.";
            MailboxMonitorText = ai.MailboxMonitoringEnabled
                ? $"Checks the mailbox every {ai.MailboxMonitoringPollSeconds}s."
                : "Message monitor is idle.";
            IsMcpConnected = mcp.IsConnected;
            McpStatusText = mcp.Message;
        });
    }

    private void AddRoom(RoomSummary summary)
    {
        if (Rooms.Any(room => room.Id == summary.Id))
        {
            return;
        }

        var room = new RoomItemViewModel(summary, _currentUserId);
        Rooms.Add(room);
        (room.IsDirect ? DirectRooms : ChannelRooms).Add(room);
    }

    /// <summary>A room that goes while open is replaced by the first channel, or the first direct room.</summary>
    private void RemoveRoom(Guid roomId)
    {
        var room = Rooms.FirstOrDefault(candidate => candidate.Id == roomId);
        if (room is null)
        {
            return;
        }

        Rooms.Remove(room);
        ChannelRooms.Remove(room);
        DirectRooms.Remove(room);
        if (SelectedRoom == room)
        {
            SelectedRoom = ChannelRooms.FirstOrDefault() ?? DirectRooms.FirstOrDefault();
        }
    }

    /// <summary>
    /// The server keeps no list of invitations, so this resets the invitation panel for the role
    /// just loaded: an administrator creates codes, anyone else needs one.
    /// </summary>
    private async Task RefreshInvitations()
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            CreatedInvitationCode = string.Empty;
            InvitationStatus = IsAdmin
                ? "Create an invitation code for each new member; it expires after 72 hours."
                : "Registration requires an administrator invitation.";
        });
    }

    /// <summary>
    /// Loads the connector and work accounts. Only administrators manage them, so for anyone else
    /// both lists stay empty.
    /// </summary>
    private async Task RefreshAccounts()
    {
        var connectorAccounts = IsAdmin ? await _apiClient.GetConnectorAccountsAsync() : Array.Empty<ConnectorAccountEntry>();
        var workAccounts = IsAdmin ? await _apiClient.GetWorkAccountsAsync() : Array.Empty<WorkAccountEntry>();
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            ConnectorAccounts.Clear();
            foreach (var account in connectorAccounts)
            {
                // The row hands back only itself; the form needs the whole entry, captured here.
                ConnectorAccounts.Add(new ConnectorAccountItemViewModel(account, IsAdmin, _ => EditConnectorAccount(account), DeleteConnectorAccountAsync));
            }

            WorkAccounts.Clear();
            foreach (var account in workAccounts)
            {
                WorkAccounts.Add(new WorkAccountItemViewModel(account, EditWorkAccountAuthority, DisconnectWorkAccountAsync));
            }
        });
    }

    /// <summary>Loads an account into the connector form, so saving updates it instead of adding one.</summary>
    private void EditConnectorAccount(ConnectorAccountEntry account)
    {
        EditingConnectorAccountId = account.Id;
        ConnectorAccountId = account.AccountId;
        ConnectorDisplayName = account.DisplayName;
        SelectedConnectorProvider = account.Provider;
        ConnectorAddress = account.Address;
        SelectedConnectorOwner = account.OwnerKind;
        SelectedConnectorOwnerUser = ConnectorOwnerCandidates.FirstOrDefault(option => option.Id == account.OwnerUser?.Id);
        ConnectorReadMailAuthority = account.Authority.ReadMail;
        ConnectorInternalMailAuthority = account.Authority.SendInternalMail;
        ConnectorExternalMailAuthority = account.Authority.SendExternalMail;
        ConnectorBulkMailAuthority = account.Authority.SendBulkMail;
        ConnectorCalendarAuthority = account.Authority.CalendarChanges;
        ConnectorOtherChangesAuthority = account.Authority.OtherChanges;
        ConnectorBulkRecipientThreshold = account.Authority.BulkRecipientThreshold.ToString(CultureInfo.InvariantCulture);
        ConnectorMaximumRecipients = account.Authority.MaximumRecipients.ToString(CultureInfo.InvariantCulture);
        ConnectorInternalDomains = account.Authority.InternalDomains;
        ConnectorIsDefault = account.IsDefault;
        ConnectorIsEnabled = account.IsEnabled;
        ConnectorEndpoint = account.Endpoint;
        ConnectorUsername = account.Username;
        // The server never sends a password back, so the field starts empty.
        ConnectorPassword = string.Empty;
        ConnectorAllowedDomains = string.Join(", ", account.AllowedDomains);
        ConnectorSettingsStatus = $"Editing {account.DisplayName}.";
    }

    private async Task DeleteConnectorAccountAsync(ConnectorAccountItemViewModel account)
    {
        try
        {
            await _apiClient.DeleteConnectorAccountAsync(account.Id);
            await RefreshAccounts();
            await Dispatcher.UIThread.InvokeAsync(() => ConnectorSettingsStatus = $"{account.DisplayName} removed.");
        }
        catch (Exception exception)
        {
            await Dispatcher.UIThread.InvokeAsync(() => ConnectorSettingsStatus = $"Account removal failed: {exception.Message}");
        }
    }

    /// <summary>Loads a work account's authority into the Work* fields that SaveWorkAccountAuthority sends.</summary>
    private void EditWorkAccountAuthority(WorkAccountItemViewModel account)
    {
        var authority = account.Account.Authority;
        WorkReadMailAuthority = authority.ReadMail;
        WorkInternalMailAuthority = authority.SendInternalMail;
        WorkExternalMailAuthority = authority.SendExternalMail;
        WorkBulkMailAuthority = authority.SendBulkMail;
        WorkCalendarAuthority = authority.CalendarChanges;
        WorkOtherChangesAuthority = authority.OtherChanges;
        WorkBulkRecipientThreshold = authority.BulkRecipientThreshold.ToString(CultureInfo.InvariantCulture);
        WorkMaximumRecipients = authority.MaximumRecipients.ToString(CultureInfo.InvariantCulture);
        WorkInternalDomains = authority.InternalDomains;
        WorkAllowedRecipientDomains = authority.AutomaticRecipientDomains;
        EditingWorkAccountId = account.Id;
        ConnectorSettingsStatus = $"Editing the AI authority of {account.Title}.";
    }

    private async Task DisconnectWorkAccountAsync(WorkAccountItemViewModel account)
    {
        try
        {
            await _apiClient.DeleteWorkAccountAsync(account.Id);
            await RefreshAccounts();
            await Dispatcher.UIThread.InvokeAsync(() => ConnectorSettingsStatus = $"{account.Title} disconnected.");
        }
        catch (Exception exception)
        {
            await Dispatcher.UIThread.InvokeAsync(() => ConnectorSettingsStatus = $"Disconnect failed: {exception.Message}");
        }
    }

    /// <summary>
    /// Waits for the browser authorization that ConnectZoho opened. The server connects the account
    /// the token names, but work account entries do not carry the token, so this watches for a
    /// connected account that was not connected before (as last loaded: the browser may finish
    /// before the first poll). Gives up after the time limit.
    /// </summary>
    private async Task AwaitZohoAuthorizationAsync(string token)
    {
        var connectedBefore = WorkAccounts.Where(account => account.Account.Status == WorkAccountStatus.Connected).Select(account => account.Id).ToHashSet();
        await Dispatcher.UIThread.InvokeAsync(() => ConnectorSettingsStatus = "Finish the Zoho authorization in your browser…");
        var deadline = DateTimeOffset.UtcNow + ZohoAuthorizationTimeLimit;
        while (DateTimeOffset.UtcNow < deadline)
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            var accounts = await _apiClient.GetWorkAccountsAsync();
            var connected = accounts.FirstOrDefault(account => account.Status == WorkAccountStatus.Connected && !connectedBefore.Contains(account.Id));
            if (connected is not null)
            {
                await RefreshAccounts();
                await Dispatcher.UIThread.InvokeAsync(() => ConnectorSettingsStatus = $"Zoho account {connected.Email} connected.");
                return;
            }
        }

        await Dispatcher.UIThread.InvokeAsync(() => ConnectorSettingsStatus = "The Zoho authorization did not finish in time; connect again to retry.");
    }

    /// <summary>Opens the room this user had open last on this machine, or else the first channel.</summary>
    private async Task JoinSelectedRoom()
    {
        var lastRoomId = _preferences.LastRoomId;
        var room = await Dispatcher.UIThread.InvokeAsync(() => Rooms.FirstOrDefault(candidate => candidate.Id == lastRoomId) ?? ChannelRooms.FirstOrDefault());
        if (room is not null)
        {
            await OpenRoomAsync(room.Id);
        }
    }

    /// <summary>
    /// Starts realtime updates after sign-in. The workspace still works through requests without
    /// them, so a hub that does not start is reported, not fatal.
    /// </summary>
    private async Task EnsureRealtimeConnectionAsync()
    {
        try
        {
            await EnsureHubAsync();
        }
        catch (Exception exception)
        {
            await Dispatcher.UIThread.InvokeAsync(() => StatusText = $"Realtime updates unavailable: {exception.Message}");
        }
    }

    /// <summary>
    /// Starts the hub once per session and joins the open room's group, which gets the room's
    /// messages and ledger changes. The flag is set before the start, so a caller arriving during
    /// the start does not start it twice; a failed start clears it for the next try.
    /// </summary>
    private async Task EnsureHubAsync()
    {
        if (_realtimeStarted)
        {
            return;
        }

        _realtimeStarted = true;
        try
        {
            await _apiClient.StartRealtimeAsync();
        }
        catch
        {
            _realtimeStarted = false;
            throw;
        }

        if (_joinedRoomId is { } roomId)
        {
            await _apiClient.JoinRoomAsync(roomId);
        }
    }

    /// <summary>
    /// Shows a room: selecting it in its list routes through SelectedRoom, which loads its
    /// history. A room already open stays as it is.
    /// </summary>
    private async Task OpenRoomAsync(Guid roomId)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var room = Rooms.FirstOrDefault(candidate => candidate.Id == roomId);
            if (room is null)
            {
                return;
            }

            if (room.IsDirect)
            {
                SelectedDirectRoom = room;
            }
            else
            {
                SelectedChannelRoom = room;
            }
            SelectedRoom = room;
        });
    }

    /// <summary>
    /// Loads the selected room: moves the hub group from the previous room, fills the timeline
    /// with the latest messages and the room's ledger, and marks the room read. The selection
    /// handlers can start this twice for one click; each load counts, and only the newest one
    /// fills the timeline.
    /// </summary>
    private async Task LoadSelectedRoomHistoryAsync()
    {
        var room = SelectedRoom;
        var version = ++_historyLoadVersion;
        var previousRoomId = _joinedRoomId;
        _joinedRoomId = room?.Id;
        if (_realtimeStarted && previousRoomId != _joinedRoomId)
        {
            try
            {
                if (previousRoomId is { } previous)
                {
                    await _apiClient.LeaveRoomAsync(previous);
                }
                if (room is not null)
                {
                    await _apiClient.JoinRoomAsync(room.Id);
                }
            }
            catch (Exception)
            {
                // The hub may still be starting or already stopped; EnsureHubAsync joins the
                // open room once it is up.
            }
        }

        if (room is null)
        {
            Decisions.Clear();
            Actions.Clear();
            AiCandidates.Clear();
            CanLoadEarlier = false;
            return;
        }

        try
        {
            var messages = await _apiClient.GetMessagesAsync(room.Id);
            var ledger = await _apiClient.GetLedgerAsync(room.Id);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (version != _historyLoadVersion)
                {
                    return;
                }

                // A message the hub delivered after the server answered is newer than the page;
                // it stays, or it would be lost until the room is opened again.
                var newest = messages.Count > 0 ? messages.Max(message => message.SentAt) : DateTimeOffset.MinValue;
                var arrived = room.Messages.OfType<MessageItemViewModel>().Where(item => item.SortTimestamp > newest).Select(item => item.Message).ToList();
                ClearTimeline(room);
                foreach (var message in messages.Concat(arrived))
                {
                    InsertIntoTimeline(room, CreateMessageItem(message));
                }
                ApplyLedger(room, ledger);
                // A full first page may have older messages behind it.
                CanLoadEarlier = messages.Count >= QuorumApiClient.InitialHistoryLimit;
                room.MarkRead();
            });
            await MarkRoomReadAsync(room.Id, messages.MaxBy(message => message.SentAt)?.Id);
        }
        catch (Exception exception)
        {
            // A load that a newer one overtook (the room may be gone by now) has nothing to report.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (version == _historyLoadVersion)
                {
                    StatusText = $"{room.Name} could not be loaded: {exception.Message}";
                }
            });
        }
    }

    /// <summary>Loads the page of messages before the oldest one in the timeline.</summary>
    private async Task LoadOlderMessagesAsync()
    {
        var room = SelectedRoom;
        var oldest = room?.Messages.OfType<MessageItemViewModel>().FirstOrDefault();
        if (room is null || oldest is null)
        {
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(() => IsLoadingHistory = true);
        try
        {
            var history = await _apiClient.GetMessageHistoryAsync(room.Id, oldest.Id);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (SelectedRoom != room)
                {
                    return;
                }

                foreach (var message in history.Messages)
                {
                    AddOrUpdateTimelineMessage(message);
                }
                CanLoadEarlier = history.NextBeforeMessageId is not null;
            });
        }
        catch (Exception exception)
        {
            await Dispatcher.UIThread.InvokeAsync(() => StatusText = $"Earlier messages could not be loaded: {exception.Message}");
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() => IsLoadingHistory = false);
        }
    }

    /// <summary>
    /// Brings the open timeline up to date: new and changed messages are merged in, earlier pages
    /// already loaded stay, and the ledger rows are refreshed with them.
    /// </summary>
    private async Task RefreshMessages()
    {
        var room = SelectedRoom;
        if (room is null)
        {
            return;
        }

        var messages = await _apiClient.GetMessagesAsync(room.Id);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            foreach (var message in messages)
            {
                AddOrUpdateTimelineMessage(message);
            }
        });
        await RefreshLedgerAsync();
    }

    private Task RefreshDecisions() => RefreshLedgerAsync();

    private Task RefreshActionsAndApprovals() => RefreshLedgerAsync();

    /// <summary>Decisions, actions and AI candidates all come from the open room's ledger.</summary>
    private async Task RefreshLedgerAsync()
    {
        var room = SelectedRoom;
        if (room is null)
        {
            return;
        }

        var ledger = await _apiClient.GetLedgerAsync(room.Id);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (SelectedRoom == room)
            {
                ApplyLedger(room, ledger);
            }
        });
    }

    /// <summary>
    /// Puts a ledger in the rail (decisions, actions, pending AI candidates) and replaces the
    /// action and candidate rows of the timeline with the same entries.
    /// </summary>
    private void ApplyLedger(RoomItemViewModel room, RoomLedgerResponse ledger)
    {
        // The decision picked for a new action is an item of the old list; it is picked again by id.
        var selectedDecisionId = SelectedActionDecision?.Id;
        Decisions.Clear();
        foreach (var decision in ledger.Decisions)
        {
            Decisions.Add(new DecisionItemViewModel(decision));
        }
        SelectedActionDecision = Decisions.FirstOrDefault(decision => decision.Id == selectedDecisionId);

        Actions.Clear();
        AiCandidates.Clear();
        foreach (var row in room.Messages.Where(row => row is not MessageItemViewModel).ToList())
        {
            room.Messages.Remove(row);
        }
        foreach (var action in ledger.Actions)
        {
            var item = new ActionItemViewModel(action, _currentUserId, ApproveActionAsync, RejectActionAsync);
            Actions.Add(item);
            InsertIntoTimeline(room, item);
        }
        foreach (var candidate in ledger.Candidates.Where(candidate => candidate.Status == AiCandidateStatus.Pending))
        {
            var item = new AiCandidateItemViewModel(candidate, StageCandidateAsync, DismissCandidateAsync);
            AiCandidates.Add(item);
            InsertIntoTimeline(room, item);
        }
    }

    private Task ApproveActionAsync(Guid actionId) => Run(async () =>
    {
        await _apiClient.ReviewActionAsync(actionId, ApprovalVerdict.Approve);
        await RefreshActionsAndApprovals();
    });

    private Task RejectActionAsync(Guid actionId) => Run(async () =>
    {
        await _apiClient.ReviewActionAsync(actionId, ApprovalVerdict.Reject);
        await RefreshActionsAndApprovals();
    });

    private Task StageCandidateAsync(Guid candidateId) => Run(async () =>
    {
        await _apiClient.StageAiCandidateAsync(candidateId);
        await RefreshActionsAndApprovals();
    });

    private Task DismissCandidateAsync(Guid candidateId) => Run(async () =>
    {
        await _apiClient.DismissAiCandidateAsync(candidateId);
        await RefreshActionsAndApprovals();
    });

    private MessageItemViewModel CreateMessageItem(ChatMessage message)
        => new(message, _currentUserId, item => ReplyingToMessage = item, EditMessageAsync, DeleteMessageAsync, ToggleReactionAsync);

    private Task EditMessageAsync(MessageItemViewModel message, string body)
        => Run(async () => message.Update(await _apiClient.EditMessageAsync(message.Id, body)));

    private Task DeleteMessageAsync(MessageItemViewModel message)
        => Run(async () => message.Update(await _apiClient.DeleteMessageAsync(message.Id)));

    /// <summary>A reaction the user already gave is taken back; any other is added.</summary>
    private Task ToggleReactionAsync(MessageItemViewModel message, string emoji)
        => Run(async () => message.Update(message.Message.Reactions?.Any(reaction => reaction.Emoji == emoji && reaction.ReactedByCurrentUser) == true
            ? await _apiClient.RemoveReactionAsync(message.Id, emoji)
            : await _apiClient.AddReactionAsync(message.Id, emoji)));

    /// <summary>
    /// Shows a message in the open room's timeline once: a message already there (the sender's own
    /// copy arriving again through the hub, or a newer version) is updated in place. Messages of
    /// other rooms are left to RoomActivity.
    /// </summary>
    private void AddOrUpdateTimelineMessage(ChatMessage message)
    {
        if (SelectedRoom is not { } room || room.Id != message.RoomId)
        {
            return;
        }

        var existing = room.Messages.OfType<MessageItemViewModel>().FirstOrDefault(item => item.Id == message.Id);
        if (existing is not null)
        {
            existing.Update(message);
        }
        else
        {
            InsertIntoTimeline(room, CreateMessageItem(message));
        }
    }

    /// <summary>Inserts a row after every row that is not later than it, so the timeline stays in SortTimestamp order.</summary>
    private static void InsertIntoTimeline(RoomItemViewModel room, object row)
    {
        var timestamp = SortTimestampOf(row);
        var index = room.Messages.Count;
        while (index > 0 && SortTimestampOf(room.Messages[index - 1]) > timestamp)
        {
            index--;
        }
        room.Messages.Insert(index, row);
    }

    private static DateTimeOffset SortTimestampOf(object row) => row switch
    {
        MessageItemViewModel message => message.SortTimestamp,
        ActionItemViewModel action => action.SortTimestamp,
        AiCandidateItemViewModel candidate => candidate.SortTimestamp,
        _ => DateTimeOffset.MinValue
    };

    /// <summary>Empties a timeline; message rows stop loading their GIFs.</summary>
    private static void ClearTimeline(RoomItemViewModel room)
    {
        foreach (var message in room.Messages.OfType<MessageItemViewModel>())
        {
            message.Dispose();
        }
        room.Messages.Clear();
    }

    private void OnMessageReceived(ChatMessage message)
    {
        AddOrUpdateTimelineMessage(message);
        if (message.RoomId == _joinedRoomId && _isWindowActive)
        {
            _ = MarkRoomReadAsync(message.RoomId, message.Id);
        }
    }

    /// <summary>
    /// Counts a message towards a room's unread badge, unless the user wrote it or is looking at
    /// that room (open, in the active window).
    /// </summary>
    private void OnRoomActivity(RoomActivityEvent activity)
    {
        if (activity.AuthorUserId == _currentUserId || (activity.RoomId == _joinedRoomId && _isWindowActive))
        {
            return;
        }

        Rooms.FirstOrDefault(room => room.Id == activity.RoomId)?.IncrementUnread();
    }

    /// <summary>What arrived in the open room while the window was in the background is read now.</summary>
    private void OnWindowActivated()
    {
        _isWindowActive = true;
        if (SelectedRoom is { HasUnread: true } room)
        {
            room.MarkRead();
            _ = MarkRoomReadAsync(room.Id, room.Messages.OfType<MessageItemViewModel>().LastOrDefault()?.Id);
        }
    }

    private void OnLedgerChanged(Guid roomId)
    {
        if (roomId == _joinedRoomId)
        {
            _ = Run(RefreshActionsAndApprovals);
        }
    }

    /// <summary>
    /// Mirrors the hub state. After an automatic reconnect the server has forgotten this
    /// connection's groups, so the open room is joined again; a hub that stopped (sign-out, or
    /// reconnecting given up) is started afresh by the next EnsureHubAsync.
    /// </summary>
    private void OnConnectionStateChanged(string state)
    {
        IsConnected = state == "Connected";
        if (IsAuthenticated)
        {
            StatusText = state switch
            {
                "Connected" => "Connected · realtime updates on.",
                "Reconnecting" => "Connection lost · reconnecting…",
                _ => "Realtime updates stopped."
            };
        }

        switch (state)
        {
            case "Reconnecting":
                _hubReconnecting = true;
                break;
            case "Connected" when _hubReconnecting:
                _hubReconnecting = false;
                if (_joinedRoomId is { } roomId)
                {
                    _ = Run(() => _apiClient.JoinRoomAsync(roomId));
                }
                break;
            case "Disconnected":
                _hubReconnecting = false;
                _realtimeStarted = false;
                break;
        }
    }

    /// <summary>
    /// Tells the server how far the user has read. Only the unread badges depend on it and the next
    /// visit marks the room again, so a failure is not shown.
    /// </summary>
    private async Task MarkRoomReadAsync(Guid roomId, Guid? throughMessageId)
    {
        try
        {
            await _apiClient.MarkRoomReadAsync(roomId, throughMessageId);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Sends what the composer held to a room. A slash command (the Insert*Command buttons) does
    /// its own work instead of posting the text; anything else is a plain message with its reply
    /// target. The composer empties at once; SendMessage brings the text back from the draft store
    /// if this throws.
    /// </summary>
    private async Task SendRoomMessageAsync(Guid roomId, string body, Guid? replyTo)
    {
        await Dispatcher.UIThread.InvokeAsync(() => ComposerText = string.Empty);
        var separator = body.IndexOf(' ');
        var command = body.StartsWith('/') ? (separator < 0 ? body : body[..separator]).ToLowerInvariant() : string.Empty;
        var argument = separator < 0 ? string.Empty : body[(separator + 1)..].Trim();
        switch (command)
        {
            case "/me":
                var action = await _apiClient.SendMessageAsync(roomId, argument, MessageKind.Action);
                await Dispatcher.UIThread.InvokeAsync(() => AddOrUpdateTimelineMessage(action));
                break;
            case "/away":
                await SetPresenceAsync(PresenceAvailability.Away, argument);
                break;
            case "/busy":
                await SetPresenceAsync(PresenceAvailability.Busy, argument);
                break;
            case "/back":
                await SetPresenceAsync(PresenceAvailability.Online, string.Empty);
                break;
            case "/topic":
                var topic = await _apiClient.UpdateRoomTopicAsync(roomId, argument);
                await Dispatcher.UIThread.InvokeAsync(() => Rooms.FirstOrDefault(room => room.Id == topic.RoomId)?.UpdateTopic(topic.Topic));
                break;
            case "/ai":
                await AskAiAsync(roomId, argument);
                break;
            case "/gif" or "/meme":
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    IsGifPickerOpen = true;
                    GifSearchText = argument;
                });
                await SearchGifs();
                break;
            case "/msg":
                await SendDirectMessageAsync(argument);
                break;
            case "/clear":
                // Only the visible timeline goes; the messages stay on the server.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (SelectedRoom is { } room && room.Id == roomId)
                    {
                        ClearTimeline(room);
                    }
                });
                break;
            default:
                var message = await _apiClient.SendMessageAsync(roomId, body, MessageKind.Text, replyTo);
                await Dispatcher.UIThread.InvokeAsync(() => AddOrUpdateTimelineMessage(message));
                break;
        }
    }

    private async Task SetPresenceAsync(PresenceAvailability availability, string statusMessage)
    {
        var snapshot = await _apiClient.UpdatePresenceAsync(availability, statusMessage);
        await Dispatcher.UIThread.InvokeAsync(() => ApplyPresence(snapshot.Users));
    }

    /// <summary>The question and the AI's answer both arrive as messages of the room.</summary>
    private async Task AskAiAsync(Guid roomId, string question)
    {
        await Dispatcher.UIThread.InvokeAsync(() => IsAiAsking = true);
        try
        {
            var answer = await _apiClient.AskAiAsync(roomId, question);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                AddOrUpdateTimelineMessage(answer.RequestMessage);
                AddOrUpdateTimelineMessage(answer.ReplyMessage);
            });
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() => IsAiAsking = false);
        }
    }

    /// <summary>
    /// "/msg name text": the name is the longest display name the argument starts with, or else its
    /// first word as an email address or the part before the "@". The direct conversation with
    /// that user opens, and the text (if any) is sent there.
    /// </summary>
    private async Task SendDirectMessageAsync(string argument)
    {
        var firstWord = argument.Split(' ', 2)[0];
        var byName = _workspaceUsers
            .OrderByDescending(user => user.DisplayName.Length)
            .FirstOrDefault(user => argument.Equals(user.DisplayName, StringComparison.OrdinalIgnoreCase)
                || argument.StartsWith(user.DisplayName + " ", StringComparison.OrdinalIgnoreCase));
        var recipient = byName
            ?? _workspaceUsers.FirstOrDefault(user => firstWord.Equals(user.Email, StringComparison.OrdinalIgnoreCase)
                || firstWord.Equals(user.Email.Split('@')[0], StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"No one in this workspace is called {firstWord}.");
        var text = argument[(byName is not null ? recipient.DisplayName.Length : firstWord.Length)..].Trim();
        var room = await OpenDirectRoomAsync(recipient.Id);
        if (text.Length > 0)
        {
            var message = await _apiClient.SendMessageAsync(room.Id, text);
            await Dispatcher.UIThread.InvokeAsync(() => AddOrUpdateTimelineMessage(message));
        }
    }

    /// <summary>Sends a GIF picked in the picker to the open room and closes the picker.</summary>
    private async Task SendGifAsync(GifResultItemViewModel gif)
    {
        if (_joinedRoomId is not { } roomId || gif.Result.SelectionToken is not { } selectionToken)
        {
            return;
        }

        try
        {
            var message = await _apiClient.SendGifAsync(roomId, selectionToken);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                AddOrUpdateTimelineMessage(message);
                IsGifPickerOpen = false;
            });
        }
        catch (Exception exception)
        {
            await Dispatcher.UIThread.InvokeAsync(() => GifSearchStatus = $"GIF could not be sent: {exception.Message}");
        }
    }

    /// <summary>
    /// Puts a room's stored draft back into the composer. After a failed send it holds the text
    /// that did not go out (also queued in the outbox); Run reports the error.
    /// </summary>
    private async Task RefreshDraftFromStoreAsync(Guid roomId)
    {
        var draft = _draftStore.GetDraft(roomId);
        if (draft is null)
        {
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (_joinedRoomId != roomId)
            {
                return;
            }

            ComposerText = draft.Body;
        });
    }

    /// <summary>Remembers the open room for this user, so their next sign-in opens it again.</summary>
    private void SaveLastRoomSelection()
    {
        if (SelectedRoom is { } room)
        {
            _preferences.LastRoomId = room.Id;
        }
    }

    private async Task DeleteSelectedRoomAsync()
    {
        var room = SelectedRoom;
        if (room is null)
        {
            return;
        }

        await Run(async () =>
        {
            await _apiClient.DeleteRoomAsync(room.Id);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                IsDeleteRoomConfirmationPending = false;
                IsRoomAdministrationOpen = false;
                RemoveRoom(room.Id);
                StatusText = $"{room.Name} deleted.";
            });
        });
    }

    private async Task RefreshAutomations()
    {
        try
        {
            var automations = await _apiClient.GetAutomationsAsync();
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Automations.Clear();
                foreach (var automation in automations)
                {
                    Automations.Add(new AutomationItemViewModel(automation));
                }
            });
        }
        catch (Exception exception)
        {
            await Dispatcher.UIThread.InvokeAsync(() => AutomationStatus = $"Automations could not be loaded: {exception.Message}");
        }
    }

    private async Task RefreshAutomationRuns(Guid automationId)
    {
        try
        {
            var runs = await _apiClient.GetAutomationRunsAsync(automationId);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                AutomationRuns.Clear();
                foreach (var run in runs)
                {
                    AutomationRuns.Add(new AutomationRunItemViewModel(run));
                }
                var name = Automations.FirstOrDefault(automation => automation.Id == automationId)?.Name ?? "this automation";
                SelectedAutomationRunsTitle = runs.Count == 0 ? $"No runs of {name} yet." : $"Recent runs · {name}";
            });
        }
        catch (Exception exception)
        {
            await Dispatcher.UIThread.InvokeAsync(() => AutomationStatus = $"Runs could not be loaded: {exception.Message}");
        }
    }

    /// <summary>
    /// Splits a stored trigger value into the editor's interval and cron fields: whole seconds go
    /// to the interval, a run-at time to neither (EditAutomation shows it), anything else is a cron
    /// expression. A field the trigger does not use gets the new-automation interval or stays empty.
    /// </summary>
    private static (string Interval, string Cron) ParseTriggerForEditor(string trigger)
    {
        if (int.TryParse(trigger, NumberStyles.None, CultureInfo.InvariantCulture, out _))
        {
            return (trigger, string.Empty);
        }

        return DateTimeOffset.TryParse(trigger, CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
            ? ("900", string.Empty)
            : ("900", trigger);
    }

    /// <summary>The AI authority the connector form describes; unreadable limits fall back to 10 and 250.</summary>
    private ToolAuthorityPolicy ConnectorAuthorityPolicy() => new(ConnectorReadMailAuthority,
        ConnectorInternalMailAuthority, ConnectorExternalMailAuthority, ConnectorBulkMailAuthority, ConnectorCalendarAuthority,
        ConnectorOtherChangesAuthority, ParsePositiveThreshold(ConnectorBulkRecipientThreshold, 10), ParsePositiveThreshold(ConnectorMaximumRecipients, 250), ConnectorInternalDomains);

    /// <summary>The AI authority the work account fields describe, for a new connection or a saved one.</summary>
    private ToolAuthorityPolicy WorkAuthorityPolicy() => new(WorkReadMailAuthority,
        WorkInternalMailAuthority, WorkExternalMailAuthority, WorkBulkMailAuthority, WorkCalendarAuthority, WorkOtherChangesAuthority,
        ParsePositiveThreshold(WorkBulkRecipientThreshold, 10), ParsePositiveThreshold(WorkMaximumRecipients, 250),
        WorkInternalDomains, WorkAllowedRecipientDomains);

    /// <summary>Reads a recipient limit typed as text; anything but a positive whole number gives the fallback.</summary>
    private static int ParsePositiveThreshold(string text, int fallback)
        => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : fallback;

    /// <summary>The action's parameters are typed as JSON; a typing error says so in the status line.</summary>
    private static JsonElement ParseActionParameters(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<JsonElement>(json);
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException($"The action parameters are not valid JSON: {exception.Message}", exception);
        }
    }

    /// <summary>
    /// Shares files in the open room as one message. The window owns the streams and closes them
    /// once this returns, so the upload has finished by then.
    /// </summary>
    public async Task UploadFilesAsync(IReadOnlyList<QuorumUploadFile> files)
    {
        if (_joinedRoomId is not { } roomId)
        {
            StatusText = "Select a room before sharing files.";
            return;
        }

        await Run(async () =>
        {
            var message = await _apiClient.UploadFilesAsync(roomId, string.Empty, files);
            await Dispatcher.UIThread.InvokeAsync(() => AddOrUpdateTimelineMessage(message));
        });
    }

    /// <summary>
    /// A failed download is reported and thrown again, so the window can remove the file it was
    /// writing into.
    /// </summary>
    public async Task DownloadFileAsync(FileAttachment file, Stream destination)
    {
        try
        {
            await _apiClient.DownloadFileAsync(file.Id, destination);
            await Dispatcher.UIThread.InvokeAsync(() => StatusText = $"Saved {file.FileName}.");
        }
        catch (Exception exception)
        {
            await Dispatcher.UIThread.InvokeAsync(() => StatusText = $"Download failed: {exception.Message}");
            throw;
        }
    }

    /// <summary>The Up key in an empty composer brings back the text last sent to the open room.</summary>
    public bool RestoreLastSubmittedComposerText()
    {
        if (_joinedRoomId is not { } roomId || !_lastSubmittedComposerText.TryGetValue(roomId, out var text))
        {
            return false;
        }

        ComposerText = text;
        return true;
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
