/*
 * Builds, in code rather than markup, the visual tree of one AI suggestion card: a bordered
 * vertical stack with a header row, three text blocks, an action box, an evidence box, a row of
 * two buttons and a source line. Every text and command comes from a binding path that resolves
 * against whatever DataContext the card inherits. The look of the card, eyebrow and buttons is
 * left to styles that match the added class names.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Quorum.Desktop.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds one suggestion card whose text and commands all come from bindings, so the card shows
    /// nothing until its DataContext, an AiCandidateItemViewModel, provides Confidence,
    /// DecisionTitle, DecisionSummary, Rationale, the action and evidence fields, StageCommand,
    /// DismissCommand and Source.
    /// </summary>
    private Control BuildAiSuggestionCard()
    {
        // The 9-pixel bottom margin separates consecutive cards when several are stacked.
        var card = new Border { Margin = new Thickness(0, 0, 0, 9) };
        card.Classes.Add("ai-card");

        var content = new StackPanel { Spacing = 8 };
        card.Child = content;

        // "*,Auto" lets the eyebrow take the leftover width, while the confidence text sits at the
        // right, sized to its content.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        content.Children.Add(header);

        var eyebrow = new TextBlock { Text = "AI SUGGESTION" };
        Grid.SetColumn(eyebrow, 0);
        eyebrow.Classes.Add("eyebrow");
        // The lookup starts from the window because the card is not yet in any tree. If no AiBrush
        // resource exists, or it is not an IBrush, the eyebrow keeps whatever foreground its style
        // or inheritance gives it.
        if (this.TryFindResource("AiBrush", out var aiBrush) && aiBrush is IBrush eyebrowBrush)
            eyebrow.Foreground = eyebrowBrush;
        header.Children.Add(eyebrow);

        var confidence = new TextBlock
        {
            FontSize = 9,
            Foreground = new ImmutableSolidColorBrush(0xFF7DD8CC),
        };
        Grid.SetColumn(confidence, 1);
        // A binding path names a property on the DataContext; until a DataContext supplies it, the
        // text stays empty.
        confidence.Bind(TextBlock.TextProperty, new Binding("Confidence"));
        header.Children.Add(confidence);

        var title = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        title.Bind(TextBlock.TextProperty, new Binding("DecisionTitle"));
        content.Children.Add(title);

        var summary = new TextBlock
        {
            FontSize = 12,
            LineHeight = 17,
            Foreground = new ImmutableSolidColorBrush(0xFFC6D0DD),
            TextWrapping = TextWrapping.Wrap,
        };
        summary.Bind(TextBlock.TextProperty, new Binding("DecisionSummary"));
        content.Children.Add(summary);

        var rationale = new TextBlock
        {
            FontSize = 10,
            LineHeight = 15,
            FontStyle = FontStyle.Italic,
            Foreground = new ImmutableSolidColorBrush(0xFF8495A7),
            TextWrapping = TextWrapping.Wrap,
        };
        rationale.Bind(TextBlock.TextProperty, new Binding("Rationale"));
        content.Children.Add(rationale);

        // This box and the evidence box below use padded, rounded, darker backgrounds so they read
        // as separate panels inside the card.
        var changeBox = new Border
        {
            Padding = new Thickness(9),
            Background = new ImmutableSolidColorBrush(0xFF0D171D),
            CornerRadius = new CornerRadius(9),
        };
        content.Children.Add(changeBox);

        var changePanel = new StackPanel { Spacing = 4 };
        changeBox.Child = changePanel;

        var changeLabel = new TextBlock
        {
            FontSize = 9,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFF7F91A4),
        };
        changeLabel.Bind(TextBlock.TextProperty, new Binding("ActionTitle"));
        changePanel.Children.Add(changeLabel);

        var change = new TextBlock
        {
            FontSize = 10,
            LineHeight = 15,
            Foreground = new ImmutableSolidColorBrush(0xFF9CACBD),
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 92,
        };
        change.Bind(TextBlock.TextProperty, new Binding("ActionDescription"));
        changePanel.Children.Add(change);

        var impactBox = new Border
        {
            Padding = new Thickness(9),
            Background = new ImmutableSolidColorBrush(0xFF171D2B),
            CornerRadius = new CornerRadius(9),
        };
        content.Children.Add(impactBox);

        var impactPanel = new StackPanel { Spacing = 3 };
        impactBox.Child = impactPanel;

        var impactTitle = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
        };
        impactTitle.Bind(TextBlock.TextProperty, new Binding("EvidenceCount"));
        impactPanel.Children.Add(impactTitle);

        var impactDetail = new TextBlock
        {
            FontSize = 10,
            Foreground = new ImmutableSolidColorBrush(0xFF9AA8BA),
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 50,
        };
        impactDetail.Bind(TextBlock.TextProperty, new Binding("EvidenceSummary"));
        impactPanel.Children.Add(impactDetail);

        var impactNote = new TextBlock
        {
            FontSize = 9,
            Foreground = new ImmutableSolidColorBrush(0xFF9188FF),
            TextWrapping = TextWrapping.Wrap,
        };
        impactNote.Bind(TextBlock.TextProperty, new Binding("ActionPolicy"));
        impactPanel.Children.Add(impactNote);

        var actions = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 7,
        };
        content.Children.Add(actions);

        var stage = new Button { Content = "Stage for approval" };
        Grid.SetColumn(stage, 0);
        stage.Classes.Add("ai");
        // Because the Command is bound, the button's enabled state follows the bound command's
        // CanExecute.
        stage.Bind(Button.CommandProperty, new Binding("StageCommand"));
        actions.Children.Add(stage);

        var dismiss = new Button { Content = "Dismiss" };
        Grid.SetColumn(dismiss, 1);
        dismiss.Classes.Add("ghost");
        dismiss.Bind(Button.CommandProperty, new Binding("DismissCommand"));
        actions.Children.Add(dismiss);

        var source = new TextBlock
        {
            FontSize = 9,
            Foreground = new ImmutableSolidColorBrush(0xFF59687A),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        source.Bind(TextBlock.TextProperty, new Binding("Source"));
        content.Children.Add(source);

        // The card sets no DataContext of its own, so the caller must provide one for any of these
        // bindings to show content.
        return card;
    }
}
