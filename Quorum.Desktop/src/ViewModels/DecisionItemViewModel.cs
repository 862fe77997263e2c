/*
 * Copies one decision entry into read-only display strings, turning its status into text and
 * summarizing its author and evidence count.
 */
using Quorum.Contracts;

namespace Quorum.Desktop.ViewModels;

/// <summary>Display state for one retained decision record and its audit provenance.</summary>
public sealed class DecisionItemViewModel
{
    public DecisionItemViewModel(DecisionEntry decision)
    {
        Id = decision.Id;
        Title = decision.Title;
        Summary = decision.Summary;
        Status = decision.Status.ToString();
        // For author X with one evidence item this yields "X · 1 evidence message"; any other
        // count, including 0, adds the plural s.
        Provenance = $"{decision.CreatedBy.DisplayName} · {decision.Evidence.Count} evidence message{(decision.Evidence.Count == 1 ? string.Empty : "s")}";
    }

    public Guid Id { get; }
    public string Title { get; }
    public string Summary { get; }
    public string Status { get; }
    public string Provenance { get; }
}
