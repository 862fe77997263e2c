/*
 * Builds the card that represents one tool call in code instead of markup, and exposes it as a
 * reusable data template. For each use, the template builds a fresh control tree. Every text,
 * visibility flag and button command in that tree is wired by property name to whatever object
 * becomes the card's DataContext, so the card holds no state of its own. Most colours are fixed
 * hex brushes. The receipt title and the Approve button instead follow the "SuccessBrush" resource
 * through UseSuccessBrush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Quorum.Desktop.ViewModels;

namespace Quorum.Desktop.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// FuncDataTemplate&lt;object&gt; accepts any item type, and both lambda arguments are
    /// discarded, so the built controls never see the item directly and get data only through their
    /// bindings.
    /// </summary>
    public static IDataTemplate ToolCallCardTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildToolCallCard());

    /// <summary>
    /// The property is bound rather than set, so it tracks the resource as looked up from this
    /// control and updates if that resource changes, without rebuilding the card.
    /// </summary>
    private static void UseSuccessBrush(Control control, AvaloniaProperty property) =>
        control.Bind(property, control.GetResourceObservable("SuccessBrush"));

    private static Control BuildToolCallCard()
    {
        // BorderBrush is a local value here, so it wins over any BorderBrush a style for the
        // "card" class might set; the bottom margin of 8 spaces consecutive cards apart.
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            BorderBrush = Brush.Parse("#3A355E")
        };
        card.Classes.Add("card");

        var body = new StackPanel { Spacing = 5 };
        card.Child = body;

        // The "*,Auto" columns let the badge take only its natural width while the title fills and
        // wraps in the rest.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        body.Children.Add(header);

        var title = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("Title")
        };
        Grid.SetColumn(title, 0);
        header.Children.Add(title);

        var badge = new Border
        {
            Padding = new Thickness(6, 2, 6, 2),
            Background = Brush.Parse("#2A2417"),
            CornerRadius = new CornerRadius(7),
            Margin = new Thickness(8, 0, 0, 0),
            Child = new TextBlock
            {
                FontSize = 8,
                Foreground = Brush.Parse("#E3BC70"),
                [!TextBlock.TextProperty] = new Binding("Status")
            }
        };
        Grid.SetColumn(badge, 1);
        header.Children.Add(badge);

        // The dependency graph line is collapsed unless HasDependencyGraph is true.
        body.Children.Add(new TextBlock
        {
            FontFamily = new FontFamily("monospace"),
            FontSize = 9,
            FontWeight = FontWeight.Bold,
            Foreground = Brush.Parse("#61D7C7"),
            [!Visual.IsVisibleProperty] = new Binding("HasDependencyGraph"),
            [!TextBlock.TextProperty] = new Binding("DependencyGraph")
        });

        // With a line height of 16, a MaxHeight of 68 fits four full lines (64) but not five (80),
        // so longer descriptions are clipped.
        body.Children.Add(new TextBlock
        {
            FontSize = 11,
            LineHeight = 16,
            Foreground = Brush.Parse("#AEB9C9"),
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 68,
            [!TextBlock.TextProperty] = new Binding("Description")
        });

        // Policy, Status and ApprovalHistory have no visibility binding, so each still takes its
        // place in the layout even when empty.
        body.Children.Add(new TextBlock
        {
            FontSize = 9,
            Foreground = Brush.Parse("#9188FF"),
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("Policy")
        });

        // The label keeps its own explicit foreground on top of whatever the "eyebrow" class
        // styles.
        var payloadLabel = new TextBlock
        {
            Foreground = Brush.Parse("#8FA4C2"),
            [!TextBlock.TextProperty] = new Binding("PayloadLabel")
        };
        payloadLabel.Classes.Add("eyebrow");

        // NoWrap plus two automatic scroll bars makes long payload lines scroll sideways; at a
        // line height of 14, about eleven lines (154) fit in the 160 MaxHeight before vertical
        // scrolling starts.
        var payloadBox = new Border
        {
            Padding = new Thickness(9),
            Margin = new Thickness(0, 3, 0, 0),
            Background = Brush.Parse("#0B111A"),
            BorderBrush = Brush.Parse("#29364A"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = new StackPanel
            {
                Spacing = 5,
                Children =
                {
                    payloadLabel,
                    new ScrollViewer
                    {
                        MaxHeight = 160,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                        Content = new TextBlock
                        {
                            FontFamily = new FontFamily("monospace"),
                            FontSize = 9,
                            LineHeight = 14,
                            Foreground = Brush.Parse("#B7C3D3"),
                            TextWrapping = TextWrapping.NoWrap,
                            [!TextBlock.TextProperty] = new Binding("ParameterPreview")
                        }
                    }
                }
            }
        };
        body.Children.Add(payloadBox);

        // Status is bound a second time here, as muted text below the payload, in addition to the
        // badge in the header.
        body.Children.Add(new TextBlock
        {
            FontSize = 9,
            Foreground = Brush.Parse("#69788D"),
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("Status")
        });

        body.Children.Add(new TextBlock
        {
            FontSize = 9,
            Foreground = Brush.Parse("#8492A6"),
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("ApprovalHistory")
        });

        // The receipt title is fixed text rather than a binding, and it is hidden together with
        // its parent Border.
        var receiptTitle = new TextBlock { Text = "MCP RECEIPT" };
        receiptTitle.Classes.Add("eyebrow");
        UseSuccessBrush(receiptTitle, TextBlock.ForegroundProperty);

        // The whole receipt block, title included, is collapsed unless HasReceipt is true.
        var receipt = new Border
        {
            Padding = new Thickness(8),
            Margin = new Thickness(0, 4, 0, 0),
            Background = Brush.Parse("#10231E"),
            CornerRadius = new CornerRadius(8),
            [!Visual.IsVisibleProperty] = new Binding("HasReceipt"),
            Child = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    receiptTitle,
                    new TextBlock
                    {
                        FontSize = 9,
                        Foreground = Brush.Parse("#9FC7B9"),
                        TextWrapping = TextWrapping.Wrap,
                        [!TextBlock.TextProperty] = new Binding("ReceiptSummary")
                    },
                    new TextBlock
                    {
                        FontSize = 9,
                        Foreground = Brush.Parse("#718F86"),
                        TextWrapping = TextWrapping.Wrap,
                        [!TextBlock.TextProperty] = new Binding("ReceiptReference")
                    }
                }
            }
        };
        body.Children.Add(receipt);

        // The two star columns give Approve and Reject equal widths. Hiding the whole grid when
        // CanReview is false removes both buttons together.
        var actions = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 7,
            Margin = new Thickness(0, 6, 0, 0),
            [!Visual.IsVisibleProperty] = new Binding("CanReview")
        };
        body.Children.Add(actions);

        // Through the bound command, the button's enabled state also follows the command's
        // CanExecute result.
        var approve = new Button
        {
            Content = "Approve",
            [!Button.CommandProperty] = new Binding("ApproveCommand")
        };
        Grid.SetColumn(approve, 0);
        UseSuccessBrush(approve, TemplatedControl.ForegroundProperty);
        actions.Children.Add(approve);

        var reject = new Button
        {
            Content = "Reject",
            [!Button.CommandProperty] = new Binding("RejectCommand")
        };
        // Reject takes its look from the "danger" class rather than from the success brush.
        reject.Classes.Add("danger");
        Grid.SetColumn(reject, 1);
        actions.Children.Add(reject);

        // Only the root Border is returned; no reference to the inner controls is kept, so later
        // changes reach them only through the bindings.
        return card;
    }
}
