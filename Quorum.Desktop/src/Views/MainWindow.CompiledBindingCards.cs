/*
 * Builds two pieces of UI in code: a bordered card and a single-line title, each with text bound
 * through compiled bindings. PathOf turns each property from XamlIlHelpers into a one-step binding
 * path that reads it with an INotifyPropertyChanged accessor. Each builder passes its
 * serviceProvider to ProvideValue so the bindings can resolve their source.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CompiledAvaloniaXaml;

namespace Quorum.Desktop.Views;

public sealed partial class MainWindow : Window
{
    private partial class CardBuilders
    {
        public static object BuildBadgedCard(IServiceProvider serviceProvider)
        {
            var card = new Border
            {
                Margin = new Avalonia.Thickness(0, 0, 0, 8)
            };
            // Adding the "card" style class lets styles that select on that class apply to this
            // border.
            card.Classes.Add("card");

            var stack = new StackPanel { Spacing = 5 };
            card.Child = stack;

            var header = new Grid();
            // The star column takes whatever width the Auto badge column leaves, so a long title
            // wraps instead of pushing the badge out.
            header.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            };
            stack.Children.Add(header);

            var title = new TextBlock();
            header.Children.Add(title);
            Grid.SetColumn(title, 0);
            // The binding is created through ProvideValue with the caller's serviceProvider;
            // without it the binding would have no context to resolve its source from.
            title.Bind(TextBlock.TextProperty, new CompiledBindingExtension(PathOf(XamlIlHelpers.cdn())).ProvideValue(serviceProvider));
            title.FontSize = 12;
            title.FontWeight = FontWeight.SemiBold;
            title.TextWrapping = TextWrapping.Wrap;

            var badge = new Border();
            header.Children.Add(badge);
            Grid.SetColumn(badge, 1);
            badge.Padding = new Avalonia.Thickness(6, 2, 6, 2);
            badge.Background = new ImmutableSolidColorBrush(0xFF152A21);
            badge.CornerRadius = new Avalonia.CornerRadius(7, 7, 7, 7);
            badge.Margin = new Avalonia.Thickness(8, 0, 0, 0);

            var badgeText = new TextBlock();
            badge.Child = badgeText;
            badgeText.Bind(TextBlock.TextProperty, new CompiledBindingExtension(PathOf(XamlIlHelpers.cdp())).ProvideValue(serviceProvider));
            badgeText.FontSize = 8;
            // Binding to the resource observable lets the foreground follow a later change to
            // "SuccessBrush", which is looked up from badgeText's position in the tree.
            badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("SuccessBrush"));

            var body = new TextBlock();
            stack.Children.Add(body);
            body.Bind(TextBlock.TextProperty, new CompiledBindingExtension(PathOf(XamlIlHelpers.cdr())).ProvideValue(serviceProvider));
            body.FontSize = 11;
            body.LineHeight = 16;
            body.Foreground = new ImmutableSolidColorBrush(0xFFAEB9C9);
            body.TextWrapping = TextWrapping.Wrap;
            // With a 16 line height, four lines take 64, which fits under 68; a fifth would need
            // 80, so it does not fully fit.
            body.MaxHeight = 68;

            var footnote = new TextBlock();
            stack.Children.Add(footnote);
            footnote.Bind(TextBlock.TextProperty, new CompiledBindingExtension(PathOf(XamlIlHelpers.cdt())).ProvideValue(serviceProvider));
            footnote.FontSize = 9;
            footnote.Foreground = new ImmutableSolidColorBrush(0xFF66758A);
            footnote.TextWrapping = TextWrapping.Wrap;

            return card;
        }

        public static object BuildCompactTitle(IServiceProvider serviceProvider)
        {
            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new CompiledBindingExtension(PathOf(XamlIlHelpers.cdn())).ProvideValue(serviceProvider));
            // Trimming with an ellipsis keeps this title to the width it is given rather than
            // wrapping like the card title.
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            return title;
        }

        /// <summary>
        /// The path has exactly one property step, so a change raised for that property refreshes
        /// any target bound with it.
        /// </summary>
        private static CompiledBindingPath PathOf(IPropertyInfo property)
        {
            return new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
        }
    }
}
