/*
 * Assembles one approval card for a workflow step as part of the main window, building it in code
 * from nested borders, grids and stack panels. Each text, visibility and command property is tied
 * by name-only bindings to whatever object later becomes the card's DataContext. Three regions
 * appear or vanish through boolean bindings: the dependency line, the receipt box and the
 * approve/reject row. The returned outer border is ready for a parent to host, and this method
 * keeps no reference to it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Labs.Gif;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Quorum.Desktop.Services;
using Quorum.Desktop.ViewModels;
using System.Text.Json;

namespace Quorum.Desktop.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds one approval step card entirely in code. It holds no data of its own: every binding
    /// uses a plain path against the DataContext, so the card only shows content once it is placed
    /// under an ActionItemViewModel, which carries WorkflowLabel, Status, ParameterPreview,
    /// ApproveCommand and the other named members.
    /// </summary>
    private Control BuildApprovalStepCard()
    {
        // The icon glyph is fixed text, not bound, so every card built here shows the same mark
        // whatever step it represents.
        var iconText = new TextBlock
        {
            Text = "AI",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 9,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFFB8B0FF)
        };
        // At 34 by 34 the badge sits inside the 38-pixel first column of the outer grid, leaving 4
        // pixels of slack. Top alignment keeps it level with the header when the content column
        // grows tall.
        var icon = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(11),
            Background = new ImmutableSolidColorBrush(0xFF302A59),
            VerticalAlignment = VerticalAlignment.Top,
            Child = iconText
        };
        // This is column 0 of the outer layout grid. The icon and the content stack are siblings
        // there, so the column index alone separates them.
        Grid.SetColumn(icon, 0);

        var stepLabel = new TextBlock
        {
            Classes = { "eyebrow" },
            Foreground = new ImmutableSolidColorBrush(0xFFA99FFF)
        };
        // The "*,Auto" header gives the label all the width left after the status badge is
        // measured. A long WorkflowLabel is squeezed rather than pushing the badge off the card.
        Grid.SetColumn(stepLabel, 0);
        stepLabel.Bind(TextBlock.TextProperty, new Binding("WorkflowLabel"));

        var badgeText = new TextBlock
        {
            FontSize = 8,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFFE3BC70)
        };
        // Status is shown through a plain binding with no converter, so the badge displays the
        // value exactly as the view model supplies it.
        badgeText.Bind(TextBlock.TextProperty, new Binding("Status"));
        var badge = new Border
        {
            Padding = new Thickness(7, 3),
            Background = new ImmutableSolidColorBrush(0xFF2A2417),
            CornerRadius = new CornerRadius(8),
            Child = badgeText
        };
        Grid.SetColumn(badge, 1);

        // Both children are placed by their attached column index, so the order in which they are
        // added does not change their position.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(stepLabel);
        header.Children.Add(badge);

        var dependencyGraph = new TextBlock
        {
            FontFamily = new FontFamily("monospace"),
            FontSize = 9,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFF61D7C7)
        };
        // Hiding the line when HasDependencyGraph is false keeps StackPanel spacing from leaving a
        // gap where an empty dependency line would sit.
        dependencyGraph.Bind(Visual.IsVisibleProperty, new Binding("HasDependencyGraph"));
        dependencyGraph.Bind(TextBlock.TextProperty, new Binding("DependencyGraph"));

        var title = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var summary = new TextBlock
        {
            FontSize = 12,
            LineHeight = 18,
            Foreground = new ImmutableSolidColorBrush(0xFFC6D0DD),
            TextWrapping = TextWrapping.Wrap
        };
        summary.Bind(TextBlock.TextProperty, new Binding("Description"));

        var policy = new TextBlock
        {
            FontSize = 9,
            Foreground = new ImmutableSolidColorBrush(0xFFA99FFF),
            TextWrapping = TextWrapping.Wrap
        };
        policy.Bind(TextBlock.TextProperty, new Binding("Policy"));

        var payloadLabel = new TextBlock
        {
            Classes = { "eyebrow" },
            Foreground = new ImmutableSolidColorBrush(0xFF8FA4C2)
        };
        payloadLabel.Bind(TextBlock.TextProperty, new Binding("PayloadLabel"));

        // NoWrap keeps each parameter line intact. Wide text extends to the right, and the
        // surrounding scroller adds a horizontal bar instead of reflowing it.
        var payload = new TextBlock
        {
            FontFamily = new FontFamily("monospace"),
            FontSize = 9,
            LineHeight = 14,
            Foreground = new ImmutableSolidColorBrush(0xFFB7C3D3),
            TextWrapping = TextWrapping.NoWrap
        };
        payload.Bind(TextBlock.TextProperty, new Binding("ParameterPreview"));

        // MaxHeight caps the preview. With a 14-pixel line height, about ten lines fit in 150
        // pixels before the vertical bar appears, so a large parameter dump cannot stretch the
        // card.
        var payloadScroller = new ScrollViewer
        {
            MaxHeight = 150,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = payload
        };

        var payloadStack = new StackPanel { Spacing = 5 };
        payloadStack.Children.Add(payloadLabel);
        payloadStack.Children.Add(payloadScroller);

        var payloadBox = new Border
        {
            Padding = new Thickness(10),
            Background = new ImmutableSolidColorBrush(0xFF0B0E17),
            BorderBrush = new ImmutableSolidColorBrush(0xFF303852),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Child = payloadStack
        };

        var approvalHistory = new TextBlock
        {
            FontSize = 9,
            Foreground = new ImmutableSolidColorBrush(0xFF8492A6),
            TextWrapping = TextWrapping.Wrap
        };
        approvalHistory.Bind(TextBlock.TextProperty, new Binding("ApprovalHistory"));

        // FindResource runs once, at build time, searching from this window outward. If the key is
        // missing or does not hold a brush, the as cast yields null for Foreground.
        var receiptTitle = new TextBlock
        {
            Text = "MCP RECEIPT",
            Classes = { "eyebrow" },
            Foreground = this.FindResource("SuccessBrush") as IBrush
        };

        var receiptSummary = new TextBlock
        {
            FontSize = 10,
            Foreground = new ImmutableSolidColorBrush(0xFF9FC7B9),
            TextWrapping = TextWrapping.Wrap
        };
        receiptSummary.Bind(TextBlock.TextProperty, new Binding("ReceiptSummary"));

        var receiptDetail = new TextBlock
        {
            FontSize = 9,
            Foreground = new ImmutableSolidColorBrush(0xFF718F86),
            TextWrapping = TextWrapping.Wrap
        };
        receiptDetail.Bind(TextBlock.TextProperty, new Binding("ReceiptReference"));

        var receiptStack = new StackPanel { Spacing = 2 };
        receiptStack.Children.Add(receiptTitle);
        receiptStack.Children.Add(receiptSummary);
        receiptStack.Children.Add(receiptDetail);

        var receipt = new Border
        {
            Padding = new Thickness(9),
            Background = new ImmutableSolidColorBrush(0xFF10231E),
            CornerRadius = new CornerRadius(8),
            Child = receiptStack
        };
        // The whole receipt box, its fixed heading included, is hidden when HasReceipt is false. A
        // step without a receipt therefore shows no empty receipt section.
        receipt.Bind(Visual.IsVisibleProperty, new Binding("HasReceipt"));

        var approveButton = new Button
        {
            Classes = { "ai" },
            Content = "Approve this step"
        };
        Grid.SetColumn(approveButton, 0);
        // Binding Command also lets the button's enabled state follow the command's CanExecute.
        // This is separate from the row-level visibility bound below.
        approveButton.Bind(Button.CommandProperty, new Binding("ApproveCommand"));

        var rejectButton = new Button
        {
            Classes = { "danger" },
            Content = "Reject"
        };
        Grid.SetColumn(rejectButton, 1);
        rejectButton.Bind(Button.CommandProperty, new Binding("RejectCommand"));

        // "*,*" with 8 pixels of spacing splits the remaining width evenly. In a 316-pixel content
        // column, each button gets 154 pixels.
        var actions = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 8
        };
        // When CanReview is false, both buttons disappear together, so a step that cannot be
        // reviewed shows only its details.
        actions.Bind(Visual.IsVisibleProperty, new Binding("CanReview"));
        actions.Children.Add(approveButton);
        actions.Children.Add(rejectButton);

        // The order in which children are added sets the top-to-bottom reading order, from header
        // through to the action row.
        var content = new StackPanel { Spacing = 8 };
        Grid.SetColumn(content, 1);
        content.Children.Add(header);
        content.Children.Add(dependencyGraph);
        content.Children.Add(title);
        content.Children.Add(summary);
        content.Children.Add(policy);
        content.Children.Add(payloadBox);
        content.Children.Add(approvalHistory);
        content.Children.Add(receipt);
        content.Children.Add(actions);

        // The fixed 38-pixel icon column plus 12 pixels of spacing leaves the rest to the content.
        // For example, a 400-pixel card minus 2 for the border and 32 for padding has 366 inside,
        // so the content column gets 316.
        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("38,*"),
            ColumnSpacing = 12
        };
        layout.Children.Add(icon);
        layout.Children.Add(content);

        // The 22-pixel bottom margin, against 2 on top, leaves a clear gap between this card and
        // whatever its parent places below it.
        return new Border
        {
            Margin = new Thickness(0, 2, 0, 22),
            Padding = new Thickness(16),
            Background = new ImmutableSolidColorBrush(0xFF171626),
            BorderBrush = new ImmutableSolidColorBrush(0xFF51488A),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Child = layout
        };
    }
}
