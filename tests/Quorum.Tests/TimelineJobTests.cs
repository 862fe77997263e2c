/*
 * Runs end-to-end timeline scenarios in which an admin, Ada, and a member, Bea, each have their
 * own headless desktop connected to one test server. Every test bootstraps Ada, usually registers
 * Bea from Ada's desktop, acts in one desktop and then waits with Until for the other to show the
 * change. The server delivers changes asynchronously, so assertions that depend on another desktop
 * come after an Until poll or after Arrived. Messages, Send and Until come from TestHost; Arrived
 * and Bodies here read the selected room's timeline. The scenarios cover rooms and paging,
 * replies, slash commands, edits and reactions, search, files, GIFs and presence.
 */
using Avalonia.Headless.XUnit;
using Quorum.Contracts;
using Quorum.Desktop.Services;
using Quorum.Desktop.ViewModels;
using Xunit;
using static Quorum.Tests.TestHost;

namespace Quorum.Tests;

/// <summary>Jobs 6–13: two people, each in their own desktop, working in one room.</summary>
public sealed class TimelineJobTests
{
    [AvaloniaFact]
    public async Task Rooms_list_apart_open_page_back_count_unread_and_reopen_last()
    {
        await using var server = await StartServerAsync();
        var (_, ada) = await BootstrapAdminAsync(server);
        var (_, bea) = await RegisterMemberAsync(ada, "Bea Member", "bea@quorum.local");
        // Bea opens the direct conversation from her people list, which also makes it her selected
        // room.
        await bea.People.Single(person => person.DisplayName == "Ada Admin").OpenDirectConversationCommand.ExecuteAsync(null);
        await Until(() => ada.DirectRooms.Any(room => room.Name == "Bea Member"));
        var direct = ada.DirectRooms.Single(room => room.Name == "Bea Member");
        var general = ada.ChannelRooms.Single(room => room.Name == "general");
        // Direct rooms are listed apart and never appear among the channels.
        Assert.DoesNotContain(direct, ada.ChannelRooms);

        // Bea's selected room is the direct conversation, so this raises Ada's unread count there
        // to 1.
        await Send(bea, "hello in private");
        await Until(() => direct.UnreadCount == 1);

        // A third client of Bea's fills general past the first page.
        await using (var beaClient = new QuorumApiClient(ServerUrl))
        {
            beaClient.SetAccessToken((await beaClient.LoginAsync("bea@quorum.local", "member pass")).AccessToken);
            // 230 messages are more than the 200 in the first page, so earlier pages have to be
            // loaded.
            for (var i = 1; i <= 230; i++)
                await beaClient.SendMessageAsync(general.Id, $"m{i}");
        }

        // Opening the room marks it read and brings the count back to 0.
        ada.SelectedDirectRoom = direct;
        await Until(() => Bodies(direct).Contains("hello in private"));
        Assert.Equal(0, direct.UnreadCount);

        ada.SelectedChannelRoom = general;
        await Until(() => Bodies(general).LastOrDefault() == "m230" && ada.CanLoadEarlier);
        Assert.Equal(200, general.Messages.Count);
        // The loop is capped at five pages, so a CanLoadEarlier that never turns false fails the
        // assertion below instead of looping forever.
        for (var page = 0; page < 5 && ada.CanLoadEarlier; page++)
            await ada.LoadEarlierCommand.ExecuteAsync(null);
        Assert.False(ada.CanLoadEarlier);
        // The filter keeps only the m-prefixed test messages, which must come back complete, in
        // order and without duplicates across page boundaries.
        Assert.Equal(Enumerable.Range(1, 230).Select(i => $"m{i}"), Bodies(general).Where(body => body.StartsWith('m')));

        // The direct room is selected last, so a new sign-in is expected to reopen it.
        ada.SelectedDirectRoom = direct;
        var (_, adaAgain) = await OpenDesktopAsync();
        adaAgain.AuthEmail = "ada@quorum.local";
        adaAgain.AuthPassword = "correct horse";
        await adaAgain.LoginCommand.ExecuteAsync(null);
        await Until(() => adaAgain.SelectedRoom?.Id == direct.Id);
        // The second desktop sees every room as read, so read state is kept by the server and not
        // only in the first desktop.
        Assert.All(adaAgain.Rooms, room => Assert.Equal(0, room.UnreadCount));
    }

    [AvaloniaFact]
    public async Task Message_and_reply_arrive_in_the_other_desktop()
    {
        await using var server = await StartServerAsync();
        var (_, ada) = await BootstrapAdminAsync(server);
        var (_, bea) = await RegisterMemberAsync(ada, "Bea Member", "bea@quorum.local");

        await Send(ada, "Lunch at noon?");
        var question = await Arrived(bea, "Lunch at noon?");
        // Choosing reply sets the target, cancelling clears it, and a send that follows clears it
        // again.
        question.ReplyCommand.Execute(null);
        Assert.Same(question, bea.ReplyingToMessage);
        bea.CancelReplyCommand.Execute(null);
        Assert.Null(bea.ReplyingToMessage);
        question.ReplyCommand.Execute(null);
        await Send(bea, "Yes");
        Assert.Null(bea.ReplyingToMessage);

        var reply = await Arrived(ada, "Yes");
        Assert.True(reply.HasReply);
        // The reply carries the text of the message it answers.
        Assert.Equal("Lunch at noon?", reply.ReplyPreview);

        // A whitespace-only message is refused, and the last text actually submitted, "Yes", can
        // still be restored to the composer.
        await Send(bea, "   ");
        Assert.Equal("Type a message before sending.", bea.StatusText);
        Assert.True(bea.RestoreLastSubmittedComposerText());
        Assert.Equal("Yes", bea.ComposerText);
    }

    [AvaloniaFact]
    public async Task Slash_commands_do_their_work_in_both_desktops()
    {
        await using var server = await StartServerAsync();
        var (_, ada) = await BootstrapAdminAsync(server);
        var (_, bea) = await RegisterMemberAsync(ada, "Bea Member", "bea@quorum.local");
        // The lambda finds Ada again on each call because Bea's people list may be rebuilt between
        // polls.
        var adaSeenByBea = () => bea.People.Single(person => person.DisplayName == "Ada Admin");

        // Each Insert command puts a command prefix into the composer, and the test appends the
        // argument after it.
        ada.InsertActionCommandCommand.Execute(null);
        await Send(ada, ada.ComposerText + "waves");
        Assert.True((await Arrived(bea, "waves")).IsAction);

        ada.InsertAwayCommandCommand.Execute(null);
        await Send(ada, ada.ComposerText + "at lunch");
        await Until(() => adaSeenByBea().Detail == "Away · at lunch");
        // Ada's own row shows the same status with "You" in front.
        Assert.Equal("You · Away · at lunch", ada.People.Single(person => person.IsCurrentUser).Detail);
        ada.InsertBusyCommandCommand.Execute(null);
        // Busy is sent with no text and shows alone; back restores Online.
        await Send(ada, ada.ComposerText);
        await Until(() => adaSeenByBea().Detail == "Busy");
        ada.InsertBackCommandCommand.Execute(null);
        await Send(ada, ada.ComposerText);
        await Until(() => adaSeenByBea().Detail == "Online");

        ada.InsertTopicCommandCommand.Execute(null);
        await Send(ada, ada.ComposerText + "Quarterly plans");
        await Until(() => bea.SelectedRoom?.Topic == "Quarterly plans");
        Assert.Equal("Quarterly plans", ada.SelectedRoom!.Topic);

        ada.InsertAiCommandCommand.Execute(null);
        await Send(ada, ada.ComposerText + "what did Ada do?");
        await Until(() => Messages(ada.SelectedRoom).Any(message => message.IsAi));

        // The GIF and meme commands are not sent as messages; each opens the picker with its query
        // already searched.
        foreach (var (insert, query) in new[] { (ada.InsertGifCommandCommand, "party cat"), (ada.InsertMemeCommandCommand, "dog meme") })
        {
            insert.Execute(null);
            await Send(ada, ada.ComposerText + query);
            Assert.True(ada.IsGifPickerOpen);
            Assert.Equal(query, ada.GifSearchText);
            Assert.NotEmpty(ada.Gifs);
        }

        ada.InsertMessageCommandCommand.Execute(null);
        // The message command takes the display name and the text after it, switches Ada to the
        // direct room and sends the text there.
        await Send(ada, ada.ComposerText + "Bea Member see you there");
        Assert.Equal("Bea Member", ada.SelectedRoom.Name);
        Assert.True(ada.SelectedRoom.IsDirect);
        await Until(() => Bodies(ada.SelectedRoom).Contains("see you there"));
        await Until(() => bea.DirectRooms.Any(room => room.Name == "Ada Admin" && room.UnreadCount == 1));

        // The clear command empties Ada's visible timeline for the selected room.
        ada.InsertClearCommandCommand.Execute(null);
        await Send(ada, ada.ComposerText);
        Assert.Empty(ada.SelectedRoom.Messages);
    }

    [AvaloniaFact]
    public async Task Edit_delete_and_reactions_show_in_both_desktops()
    {
        await using var server = await StartServerAsync();
        var (_, ada) = await BootstrapAdminAsync(server);
        var (_, bea) = await RegisterMemberAsync(ada, "Bea Member", "bea@quorum.local");

        await Send(ada, "first draft");
        var mine = Messages(ada.SelectedRoom).Single(message => message.Body == "first draft");
        await Arrived(bea, "first draft");
        // Bea's first room load may rebuild her timeline after the hub delivered the message, so her row is read by id each time.
        var theirs = () => Messages(bea.SelectedRoom).Single(message => message.Id == mine.Id);
        // Only the author can modify a message.
        Assert.True(mine.CanModify);
        Assert.False(theirs().CanModify);

        mine.BeginEditCommand.Execute(null);
        mine.EditText = "final text";
        await mine.SaveEditCommand.ExecuteAsync(null);
        // Bea sees the new text together with the edited mark.
        await Until(() => theirs().Body == "final text" && theirs().IsEdited);

        await theirs().ToggleReactionCommand.ExecuteAsync("👍");
        await Until(() => mine.ReactionSummary == "👍 1");
        // A second toggle by the same user removes the reaction, so the summary disappears.
        await theirs().ToggleReactionCommand.ExecuteAsync("👍");
        await Until(() => !mine.HasReactions);

        await mine.DeleteCommand.ExecuteAsync(null);
        // A deleted message stays in the timeline with a placeholder body.
        await Until(() => theirs().IsDeleted && theirs().Body == "Message deleted");
    }

    [AvaloniaFact]
    public async Task Search_replaces_the_timeline_newest_first_and_is_dropped_on_room_switch()
    {
        await using var server = await StartServerAsync();
        var (_, ada) = await BootstrapAdminAsync(server);
        var general = ada.SelectedRoom!;
        foreach (var text in new[] { "apple pie", "banana", "apple tart" })
            await Send(ada, text);

        // A whitespace-only search is refused with a prompt.
        ada.MessageSearchText = " ";
        await ada.SearchMessagesCommand.ExecuteAsync(null);
        Assert.Equal("Enter a search term.", ada.MessageSearchStatus);

        ada.MessageSearchText = "apple";
        await ada.SearchMessagesCommand.ExecuteAsync(null);
        // The results replace the timeline, newest first, so "banana" is absent.
        Assert.Equal(["apple tart", "apple pie"], Bodies(general));
        Assert.Equal("2 result(s), newest first.", ada.MessageSearchStatus);

        // Back to the timeline by way of another room, then a search that the switch overtakes.
        await ada.People.Single(person => person.Id == QuorumDefaults.AiUserId).OpenDirectConversationCommand.ExecuteAsync(null);
        var aiRoom = ada.SelectedRoom!;
        ada.SelectedChannelRoom = general;
        // Coming back to general drops the search and shows the full timeline again.
        await Until(() => ada.SelectedRoom == general && Bodies(general).Contains("banana"));
        ada.MessageSearchText = "banana";
        // The search is started but not awaited, so the room switch below happens while it is
        // still in flight.
        var search = ada.SearchMessagesCommand.ExecuteAsync(null);
        ada.SelectedDirectRoom = aiRoom;
        await search;
        // Results that arrive after the switch are not put into the new room, and no result count
        // is shown.
        Assert.DoesNotContain("banana", Bodies(aiRoom));
        Assert.DoesNotContain("result", ada.MessageSearchStatus);
    }

    [AvaloniaFact]
    public async Task Two_files_arrive_as_one_message_and_download_byte_for_byte()
    {
        await using var server = await StartServerAsync();
        var (_, ada) = await BootstrapAdminAsync(server);
        var (_, bea) = await RegisterMemberAsync(ada, "Bea Member", "bea@quorum.local");
        // The picture bytes include 0 and 255, so the byte-for-byte check would catch any text
        // conversion on the way.
        byte[] notes = "meeting notes"u8.ToArray(), picture = [0x89, 0x50, 0x4E, 0x47, 0, 1, 2, 255];

        // Both files go in one upload, so they must arrive as a single message, in the order
        // given.
        await ada.UploadFilesAsync([
            new QuorumUploadFile("notes.txt", "text/plain", new MemoryStream(notes)),
            new QuorumUploadFile("picture.png", "image/png", new MemoryStream(picture))]);

        await Until(() => Messages(bea.SelectedRoom).Any(message => message.HasFiles));
        var files = Messages(bea.SelectedRoom).Single(message => message.HasFiles).Files;
        Assert.Equal(["notes.txt", "picture.png"], files.Select(file => file.FileName));
        using var saved = new MemoryStream();
        await bea.DownloadFileAsync(files[1], saved);
        Assert.Equal(picture, saved.ToArray());
        Assert.Equal("Saved picture.png.", bea.StatusText);

        // A failed download is shown and thrown on to the window, which removes the file it was writing.
        await Assert.ThrowsAsync<InvalidOperationException>(() => bea.DownloadFileAsync(files[1] with { Id = Guid.NewGuid() }, saved));
        // The status text names the server's reason for the failure.
        Assert.Equal("Download failed: The file does not exist.", bea.StatusText);
    }

    [AvaloniaFact]
    public async Task Gif_picker_searches_and_sends_to_both_timelines()
    {
        await using var server = await StartServerAsync();
        var (_, ada) = await BootstrapAdminAsync(server);
        var (_, bea) = await RegisterMemberAsync(ada, "Bea Member", "bea@quorum.local");

        ada.IsGifPickerOpen = true;
        ada.GifSearchText = "happy dance";
        await ada.SearchGifsCommand.ExecuteAsync(null);
        // The test server has a GIF provider configured, so the search runs instead of reporting a
        // missing setup.
        Assert.True(ada.IsGifProviderConfigured);
        Assert.False(string.IsNullOrEmpty(ada.GifProviderName));
        Assert.Equal("Choose a GIF to insert as a message.", ada.GifSearchStatus);
        Assert.All(ada.Gifs, gif => Assert.Contains("Dance", gif.Title));
        // Animations load after the results appear, so the test waits for every one of them.
        await Until(() => ada.Gifs.All(gif => gif.AnimationSource is not null));

        // Sending a GIF closes the picker.
        await ada.Gifs[0].SendCommand.ExecuteAsync(null);
        Assert.False(ada.IsGifPickerOpen);
        await Until(() => Messages(ada.SelectedRoom).Any(message => message.HasGif && message.GifSource is not null));
        // Bea's copy is matched by title, since that is what both desktops show for the same GIF.
        await Until(() => Messages(bea.SelectedRoom).Any(message => message.HasGif && message.GifTitle == ada.Gifs[0].Title));
    }

    [AvaloniaFact]
    public async Task People_show_presence_and_open_one_direct_conversation()
    {
        await using var server = await StartServerAsync();
        var (_, ada) = await BootstrapAdminAsync(server);
        var (_, bea) = await RegisterMemberAsync(ada, "Bea Member", "bea@quorum.local");

        await Send(ada, "/away on a call");
        // The away color appears only once the presence update has reached Bea.
        await Until(() => bea.People.Any(person => person.DisplayName == "Ada Admin" && person.StatusColor == "#D8B36A"));
        var adaSeen = bea.People.Single(person => person.DisplayName == "Ada Admin");
        Assert.Equal("Away · on a call", adaSeen.Detail);
        // Bea's own row keeps a different color while she is online.
        Assert.Equal("#72D39B", bea.People.Single(person => person.IsCurrentUser).StatusColor);

        await adaSeen.OpenDirectConversationCommand.ExecuteAsync(null);
        Assert.Equal("Ada Admin", bea.SelectedRoom!.Name);
        // A second click opens the same conversation rather than another one.
        bea.SelectedChannelRoom = bea.ChannelRooms.First();
        // The second click, made from a channel, returns to the existing conversation.
        await adaSeen.OpenDirectConversationCommand.ExecuteAsync(null);
        Assert.Single(bea.DirectRooms, room => room.Name == "Ada Admin");
        Assert.Equal("Ada Admin", bea.SelectedRoom!.Name);
    }

    /// <summary>
    /// Waits until a message in the selected room contains the text and returns the first such
    /// message; because it matches a substring, the search text can be part of a longer body.
    /// </summary>
    private static async Task<MessageItemViewModel> Arrived(MainWindowViewModel vm, string body)
    {
        await Until(() => Messages(vm.SelectedRoom).Any(message => message.Body.Contains(body)));
        return Messages(vm.SelectedRoom).First(message => message.Body.Contains(body));
    }

    /// <summary>
    /// Returns the bodies in timeline order, which the paging and search tests compare against.
    /// </summary>
    private static List<string> Bodies(RoomItemViewModel room) => Messages(room).Select(message => message.Body).ToList();
}
