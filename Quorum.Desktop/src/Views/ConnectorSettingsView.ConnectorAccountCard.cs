using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Quorum.Desktop.Views;

public sealed partial class ConnectorSettingsView : UserControl
{
    /// <summary>
    /// Builds one connector card with no DataContext of its own; every binding resolves against
    /// whatever item the card is given, so that item must expose DisplayName, StateText, Address, OwnerText,
    /// ProviderText, AuthorityText, AccountId, CanManage, EditAuthorityCommand and DeleteCommand.
    /// </summary>
    private static Control BuildConnectorAccountTemplate()
    {
        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));

        var badgeText = new TextBlock
        {
            FontSize = 8,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFF72D39B)
        };
        // Column 1 is the Auto column, so the badge keeps its natural width and the name takes the
        // rest of the row.
        Grid.SetColumn(badgeText, 1);
        badgeText.Bind(TextBlock.TextProperty, new Binding("StateText"));

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        header.Children.Add(nameText);
        header.Children.Add(badgeText);

        // Addresses can be long, so they are cut with an ellipsis on one line instead of wrapping
        // like the provider text.
        var addressText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFAEB9CA),
            FontSize = 10,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        addressText.Bind(TextBlock.TextProperty, new Binding("Address"));

        var ownerText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF78869B),
            FontSize = 9
        };
        ownerText.Bind(TextBlock.TextProperty, new Binding("OwnerText"));

        var providerText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF61D7C7),
            FontSize = 9,
            TextWrapping = TextWrapping.Wrap
        };
        providerText.Bind(TextBlock.TextProperty, new Binding("ProviderText"));

        var authorityText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF9D92FF),
            FontSize = 9
        };
        authorityText.Bind(TextBlock.TextProperty, new Binding("AuthorityText"));

        // A monospace font keeps identifier characters aligned and easy to compare between cards.
        var accountIdText = new TextBlock
        {
            FontFamily = new FontFamily("monospace"),
            Foreground = new ImmutableSolidColorBrush(0xFF6F7D93),
            FontSize = 9
        };
        accountIdText.Bind(TextBlock.TextProperty, new Binding("AccountId"));

        var editButton = new Button
        {
            Margin = new Thickness(0, 0, 5, 0),
            Content = "Edit authority"
        };
        editButton.Classes.Add("ghost");
        editButton.Bind(Button.CommandProperty, new Binding("EditAuthorityCommand"));

        var removeButton = new Button
        {
            Content = "Remove"
        };
        removeButton.Classes.Add("danger");
        removeButton.Bind(Button.CommandProperty, new Binding("DeleteCommand"));

        var actions = new WrapPanel
        {
            Margin = new Thickness(0, 5, 0, 0)
        };
        // Hides both buttons together when CanManage is false; a command that is still bound
        // stays reachable only through the hidden panel, so per-button rules need their own
        // visibility binding.
        actions.Bind(Visual.IsVisibleProperty, new Binding("CanManage"));
        actions.Children.Add(editButton);
        actions.Children.Add(removeButton);

        var content = new StackPanel
        {
            Spacing = 4
        };
        content.Children.Add(header);
        content.Children.Add(addressText);
        content.Children.Add(ownerText);
        content.Children.Add(providerText);
        content.Children.Add(authorityText);
        content.Children.Add(accountIdText);
        content.Children.Add(actions);

        // The bottom margin of 8 spaces stacked cards apart, so a list holding them needs no extra
        // spacing.
        return new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(12),
            Background = new ImmutableSolidColorBrush(0xFF121B27),
            BorderBrush = new ImmutableSolidColorBrush(0xFF263448),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(11),
            Child = content
        };
    }
}
