/*
 * Drives the desktop window's view model against a live test server through four end-to-end flows.
 * The flows are room creation, editing and deletion with private membership; capturing a decision
 * from ticked messages; proposing actions that a second user approves or rejects; and the AI
 * observer turning a room into a candidate. Each test starts its own server and signs in an
 * administrator, then registers extra members where it needs them. Those members' view models take
 * server changes asynchronously, so cross-user checks wait with Until instead of asserting at
 * once. Each test closes every window it opened.
 */
using Avalonia.Headless.XUnit;
using Quorum.Contracts;
using Quorum.Desktop.ViewModels;
using Xunit;
using static Quorum.Tests.TestHost;

namespace Quorum.Tests;

/// <summary>Jobs 14–17: room administration, decisions, actions and the AI observer, through the window's view model.</summary>
public sealed class LedgerJobTests
{
    [AvaloniaFact]
    public async Task Administrator_creates_edits_and_deletes_rooms_and_only_chosen_members_see_a_private_one()
    {
        // await using disposes the server when the test ends, even when an assertion throws first.
        await using var server = await StartServerAsync();
        var (adminWindow, admin) = await BootstrapAdminAsync(server);
        // The members are registered through the administrator's view model, so later both appear
        // as options in the room member picker.
        var (bobWindow, bob) = await RegisterMemberAsync(admin, "Bob Member", "bob@quorum.local");
        var (carolWindow, carol) = await RegisterMemberAsync(admin, "Carol Member", "carol@quorum.local");

        // A member is refused with the view model's own text.
        bob.OpenNewRoomAdministrationCommand.Execute(null);
        // The refusal leaves the panel closed, and its reason goes to the main StatusText, not to
        // the room administration status.
        Assert.False(bob.IsRoomAdministrationOpen);
        Assert.Equal("Only administrators can create rooms.", bob.StatusText);

        admin.OpenNewRoomAdministrationCommand.Execute(null);
        // An empty title is refused inside the panel and no room is created, so the next save in
        // this test is the first one that reaches the server.
        await admin.SaveRoomAdministrationCommand.ExecuteAsync(null);
        Assert.Equal("Enter a room name.", admin.RoomAdministrationStatus);

        admin.RoomAdministrationTitle = "town-square";
        await admin.SaveRoomAdministrationCommand.ExecuteAsync(null);
        await Until(() => admin.SelectedRoom?.Name == "town-square");
        // Carol was not chosen by anyone, yet a public room still reaches her list; the wait
        // allows for her view model updating asynchronously.
        await Until(() => carol.ChannelRooms.Any(room => room.Name == "town-square"));

        admin.OpenNewRoomAdministrationCommand.Execute(null);
        // The picker fills asynchronously after opening, so the test waits for Bob's option before
        // ticking it; the creator is already ticked and marked owner.
        await Until(() => admin.RoomMemberOptions.Any(option => option.DisplayName == "Bob Member"));
        Assert.Contains(admin.RoomMemberOptions, option => option.DisplayName == "Ada Admin" && option.IsSelected && option.IsOwner);
        admin.RoomAdministrationTitle = "project-orion";
        admin.RoomAdministrationTopic = "Launch plans";
        admin.RoomAdministrationIsPrivate = true;
        admin.RoomMemberOptions.Single(option => option.DisplayName == "Bob Member").IsSelected = true;
        await admin.SaveRoomAdministrationCommand.ExecuteAsync(null);
        await Until(() => admin.SelectedRoom?.Name == "project-orion");
        await Until(() => bob.ChannelRooms.Any(room => room.Name == "project-orion"));
        // Carol is checked only after Bob's list shows the room, so the private room has reached
        // other clients by then and her missing it comes from membership.
        Assert.DoesNotContain(carol.ChannelRooms, room => room.Name == "project-orion");

        // Edit: rename, new topic, Carol in and Bob out.
        await admin.OpenSelectedRoomMembersCommand.ExecuteAsync(null);
        // Opening the selected room's members loads its stored membership; waiting for Bob to show
        // as ticked proves the picker reflects the saved room before it is edited.
        await Until(() => admin.RoomMemberOptions.Any(option => option.DisplayName == "Bob Member" && option.IsSelected));
        admin.RoomAdministrationTitle = "project-orion-2";
        admin.RoomAdministrationTopic = "Launch plans, revised";
        admin.RoomMemberOptions.Single(option => option.DisplayName == "Bob Member").IsSelected = false;
        admin.RoomMemberOptions.Single(option => option.DisplayName == "Carol Member").IsSelected = true;
        await admin.SaveRoomAdministrationCommand.ExecuteAsync(null);
        // The saved status and topic are read right after the awaited save, while the rename
        // reaching other users is waited for separately.
        Assert.Equal("Room settings saved.", admin.RoomAdministrationStatus);
        Assert.Equal("Launch plans, revised", admin.SelectedRoom!.Topic);
        await Until(() => carol.ChannelRooms.Any(room => room.Name == "project-orion-2"));
        // StartsWith covers both the old and the new name, so Bob must lose the room under either
        // one.
        await Until(() => bob.ChannelRooms.All(room => !room.Name.StartsWith("project-orion")));

        // Delete goes through the confirm step; cancel keeps the room.
        admin.RequestDeleteRoomCommand.Execute(null);
        // A delete request only arms the confirmation; nothing is removed until ConfirmDeleteRoom
        // runs.
        Assert.True(admin.IsDeleteRoomConfirmationPending);
        admin.CancelDeleteRoomCommand.Execute(null);
        Assert.Equal("Deletion cancelled.", admin.RoomAdministrationStatus);
        // Cancelling cleared the pending flag, so the request must be made again before the
        // confirm step will act.
        admin.RequestDeleteRoomCommand.Execute(null);
        await admin.ConfirmDeleteRoomCommand.ExecuteAsync(null);
        // The text carries the room's current, renamed name, and it lands in the main status line
        // because deleting also closes the panel.
        Assert.Equal("project-orion-2 deleted.", admin.StatusText);
        Assert.False(admin.IsRoomAdministrationOpen);
        await Until(() => carol.ChannelRooms.All(room => room.Name != "project-orion-2"));
        adminWindow.Close(); bobWindow.Close(); carolWindow.Close();
    }

    [AvaloniaFact]
    public async Task A_decision_is_captured_with_the_ticked_messages_as_evidence()
    {
        await using var server = await StartServerAsync();
        var (window, vm) = await BootstrapAdminAsync(server);
        // Only the first two messages contain "Friday"; the third stays unticked and must not
        // count as evidence.
        await Send(vm, "Ship on Friday?");
        await Send(vm, "Yes, Friday it is.");
        await Send(vm, "Unrelated chatter");

        vm.ToggleDecisionComposerCommand.Execute(null);
        // The composer is open but title and summary are empty, so capture is refused and no
        // decision is added.
        await vm.CaptureDecisionCommand.ExecuteAsync(null);
        Assert.Equal("Select a room and complete the decision title and summary.", vm.StatusText);
        Assert.Empty(vm.Decisions);

        // Ticking IsEvidenceSelected on the message rows is what the capture collects as evidence.
        foreach (var message in Messages(vm.SelectedRoom).Where(message => message.Body.Contains("Friday")))
            message.IsEvidenceSelected = true;
        vm.DecisionTitle = "Release on Friday";
        vm.DecisionSummary = "The team agreed to ship on Friday.";
        await vm.CaptureDecisionCommand.ExecuteAsync(null);

        var decision = Assert.Single(vm.Decisions);
        Assert.Equal("Release on Friday", decision.Title);
        // Provenance joins the author's display name and the count of ticked messages: two rows
        // matched "Friday", giving "2 evidence messages".
        Assert.Equal("Ada Admin · 2 evidence messages", decision.Provenance);
        Assert.False(vm.IsDecisionComposerOpen);
        window.Close();
    }

    [AvaloniaFact]
    public async Task An_action_is_proposed_on_a_decision_and_a_second_user_approves_or_rejects_it()
    {
        await using var server = await StartServerAsync();
        var (adminWindow, admin) = await BootstrapAdminAsync(server);
        var (bobWindow, bob) = await RegisterMemberAsync(admin, "Bob Member", "bob@quorum.local");
        await Until(() => bob.SelectedRoom?.Name == "general");
        // The decision is captured with the composer closed; a selected room, a title and a
        // summary are enough.
        admin.DecisionTitle = "Tag the release";
        admin.DecisionSummary = "Tag v1.0 once reviewed.";
        await admin.CaptureDecisionCommand.ExecuteAsync(null);

        bob.ToggleActionComposerCommand.Execute(null);
        // A member's toggle is refused, so the composer stays shut and the reason goes to
        // StatusText.
        Assert.False(bob.IsActionComposerOpen);
        Assert.Equal("Only administrators can propose actions.", bob.StatusText);

        admin.ToggleActionComposerCommand.Execute(null);
        Assert.True(admin.IsActionComposerOpen);
        admin.SelectedActionDecision = Assert.Single(admin.Decisions);
        admin.ActionTitle = "Tag v1.0";
        admin.ActionDescription = "Create the v1.0 tag.";
        // Truncated JSON is rejected before anything is proposed, leaving the action list empty.
        admin.ActionParametersJson = "{ \"tag\": ";
        admin.SelectedActionExecutionMode = ExecutionMode.RequireApproval;
        await admin.ProposeActionCommand.ExecuteAsync(null);
        Assert.StartsWith("The action parameters are not valid JSON", admin.StatusText);
        Assert.Empty(admin.Actions);

        admin.ActionParametersJson = "{ \"tag\": \"v1.0\" }";
        await admin.ProposeActionCommand.ExecuteAsync(null);
        // The composer is toggled open again for the second proposal; the decision, description
        // and mode set earlier are reused, so only title and parameters change.
        admin.ToggleActionComposerCommand.Execute(null);
        admin.ActionTitle = "Delete the branch";
        admin.ActionParametersJson = "{}";
        await admin.ProposeActionCommand.ExecuteAsync(null);

        var tag = Assert.Single(admin.Actions, action => action.Title == "Tag v1.0");
        Assert.Equal("AwaitingApproval", tag.Status);
        Assert.Contains("\"tag\": \"v1.0\"", tag.ParameterPreview);
        // The administrator proposed both actions, so neither can be reviewed by them.
        Assert.False(tag.CanReview);
        // Each proposed action also appears as a row in the room's message list, giving two action
        // rows.
        Assert.Equal(2, admin.SelectedRoom!.Messages.OfType<ActionItemViewModel>().Count());

        // Bob's view model receives the proposals asynchronously, so the test waits until both
        // have arrived.
        await Until(() => bob.Actions.Count == 2);
        await bob.Actions.Single(action => action.Title == "Tag v1.0").ApproveCommand.ExecuteAsync(null);
        await bob.Actions.Single(action => action.Title == "Delete the branch").RejectCommand.ExecuteAsync(null);

        // One approval is enough for these low-risk actions: Bob's approve takes the tag action to
        // Executed, and his reject takes the other to Rejected.
        await Until(() => admin.Actions.Any(action => action.Title == "Tag v1.0" && action.Status == "Executed")
                          && admin.Actions.Any(action => action.Title == "Delete the branch" && action.Status == "Rejected"));
        tag = admin.Actions.Single(action => action.Title == "Tag v1.0");
        Assert.StartsWith("Bob Member · Approve", tag.ApprovalHistory);
        Assert.True(tag.HasReceipt);
        // The receipt summary starts with the outcome, followed by the receipt's own text.
        Assert.StartsWith("Success · Ran Git with", tag.ReceiptSummary);
        Assert.StartsWith("Bob Member · Reject", admin.Actions.Single(action => action.Status == "Rejected").ApprovalHistory);
        adminWindow.Close(); bobWindow.Close();
    }

    [AvaloniaFact]
    public async Task The_AI_reports_its_status_turns_the_room_into_a_candidate_and_answers_a_question()
    {
        await using var server = await StartServerAsync();
        var (window, vm) = await BootstrapAdminAsync(server);
        // The AI observer is configured as soon as the administrator is signed in.
        Assert.True(vm.IsAiObserverConfigured);
        Assert.Equal("Quorum AI", vm.AiObserverName);

        await Send(vm, "The budget review moves to Monday.");
        await Send(vm, "Monday works for finance.");
        // The candidate is produced after the command returns, so the test waits for it to appear.
        await vm.ObserveRoomCommand.ExecuteAsync(null);
        await Until(() => vm.AiCandidates.Count == 1);
        var candidate = vm.AiCandidates[0];
        Assert.Equal("2 source messages", candidate.EvidenceCount);
        Assert.Contains("Ada Admin: Monday works for finance.", candidate.EvidenceSummary);
        // The candidate is shown both in AiCandidates and as a row inside the room's messages.
        Assert.Contains(candidate, vm.SelectedRoom!.Messages);

        // Staging turns the candidate into one decision with the same title and one action
        // awaiting approval, and removes the candidate.
        await candidate.StageCommand.ExecuteAsync(null);
        Assert.Empty(vm.AiCandidates);
        Assert.Equal(candidate.DecisionTitle, Assert.Single(vm.Decisions).Title);
        Assert.Equal("AwaitingApproval", Assert.Single(vm.Actions).Status);

        await vm.ObserveRoomCommand.ExecuteAsync(null);
        await Until(() => vm.AiCandidates.Count == 1);
        // Dismissing removes the candidate from both places and adds no decision, so exactly one
        // decision remains.
        await vm.AiCandidates[0].DismissCommand.ExecuteAsync(null);
        Assert.Empty(vm.AiCandidates);
        Assert.DoesNotContain(vm.SelectedRoom.Messages, row => row is AiCandidateItemViewModel);
        Assert.Single(vm.Decisions);

        // The "/ai " prefix is stripped from the stored message, and the answer arrives later as a
        // message starting "From this room:".
        await Send(vm, "/ai When is the budget review?");
        await Until(() => Messages(vm.SelectedRoom).Any(message => message.Body.StartsWith("From this room:")));
        Assert.Contains(Messages(vm.SelectedRoom), message => message.Body == "When is the budget review?");
        window.Close();
    }
}
