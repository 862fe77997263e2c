/*
 * Builds, in code, a left-aligned clickable row for one file attachment. It shows an icon, the
 * file name and size, and a "Download" label. Clicking anywhere on the row raises
 * DownloadFile_OnClick, and the row's own data item is passed along as its CommandParameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.AspNetCore.SignalR.Client;
using Quorum.Contracts;
using Quorum.Desktop.Services;
using Quorum.Desktop.ViewModels;

namespace Quorum.Desktop.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds the row template for one file of a message; every binding resolves against the row's
    /// DataContext, which is a FileAttachment.
    /// </summary>
    private Control BuildFileDownloadRow()
    {
        var root = new Button
        {
            Margin = new Thickness(0, 0, 0, 5),
            Padding = new Thickness(10, 8, 10, 8),
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        root.Classes.Add("ghost");
        // Click is wired as a routed handler rather than a Command, and it listens for both Direct
        // and Bubble routing.
        root.AddHandler(Button.ClickEvent, DownloadFile_OnClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Binding to "." hands the entire FileAttachment to the handler, not just one of its
        // properties.
        root.Bind(Button.CommandParameterProperty, new Avalonia.Data.Binding("."));

        // The icon and the label take only the width they need (Auto), and the text column gets
        // whatever is left (*).
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 9
        };
        root.Content = grid;

        // The icon gets no Grid.SetColumn call, so it stays in the default column 0.
        var icon = new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.Parse("#FF20283A")),
            Child = new TextBlock
            {
                Text = "↧",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 15,
                Foreground = new SolidColorBrush(Color.Parse("#FFA99FFF"))
            }
        };

        var text = new StackPanel();
        Grid.SetColumn(text, 1);
        text.VerticalAlignment = VerticalAlignment.Center;
        // MaxWidth together with CharacterEllipsis cuts a long file name short with an ellipsis
        // instead of widening the row.
        text.Children.Add(new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            MaxWidth = 360,
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Avalonia.Data.Binding(nameof(FileAttachment.FileName))
        });
        text.Children.Add(new TextBlock
        {
            FontSize = 9,
            Foreground = new SolidColorBrush(Color.Parse("#FF78879B")),
            [!TextBlock.TextProperty] = new Avalonia.Data.Binding(nameof(FileAttachment.Size))
        });

        var downloadText = new TextBlock
        {
            Text = "Download",
            FontSize = 9,
            Foreground = new SolidColorBrush(Color.Parse("#FFA99FFF")),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(downloadText, 2);

        // Each child's position comes from its Grid.Column, not from the order in which it is
        // added.
        grid.Children.Add(icon);
        grid.Children.Add(text);
        grid.Children.Add(downloadText);
        return root;
    }
}
