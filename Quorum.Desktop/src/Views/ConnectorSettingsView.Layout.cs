/*
 * Builds the connector settings overlay entirely in code: a dimmed backdrop holds a fixed-width
 * dialog whose three-row grid stacks the header, the body and a wrapping status line. The body
 * pairs a list of configured accounts with a scrolling card that holds the workplace connection,
 * its authority settings and the generic SMTP/CalDAV connector form. Every value, visibility flag
 * and command comes from string-path bindings against the inherited DataContext, so the view keeps
 * no state of its own. Small static factories create fresh controls on each call and place them in
 * grid cells, so repeated sections never share control instances.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Quorum.Desktop.ViewModels;
namespace Quorum.Desktop.Views;
public sealed partial class ConnectorSettingsView : UserControl
{
    /// <summary>
    /// Builds the overlay's visual tree in code instead of loading markup. Every string binding
    /// resolves against the inherited DataContext, so the view model must expose each named
    /// property. A misspelled path is not caught at compile time; the binding simply stays empty.
    /// The outer border is bound to IsConnectorSettingsOpen, so the dim backdrop and the dialog show and
    /// hide together. Alpha 0xD9 (217 of 255) makes the backdrop about 85% opaque.
    /// </summary>
    private void InitializeComponent()
    {
        Content = new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("IsConnectorSettingsOpen"),
            Background = Brush(0xD9080B11),
            Padding = new Thickness(32),
            Child = new Border
            {
                Width = 980,
                MaxHeight = 800,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(24),
                Background = Brush(0xFF101620),
                BorderBrush = Brush(0xFF303C50),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(18),
                Child = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                    RowSpacing = 18,
                    Children =
                    {
                        BuildHeader(),
                        BuildBody(),
                        Cell(new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("ConnectorSettingsStatus"),
                            Foreground = Brush(0xFFD6B36D),
                            FontSize = 10,
                            TextWrapping = TextWrapping.Wrap
                        }, 2, 0)
                    }
                }
            }
        };
    }

    /// <summary>
    /// Header row with the title text on the left and the close button in an auto-sized column on
    /// the right. The close button is bound to CloseConnectorSettingsCommand.
    /// </summary>
    private static Grid BuildHeader() => Cell(new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        Children =
        {
            new StackPanel
            {
                // The title stack gets no Grid position, so it defaults to row 0, column 0. That
                // is the star column, so it takes all the width the auto-sized close button leaves
                // over.
                Spacing = 4,
                Children =
                {
                    new TextBlock { Text = "WORK ACCOUNTS", Classes = { "eyebrow" }, Foreground = Brush(0xFF61D7C7) },
                    new TextBlock { Text = "Your office services, connected once", FontSize = 22, FontWeight = FontWeight.SemiBold },
                    new TextBlock
                    {
                        Text = "Quorum keeps provider credentials on the server. Every AI action records the selected account and remains governed by its authority policy.",
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedBrush"),
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            },
            Cell(new Button
            {
                Classes = { "icon", "ghost" },
                [!Button.CommandProperty] = new Binding("CloseConnectorSettingsCommand"),
                Content = "✕"
            }, 0, 1)
        }
    }, 0, 0);

    /// <summary>
    /// The body sits in the middle star row, so it gets whatever height remains under the dialog's
    /// MaxHeight of 800 once the header and status rows are measured. Horizontally, the dialog's
    /// 980 width minus 2 for the border and 48 for the padding leaves 930. Subtracting the fixed
    /// 360 list column and the 20 spacing gives the settings card 550. The card's ScrollViewer lets
    /// its long form scroll inside that bounded height instead of pushing the dialog taller.
    /// </summary>
    private Grid BuildBody() => Cell(new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("360,*"),
        ColumnSpacing = 20,
        Children =
        {
            BuildAccountList(),
            Cell(new Border
            {
                Classes = { "card" },
                Padding = new Thickness(16),
                Child = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = new StackPanel
                    {
                        Spacing = 10,
                        Children =
                        {
                            new TextBlock { Text = "ZOHO WORKPLACE", Classes = { "eyebrow" }, Foreground = Brush(0xFF61D7C7) },
                            new TextBlock
                            {
                                Text = "One connection gives Quorum server-side access to your Mail, Calendar, Tasks, Notes, and Contacts.",
                                FontSize = 11,
                                Foreground = Brush(0xFFAEB9CA),
                                TextWrapping = TextWrapping.Wrap
                            },
                            BuildWorkAuthority(),
                            new Button
                            {
                                Classes = { "primary" },
                                [!Button.CommandProperty] = new Binding("ConnectZohoCommand"),
                                [!ContentControl.ContentProperty] = new Binding("ConnectWorkplaceButtonText"),
                                [!InputElement.IsEnabledProperty] = new Binding("!IsConnectingZoho"),
                                HorizontalAlignment = HorizontalAlignment.Left
                            },
                            new TextBlock
                            {
                                Text = "You authorize Zoho in your browser. Quorum never sends the provider token to the desktop client.",
                                FontSize = 9,
                                Foreground = Brush(0xFF738198),
                                TextWrapping = TextWrapping.Wrap
                            },
                            BuildGenericConnector()
                        }
                    }
                }
            }, 0, 1)
        }
    }, 1, 0);

    /// <summary>
    /// The account list card fills the body's fixed left column. Its inner grid puts the heading in
    /// an auto row and the ScrollViewer in a star row, which gives the scroller a bounded height so
    /// it can scroll. Work accounts and advanced connectors share one scrolling stack, each with an
    /// empty-state message followed by an ItemsControl. Each FuncDataTemplate only matches items of
    /// its declared view model type and builds a new control tree for every matching item.
    /// </summary>
    private Border BuildAccountList() => Cell(new Border
    {
        Classes = { "card" },
        Padding = new Thickness(13),
        Child = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 10,
            Children =
            {
                new TextBlock { Text = "CONFIGURED ACCOUNTS", Classes = { "eyebrow" } },
                Cell(new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = new StackPanel
                    {
                        Spacing = 9,
                        Children =
                        {
                            new TextBlock
                            {
                                // The leading "!" negates the bound boolean, so this message shows
                                // exactly when HasWorkAccounts is false. The ItemsControl below
                                // stays visible either way and simply renders nothing for an empty
                                // collection.
                                [!Visual.IsVisibleProperty] = new Binding("!HasWorkAccounts"),
                                Text = "No work accounts connected yet.",
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedBrush"),
                                FontSize = 11
                            },
                            new ItemsControl
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("WorkAccounts"),
                                ItemTemplate = new FuncDataTemplate<WorkAccountItemViewModel>((_, _) => BuildWorkAccountTemplate())
                            },
                            new TextBlock
                            {
                                Text = "ADVANCED CONNECTORS",
                                Classes = { "eyebrow" },
                                Margin = new Thickness(0, 8, 0, 0)
                            },
                            new TextBlock
                            {
                                [!Visual.IsVisibleProperty] = new Binding("!HasConnectorAccounts"),
                                Text = "No SMTP or CalDAV connectors.",
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedBrush"),
                                FontSize = 11
                            },
                            new ItemsControl
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("ConnectorAccounts"),
                                ItemTemplate = new FuncDataTemplate<ConnectorAccountItemViewModel>((_, _) => BuildConnectorAccountTemplate())
                            }
                        }
                    }
                }, 1, 0)
            }
        }
    }, 0, 0);

    /// <summary>
    /// This section holds the workplace account's authority settings: six per-tool authority
    /// pickers in a three-by-two grid, the bulk threshold and maximum-recipient limits, and two
    /// comma-separated domain lists. The Save button appears only while CanSaveWorkAuthority is
    /// true. Any parsing of the numeric and domain text happens behind the bound properties, not in
    /// this view.
    /// </summary>
    private static StackPanel BuildWorkAuthority() => new StackPanel
    {
        Spacing = 4,
        Children =
        {
            new TextBlock { Text = "PER-TOOL AI AUTHORITY", Classes = { "eyebrow" } },
            AuthorityGrid(
                ("Read mail", "WorkReadMailAuthority"),
                ("Send internal mail", "WorkInternalMailAuthority"),
                ("Send external mail", "WorkExternalMailAuthority"),
                ("Send bulk mail", "WorkBulkMailAuthority"),
                ("Calendar changes", "WorkCalendarAuthority"),
                ("Tasks, notes, contacts", "WorkOtherChangesAuthority")),
            LimitsGrid("WorkBulkRecipientThreshold", "WorkMaximumRecipients"),
            new TextBox
            {
                [!TextBox.TextProperty] = new Binding("WorkInternalDomains"),
                PlaceholderText = "Internal domains, comma-separated"
            },
            new TextBox
            {
                [!TextBox.TextProperty] = new Binding("WorkAllowedRecipientDomains"),
                PlaceholderText = "Automatic recipient domains, comma-separated"
            },
            new TextBlock
            {
                Text = "Destructive and high-risk operations always require approval. Recipient domain and count limits can also downgrade an automatic send to approval.",
                FontSize = 9,
                LineHeight = 14,
                Foreground = Brush(0xFF78869B),
                TextWrapping = TextWrapping.Wrap
            },
            new Button
            {
                [!Visual.IsVisibleProperty] = new Binding("CanSaveWorkAuthority"),
                Classes = { "primary" },
                [!Button.CommandProperty] = new Binding("SaveWorkAccountAuthorityCommand"),
                Content = "Save authority",
                HorizontalAlignment = HorizontalAlignment.Left
            }
        }
    };

    /// <summary>
    /// The generic connector form shows only while ShowAdvancedConnector is true. Inside it, the
    /// personal-owner picker depends on IsPersonalConnectorOwnership and the port/security row
    /// depends on IsSmtpConnector. Authority and account details have separate save commands, so
    /// saving one does not go through the other's button.
    /// </summary>
    private static StackPanel BuildGenericConnector()
    {
        // The password box is built before the returned tree so its column span can be set before
        // it is placed in the initializer. Masking comes entirely from the bound
        // ConnectorPasswordChar. The 40-pixel right padding keeps typed text clear of the toggle
        // button that overlaps the box's right end.
        var passwordBox = new TextBox
        {
            [!TextBox.TextProperty] = new Binding("ConnectorPassword"),
            [!TextBox.PasswordCharProperty] = new Binding("ConnectorPasswordChar"),
            Padding = new Thickness(11, 9, 40, 9)
        };
        // The box spans both columns of the "*,Auto" grid, so it runs underneath the toggle button
        // in column 1. Without the span, the box would stop at the button's left edge and its
        // extra right padding would only waste space.
        Grid.SetColumnSpan(passwordBox, 2);

        // Sections stack with 10-pixel spacing in a fixed order, from identity and provider,
        // through authority, to endpoint, credentials and flags, ending with the account save
        // button.
        return new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("ShowAdvancedConnector"),
            Spacing = 10,
            Children =
            {
                new Border
                {
                    // A one-pixel-high border acts as a horizontal divider. Its brush is a dynamic
                    // resource, so it follows changes to the LineBrush resource without rebuilding
                    // the view.
                    Height = 1,
                    [!Border.BackgroundProperty] = new DynamicResourceExtension("LineBrush"),
                    Margin = new Thickness(0, 8, 0, 8)
                },
                new TextBlock { Text = "ADVANCED / GENERIC CONNECTOR", Classes = { "eyebrow" } },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,*"),
                    ColumnSpacing = 10,
                    Children =
                    {
                        Cell(Labeled("Account ID", new TextBox
                        {
                            [!TextBox.TextProperty] = new Binding("ConnectorAccountId"),
                            PlaceholderText = "ai-email"
                        }), 0, 0),
                        Cell(Labeled("Display name", new TextBox
                        {
                            [!TextBox.TextProperty] = new Binding("ConnectorDisplayName"),
                            PlaceholderText = "Quorum AI mailbox"
                        }), 0, 1)
                    }
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,*"),
                    ColumnSpacing = 10,
                    Children =
                    {
                        Cell(Labeled("Provider", new ComboBox
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("ConnectorProviders"),
                            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedConnectorProvider")
                        }), 0, 0),
                        Cell(Labeled("Ownership", new ComboBox
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("ConnectorOwnershipOptions"),
                            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedConnectorOwner")
                        }), 0, 1)
                    }
                },
                new StackPanel
                {
                    [!Visual.IsVisibleProperty] = new Binding("IsPersonalConnectorOwnership"),
                    Spacing = 4,
                    Children =
                    {
                        FieldLabel("Personal account owner"),
                        new ComboBox
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("ConnectorOwnerCandidates"),
                            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedConnectorOwnerUser")
                        }
                    }
                },
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock { Text = "PER-TOOL AI AUTHORITY", Classes = { "eyebrow" } },
                        AuthorityGrid(
                            ("Read mail", "ConnectorReadMailAuthority"),
                            ("Send internal mail", "ConnectorInternalMailAuthority"),
                            ("Send external mail", "ConnectorExternalMailAuthority"),
                            ("Send bulk mail", "ConnectorBulkMailAuthority"),
                            ("Calendar changes", "ConnectorCalendarAuthority"),
                            ("Other changes", "ConnectorOtherChangesAuthority")),
                        LimitsGrid("ConnectorBulkRecipientThreshold", "ConnectorMaximumRecipients"),
                        new TextBox
                        {
                            [!TextBox.TextProperty] = new Binding("ConnectorInternalDomains"),
                            PlaceholderText = "Internal domains, comma-separated"
                        },
                        new TextBlock
                        {
                            Text = "The connector delivery allowlist below is also the automatic-recipient domain limit. Destructive/high-risk operations always require approval.",
                            FontSize = 9,
                            Foreground = Brush(0xFF738198),
                            TextWrapping = TextWrapping.Wrap
                        },
                        new Button
                        {
                            [!Visual.IsVisibleProperty] = new Binding("CanSaveConnectorAuthority"),
                            Classes = { "primary" },
                            [!Button.CommandProperty] = new Binding("SaveConnectorAuthorityCommand"),
                            Content = "Save authority",
                            HorizontalAlignment = HorizontalAlignment.Left
                        }
                    }
                },
                Labeled("Mailbox / organizer address", new TextBox
                {
                    [!TextBox.TextProperty] = new Binding("ConnectorAddress"),
                    PlaceholderText = "ai@mailbox.example"
                }),
                Labeled("SMTP host or CalDAV calendar URL", new TextBox
                {
                    [!TextBox.TextProperty] = new Binding("ConnectorEndpoint"),
                    PlaceholderText = "smtp.example.com or https://calendar.example.com/..."
                }),
                new Grid
                {
                    [!Visual.IsVisibleProperty] = new Binding("IsSmtpConnector"),
                    ColumnDefinitions = new ColumnDefinitions("120,*"),
                    ColumnSpacing = 10,
                    Children =
                    {
                        Cell(Labeled("Port", new TextBox
                        {
                            [!TextBox.TextProperty] = new Binding("ConnectorPort")
                        }), 0, 0),
                        Cell(Labeled("SMTP security", new TextBox
                        {
                            [!TextBox.TextProperty] = new Binding("ConnectorSecurity"),
                            PlaceholderText = "StartTls"
                        }), 0, 1)
                    }
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,*"),
                    ColumnSpacing = 10,
                    Children =
                    {
                        Cell(Labeled("Username", new TextBox
                        {
                            [!TextBox.TextProperty] = new Binding("ConnectorUsername")
                        }), 0, 0),
                        Cell(Labeled("Password / app password", new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                            Children =
                            {
                                passwordBox,
                                Cell(new Button
                                {
                                    Classes = { "icon", "ghost" },
                                    [!Button.CommandProperty] = new Binding("ToggleConnectorPasswordVisibilityCommand"),
                                    Content = "◉"
                                }, 0, 1)
                            }
                        }), 0, 1)
                    }
                },
                Labeled("Allowed recipient domains (comma separated)", new TextBox
                {
                    [!TextBox.TextProperty] = new Binding("ConnectorAllowedDomains")
                }),
                new WrapPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new CheckBox
                        {
                            // Each check box two-way binds IsChecked to a view model flag. The
                            // WrapPanel moves boxes onto a new line when the card is too narrow.
                            // The right margin of 16 on the first two separates them, and the last
                            // box needs none.
                            [!ToggleButton.IsCheckedProperty] = new Binding("ConnectorIsEnabled"),
                            Content = "Enabled",
                            Margin = new Thickness(0, 0, 16, 0)
                        },
                        new CheckBox
                        {
                            [!ToggleButton.IsCheckedProperty] = new Binding("ConnectorIsDefault"),
                            Content = "Default for this owner",
                            Margin = new Thickness(0, 0, 16, 0)
                        },
                        new CheckBox
                        {
                            [!ToggleButton.IsCheckedProperty] = new Binding("ConnectorAllowInsecureHttp"),
                            Content = "Allow HTTP CalDAV"
                        }
                    }
                },
                new Border
                {
                    Padding = new Thickness(10),
                    Background = Brush(0xFF13252A),
                    CornerRadius = new CornerRadius(9),
                    Child = new TextBlock
                    {
                        Text = "AI ownership creates a Quorum service identity. Personal ownership can also delegate approval-bound or automatic authority to Quorum using the AI authority setting above.",
                        Foreground = Brush(0xFF87CFC5),
                        FontSize = 10,
                        TextWrapping = TextWrapping.Wrap
                    }
                },
                new Button
                {
                    Classes = { "primary" },
                    [!Button.CommandProperty] = new Binding("SaveConnectorAccountCommand"),
                    Content = "Save account",
                    HorizontalAlignment = HorizontalAlignment.Left
                }
            }
        };
    }

    /// <summary>
    /// Takes any number of label and binding-path pairs, each becoming a small label above a combo
    /// box. Every combo box draws its items from the same AiAuthorityOptions list, but binds its
    /// selection to its own path, so each tool keeps an independent choice.
    /// </summary>
    private static Grid AuthorityGrid(params (string Label, string SelectedPath)[] choices)
    {
        // Two equal columns and three auto rows hold up to six choices, which is exactly how many
        // each caller passes.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 8,
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            RowSpacing = 6
        };
        // The cell comes from the choice's index: the row is index / 2 and the column is index %
        // 2. For example, index 4 ("Calendar changes") lands in row 2, column 0, and index 5 in
        // row 2, column 1, so choices fill the grid row by row, left then right.
        for (var index = 0; index < choices.Length; index++)
        {
            // A new StackPanel and ComboBox are created for each choice, so no control appears in
            // two places.
            grid.Children.Add(Cell(new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = choices[index].Label, FontSize = 9 },
                    new ComboBox
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("AiAuthorityOptions"),
                        [!SelectingItemsControl.SelectedItemProperty] = new Binding(choices[index].SelectedPath)
                    }
                }
            }, index / 2, index % 2));
        }
        // The returned grid has no position of its own, so it takes the next slot in whatever
        // stack panel the caller adds it to.
        return grid;
    }

    /// <summary>
    /// Places the bulk-threshold and maximum-recipient boxes side by side in equal columns. The
    /// binding paths are parameters, so the workplace and connector sections reuse the same layout
    /// for their own properties. Placeholders are the only labels, so they disappear once the boxes
    /// hold text.
    /// </summary>
    private static Grid LimitsGrid(string bulkThresholdPath, string recipientLimitPath) => new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("*,*"),
        ColumnSpacing = 8,
        Children =
        {
            Cell(new TextBox
            {
                [!TextBox.TextProperty] = new Binding(bulkThresholdPath),
                PlaceholderText = "Bulk threshold"
            }, 0, 0),
            Cell(new TextBox
            {
                [!TextBox.TextProperty] = new Binding(recipientLimitPath),
                PlaceholderText = "Maximum recipients"
            }, 0, 1)
        }
    };

    /// <summary>
    /// Puts the caption above the field with 4-pixel spacing and returns the panel. When a caller
    /// wraps the result in Cell, the grid position applies to this panel, not to the field inside
    /// it.
    /// </summary>
    private static StackPanel Labeled(string label, Control field) => new StackPanel
    {
        Spacing = 4,
        Children = { FieldLabel(label), field }
    };

    /// <summary>
    /// Captions use a fixed small size and a literal brush rather than a theme resource, so they do
    /// not follow resource changes the way MutedBrush text does.
    /// </summary>
    private static TextBlock FieldLabel(string text) => new TextBlock
    {
        Text = text,
        FontSize = 10,
        Foreground = Brush(0xFFAAB4C5)
    };

    /// <summary>
    /// The generic return type hands back the same control with its static type intact. That lets
    /// calls nest inside collection initializers and serve directly as the Grid or Border results
    /// of the builder methods.
    /// </summary>
    private static T Cell<T>(T control, int row, int column) where T : Control
    {
        // Row and column are attached properties stored on the control itself. They only take
        // effect once the control's parent is a Grid, and a parent of any other type ignores them.
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        // No copy is made, so the caller receives the same instance it passed in, now carrying its
        // grid position.
        return control;
    }

    /// <summary>
    /// The value is read as 0xAARRGGBB with alpha in the top byte. For example, 0xFF101620 has
    /// alpha 0xFF and is fully opaque, while the backdrop's 0xD9 prefix lets content behind show
    /// through. Each call creates a new immutable brush instead of sharing one.
    /// </summary>
    private static IBrush Brush(uint argb) => new ImmutableSolidColorBrush(argb);
}
