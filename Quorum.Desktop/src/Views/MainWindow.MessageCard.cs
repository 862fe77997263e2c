/*
 * Builds one chat message card entirely in code and returns its root grid, with no data of its
 * own. Every displayed value, visibility flag and command comes from a string-path Binding
 * resolved against the card's DataContext, so whatever object is placed there must expose all of
 * these names, and a misspelled path still compiles. The grid holds the avatar, the content column
 * and the evidence checkbox. The content column's child order fixes the vertical order of the
 * sections. Most sections are always created and only shown or hidden through bound booleans, so
 * the tree's shape never changes with the message.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Labs.Gif;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Quorum.Contracts;

namespace Quorum.Desktop.Views;

public sealed partial class MainWindow : Window
{
    private partial class CardBuilders
    {
        public static Control BuildMessageCard()
        {
            // Colours are packed as 0xAARRGGBB, so the top byte is alpha; every brush here is
            // immutable and created fresh per card.
            static IBrush Brush(uint color) => new ImmutableSolidColorBrush(color);

            // Shared factory for the small footer buttons. The right and bottom margin of 3 stands
            // in for spacing, so buttons keep a gap when the WrapPanel wraps them onto a new line.
            static Button ActionButton(string content, string commandPath)
            {
                var button = new Button
                {
                    Margin = new Thickness(0, 0, 3, 3),
                    Padding = new Thickness(6, 3),
                    FontSize = 9,
                    Content = content
                };
                button.Classes.Add("ghost");
                // Only the command is bound here; callers add their own visibility binding where a
                // button must hide.
                button.Bind(Button.CommandProperty, new Binding(commandPath));
                return button;
            }

            // Columns are a fixed 42 for the 34-wide avatar (leaving 8 spare), the remaining width
            // for content, and Auto for the evidence checkbox. The bottom margin of 22 separates
            // consecutive cards.
            var root = new Grid
            {
                Margin = new Thickness(0, 0, 0, 22),
                ColumnDefinitions = new ColumnDefinitions("42,*,Auto")
            };

            var avatarText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                Foreground = Brush(0xFFAFC0D8)
            };
            avatarText.Bind(TextBlock.TextProperty, new Binding("Initials"));
            // VerticalAlignment Top keeps the avatar beside the first line instead of centring it
            // against a tall message.
            var avatar = new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(11),
                Background = Brush(0xFF1B2534),
                VerticalAlignment = VerticalAlignment.Top,
                Child = avatarText
            };
            Grid.SetColumn(avatar, 0);
            root.Children.Add(avatar);

            // The right margin of 16 keeps text away from the checkbox column.
            var content = new StackPanel { Margin = new Thickness(10, 0, 16, 0) };
            Grid.SetColumn(content, 1);
            root.Children.Add(content);

            // Static text. Only its visibility varies, so the badge sits above the reply preview
            // when MentionsCurrentUser is true.
            var mentionBadge = new Border
            {
                Margin = new Thickness(0, 0, 0, 6),
                Padding = new Thickness(7, 3),
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = Brush(0xFF2A2450),
                CornerRadius = new CornerRadius(7),
                Child = new TextBlock
                {
                    Text = "MENTIONED YOU",
                    FontSize = 8,
                    FontWeight = FontWeight.Bold,
                    Foreground = Brush(0xFFB8B0FF)
                }
            };
            mentionBadge.Bind(Visual.IsVisibleProperty, new Binding("MentionsCurrentUser"));
            content.Children.Add(mentionBadge);

            // MaxLines 2 with CharacterEllipsis cuts a long quoted reply to two lines ending in an
            // ellipsis.
            var replyPreviewText = new TextBlock
            {
                MaxLines = 2,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontSize = 10,
                Foreground = Brush(0xFF8D9AAF)
            };
            replyPreviewText.Bind(TextBlock.TextProperty, new Binding("ReplyPreview"));
            var replyPreview = new Border
            {
                Margin = new Thickness(0, 0, 0, 6),
                Padding = new Thickness(9, 6),
                Background = Brush(0xFF111824),
                BorderBrush = Brush(0xFF2B3850),
                BorderThickness = new Thickness(2, 0, 0, 0),
                CornerRadius = new CornerRadius(4),
                Child = replyPreviewText
            };
            // Visibility follows HasReply, not whether ReplyPreview is empty, so the two must be
            // kept consistent by the bound object.
            replyPreview.Bind(Visual.IsVisibleProperty, new Binding("HasReply"));
            content.Children.Add(replyPreview);

            // The horizontal header with spacing 8 lays out the author, timestamp and edited label
            // in one row.
            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            content.Children.Add(header);

            var authorText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 13
            };
            authorText.Bind(TextBlock.TextProperty, new Binding("AuthorDisplayName"));
            header.Children.Add(authorText);

            var timestampText = new TextBlock
            {
                Margin = new Thickness(0, 2, 0, 0),
                Foreground = Brush(0xFF667389),
                FontSize = 10
            };
            timestampText.Bind(TextBlock.TextProperty, new Binding("Timestamp"));
            header.Children.Add(timestampText);

            var editedLabelText = new TextBlock
            {
                Margin = new Thickness(0, 2, 0, 0),
                FontSize = 9,
                FontStyle = FontStyle.Italic,
                Foreground = Brush(0xFF667389)
            };
            editedLabelText.Bind(TextBlock.TextProperty, new Binding("EditedLabel"));
            // The edited label is hidden, not emptied, when IsEdited is false, so the
            // header spacing of 8 does not leave a gap.
            editedLabelText.Bind(Visual.IsVisibleProperty, new Binding("IsEdited"));
            header.Children.Add(editedLabelText);

            var bodyText = new TextBlock
            {
                Margin = new Thickness(0, 5, 0, 0),
                FontSize = 14,
                LineHeight = 21,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brush(0xFFC9D2E0)
            };
            bodyText.Bind(TextBlock.TextProperty, new Binding("Body"));
            // ShowBody is a separate flag from IsEditing, IsAction and IsAi, so the bound object
            // decides which of the body, editor, action note and AI card appear together.
            bodyText.Bind(Visual.IsVisibleProperty, new Binding("ShowBody"));
            content.Children.Add(bodyText);

            var editor = new StackPanel
            {
                Margin = new Thickness(0, 6, 0, 0),
                Spacing = 6
            };
            // The whole editor, both the text box and its buttons, appears and disappears as one
            // block through IsEditing.
            editor.Bind(Visual.IsVisibleProperty, new Binding("IsEditing"));
            content.Children.Add(editor);

            // AcceptsReturn lets Enter insert a newline. The box grows with its content from 52 up
            // to a height of 140.
            var editBox = new TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 52,
                MaxHeight = 140
            };
            // TwoWay pushes keystrokes back into EditText, which is what
            // SaveEditCommand reads. CancelEditCommand works against the same property.
            editBox.Bind(TextBox.TextProperty, new Binding("EditText") { Mode = BindingMode.TwoWay });
            editor.Children.Add(editBox);

            var editButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            editor.Children.Add(editButtons);

            // The "primary" and "ghost" classes only select styles defined elsewhere; they carry
            // no behaviour here.
            var saveButton = new Button { Content = "Save" };
            saveButton.Classes.Add("primary");
            saveButton.Bind(Button.CommandProperty, new Binding("SaveEditCommand"));
            editButtons.Children.Add(saveButton);

            var cancelButton = new Button { Content = "Cancel" };
            cancelButton.Classes.Add("ghost");
            cancelButton.Bind(Button.CommandProperty, new Binding("CancelEditCommand"));
            editButtons.Children.Add(cancelButton);

            var actionText = new TextBlock
            {
                Margin = new Thickness(0, 5, 0, 0),
                FontSize = 14,
                FontStyle = FontStyle.Italic,
                LineHeight = 21,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brush(0xFFA99FFF)
            };
            // The action note binds ActionText while the body and AI card bind Body, so a /me
            // message reads as the author's name followed by the text.
            actionText.Bind(TextBlock.TextProperty, new Binding("ActionText"));
            // Shown only when IsAction is true, in italics and a distinct colour.
            actionText.Bind(Visual.IsVisibleProperty, new Binding("IsAction"));
            content.Children.Add(actionText);

            // Reuses the Body path, so an AI message whose ShowBody is also true would show its
            // text twice; visibility of the two is governed by separate flags.
            var aiCardText = new TextBlock
            {
                FontSize = 13,
                LineHeight = 20,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brush(0xFFBDE5DF)
            };
            aiCardText.Bind(TextBlock.TextProperty, new Binding("Body"));
            var aiCard = new Border
            {
                Margin = new Thickness(0, 7, 0, 0),
                Padding = new Thickness(12, 10),
                Background = Brush(0xFF102429),
                BorderBrush = Brush(0xFF25515A),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Child = aiCardText
            };
            aiCard.Bind(Visual.IsVisibleProperty, new Binding("IsAi"));
            content.Children.Add(aiCard);

            // Row 0 takes whatever height the caption row leaves. For example, if the caption
            // measures 24, the image gets 250 minus 24 minus the 2 of top and bottom border.
            var gifGrid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };

            // Uniform scaling keeps the GIF's aspect ratio inside that row, so letterboxing shows
            // the frame's dark background.
            var gifImage = new GifImage { Stretch = Stretch.Uniform };
            gifImage.Bind(GifImage.SourceProperty, new Binding("GifSource"));
            Grid.SetRow(gifImage, 0);
            gifGrid.Children.Add(gifImage);

            // The title takes the remaining width and trims, while the attribution keeps its full
            // Auto width on the right.
            var gifCaptionGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

            var gifTitleText = new TextBlock
            {
                FontSize = 9,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Brush(0xFFC9D2E0)
            };
            gifTitleText.Bind(TextBlock.TextProperty, new Binding("GifTitle"));
            Grid.SetColumn(gifTitleText, 0);
            gifCaptionGrid.Children.Add(gifTitleText);

            var gifAttributionText = new TextBlock
            {
                FontSize = 8,
                FontWeight = FontWeight.Bold,
                Foreground = Brush(0xFFA99FFF)
            };
            gifAttributionText.Bind(TextBlock.TextProperty, new Binding("GifAttribution"));
            Grid.SetColumn(gifAttributionText, 1);
            gifCaptionGrid.Children.Add(gifAttributionText);

            // Unlike the other colours, this background's alpha byte is below full, so the frame
            // background shows faintly through the caption strip.
            var gifCaption = new Border
            {
                Padding = new Thickness(9, 6),
                Background = Brush(0xE610151F),
                Child = gifCaptionGrid
            };
            Grid.SetRow(gifCaption, 1);
            gifGrid.Children.Add(gifCaption);

            // Fixed 380 by 250 regardless of the GIF's size. ClipToBounds keeps the image and
            // caption inside the frame.
            var gifFrame = new Border
            {
                Margin = new Thickness(0, 8, 0, 0),
                Width = 380,
                Height = 250,
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = Brush(0xFF070A0F),
                BorderBrush = Brush(0xFF273244),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                ClipToBounds = true,
                Child = gifGrid
            };
            gifFrame.Bind(Visual.IsVisibleProperty, new Binding("HasGif"));
            // The tooltip repeats GifTitle because the caption trims it with an ellipsis.
            gifFrame.Bind(ToolTip.TipProperty, new Binding("GifTitle"));
            content.Children.Add(gifFrame);

            // Visibility is bound to HasFiles separately from the Files collection, so an empty
            // collection can still leave the margin of 8 visible if HasFiles is true.
            var attachments = new ItemsControl
            {
                Margin = new Thickness(0, 8, 0, 0)
            };
            // No ItemTemplate: each FileAttachment row comes from the window's data template
            // (BuildFileDownloadRow), which needs the window's download handler.
            attachments.Bind(Visual.IsVisibleProperty, new Binding("HasFiles"));
            attachments.Bind(ItemsControl.ItemsSourceProperty, new Binding("Files"));
            content.Children.Add(attachments);

            var reactionSummaryText = new TextBlock
            {
                Margin = new Thickness(0, 7, 0, 0),
                FontSize = 11,
                Foreground = Brush(0xFFB8B0FF)
            };
            // ReactionSummary is shown as a single preformatted string; this card does no counting
            // of its own.
            reactionSummaryText.Bind(Visual.IsVisibleProperty, new Binding("HasReactions"));
            reactionSummaryText.Bind(TextBlock.TextProperty, new Binding("ReactionSummary"));
            content.Children.Add(reactionSummaryText);

            // The WrapPanel lets the Reply, reaction, Edit and Delete controls flow onto a second
            // row when the content column is narrow.
            var actions = new WrapPanel
            {
                Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            content.Children.Add(actions);

            // Reply has no visibility binding, so it is shown on every card, including deleted
            // ones.
            actions.Children.Add(ActionButton("Reply", "ReplyCommand"));

            var reactionPicker = new ReactionPickerView();
            // The leading "!" is Avalonia's binding negation, so the picker is visible exactly
            // when IsDeleted is false.
            reactionPicker.Bind(Visual.IsVisibleProperty, new Binding("!IsDeleted"));
            actions.Children.Add(reactionPicker);

            // Edit and Delete share the CanModify flag, so they always appear and disappear
            // together.
            var editButton = ActionButton("Edit", "BeginEditCommand");
            editButton.Bind(Visual.IsVisibleProperty, new Binding("CanModify"));
            actions.Children.Add(editButton);

            var deleteButton = ActionButton("Delete", "DeleteCommand");
            deleteButton.Bind(Visual.IsVisibleProperty, new Binding("CanModify"));
            // Set after creation, this foreground overrides only this button's text colour to mark
            // Delete as destructive.
            deleteButton.Foreground = Brush(0xFFFF8B9A);
            actions.Children.Add(deleteButton);

            // VerticalAlignment Top pins the checkbox to the card's first line however tall the
            // message grows.
            var evidenceCheckBox = new CheckBox
            {
                VerticalAlignment = VerticalAlignment.Top,
                Content = "Evidence"
            };
            evidenceCheckBox.Classes.Add("evidence");
            // The checkbox is shown only while IsAi is false, so it never appears next to
            // an AI message's card.
            evidenceCheckBox.Bind(Visual.IsVisibleProperty, new Binding("!IsAi"));
            // TwoWay writes each toggle back into IsEvidenceSelected, so selection state lives on
            // the bound object and not in the checkbox.
            evidenceCheckBox.Bind(Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding("IsEvidenceSelected") { Mode = BindingMode.TwoWay });
            Grid.SetColumn(evidenceCheckBox, 2);
            root.Children.Add(evidenceCheckBox);

            // The caller receives only the root. No control references are kept, so later updates
            // reach the card solely through its bindings.
            return root;
        }
    }
}
