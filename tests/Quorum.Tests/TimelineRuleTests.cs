using Avalonia.Headless.XUnit;
using Quorum.Desktop.Services;
using Xunit;
using static Quorum.Tests.TestHost;

namespace Quorum.Tests;

/// <summary>The rules jobs 6–13 rest on: command parsing, unread counting, reply and edit state.</summary>
public sealed class TimelineRuleTests
{
    [AvaloniaTheory]
    [InlineData("/ME waves")]
    [InlineData("/busy in a call")]
    [InlineData("/msg bea see you")]
    [InlineData("/msg nobody hello")]
    [InlineData("/unknown thing")]
    public async Task Slash_commands_parse_each_form(string body)
    {
        await using var server = await StartServerAsync();
        var (_, ada) = await BootstrapAdminAsync(server);
        await RegisterMemberAsync(ada, "Bea Member", "bea@quorum.local");
        await Until(() => ada.People.Any(person => person.DisplayName == "Bea Member"));

        ada.ComposerText = body;
        await ada.SendMessageCommand.ExecuteAsync(null);

        var shown = Messages(ada.SelectedRoom).ToList();
        switch (body)
        {
            case "/ME waves":
                // The command word is matched whatever its case.
                Assert.Contains(shown, message => message.IsAction && message.ActionText == "Ada Admin waves");
                break;
            case "/busy in a call":
                Assert.Equal("You · Busy · in a call", ada.People.Single(person => person.IsCurrentUser).Detail);
                break;
            case "/msg bea see you":
                // A first word that is the part of an email before the "@" names the person.
                Assert.Equal("Bea Member", ada.SelectedRoom!.Name);
                Assert.Contains(shown, message => message.Body == "see you");
                break;
            case "/msg nobody hello":
                Assert.Equal("No one in this workspace is called nobody.", ada.StatusText);
                Assert.Equal("general", ada.SelectedRoom!.Name);
                Assert.Equal(body, ada.ComposerText);
                break;
            default:
                // An unknown command is sent as it was typed.
                Assert.Contains(shown, message => message.Body == body && !message.IsAction);
                break;
        }
    }

    [AvaloniaFact]
    public async Task Unread_counts_only_others_messages_in_rooms_not_open()
    {
        await using var server = await StartServerAsync();
        var (_, ada) = await BootstrapAdminAsync(server);
        var (_, bea) = await RegisterMemberAsync(ada, "Bea Member", "bea@quorum.local");
        var general = ada.SelectedRoom!;
        await bea.People.Single(person => person.DisplayName == "Ada Admin").OpenDirectConversationCommand.ExecuteAsync(null);
        await Until(() => ada.DirectRooms.Any(room => room.Name == "Bea Member"));
        var direct = ada.DirectRooms.Single(room => room.Name == "Bea Member");

        await Send(bea, "one");
        await Send(bea, "two");
        await Until(() => direct.UnreadCount == 2);
        // Ada writing from another device counts for nobody's badge in her own desktop.
        await using (var adaElsewhere = new QuorumApiClient(ServerUrl))
        {
            adaElsewhere.SetAccessToken((await adaElsewhere.LoginAsync("ada@quorum.local", "correct horse")).AccessToken);
            await adaElsewhere.SendMessageAsync(direct.Id, "from my phone");
            await adaElsewhere.SendMessageAsync(general.Id, "marker");
        }
        bea.SelectedChannelRoom = bea.ChannelRooms.Single();
        await Until(() => bea.SelectedRoom!.Name == "general");
        await Send(bea, "in the open room");
        await Until(() => Messages(general).Any(message => message.Body == "in the open room"));

        Assert.Equal(2, direct.UnreadCount);
        Assert.Equal(0, general.UnreadCount);
        ada.SelectedDirectRoom = direct;
        Assert.Equal(0, direct.UnreadCount);
    }

    [AvaloniaFact]
    public async Task Reply_and_edit_state_follow_the_message()
    {
        await using var server = await StartServerAsync();
        var (_, ada) = await BootstrapAdminAsync(server);
        var (_, bea) = await RegisterMemberAsync(ada, "Bea Member", "bea@quorum.local");
        await Send(ada, "original");
        var mine = Messages(ada.SelectedRoom).Single(message => message.Body == "original");
        await Until(() => Messages(bea.SelectedRoom).Any(message => message.Body == "original"));
        // Bea's first room load may rebuild her timeline after the hub delivered the message, so her row is read by id each time.
        var theirs = () => Messages(bea.SelectedRoom).Single(message => message.Id == mine.Id);

        // Someone else's message opens no editor.
        theirs().BeginEditCommand.Execute(null);
        Assert.False(theirs().IsEditing);

        // A blank edit is not sent and leaves the editor open; cancel closes it unchanged.
        mine.BeginEditCommand.Execute(null);
        Assert.Equal("original", mine.EditText);
        Assert.False(mine.ShowBody);
        mine.EditText = "   ";
        await mine.SaveEditCommand.ExecuteAsync(null);
        Assert.True(mine.IsEditing);
        mine.CancelEditCommand.Execute(null);
        Assert.True(mine.ShowBody);
        Assert.False(mine.IsEdited);

        // A deleted message takes no reaction and no edit.
        await mine.DeleteCommand.ExecuteAsync(null);
        await Until(() => theirs().IsDeleted);
        await theirs().ToggleReactionCommand.ExecuteAsync("👍");
        Assert.False(theirs().HasReactions);
        Assert.False(mine.CanModify);
        mine.BeginEditCommand.Execute(null);
        Assert.False(mine.IsEditing);
    }
}
