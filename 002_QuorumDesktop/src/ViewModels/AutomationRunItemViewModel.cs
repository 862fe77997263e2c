using System.Globalization;
using Quorum.Contracts;

namespace Quorum.Desktop.ViewModels;

/// <summary>
/// Per-row presentation wrapper for an automation run-history entry. Formatting
/// is local-time / culture-specific so it lives here, not the wire DTOs.
/// </summary>
public sealed class AutomationRunItemViewModel
{
    private AutomationRunEntry entry;

    /// <summary>
    /// Every label reads the stored entry on each access. StatusText upper-cases the enum name
    /// invariantly, so the chip is the same in every culture. A first attempt (Attempt 1) yields an
    /// empty attempt label.
    /// </summary>
    public AutomationRunItemViewModel(AutomationRunEntry entry)
    {
        this.entry = entry;
    }

    /// <summary>Status label for the run outcome.</summary>
    public string StatusText => this.entry.Status.ToString().ToUpperInvariant();

    /// <summary>Local date and time the run started.</summary>
    public string StartedText => this.entry.StartedAt.ToLocalTime()
        .ToString("MMM d, h:mm:ss tt", CultureInfo.CurrentCulture);

    /// <summary>Whether the run was scheduled or triggered by the user.</summary>
    public string RunTypeText => this.entry.IsManual ? "RUN NOW" : "SCHEDULED";

    /// <summary>Attempt number (shown only for retried runs).</summary>
    public string AttemptText => this.entry.Attempt > 1 ? $"Attempt {this.entry.Attempt}" : string.Empty;

    /// <summary>Whether there is error or result detail worth surfacing inline.</summary>
    public bool HasDetails => !string.IsNullOrWhiteSpace(this.entry.Error) || !string.IsNullOrWhiteSpace(this.entry.Result);

    /// <summary>Error message, or the result when there is no error. Empty when none.</summary>
    public string Details => this.entry.Error ?? this.entry.Result ?? string.Empty;
}
