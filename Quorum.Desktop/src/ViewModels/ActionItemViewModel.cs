using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using Quorum.Contracts;

namespace Quorum.Desktop.ViewModels;

public sealed class ActionItemViewModel
{
    /// <summary>
    /// Shared by every row so the options object is built only once. Rebuilding
    /// JsonSerializerOptions for each call is costly, and indented output puts each field on its
    /// own line.
    /// The preview is only shown, never embedded in HTML, so characters such as "·", "é" or "+"
    /// are written as they are rather than as \u escapes.
    /// </summary>
    private static readonly JsonSerializerOptions PrettyJson = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Every label is fixed here from the entry; a changed action needs a new row. approve and
    /// reject receive the action's id.
    /// </summary>
    public ActionItemViewModel(ActionEntry action, Guid currentUserId, Func<Guid, Task> approve, Func<Guid, Task> reject)
    {
        Id = action.Id;
        RequiredApprovals = action.RequiredApprovals;
        Title = action.Title;
        Description = action.Description;
        Status = action.Status;
        // Only Approve verdicts count toward the required approvals; a rejection is not one.
        var approveCount = action.Approvals.Count(approval => approval.Verdict == ApprovalVerdict.Approve);
        Policy = $"{action.Capability} · {action.Risk} risk · {action.ExecutionMode} · {approveCount}/{action.RequiredApprovals} approvals";
        WorkflowLabel = action.WorkflowStepKey is null ? "Single action" : $"Step {action.WorkflowStepKey}";
        DependencyGraph = action.DependsOn is { Count: > 0 } dependsOn ? "after " + string.Join(", ", dependsOn) : string.Empty;
        HasDependencyGraph = DependencyGraph.Length > 0;
        PayloadLabel = "PARAMETERS";
        SortTimestamp = action.CreatedAt;
        CreatedBy = action.CreatedBy.DisplayName;
        ParameterPreview = JsonSerializer.Serialize(action.Parameters, PrettyJson);
        ApprovalHistory = action.Approvals.Count == 0
            ? "No reviews yet."
            : string.Join(Environment.NewLine, action.Approvals.Select(approval =>
                $"{approval.User.DisplayName} · {approval.Verdict} · {approval.CreatedAt.ToLocalTime().ToString("MMM d, h:mm tt", CultureInfo.CurrentCulture)}"));
        HasReceipt = action.Receipt is not null;
        ReceiptSummary = action.Receipt is null ? string.Empty : $"{action.Receipt.Outcome} · {action.Receipt.Summary}";
        ReceiptReference = action.Receipt?.ExternalReference ?? string.Empty;
        // One review per person, and the creator cannot approve their own action.
        CanReview = action.Status == "AwaitingApproval"
            && action.Approvals.All(approval => approval.User.Id != currentUserId)
            && action.CreatedBy.UserId != currentUserId;
        ApproveCommand = new AsyncRelayCommand(() => approve(Id), () => CanReview);
        RejectCommand = new AsyncRelayCommand(() => reject(Id), () => CanReview);
    }

    public Guid Id { get; }
    public int RequiredApprovals { get; }
    public string Title { get; }
    public string Description { get; }
    public string Status { get; }
    public string Policy { get; }
    public string WorkflowLabel { get; }
    public string DependencyGraph { get; }
    public bool HasDependencyGraph { get; }
    public string PayloadLabel { get; }
    public DateTimeOffset SortTimestamp { get; }
    public string CreatedBy { get; }
    public string ParameterPreview { get; }
    public string ApprovalHistory { get; }
    public bool HasReceipt { get; }
    public string ReceiptSummary { get; }
    public string ReceiptReference { get; }
    public bool CanReview { get; }
    public IAsyncRelayCommand ApproveCommand { get; }
    public IAsyncRelayCommand RejectCommand { get; }
}
