/*
 * Constructs the visual card for one work account in code: a header row, four text lines and a row
 * of two action buttons, all wrapped in a rounded border. The texts and both commands come from
 * bindings, so the card holds no account state, and each call returns a new control tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Quorum.Desktop.Views;

public sealed partial class ConnectorSettingsView : UserControl
{
    /// <summary>
    /// Builds one card whose bindings are all relative, so they resolve against whatever
    /// DataContext the card inherits. That should be a single work account item, since nothing here
    /// sets one. The binding paths are plain strings, so renaming a view-model property shows up
    /// only as a runtime binding error.
    /// </summary>
    private static Control BuildWorkAccountTemplate()
    {
        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var badge = new TextBlock
        {
            FontSize = 8,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.Parse("#FF72D39B")),
        };
        badge.Bind(TextBlock.TextProperty, new Binding("StatusBadge"));
        // Column 1 of the "*,Auto" grid is only as wide as the badge and sits at the right edge.
        // The title stays in the default column 0 and fills the rest.
        Grid.SetColumn(badge, 1);

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };
        header.Children.Add(title);
        header.Children.Add(badge);

        var subtitle = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.Parse("#FFAEB9CA")),
            FontSize = 10,
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));

        // The description is the only text here that wraps. The other lines keep the default of no
        // wrapping and stay on one line.
        var description = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.Parse("#FF61D7C7")),
            FontSize = 9,
            TextWrapping = TextWrapping.Wrap,
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));

        var scope = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.Parse("#FF9D92FF")),
            FontSize = 9,
        };
        scope.Bind(TextBlock.TextProperty, new Binding("ScopeSummary"));

        var detail = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.Parse("#FF78869B")),
            FontSize = 9,
        };
        detail.Bind(TextBlock.TextProperty, new Binding("DetailText"));

        var editButton = new Button
        {
            Margin = new Thickness(0, 0, 5, 0),
            Content = "Edit authority",
        };
        // Style classes are plain strings matched by selectors, like the binding paths. No style
        // for them is defined in this method.
        editButton.Classes.Add("ghost");
        // A bound command also controls whether the button is enabled, through its CanExecute
        // result.
        editButton.Bind(Button.CommandProperty, new Binding("EditAuthorityCommand"));

        var disconnectButton = new Button
        {
            Content = "Disconnect",
        };
        disconnectButton.Classes.Add("danger");
        disconnectButton.Bind(Button.CommandProperty, new Binding("DisconnectCommand"));

        // The edit button's right margin of 5 spaces the two buttons apart. The WrapPanel moves
        // Disconnect to a new row when the card is too narrow for both.
        var actions = new WrapPanel
        {
            Margin = new Thickness(0, 5, 0, 0),
        };
        actions.Children.Add(editButton);
        actions.Children.Add(disconnectButton);

        var content = new StackPanel
        {
            Spacing = 4,
        };
        // The order of adding sets the top-to-bottom order, with 4 px between each child.
        content.Children.Add(header);
        content.Children.Add(subtitle);
        content.Children.Add(description);
        content.Children.Add(scope);
        content.Children.Add(detail);
        content.Children.Add(actions);

        // The bottom margin of 8 separates consecutive cards, and the padding of 12 insets the
        // content from the 1 px border.
        return new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(12),
            Background = new SolidColorBrush(Color.Parse("#FF122126")),
            BorderBrush = new SolidColorBrush(Color.Parse("#FF28515A")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(11),
            Child = content,
        };
    }
}
