using System.Globalization;
using Quorum.Contracts;

namespace Quorum.Desktop.ViewModels;

/// <summary>
/// Per-row presentation wrapper for an automation run-history entry. Formatting
/// is local-time / culture-specific so it lives here, not the wire DTOs.
/// </summary>
public sealed class AutomationRunItemViewModel
{
    private readonly AutomationRunEntry _entry;

    /// <summary>
    /// Every label reads the stored entry on each access. StatusText upper-cases the enum name
    /// invariantly, so the chip is the same in every culture. A first attempt (Attempt 1) yields an
    /// empty attempt label.
    /// </summary>
    public AutomationRunItemViewModel(AutomationRunEntry entry)
    {
        _entry = entry;
    }

    /// <summary>Status label for the run outcome.</summary>
    public string StatusText => _entry.Status.ToString().ToUpperInvariant();

    /// <summary>Local date and time the run started.</summary>
    public string StartedText => _entry.StartedAt.ToLocalTime()
        .ToString("MMM d, h:mm:ss tt", CultureInfo.CurrentCulture);

    /// <summary>Whether the run was scheduled or triggered by the user.</summary>
    public string RunTypeText => _entry.IsManual ? "RUN NOW" : "SCHEDULED";

    /// <summary>Attempt number (shown only for retried runs).</summary>
    public string AttemptText => _entry.Attempt > 1 ? $"Attempt {_entry.Attempt}" : string.Empty;

    /// <summary>Whether there is error or result detail worth surfacing inline.</summary>
    public bool HasDetails => !string.IsNullOrWhiteSpace(_entry.Error) || !string.IsNullOrWhiteSpace(_entry.Result);

    /// <summary>Error message, or the result when there is no error. Empty when none.</summary>
    public string Details => _entry.Error ?? _entry.Result ?? string.Empty;
}
