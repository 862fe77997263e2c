/*
 * Turns one AI candidate into fixed display text at construction and offers stage and dismiss
 * commands that pass the candidate's id to caller-supplied callbacks. Both commands share IsBusy,
 * so only one callback runs at a time.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Quorum.Contracts;

namespace Quorum.Desktop.ViewModels;

/// <summary>Presentation wrapper for an evidence-backed model proposal awaiting human review.</summary>
public sealed partial class AiCandidateItemViewModel : ObservableObject
{
    private readonly Func<Guid, Task> _stage;
    private readonly Func<Guid, Task> _dismiss;
    /// <summary>
    /// Its generated property raises change notifications and is true only while a callback is
    /// being awaited.
    /// </summary>
    [ObservableProperty] private bool _isBusy;
    public AiCandidateItemViewModel(AiCandidateEntry candidate, Func<Guid, Task> stage, Func<Guid, Task> dismiss)
    {
        _stage = stage;
        _dismiss = dismiss;
        Id = candidate.Id;
        DecisionTitle = candidate.DecisionTitle;
        DecisionSummary = candidate.DecisionSummary;
        Rationale = candidate.Rationale ?? string.Empty;
        // P0 rounds to a whole percent in the current culture's style, so 0.875 shows as 88
        // percent.
        Confidence = $"{candidate.Confidence:P0} confidence";
        // Exactly one item gives "1 source message"; 0 or 3 give "0 source messages" or "3 source
        // messages".
        EvidenceCount = $"{candidate.Evidence.Count} source message{(candidate.Evidence.Count == 1 ? string.Empty : "s")}";
        EvidenceSummary = string.Join(Environment.NewLine, candidate.Evidence.Select(item => item.Author.DisplayName + ": " + Truncate(item.Body, 120)));
        HasAction = candidate.Action is not null;
        ActionTitle = candidate.Action?.Title ?? "Decision only";
        ActionDescription = candidate.Action?.Description ?? "No external action was inferred.";
        ActionPolicy = candidate.Action is null
            ? "Capture as an evidence-backed decision"
            : $"{candidate.Action.Capability}  ·  {candidate.Action.Risk} risk  ·  approval required";
        Source = candidate.Provider + " · " + candidate.Model;
        SortTimestamp = candidate.CreatedAt;
    }

    public Guid Id { get; }
    public string DecisionTitle { get; }
    public string DecisionSummary { get; }
    public string Rationale { get; }
    public string Confidence { get; }
    public string EvidenceCount { get; }
    public string EvidenceSummary { get; }
    public bool HasAction { get; }
    public string ActionTitle { get; }
    public string ActionDescription { get; }
    public string ActionPolicy { get; }
    public string Source { get; }
    public DateTimeOffset SortTimestamp { get; }

    [RelayCommand]
    private async Task StageAsync()
    {
        // Returns instead of queueing, so a double click, or a dismiss during a stage, calls only
        // one callback.
        if (IsBusy) return;
        try
        {
            IsBusy = true;
            await _stage(Id);
        }
        finally
        {
            // Runs even when the callback throws, so the row never stays busy; the exception still
            // propagates.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DismissAsync()
    {
        if (IsBusy) return;
        try
        {
            IsBusy = true;
            await _dismiss(Id);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// A 200-character body keeps its first 119 characters plus the ellipsis, 120 in all.
    /// </summary>
    private static string Truncate(string value, int length) =>
        value.Length <= length ? value : value[..(length - 1)] + "…";
}
