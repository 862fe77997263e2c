using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Quorum.Contracts;
using Quorum.Desktop.Services;
using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Net.Mime;
using System.Security.Cryptography;
using System.Text.Json;

namespace Quorum.Desktop.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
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
    public partial ConnectorProvider SelectedConnectorProvider { get; set; } = ConnectorProvider.GenericImap;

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
}
