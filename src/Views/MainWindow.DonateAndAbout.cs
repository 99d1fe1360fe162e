/*
 * Builds the main window's non-editing panes and their navigation: footer navigation rows, a
 * donation pane made of payment cards, and an about pane with product details and action buttons.
 * The parts share window state: navigation clicks set _activePane and then call RefreshFullUi, and
 * the footer rows' hover handlers read _activePane so they never restyle the row for the pane that
 * is showing. Both pane builders return ScrollViewers that start collapsed, so the caller must
 * make them visible. Web links and the folder button start external processes through the shell
 * and ignore any failure. Building the about pane also stores its configuration-path TextBlock in
 * _aboutDataFolderPathText.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WinBins.Interop;
using WinBins.Models;
using WinBins.Services;

namespace WinBins.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds one clickable footer row for a target pane and returns it, with its accent pill
        /// handed back through pillBorder so the caller can show the pill when that pane is active.
        /// This method only sets the pill to Hidden and the row to Transparent; any selected look
        /// must be applied elsewhere.
        /// </summary>
        private Border CreateFooterNavRow(string glyph, Brush iconBrush, string labelText, WorkspacePane targetPane, out Border pillBorder)
        {
            // Transparent rather than a null Background makes the whole row, padding included,
            // respond to the mouse, because WPF does not hit-test a null background.
            var row = new Border
            {
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(0, 7, 10, 7),
                Margin = new Thickness(0, 0, 0, 2),
                Cursor = Cursors.Hand
            };

            // A fixed 10 px column holds the pill, the icon column sizes to its content, and the
            // star column gives the label all remaining width.
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) }); // pill area
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });    // icon
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // label

            // Left rounded-rect active pill.
            pillBorder = new Border
            {
                Width = 3,
                Height = 16,
                CornerRadius = new CornerRadius(1.5),
                Background = FluentTheme.AccentBrush,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Hidden
            };
            // The pill starts Hidden rather than Collapsed, so it keeps its place in the layout.
            // Showing it later does not shift the icon or the label.
            Grid.SetColumn(pillBorder, 0);
            grid.Children.Add(pillBorder);

            // CreateFluentIcon returns a plain UIElement, which has no Margin property. The margin
            // is therefore set through FrameworkElement.MarginProperty with SetValue.
            UIElement icon = FluentTheme.CreateFluentIcon(glyph, 14.5, iconBrush);
            icon.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 11, 0));
            Grid.SetColumn(icon, 1);
            grid.Children.Add(icon);

            TextBlock label = new TextBlock
            {
                Text = labelText,
                FontSize = 13,
                Foreground = FluentTheme.TextPrimary,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(label, 2);
            grid.Children.Add(label);
            row.Child = grid;

            // Hover tinting is skipped for the row whose pane is active, so that row keeps the
            // background the refresh gave it. For example, with _activePane equal to targetPane,
            // entering and leaving the row leaves its background unchanged.
            row.MouseEnter += (_, __) =>
            {
                if (_activePane != targetPane)
                    row.Background = FluentTheme.SubtleHoverBg;
            };
            // Resetting to Transparent, not null, keeps the row hit-testable after the pointer
            // leaves.
            row.MouseLeave += (_, __) =>
            {
                if (_activePane != targetPane)
                    row.Background = Brushes.Transparent;
            };
            // Clicking drops any item being edited, switches the pane and rebuilds the UI.
            // Clicking the row that is already active still clears _editingItemId and refreshes.
            row.MouseLeftButtonUp += (_, __) =>
            {
                _editingItemId = null;
                _activePane = targetPane;
                RefreshFullUi();
            };
            return row;
        }

        /// <summary>
        /// Builds the donation pane, collapsed until navigation shows it. With horizontal scrolling
        /// disabled, the content gets a finite width, which the wrapping intro paragraph needs;
        /// with horizontal scrolling enabled it would measure on one endless line.
        /// </summary>
        private ScrollViewer BuildDonateView()
        {
            ScrollViewer scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Visibility = Visibility.Collapsed
            };

            StackPanel content = new StackPanel { Margin = new Thickness(32, 26, 32, 24) };

            // The title's bottom margin of 6 is smaller than the intro's margin of 20, so heading
            // and intro read as one block above the cards.
            content.Children.Add(new TextBlock
            {
                Text = "Donate",
                FontFamily = FluentTheme.DisplayFont,
                FontSize = 22,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6)
            });

            content.Children.Add(new TextBlock
            {
                Text = "Bins is free to use. If it helps keep your Windows 11 taskbar organized, consider supporting Jordan Ellis's development with a tip.",
                FontSize = 13,
                Foreground = FluentTheme.TextSecondary,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 20)
            });

            // Cash App
            content.Children.Add(CreatePaymentMethodCard(
                "$",
                "#00D632",
                "#1E00D632",
                "#4500D632",
                "Cash App",
                "$examplehandle",
                "https://cash.app/$examplehandle",
                true));

            // Venmo
            content.Children.Add(CreatePaymentMethodCard(
                "V",
                "#38A8FF",
                "#1E008CFF",
                "#45008CFF",
                "Venmo",
                "@examplehandle",
                "https://venmo.com/u/examplehandle",
                true));

            // The StackPanel becomes the scroller's single child, so cards stack vertically and
            // the pane scrolls once they exceed the available height.
            scroll.Content = content;
            return scroll;
        }

        /// <summary>
        /// Builds one payment card in three columns: a badge that sizes to its content, service
        /// details that stretch, and a copy button plus an open button that size to their content.
        /// The hex strings are turned into brushes through BrushFromHex, and isPrimaryAction only
        /// changes how the open button is styled.
        /// </summary>
        private Border CreatePaymentMethodCard(string badgeSymbol, string badgeFgHex, string badgeBgHex, string badgeBorderHex, string serviceName, string handle, string webUrl, bool isPrimaryAction)
        {
            var card = new Border
            {
                Background = FluentTheme.CardBg,
                BorderBrush = FluentTheme.CardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(0, 0, 0, 8)
            };

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Badge icon
            Border badge = new Border
            {
                Width = 38,
                Height = 38,
                CornerRadius = new CornerRadius(8),
                Background = FluentTheme.BrushFromHex(badgeBgHex),
                BorderBrush = FluentTheme.BrushFromHex(badgeBorderHex),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The badge symbol is centred on both axes inside the fixed 38 × 38 border, so
            // single-character symbols of different widths stay centred.
            badge.Child = new TextBlock
            {
                Text = badgeSymbol,
                FontFamily = FluentTheme.DisplayFont,
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Foreground = FluentTheme.BrushFromHex(badgeFgHex),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(badge, 0);
            grid.Children.Add(badge);

            // Service details
            StackPanel infoStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            infoStack.Children.Add(new TextBlock
            {
                Text = serviceName,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = FluentTheme.TextPrimary
            });
            // The right margin of 16 on the handle keeps a long handle from running into the
            // buttons column.
            infoStack.Children.Add(new TextBlock
            {
                Text = handle,
                FontSize = 13,
                Foreground = FluentTheme.AccentBrush,
                Margin = new Thickness(0, 2, 16, 0)
            });
            Grid.SetColumn(infoStack, 1);
            grid.Children.Add(infoStack);

            // Actions panel
            StackPanel buttonsPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // Copy Handle Button
            Button copyBtn = FluentTheme.CreateButton("Copy", false, false, false, new Thickness(11, 6, 12, 6), "\uE8C8", false);
            copyBtn.Margin = new Thickness(0, 0, 8, 0);
            copyBtn.ToolTip = "Copy " + handle + " to clipboard";
            // Copies the handle and then briefly swaps the button's content to success feedback.
            // The swap happens only when the content is a StackPanel whose first two children are
            // TextBlocks. With any other content the text is still copied, but nothing visible
            // changes.
            copyBtn.Click += (_, __) =>
            {
                try
                {
                    // If Clipboard.SetText throws, for example while another process holds the
                    // clipboard, the catch below swallows the error and the button shows no
                    // feedback.
                    Clipboard.SetText(handle);
                    var originalContent = copyBtn.Content as StackPanel;
                    if (originalContent != null && originalContent.Children.Count >= 2)
                    {
                        var glyphTb = originalContent.Children[0] as TextBlock;
                        var labelTb = originalContent.Children[1] as TextBlock;
                        if (glyphTb != null && labelTb != null)
                        {
                            glyphTb.Text = "\uE73E"; // Fluent Segoe Fluent checkmark
                            glyphTb.Foreground = FluentTheme.SuccessBrush;
                            labelTb.Text = "Copied";

                            // Each click starts its own timer, which stops itself on its first
                            // tick after 1600 ms and restores the copy glyph, the TextPrimary
                            // foreground and the "Copy" label. With several quick clicks, the
                            // earliest timer decides when the original look returns.
                            DispatcherTimer resetTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1600) };
                            resetTimer.Tick += (ts, te) =>
                            {
                                resetTimer.Stop();
                                glyphTb.Text = "\uE8C8";
                                glyphTb.Foreground = FluentTheme.TextPrimary;
                                labelTb.Text = "Copy";
                            };
                            resetTimer.Start();
                        }
                    }
                }
                catch { }
            };
            buttonsPanel.Children.Add(copyBtn);

            // Open Website Button
            Button openBtn = FluentTheme.CreateButton("Open " + serviceName, isPrimaryAction, false, false, new Thickness(12, 6, 13, 6), "\uE8A7", false);
            // The tooltip shows the full URL the button will open.
            openBtn.ToolTip = webUrl;
            // Opening the URL goes through OpenExternalUrl, so a blank URL or a launch failure
            // leaves the click with no effect.
            openBtn.Click += (_, __) => OpenExternalUrl(webUrl);
            buttonsPanel.Children.Add(openBtn);

            Grid.SetColumn(buttonsPanel, 2);
            grid.Children.Add(buttonsPanel);

            card.Child = grid;
            return card;
        }

        /// <summary>
        /// Builds the about pane, collapsed at first. A hero card holds the mosaic icon, the name
        /// and version badge, the description, and the update and donate buttons. Below it, a
        /// details card holds four rows separated by one-pixel dividers.
        /// </summary>
        private ScrollViewer BuildAboutView()
        {
            ScrollViewer scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Visibility = Visibility.Collapsed
            };

            StackPanel content = new StackPanel { Margin = new Thickness(32, 26, 32, 24) };

            content.Children.Add(new TextBlock
            {
                Text = "About Bins",
                FontFamily = FluentTheme.DisplayFont,
                FontSize = 22,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 18)
            });

            // Card padding and corner radius match the payment cards, so both panes look alike.
            Border heroCard = new Border
            {
                Background = FluentTheme.CardBg,
                BorderBrush = FluentTheme.CardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(18, 16, 18, 16),
                Margin = new Thickness(0, 0, 0, 10)
            };
            Grid heroGrid = new Grid();
            heroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            heroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            heroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Border heroIconContainer = new Border
            {
                Width = 48,
                Height = 48,
                Background = FluentTheme.BrushFromHex("#14FFFFFF"),
                BorderBrush = FluentTheme.SurfaceStroke,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(7),
                Margin = new Thickness(0, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The GDI+ bitmap from CreateGroupMosaicBitmap is converted to a WPF image source, and
            // the using block disposes the bitmap when the block ends.
            using (System.Drawing.Bitmap mosaicBitmap = Win32Interop.CreateGroupMosaicBitmap(null, false, null))
            {
                Image mosaicImg = new Image
                {
                    Source = IconService.ConvertBitmapToBitmapSource(mosaicBitmap)
                };
                // The icon box is 48 px wide with a 1 px border and 7 px padding on each side,
                // which leaves a 32 px square. The image is fitted into that square whatever its
                // pixel size, so high-quality scaling smooths the resize.
                RenderOptions.SetBitmapScalingMode(mosaicImg, BitmapScalingMode.HighQuality);
                heroIconContainer.Child = mosaicImg;
            }
            Grid.SetColumn(heroIconContainer, 0);
            heroGrid.Children.Add(heroIconContainer);

            StackPanel heroTextStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            StackPanel nameVersionStacked = new StackPanel { Orientation = Orientation.Horizontal };
            nameVersionStacked.Children.Add(new TextBlock
            {
                Text = "Bins for Windows 11",
                FontFamily = FluentTheme.DisplayFont,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = FluentTheme.TextPrimary,
                VerticalAlignment = VerticalAlignment.Center
            });
            // The version text comes from AppVersion.Display and sits in a small pill 10 px to the
            // right of the product name.
            Border versionBadge = new Border
            {
                Background = FluentTheme.BrushFromHex("#18FFFFFF"),
                BorderBrush = FluentTheme.SurfaceStroke,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(7, 1, 7, 2),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = AppVersion.Display,
                    FontSize = 11.5,
                    Foreground = FluentTheme.TextSecondary
                }
            };
            nameVersionStacked.Children.Add(versionBadge);
            heroTextStack.Children.Add(nameVersionStacked);

            heroTextStack.Children.Add(new TextBlock
            {
                Text = "Group apps, folders, and shortcuts into clean customizable mosaic icons on the Windows 11 taskbar.",
                FontSize = 12.5,
                Foreground = FluentTheme.TextMuted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 16, 0)
            });

            Grid.SetColumn(heroTextStack, 1);
            heroGrid.Children.Add(heroTextStack);

            // Check updates + Donate buttons on the right of the hero header card.
            StackPanel heroActionsStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The update button is wired to the window's CheckForUpdates_Click handler rather than
            // to a lambda.
            Button updateBtn = FluentTheme.CreateButton("Check for updates", false, false, false, new Thickness(11, 6, 12, 6), "\uE72C", false);
            updateBtn.Margin = new Thickness(0, 0, 8, 0);
            updateBtn.Click += CheckForUpdates_Click;
            heroActionsStack.Children.Add(updateBtn);

            Button donateHeroBtn = FluentTheme.CreateButton("Donate", false, false, false, new Thickness(12, 6, 13, 6), "\uEB51", false);
            // Unlike the footer rows, this button switches to the donation pane without clearing
            // _editingItemId.
            donateHeroBtn.Click += (_, __) =>
            {
                _activePane = WorkspacePane.Donate;
                RefreshFullUi();
            };
            heroActionsStack.Children.Add(donateHeroBtn);

            Grid.SetColumn(heroActionsStack, 2);
            heroGrid.Children.Add(heroActionsStack);

            heroCard.Child = heroGrid;
            content.Children.Add(heroCard);

            // Author / Product details table card.
            Border detailsCard = new Border
            {
                Background = FluentTheme.CardBg,
                BorderBrush = FluentTheme.CardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6)
            };
            StackPanel detailsStack = new StackPanel();
            // Only the first row passes false for showTopDivider, because the card's own border
            // already frames its top edge. Every later row draws a divider above itself.
            detailsStack.Children.Add(CreateAboutDetailRow("Author", "Jordan Ellis", false));
            detailsStack.Children.Add(CreateAboutWebsiteRow());
            detailsStack.Children.Add(CreateAboutDetailRow("Architecture", "Windows 11 x64  •  WPF & Win32 Shell / DWM Interop", true));
            detailsStack.Children.Add(CreateAboutDataFolderRow());
            detailsCard.Child = detailsStack;
            content.Children.Add(detailsCard);

            scroll.Content = content;
            return scroll;
        }

        /// <summary>
        /// Builds the website row, which always starts with a divider. Its 140 px label column
        /// matches the other detail rows so the labels line up. Clicking the link text and clicking
        /// the button both open the same address.
        /// </summary>
        private UIElement CreateAboutWebsiteRow()
        {
            StackPanel container = new StackPanel
            {
                Children = { new Border { Height = 1, Background = FluentTheme.DividerBrush } }
            };

            Grid grid = new Grid { Margin = new Thickness(18, 10, 18, 10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock label = new TextBlock
            {
                Text = "Website",
                FontSize = 13,
                Foreground = FluentTheme.TextMuted,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);

            // Character-ellipsis trimming cuts the link text short when the window is narrow,
            // instead of letting it push into the button column.
            TextBlock valueUrlLink = new TextBlock
            {
                Text = "https://app.bins-home.example/bins",
                FontSize = 12.5,
                Foreground = FluentTheme.AccentBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 12, 0),
                Cursor = Cursors.Hand
            };
            valueUrlLink.MouseLeftButtonUp += (_, __) => OpenExternalUrl("https://app.bins-home.example/bins");
            Grid.SetColumn(valueUrlLink, 1);
            grid.Children.Add(valueUrlLink);

            Button visitWebBtn = FluentTheme.CreateButton("Open website", false, false, false, new Thickness(10, 5, 11, 5), "\uE8A7", false);
            visitWebBtn.Click += (_, __) => OpenExternalUrl("https://app.bins-home.example/bins");
            Grid.SetColumn(visitWebBtn, 2);
            grid.Children.Add(visitWebBtn);

            container.Children.Add(grid);
            return container;
        }

        /// <summary>
        /// Builds a two-column label and value row. The top divider appears only when
        /// showTopDivider is true, and the value wraps because this row has no third column
        /// limiting it.
        /// </summary>
        private UIElement CreateAboutDetailRow(string label, string value, bool showTopDivider)
        {
            StackPanel container = new StackPanel();
            if (showTopDivider)
                container.Children.Add(new Border { Height = 1, Background = FluentTheme.DividerBrush });

            Grid grid = new Grid { Margin = new Thickness(18, 12, 18, 12) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            TextBlock labelTxt = new TextBlock { Text = label, FontSize = 13, Foreground = FluentTheme.TextMuted, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(labelTxt, 0);
            grid.Children.Add(labelTxt);

            TextBlock valueTxt = new TextBlock { Text = value, FontSize = 13, Foreground = FluentTheme.TextPrimary, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(valueTxt, 1);
            grid.Children.Add(valueTxt);

            container.Children.Add(grid);
            return container;
        }

        /// <summary>
        /// Builds the configuration-folder row, which shows _configService.AppDataFolder and has a
        /// button to open that folder in Explorer.
        /// </summary>
        private UIElement CreateAboutDataFolderRow()
        {
            StackPanel container = new StackPanel
            {
                Children =
                {
                    new Border { Height = 1, Background = FluentTheme.DividerBrush }
                }
            };

            Grid grid = new Grid { Margin = new Thickness(18, 10, 18, 10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock label = new TextBlock
            {
                Text = "Configuration folder",
                FontSize = 13,
                Foreground = FluentTheme.TextMuted,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);

            // Each build of the about pane replaces the TextBlock kept in _aboutDataFolderPathText
            // with a new one. It holds the folder path as read at build time.
            _aboutDataFolderPathText = new TextBlock
            {
                Text = _configService.AppDataFolder,
                FontSize = 12.5,
                Foreground = FluentTheme.TextSecondary,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 12, 0)
            };
            Grid.SetColumn(_aboutDataFolderPathText, 1);
            grid.Children.Add(_aboutDataFolderPathText);

            Button openDirBtn = FluentTheme.CreateButton("Open folder", false, false, false, new Thickness(10, 5, 11, 5), "\uE8B7", false);
            openDirBtn.Click += (_, __) =>
            {
                try
                {
                    // The path is wrapped in quotes so that Explorer receives one argument even
                    // when the folder path contains spaces. Any failure to start the process is
                    // swallowed, and the click does nothing.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = "\"" + _configService.AppDataFolder + "\"",
                        UseShellExecute = true
                    });
                }
                catch { }
            };
            Grid.SetColumn(openDirBtn, 2);
            grid.Children.Add(openDirBtn);

            container.Children.Add(grid);
            return container;
        }

        /// <summary>
        /// Opens a URL with the system's default handler. UseShellExecute must be true here,
        /// because starting a URL as if it were an executable file fails. Null or whitespace input
        /// returns at once, and any exception from Process.Start is swallowed.
        /// </summary>
        private static void OpenExternalUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch { }
        }
    }
}
