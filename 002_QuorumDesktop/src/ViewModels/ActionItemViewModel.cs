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
    /// </summary>
    private static readonly JsonSerializerOptions PrettyJson = new() { WriteIndented = true };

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
