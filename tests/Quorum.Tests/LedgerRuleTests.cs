/*
 * Checks the rules under the ledger flows in two ways. Room permissions, the member picker and the
 * refusal of incomplete requests are run against a live server. Action rows and AI candidate rows
 * are built directly from hand-made contract records, with no server at all. Row tests pass Me as
 * the current user, so authorship and an earlier review decide whether review is offered. Their
 * callbacks count or record what each command invokes.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Quorum.Contracts;
using Quorum.Desktop.Services;
using Quorum.Desktop.ViewModels;
using Xunit;
using static Quorum.Tests.TestHost;

namespace Quorum.Tests;

/// <summary>The rules jobs 14–17 rest on: room permissions, the member picker, action and AI candidate rows.</summary>
public sealed class LedgerRuleTests
{
    /// <summary>
    /// Me and Other are created once per test run and shared by every case; Me is passed to each
    /// row as the current user.
    /// </summary>
    private static readonly Guid Me = Guid.NewGuid();
    private static readonly Guid Other = Guid.NewGuid();

    [AvaloniaFact]
    public async Task A_member_may_neither_manage_nor_delete_a_room_they_do_not_own()
    {
        await using var server = await StartServerAsync();
        var (adminWindow, admin) = await BootstrapAdminAsync(server);
        var (bobWindow, bob) = await RegisterMemberAsync(admin, "Bob Member", "bob@quorum.local");
        await Until(() => bob.SelectedRoom?.Name == "general");

        // Bob neither created the general room nor administers, so managing its people is refused
        // and the panel stays closed.
        await bob.OpenSelectedRoomMembersCommand.ExecuteAsync(null);
        Assert.False(bob.IsRoomAdministrationOpen);
        Assert.Equal("Only the room creator or an administrator can manage private-room people.", bob.StatusText);

        bob.RequestDeleteRoomCommand.Execute(null);
        // Confirming after a refused request deletes nothing: the pending flag stays clear and the
        // administrator still sees the room.
        await bob.ConfirmDeleteRoomCommand.ExecuteAsync(null);
        Assert.False(bob.IsDeleteRoomConfirmationPending);
        Assert.Contains(admin.ChannelRooms, room => room.Name == "general");
        adminWindow.Close(); bobWindow.Close();
    }

    [AvaloniaFact]
    public async Task The_member_picker_marks_the_owner_the_members_and_leaves_out_the_AI()
    {
        await using var server = await StartServerAsync();
        var (adminWindow, admin) = await BootstrapAdminAsync(server);
        var (bobWindow, _) = await RegisterMemberAsync(admin, "Bob Member", "bob@quorum.local");
        var (carolWindow, _) = await RegisterMemberAsync(admin, "Carol Member", "carol@quorum.local");

        // A new room: only the creator, as owner.
        admin.OpenNewRoomAdministrationCommand.Execute(null);
        // Three options means the administrator and both members have loaded; the AI user is never
        // offered, so it does not count.
        await Until(() => admin.RoomMemberOptions.Count == 3);
        // A new room starts with only its creator ticked and marked as owner.
        Assert.Equal(["Ada Admin"], admin.RoomMemberOptions.Where(option => option.IsSelected && option.IsOwner).Select(option => option.DisplayName));
        Assert.DoesNotContain(admin.RoomMemberOptions, option => option.Id == QuorumDefaults.AiUserId);

        admin.RoomAdministrationTitle = "private-one";
        admin.RoomAdministrationIsPrivate = true;
        admin.RoomMemberOptions.Single(option => option.DisplayName == "Bob Member").IsSelected = true;
        await admin.SaveRoomAdministrationCommand.ExecuteAsync(null);
        await Until(() => admin.SelectedRoom?.Name == "private-one");

        // An existing room: its stored members and roles.
        await admin.OpenSelectedRoomMembersCommand.ExecuteAsync(null);
        Assert.True(admin.RoomAdministrationIsPrivate);
        // Each option is written as name:selected:owner and the strings are sorted, so the check
        // does not depend on the picker's order.
        Assert.Equal(
            ["Ada Admin:True:True", "Bob Member:True:False", "Carol Member:False:False"],
            admin.RoomMemberOptions.Select(option => $"{option.DisplayName}:{option.IsSelected}:{option.IsOwner}").Order());
        adminWindow.Close(); bobWindow.Close(); carolWindow.Close();
    }

    [AvaloniaFact]
    public async Task Ledger_requests_missing_a_part_are_refused_with_their_own_text()
    {
        await using var server = await StartServerAsync();
        var (window, vm) = await BootstrapAdminAsync(server);
        await Until(() => vm.SelectedRoom is not null);

        // An empty room is refused before any request is made, so the observing flag never turns
        // on.
        await vm.ObserveRoomCommand.ExecuteAsync(null);
        Assert.Equal("There are no messages in this room to observe yet.", vm.StatusText);
        Assert.False(vm.IsAiObserving);

        vm.ToggleActionComposerCommand.Execute(null);
        // With nothing filled in, the title and description check answers first, ahead of the
        // missing decision.
        await vm.ProposeActionCommand.ExecuteAsync(null);
        Assert.Equal("Select a room and complete the action title and bounded description.", vm.StatusText);

        vm.ActionTitle = "Tag";
        vm.ActionDescription = "Tag the release.";
        await vm.ProposeActionCommand.ExecuteAsync(null);
        Assert.Equal("Choose the decision this action carries out.", vm.StatusText);
        // A refused proposal keeps the composer open with the typed fields.
        Assert.True(vm.IsActionComposerOpen);
        window.Close();
    }

    /// <summary>
    /// The columns are the case name, the status, whether review is offered, the end of the policy
    /// text and the start of the approval history. A tail ending "/2 approvals" also makes the test
    /// build a high-risk action needing two approvals; any other tail gives low risk and one
    /// approval.
    /// </summary>
    public static TheoryData<string, string, bool, string, string> ActionStates => new()
    {
        // case, status, can review, policy tail, history start
        { "awaiting, someone else's", "AwaitingApproval", true, "0/1 approvals", "No reviews yet." },
        { "awaiting, my own", "AwaitingApproval", false, "0/1 approvals", "No reviews yet." },
        { "awaiting, I reviewed", "AwaitingApproval", false, "1/2 approvals", "Me · Approve" },
        { "high risk, another approved", "AwaitingApproval", true, "1/2 approvals", "Other · Approve" },
        { "rejected", "Rejected", false, "0/1 approvals", "Other · Reject" },
        { "executed", "Executed", false, "1/1 approvals", "Other · Approve" },
    };

    [Theory]
    [MemberData(nameof(ActionStates))]
    public async Task An_action_row_shows_its_state_and_offers_review_only_while_I_may_review(
        string @case, string status, bool canReview, string policyTail, string historyStart)
    {
        var approvals = @case switch
        {
            "awaiting, I reviewed" => [Approval(Me, "Me", ApprovalVerdict.Approve)],
            "high risk, another approved" or "executed" => [Approval(Other, "Other", ApprovalVerdict.Approve)],
            "rejected" => [Approval(Other, "Other", ApprovalVerdict.Reject)],
            _ => new List<ApprovalEntry>(),
        };
        // Only the Executed case gets a receipt, so HasReceipt and ReceiptSummary can be checked
        // both ways.
        var receipt = status == "Executed"
            ? new ExecutionReceipt(Guid.NewGuid(), Guid.NewGuid(), ReceiptOutcome.Success, "Ran Git", "stand-in:1", default, Actor(null), DateTimeOffset.UtcNow)
            : null;
        // Me is the creator only in "awaiting, my own". The tag value mixes a middle dot, an
        // accented letter and a plus sign, and the preview must show them unescaped. The workflow
        // step and dependency names feed the labels checked below.
        var action = new ActionEntry(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "Tag", "Tag it", "Git",
            JsonSerializer.SerializeToElement(new { tag = "v1 · café+" }), policyTail.EndsWith("/2 approvals") ? ActionRisk.High : ActionRisk.Low,
            ExecutionMode.RequireApproval, status, policyTail.EndsWith("/2 approvals") ? 2 : 1,
            Actor(@case == "awaiting, my own" ? Me : Guid.NewGuid()), DateTimeOffset.UtcNow, approvals, receipt, "deploy", ["build", "test"]);
        var approved = new List<Guid>();

        // The approve callback records the id it receives; the reject callback does nothing.
        var row = new ActionItemViewModel(action, Me, id => { approved.Add(id); return Task.CompletedTask; }, _ => Task.CompletedTask);

        Assert.Equal(canReview, row.CanReview);
        Assert.EndsWith(policyTail, row.Policy);
        Assert.StartsWith(historyStart, row.ApprovalHistory);
        Assert.Equal(receipt is not null, row.HasReceipt);
        // Without a receipt the summary is empty; with one it is the outcome and the receipt
        // summary joined by " · ".
        Assert.Equal(receipt is null ? "" : "Success · Ran Git", row.ReceiptSummary);
        Assert.Equal("Step deploy", row.WorkflowLabel);
        // Dependencies are joined with ", " after the word "after".
        Assert.Equal("after build, test", row.DependencyGraph);
        Assert.Contains("\"tag\": \"v1 · café+\"", row.ParameterPreview);
        // ApproveCommand can run exactly when the row offers review.
        Assert.Equal(canReview, row.ApproveCommand.CanExecute(null));
        if (canReview)
        {
            await row.ApproveCommand.ExecuteAsync(null);
            // Approving hands the action's own Id to the callback, once.
            Assert.Equal([action.Id], approved);
        }
    }

    [Fact]
    public void An_AI_candidate_row_words_its_confidence_evidence_and_action()
    {
        var culture = CultureInfo.CurrentCulture;
        // Percent formatting depends on the current culture, so en-US is forced here and the
        // previous culture is restored in finally for later tests.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        try
        {
            var author = new UserSummary(Other, "bob@quorum.local", "Bob", "B", null);
            var longBody = new string('x', 200);
            var draft = new AiActionDraft("Notify", "Share it.", "system.notify", default, ActionRisk.Medium);
            // Row builds a pending candidate with one evidence message per body, all by the same
            // author and with a null rationale.
            AiCandidateItemViewModel Row(double confidence, params string[] bodies) => new(
                new AiCandidateEntry(Guid.NewGuid(), Guid.NewGuid(), "Title", "Summary",
                    bodies.Select(body => new MessageEvidence(Guid.NewGuid(), author, body, DateTimeOffset.UtcNow)).ToList(),
                    confidence, null, draft, AiCandidateStatus.Pending, "stand-in", "observer", DateTimeOffset.UtcNow, Me, null, null),
                _ => Task.CompletedTask, _ => Task.CompletedTask);

            var one = Row(0.873, longBody);
            // 0.873 becomes 87.3%, shown as "87% confidence" with no decimals.
            Assert.Equal("87% confidence", one.Confidence);
            Assert.Equal("1 source message", one.EvidenceCount);
            // The 200-character body is cut to 119 characters plus an ellipsis, after the author's
            // name.
            Assert.Equal("Bob: " + new string('x', 119) + "…", one.EvidenceSummary);
            // A null rationale is shown as an empty string.
            Assert.Equal(string.Empty, one.Rationale);
            // The policy line joins the tool name, the risk and the approval mode; here the mode
            // reads "approval required".
            Assert.Equal("system.notify  ·  Medium risk  ·  approval required", one.ActionPolicy);
            Assert.Equal("stand-in · observer", one.Source);

            var two = Row(0.5, "short", "also short");
            Assert.Equal("2 source messages", two.EvidenceCount);
            // Evidence lines are joined with Environment.NewLine, one "name: body" per message.
            Assert.Equal($"Bob: short{Environment.NewLine}Bob: also short", two.EvidenceSummary);
            // With no evidence the count still uses the plural form.
            Assert.Equal("0 source messages", Row(0.5).EvidenceCount);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task An_AI_candidate_drops_a_second_click_while_the_first_is_running()
    {
        // The stage callback returns this unfinished task, so the row stays busy until SetResult
        // runs.
        var pending = new TaskCompletionSource();
        var calls = 0;
        var row = new AiCandidateItemViewModel(
            new AiCandidateEntry(Guid.NewGuid(), Guid.NewGuid(), "T", "S", [], 0.5, "r",
                new AiActionDraft("A", "D", "c", default, ActionRisk.Low), AiCandidateStatus.Pending, "p", "m", DateTimeOffset.UtcNow, Me, null, null),
            _ => { calls++; return pending.Task; }, _ => { calls++; return Task.CompletedTask; });

        var stage = row.StageCommand.ExecuteAsync(null);
        // Dismiss arrives while stage is running and is dropped; its callback would raise calls to
        // 2.
        await row.DismissCommand.ExecuteAsync(null);
        Assert.True(row.IsBusy);
        pending.SetResult();
        await stage;
        Assert.False(row.IsBusy);
        // Only the stage callback ran, once.
        Assert.Equal(1, calls);
    }

    /// <summary>
    /// A null userId builds an actor with no user, as used for the receipt.
    /// </summary>
    private static ActorSummary Actor(Guid? userId) => new(ActorKind.User, userId, "Creator", "C");

    /// <summary>
    /// The user's email and initial are derived from the name: "Me" gives the initial "M".
    /// </summary>
    private static ApprovalEntry Approval(Guid userId, string name, ApprovalVerdict verdict)
        => new(Guid.NewGuid(), Guid.NewGuid(), new UserSummary(userId, name + "@quorum.local", name, name[..1], null), verdict, null, DateTimeOffset.UtcNow);
}
