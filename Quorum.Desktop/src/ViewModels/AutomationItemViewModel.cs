using System.Globalization;
using System.Text.Json;
using Quorum.Contracts;

namespace Quorum.Desktop.ViewModels;

/// <summary>
/// Per-row presentation wrapper for a server-owned automation.
/// </summary>
public sealed class AutomationItemViewModel
{
    /// <summary>Built once; indented output puts each step and parameter on its own line.</summary>
    private static readonly JsonSerializerOptions IndentedJson = new() { WriteIndented = true };

    /// <summary>
    /// The entry is kept and every label is computed on each read. The class raises no change
    /// notifications, so a changed automation needs a new row.
    /// </summary>
    public AutomationItemViewModel(AutomationEntry entry)
    {
        Entry = entry;
    }

    /// <summary>The full automation record.</summary>
    public AutomationEntry Entry { get; }

    public Guid Id => Entry.Id;

    /// <summary>Display name used for the row's primary line.</summary>
    public string Name => Entry.Name;

    public AutomationKind Kind => Entry.Kind;

    public bool Enabled => Entry.Enabled;

    public AutomationTriggerKind TriggerKind => Entry.Trigger.Kind;

    /// <summary>
    /// The trigger's value as the editor takes it: interval seconds, the cron expression, or the
    /// run-at time in round-trip "O" form. A missing value gives an empty string.
    /// </summary>
    public string Trigger => Entry.Trigger.Kind switch
    {
        AutomationTriggerKind.Interval => Entry.Trigger.IntervalSeconds?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
        AutomationTriggerKind.Cron => Entry.Trigger.CronExpression ?? string.Empty,
        _ => Entry.Trigger.RunAt?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty
    };

    public string ReminderText => Entry.ReminderText ?? string.Empty;

    /// <summary>The MCP steps as indented JSON; no steps gives "[]".</summary>
    public string McpActionsJson => JsonSerializer.Serialize(Entry.McpActions ?? [], IndentedJson);

    /// <summary>Short kind label.</summary>
    public string KindText => Entry.Kind switch
    {
        AutomationKind.MailboxMonitor => "BUILT-IN · MAILBOX",
        AutomationKind.Reminder    => "REMINDER",
        _                            => "MCP ACTION CHAIN"
    };

    /// <summary>Compact active/inactive chip label.</summary>
    public string StateText => Entry.Enabled ? "ENABLED" : "DISABLED";

    /// <summary>Actionable label for the enable/disable toggle button.</summary>
    public string ToggleText => Entry.Enabled ? "Disable" : "Enable";

    /// <summary>Whether the row is the built-in background mailbox monitor.</summary>
    public bool IsBuiltIn => Entry.Kind == AutomationKind.MailboxMonitor;

    /// <summary>True when the Edit button should appear (false only for the
    /// built-in mailbox checker).</summary>
    public bool CanEdit => !IsBuiltIn;

    /// <summary>The run-now button is enabled only when the automation is enabled.</summary>
    public bool CanRunNow => Entry.Enabled;

    /// <summary>True when the automation has a non-empty error from its last
    /// failed run, so the row can surface it inline.</summary>
    public bool HasError => !string.IsNullOrWhiteSpace(Entry.LastError);

    /// <summary>Formatted trigger summary (e.g. "Every 5m", "Cron 0 * * * * · UTC",
    /// "Once · Jul 23, 3:00 PM"). Cron expressions are always displayed with a
    /// "· UTC" suffix; one-time triggers are displayed in local time.</summary>
    public string TriggerText => Entry.Trigger.Kind switch
    {
        AutomationTriggerKind.Interval => "Every " + FormatInterval(Entry.Trigger.IntervalSeconds ?? 0),
        AutomationTriggerKind.Cron     => "Cron " + Entry.Trigger.CronExpression + " · UTC",
        AutomationTriggerKind.OneTime  => "Once · " + FormatDate(Entry.Trigger.RunAt, "Not scheduled"),
        _                               => Entry.Trigger.Kind.ToString()
    };

    /// <summary>Local-time display of the last run, or "Never".</summary>
    public string LastRunText => "Last: " + FormatDate(Entry.LastRunAt, "Never");

    /// <summary>Compact display of the next scheduled run. When no next
    /// run is known, shows "Not scheduled" (or "Disabled" for a disabled row).</summary>
    public string NextRunText => "Next: " + FormatDate(Entry.NextRunAt, Entry.Enabled ? "Not scheduled" : "Disabled");

    /// <summary>The last error message, or an empty string when none.</summary>
    public string ErrorText => Entry.LastError ?? string.Empty;

    /// <summary>
    /// Picks the largest unit that divides evenly: 172800 → "2d", 7200 → "2h", 5400 → "90m", 90 →
    /// "90s". A missing interval arrives as 0 and shows "0s".
    /// </summary>
    private static string FormatInterval(int seconds) => seconds switch
    {
        >= 86400 when seconds % 86400 == 0 => $"{seconds / 86400}d",
        >= 3600 when seconds % 3600 == 0 => $"{seconds / 3600}h",
        >= 60 when seconds % 60 == 0 => $"{seconds / 60}m",
        _ => $"{seconds}s"
    };

    /// <summary>
    /// Converts to local time using current-culture month and AM/PM names. The format has no year,
    /// so dates in other years look the same. A null value returns the fallback text instead.
    /// </summary>
    private static string FormatDate(DateTimeOffset? value, string fallback = "Not scheduled") =>
        value?.ToLocalTime().ToString("MMM d, h:mm tt", CultureInfo.CurrentCulture) ?? fallback;
}
