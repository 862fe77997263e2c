/*
 * Builds the card that presents one AI-noticed conclusion for review: a fixed badge column on the
 * left and, on the right, a stack made of a header row, the title, the summary, the rationale, two
 * side-by-side preview panels and an action row. The card keeps no state of its own. Its text and
 * both button commands are bindings that resolve only once the returned control sits under a
 * DataContext, so the caller chooses which item it shows by where it places the card. The
 * eyebrow's accent brush is the only value read while the card is being built. Each call creates a
 * new control tree, and because an Avalonia control can have only one parent, a returned card
 * cannot be shared between two containers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Quorum.Desktop.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds the conclusion card entirely in code. Every bound text and command resolves against
    /// the DataContext inherited from wherever the card is placed, an AiCandidateItemViewModel:
    /// DecisionTitle, DecisionSummary, Rationale, ActionTitle, ActionDescription, ActionPolicy,
    /// EvidenceSummary, EvidenceCount, Source, StageCommand and DismissCommand. A missing property produces a binding error and
    /// an empty field rather than an exception.
    /// </summary>
    private Control BuildAiNoticeCard()
    {
        // The eyebrow label is created ahead of the tree because its foreground is set only when a
        // resource lookup succeeds, and an object initializer cannot express that condition. The
        // "eyebrow" style class lets any style that targets that class apply to it, since no size
        // or weight is set here.
        var eyebrow = new TextBlock
        {
            Text = "QUORUM AI NOTICED A CONCLUSION",
            Classes = { "eyebrow" }
        };
        // The lookup starts from the window, not from the card, because the card has no parent yet
        // and could not reach window or application resources itself. It runs once per build, so
        // unlike a DynamicResource reference, a resource that is replaced later, for example by a
        // theme change, does not repaint a card that already exists. When the key is not found,
        // Foreground is left untouched and comes from styles or inheritance.
        if (this.TryFindResource("AiBrush", out var aiBrush))
            eyebrow.Foreground = aiBrush as IBrush;

        // Every colour on the card is an ARGB literal with alpha FF, so all fills are fully opaque
        // and fixed rather than taken from the active theme. To trace the layout: the 1-pixel
        // border, 16 padding, 38-pixel badge column and 12 column spacing place the content stack
        // 67 pixels in from the card's outer left edge. At an outer width of 500, the stack gets
        // 500 − 2 − 32 − 38 − 12 = 416 pixels. The margin is asymmetric, leaving 22 pixels below
        // the card and only 2 above it.
        return new Border
        {
            Margin = new Thickness(0, 2, 0, 22),
            Padding = new Thickness(16),
            Background = new ImmutableSolidColorBrush(0xFF101F24),
            BorderBrush = new ImmutableSolidColorBrush(0xFF28545C),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("38,*"),
                ColumnSpacing = 12,
                Children =
                {
                    new Border
                    {
                        // The badge is 34 pixels square inside a 38-pixel column. With its width
                        // fixed and no horizontal alignment set, it is centred with 2 pixels on
                        // each side. Top alignment keeps it level with the header row however tall
                        // the content column grows, whereas centring would let it drift down as
                        // wrapped text lengthens the stack. A corner radius of 11 on a 34-pixel
                        // square gives a rounded square; a circle would need 17.
                        [Grid.ColumnProperty] = 0,
                        Width = 34,
                        Height = 34,
                        CornerRadius = new CornerRadius(11),
                        Background = new ImmutableSolidColorBrush(0xFF17373A),
                        VerticalAlignment = VerticalAlignment.Top,
                        Child = new TextBlock
                        {
                            Text = "AI",
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            FontSize = 9,
                            FontWeight = FontWeight.Bold,
                            Foreground = new ImmutableSolidColorBrush(0xFF75DACC)
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Spacing = 9,
                        Children =
                        {
                            new Grid
                            {
                                // With "*,Auto", the right-hand title takes only the width it
                                // needs and the eyebrow stack gets the rest. A very long headline
                                // therefore squeezes the eyebrow column rather than wrapping,
                                // since this TextBlock sets no wrapping.
                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                Children =
                                {
                                    new StackPanel
                                    {
                                        // DecisionTitle is bound twice: once here as a small tag in
                                        // the header row, and again below at 15pt as the wrapped
                                        // title. Both show the same value.
                                        [Grid.ColumnProperty] = 0,
                                        Spacing = 2,
                                        Children =
                                        {
                                            eyebrow,
                                            new TextBlock
                                            {
                                                Text = "Review before anything becomes work",
                                                FontSize = 9,
                                                Foreground = new ImmutableSolidColorBrush(0xFF73879A)
                                            }
                                        }
                                    },
                                    new TextBlock
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        [!TextBlock.TextProperty] = new Binding("DecisionTitle"),
                                        FontSize = 9,
                                        Foreground = new ImmutableSolidColorBrush(0xFF7DD8CC),
                                        VerticalAlignment = VerticalAlignment.Center
                                    }
                                }
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("DecisionTitle"),
                                FontSize = 15,
                                FontWeight = FontWeight.SemiBold,
                                TextWrapping = TextWrapping.Wrap
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("DecisionSummary"),
                                FontSize = 12,
                                LineHeight = 18,
                                Foreground = new ImmutableSolidColorBrush(0xFFC6D0DD),
                                TextWrapping = TextWrapping.Wrap
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("Rationale"),
                                FontSize = 10,
                                LineHeight = 15,
                                FontStyle = FontStyle.Italic,
                                Foreground = new ImmutableSolidColorBrush(0xFF8495A7),
                                TextWrapping = TextWrapping.Wrap
                            },
                            new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,*"),
                                ColumnSpacing = 9,
                                Children =
                                {
                                    new Border
                                    {
                                        // The "*,*" grid splits whatever remains after the 9-pixel
                                        // spacing evenly between the two panels. Continuing the
                                        // width example, a 416-pixel content stack gives each
                                        // panel 203.5 pixels, and each inner stack then has 183.5
                                        // pixels after 10 pixels of padding on each side. The grid
                                        // has no row definitions and sits in a vertical
                                        // StackPanel, so its single row takes the height of the
                                        // taller panel. Both Borders keep the default stretch
                                        // alignment, so the shorter panel's background is extended
                                        // to match the taller one. The left panel holds the action
                                        // label and preview, and the right panel holds the policy
                                        // line, the evidence summary and the evidence count.
                                        [Grid.ColumnProperty] = 0,
                                        Padding = new Thickness(10),
                                        Background = new ImmutableSolidColorBrush(0xFF0B171B),
                                        CornerRadius = new CornerRadius(9),
                                        Child = new StackPanel
                                        {
                                            Spacing = 4,
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    // ActionTitle is bound here as the small bold label
                                                    // above the preview text, not as the preview itself.
                                                    // The preview body comes from ActionDescription.
                                                    [!TextBlock.TextProperty] = new Binding("ActionTitle"),
                                                    FontSize = 9,
                                                    FontWeight = FontWeight.Bold,
                                                    Foreground = new ImmutableSolidColorBrush(0xFF7F91A4)
                                                },
                                                new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = new Binding("ActionDescription"),
                                                    FontSize = 10,
                                                    LineHeight = 15,
                                                    Foreground = new ImmutableSolidColorBrush(0xFF9CACBD),
                                                    TextWrapping = TextWrapping.Wrap,
                                                    MaxHeight = 92
                                                }
                                            }
                                        }
                                    },
                                    new Border
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        Padding = new Thickness(10),
                                        Background = new ImmutableSolidColorBrush(0xFF171D2B),
                                        CornerRadius = new CornerRadius(9),
                                        Child = new StackPanel
                                        {
                                            Spacing = 3,
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    // In this panel, EvidenceSummary is capped at 50 and
                                                    // ActionDescription at 92. At their line heights this
                                                    // allows roughly three lines of what pauses and six
                                                    // lines of preview. Longer text is cut off without
                                                    // an ellipsis, so the full wording has to be
                                                    // available elsewhere.
                                                    [!TextBlock.TextProperty] = new Binding("ActionPolicy"),
                                                    FontSize = 11,
                                                    FontWeight = FontWeight.SemiBold
                                                },
                                                new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = new Binding("EvidenceSummary"),
                                                    FontSize = 10,
                                                    Foreground = new ImmutableSolidColorBrush(0xFF9AA8BA),
                                                    TextWrapping = TextWrapping.Wrap,
                                                    MaxHeight = 50
                                                },
                                                new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = new Binding("EvidenceCount"),
                                                    FontSize = 9,
                                                    Foreground = new ImmutableSolidColorBrush(0xFF9188FF),
                                                    TextWrapping = TextWrapping.Wrap
                                                }
                                            }
                                        }
                                    }
                                }
                            },
                            new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
                                ColumnSpacing = 7,
                                Children =
                                {
                                    new Button
                                    {
                                        // The two buttons use Auto columns so they keep their
                                        // natural width. The Source text takes the remaining star
                                        // column and is trimmed with an ellipsis instead of
                                        // pushing the buttons off the card. If a bound command is
                                        // null, the button stays clickable and does nothing. If
                                        // the command's CanExecute is false, the button is
                                        // disabled.
                                        [Grid.ColumnProperty] = 0,
                                        Classes = { "ai" },
                                        [!Button.CommandProperty] = new Binding("StageCommand"),
                                        Content = "Stage for approval"
                                    },
                                    new Button
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        Classes = { "ghost" },
                                        [!Button.CommandProperty] = new Binding("DismissCommand"),
                                        Content = "Dismiss"
                                    },
                                    new TextBlock
                                    {
                                        [Grid.ColumnProperty] = 2,
                                        [!TextBlock.TextProperty] = new Binding("Source"),
                                        HorizontalAlignment = HorizontalAlignment.Right,
                                        VerticalAlignment = VerticalAlignment.Center,
                                        FontSize = 9,
                                        Foreground = new ImmutableSolidColorBrush(0xFF59687A),
                                        TextTrimming = TextTrimming.CharacterEllipsis
                                    }
                                }
                            }
                        }
                    }
                }
            }
        };
    }
}
