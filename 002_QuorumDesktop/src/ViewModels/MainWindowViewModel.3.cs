using System.Net.Http.Json;
using System.IO.Compression;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.AspNetCore.SignalR.Client;
using Quorum.Contracts;
using Quorum.Desktop.Assets;
using Quorum.Desktop.Models;
using Quorum.Desktop.Services;
using SystemTimer = System.Timers.Timer;

namespace Quorum.Desktop.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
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
    private ExecutionMode _selectedActionExecutionMode = ExecutionMode.Auto;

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
        "Capability": "Git",
        "ActionName": "Status",
        "Description": "Read repository state.",
        "Risk": "Low",
        "ExecutionMode": "Auto",
        "Parameters": {}
      }
    ]
    """;

    [ObservableProperty]
    private bool _automationEnabled = true;
}
