/*
 * Shows a borderless, topmost popup that searches the items of every configured bin, including
 * files pulled from live folders, then ranks the matches and opens or focuses the one chosen.
 * Typing raises TextChanged, which calls RebuildResults. That method scores each item, keeps up to
 * 24 matches, and fills _currentEntries and _resultsPanel in the same order. _selectedIndex points
 * into that list; arrow keys and mouse hover move it, and UpdateSelectionHighlight repaints the
 * rows. Enter or a click passes the entry to ExecuteSelectedEntry, which first hides the window
 * (clearing both lists) and then either focuses an existing window or launches the item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using WinBins.Interop;
using WinBins.Models;
using WinBins.Services;

namespace WinBins.Views
{
    /// <summary>
    /// Builds its whole visual tree in code and keeps the window alive between uses; ShowSearch and
    /// HideSearch show and hide it rather than creating and closing it.
    /// </summary>
    public class OmniSearchWindow : Window
    {
        private readonly ConfigService _configService;
        private readonly IconService _iconService;
        private readonly RunningAppsTaskbarManager _runningAppsManager;
        private readonly Action<BinGroup> _onOpenBinEditor;

        private readonly Border _outerBorder;
        private readonly TextBox _searchBox;
        private readonly StackPanel _resultsPanel;
        private readonly ScrollViewer _resultsScroll;
        private readonly TextBlock _emptyStateText;
        /// <summary>
        /// Kept in a field so the exact same delegate can be removed on Closed; the static
        /// ThemeChanged event would otherwise keep holding a handler that captures this window.
        /// </summary>
        private readonly Action _themeChangedHandler;

        /// <summary>
        /// Index into _currentEntries, so it also picks the row in _resultsPanel; each rebuild
        /// resets it to 0, and the arrow keys wrap it within the list.
        /// </summary>
        private int _selectedIndex = 0;
        /// <summary>
        /// Set only while the text is changed in code, so that change does not start a second
        /// rebuild.
        /// </summary>
        private bool _suppressTextChanged = false;
        /// <summary>
        /// Holds the results in the same order as the rows in _resultsPanel; each entry carries its
        /// own row, which lets UpdateSelectionHighlight reach it by index.
        /// </summary>
        private readonly List<SearchEntry> _currentEntries = new List<SearchEntry>();

        public OmniSearchWindow(ConfigService configService, IconService iconService,
            RunningAppsTaskbarManager runningAppsManager, Action<BinGroup> onOpenBinEditor = null)
        {
            _configService = configService;
            _iconService = iconService;
            _runningAppsManager = runningAppsManager;
            _onOpenBinEditor = onOpenBinEditor;

            Title = "Bins Search";
            Width = 560;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.Manual;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.None;
            // With a transparent background and a glass frame of -1, the frame covers the whole
            // client area, so the DWM backdrop shows behind the rounded border.
            AllowsTransparency = false;
            ShowInTaskbar = false;
            Topmost = true;
            Background = Brushes.Transparent;
            Foreground = FluentTheme.TextPrimary;
            FontFamily = FluentTheme.BodyFont;

            FluentTheme.ApplyGlobalResources(Resources);

            WindowChrome.SetWindowChrome(
                this,
                new WindowChrome
                {
                    CaptionHeight = 0,
                    ResizeBorderThickness = new Thickness(0),
                    GlassFrameThickness = new Thickness(-1),
                    CornerRadius = new CornerRadius(0)
                }
            );

            // The native handle does not exist before SourceInitialized, so the backdrop can only
            // be applied from this point on.
            SourceInitialized += (_, __) =>
            {
                var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                ApplyDwmBackdrop(handle);
            };

            // Queued onto this window's dispatcher so the backdrop call runs on the UI thread; the
            // zero-handle check skips windows that have never been shown.
            _themeChangedHandler = () =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                    if (handle != IntPtr.Zero) ApplyDwmBackdrop(handle);
                }));
            };
            FluentTheme.ThemeChanged += _themeChangedHandler;
            Closed += (_, __) => FluentTheme.ThemeChanged -= _themeChangedHandler;

            // Clicking anywhere outside the popup hides it, much as Esc does.
            Deactivated += (_, __) => HideSearch();

            // A preview (tunnelling) handler sees Up, Down, Enter and Esc before the TextBox does,
            // and marking them handled keeps the caret from moving.
            PreviewKeyDown += OnWindowPreviewKeyDown;

            _outerBorder = new Border
            {
                Background = FluentTheme.PopupBg,
                BorderBrush = FluentTheme.SubtleBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10)
            };

            var root = new StackPanel();

            var headerBorder = new Border
            {
                BorderBrush = FluentTheme.DividerBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(16, 12, 16, 12)
            };

            var headerPanel = new DockPanel();

            var searchIconText = new TextBlock
            {
                Text = "\uE721", // Magnifier icon
                FontFamily = FluentTheme.IconFont,
                FontSize = 16,
                Foreground = FluentTheme.AccentBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            DockPanel.SetDock(searchIconText, Dock.Left);
            headerPanel.Children.Add(searchIconText);

            var escPill = new Border
            {
                Background = FluentTheme.CardBg,
                BorderBrush = FluentTheme.CardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                Child = new TextBlock
                {
                    Text = "Esc",
                    FontSize = 11,
                    Foreground = FluentTheme.TextMuted
                }
            };
            DockPanel.SetDock(escPill, Dock.Right);
            headerPanel.Children.Add(escPill);

            var searchGrid = new Grid();

            _searchBox = new TextBox
            {
                FontFamily = FluentTheme.DisplayFont,
                FontSize = 15.5,
                Foreground = FluentTheme.TextPrimary,
                CaretBrush = FluentTheme.AccentBrush,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                VerticalContentAlignment = VerticalAlignment.Center
            };

            var placeholderText = new TextBlock
            {
                Text = "Search apps, folders, websites, and actions across all Bins...",
                FontSize = 14.5,
                Foreground = FluentTheme.TextMuted,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };

            // The placeholder is updated even while rebuilds are suppressed, so clearing the text
            // in code still brings the hint back.
            _searchBox.TextChanged += (_, __) =>
            {
                placeholderText.Visibility = string.IsNullOrEmpty(_searchBox.Text)
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                if (!_suppressTextChanged)
                {
                    RebuildResults(_searchBox.Text);
                }
            };

            // The placeholder is added first so the TextBox draws on top of it; because the
            // placeholder is not hit-test visible, clicks reach the box.
            searchGrid.Children.Add(placeholderText);
            searchGrid.Children.Add(_searchBox);

            headerPanel.Children.Add(searchGrid);
            headerBorder.Child = headerPanel;
            root.Children.Add(headerBorder);

            _resultsPanel = new StackPanel
            {
                Margin = new Thickness(8, 6, 8, 6)
            };

            // Caps the list at 350 px; with SizeToContent set to Height, the window grows with its
            // results until the cap and then scrolls.
            _resultsScroll = new ScrollViewer
            {
                MaxHeight = 350,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _resultsPanel
            };

            root.Children.Add(_resultsScroll);

            // Shown in place of the scroll area when a rebuild finds nothing.
            _emptyStateText = new TextBlock
            {
                Text = "No matching items found across your Bins.",
                FontSize = 13,
                Foreground = FluentTheme.TextMuted,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(16, 24, 16, 24),
                Visibility = Visibility.Collapsed
            };
            root.Children.Add(_emptyStateText);

            var footerBorder = new Border
            {
                Background = FluentTheme.CardBg,
                BorderBrush = FluentTheme.DividerBrush,
                BorderThickness = new Thickness(0, 1, 0, 0),
                CornerRadius = new CornerRadius(0, 0, 10, 10),
                Padding = new Thickness(14, 7, 14, 7)
            };

            var hintText = new TextBlock
            {
                Text = "↑↓ Navigate   •   Enter Open / Focus   •   Shift+Enter New Window   •   Ctrl+Shift+Enter Run as Admin",
                FontSize = 11,
                Foreground = FluentTheme.TextMuted
            };

            footerBorder.Child = hintText;
            root.Children.Add(footerBorder);

            _outerBorder.Child = root;
            Content = _outerBorder;
        }

        /// <summary>
        /// Falls back to Acrylic and 82 percent opacity when no config is loaded, and passes the
        /// light-theme flag so the native backdrop matches the current theme.
        /// </summary>
        private void ApplyDwmBackdrop(IntPtr hwnd)
        {
            var backdropStyle = _configService.Current?.FlyoutBackdrop ?? BinBackdropStyle.Acrylic;
            int opacity = _configService.Current?.FlyoutOpacityPercent ?? 82;
            Win32Interop.ApplyFlyoutBackdropAndOpacity(hwnd, (int)backdropStyle, opacity, FluentTheme.IsLightThemeActive);
        }

        public void ToggleSearch()
        {
            if (IsVisible)
            {
                HideSearch();
                return;
            }

            ShowSearch();
        }

        /// <summary>
        /// The text is cleared under suppression and then one rebuild runs, so every show starts
        /// with the empty-query list and no selection left over from before.
        /// </summary>
        public void ShowSearch()
        {
            _suppressTextChanged = true;
            _searchBox.Text = string.Empty;
            _suppressTextChanged = false;
            RebuildResults(string.Empty);

            var workArea = SystemParameters.WorkArea;
            // Centres the window horizontally in the work area and places its top at 20% of the
            // work-area height, but never less than 60 px. For example, a 1920×1040 work area
            // gives Left 680 and Top 208, while a 250 px tall work area gives Top 60 rather than
            // 50.
            Left = workArea.Left + ((workArea.Width - Width) / 2.0);
            Top = workArea.Top + Math.Max(60, workArea.Height * 0.2);

            // Show must run before the handle is read, because a window that has never been shown
            // has a zero handle.
            if (!IsVisible)
            {
                Show();
            }

            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (hwnd != IntPtr.Zero)
            {
                ApplyDwmBackdrop(hwnd);
                // Forcing the window to the foreground, then Activate and Focus, makes keystrokes
                // go straight into the search box even when another app had focus.
                Win32Interop.SetForegroundWindow(hwnd);
            }

            Activate();
            _searchBox.Focus();
        }

        /// <summary>
        /// Empties the rows and the entries, which drops the running-window lists and row
        /// references held since the last rebuild; the next ShowSearch builds them again.
        /// </summary>
        public void HideSearch()
        {
            if (IsVisible) Hide();
            _resultsPanel.Children.Clear();
            _currentEntries.Clear();
        }

        /// <summary>
        /// Starts again from scratch: it clears the old rows and resets the selection to the first
        /// result, then walks the bins in config order. Null bins and null items are skipped. Each
        /// item that scores above zero gets its running windows looked up, and matches with at
        /// least one running window gain 15 points.
        /// </summary>
        public void RebuildResults(string rawQuery)
        {
            _resultsPanel.Children.Clear();
            _currentEntries.Clear();
            _selectedIndex = 0;

            // Trimming means a query of only spaces behaves like an empty query.
            var query = (rawQuery ?? string.Empty).Trim();
            var allBins = _configService.Current?.Bins ?? new List<BinGroup>();

            var matches = new List<Tuple<int, SearchEntry>>();

            foreach (var bin in allBins)
            {
                if (bin == null) continue;

                var itemsToSearch = new List<BinItem>();
                if (bin.Items != null) itemsToSearch.AddRange(bin.Items.Where(it => it != null));

                // Bins with a live folder path or recent mode also search up to 16 generated file
                // entries each, which follow that bin's own items.
                if (!string.IsNullOrWhiteSpace(bin.LiveFolderPath) || bin.LiveFolderRecentMode)
                {
                    // Fetch synthesized Live Folder files (up to 16 entries)
                    var liveFolderFiles = LauncherService.GetLiveFolderItems(bin, 16);
                    itemsToSearch.AddRange(liveFolderFiles);
                }

                foreach (var item in itemsToSearch)
                {
                    int score = ScoreMatch(item, bin, query);
                    if (score > 0)
                    {
                        var runningWindows = _runningAppsManager?.GetRunningWindowsForItem(item) ?? new List<RunningWindowEntry>();
                        // For example, a name that contains the query scores 140, and with a
                        // running window becomes 155, which ranks it above a name-prefix match
                        // only if that prefix item scored less, which it never does at 200.
                        int finalScore = score + (runningWindows.Count > 0 ? 15 : 0);
                        matches.Add(Tuple.Create(finalScore, new SearchEntry
                        {
                            Bin = bin,
                            Item = item,
                            RunningWindows = runningWindows
                        }));
                    }
                }
            }

            // With an empty query every item scores 50, so the first 24 items in bin order are
            // shown and the running bonus has no effect. Otherwise OrderByDescending, which is
            // stable, keeps bin order among equal scores.
            var sorted = string.IsNullOrEmpty(query)
                ? matches.Take(24).Select(t => t.Item2).ToList()
                : matches.OrderByDescending(t => t.Item1).Take(24).Select(t => t.Item2).ToList();

            if (sorted.Count == 0)
            {
                _resultsScroll.Visibility = Visibility.Collapsed;
                _emptyStateText.Visibility = Visibility.Visible;
                return;
            }

            _resultsScroll.Visibility = Visibility.Visible;
            _emptyStateText.Visibility = Visibility.Collapsed;

            for (int i = 0; i < sorted.Count; i++)
            {
                // Copied into a local so each row's hover closure keeps its own index instead of
                // sharing the loop variable.
                var index = i;
                var entry = sorted[i];
                var row = CreateResultRow(entry, index);
                entry.RowBorder = row;
                _currentEntries.Add(entry);
                _resultsPanel.Children.Add(row);
            }

            // Highlights row 0, the best match, so Enter works at once.
            UpdateSelectionHighlight();
        }

        /// <summary>
        /// Returns fixed tiers, checking the best first. An empty query gives 50; a name starting
        /// with the query 200; a name containing it 140; then the section gives 95, the bin name 80
        /// and the target path 60, all ignoring case.
        /// </summary>
        private static int ScoreMatch(BinItem item, BinGroup bin, string query)
        {
            if (string.IsNullOrEmpty(query))
            {
                return 50;
            }

            var name = item.Name ?? string.Empty;
            var binName = bin.Name ?? string.Empty;
            var section = item.Section ?? string.Empty;
            var targetPath = item.TargetPath ?? string.Empty;

            if (name.StartsWith(query, StringComparison.OrdinalIgnoreCase)) return 200;
            if (name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) return 140;
            if (section.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) return 95;
            if (binName.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) return 80;
            if (targetPath.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) return 60;

            // Falls back to an in-order subsequence test on the name alone. For example, "vsc"
            // matches "Visual Studio Code" through V, the s in "Visual" and C, so it scores 45;
            // "csv" does not match and scores 0.
            int matchedChars = 0;
            for (int i = 0; i < name.Length && matchedChars < query.Length; i++)
            {
                if (char.ToLowerInvariant(name[i]) == char.ToLowerInvariant(query[matchedChars]))
                {
                    matchedChars++;
                }
            }

            return matchedChars == query.Length ? 45 : 0;
        }

        /// <summary>
        /// Lays out three grid columns: the icon, the name with its path below, and the badges. It
        /// also wires hover and click so that both go through the same selection and run path as
        /// the keyboard.
        /// </summary>
        private Border CreateResultRow(SearchEntry entry, int index)
        {
            var row = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 1, 0, 1),
                BorderThickness = new Thickness(1),
                BorderBrush = Brushes.Transparent,
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand
            };

            var innerGrid = new Grid();
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = new Image
            {
                Width = 28,
                Height = 28,
                Source = _iconService.GetItemImageSource(entry.Item),
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
            Grid.SetColumn(icon, 0);
            innerGrid.Children.Add(icon);

            var titleStack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };

            var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
            var nameText = new TextBlock
            {
                Text = entry.Item.Name,
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = FluentTheme.TextPrimary,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 290
            };
            nameRow.Children.Add(nameText);

            if (entry.Item.RunAsAdmin)
            {
                var adminPill = new TextBlock
                {
                    Text = "\uEA18", // Shield icon
                    FontFamily = FluentTheme.IconFont,
                    FontSize = 11,
                    Foreground = FluentTheme.AccentBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 0, 0),
                    ToolTip = "Always runs as administrator"
                };
                nameRow.Children.Add(adminPill);
            }

            titleStack.Children.Add(nameRow);

            // Shows only the target path when there is no section; otherwise it shows the section,
            // a bullet, then the path.
            var pathText = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(entry.Item.Section)
                    ? entry.Item.TargetPath
                    : entry.Item.Section + "  •  " + entry.Item.TargetPath,
                FontSize = 11,
                Foreground = FluentTheme.TextMuted,
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            titleStack.Children.Add(pathText);
            Grid.SetColumn(titleStack, 1);
            innerGrid.Children.Add(titleStack);

            var badgesPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Shown only for items with open windows; it reads "Running" for one window and "N
            // open" for two or more.
            if (entry.RunningWindows != null && entry.RunningWindows.Count > 0)
            {
                var runningPill = new Border
                {
                    Background = FluentTheme.CardBg,
                    BorderBrush = FluentTheme.CardBorder,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(9),
                    Padding = new Thickness(7, 2, 7, 2),
                    Margin = new Thickness(0, 0, 6, 0),
                    Child = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Children =
                        {
                            new Border
                            {
                                Width = 6,
                                Height = 6,
                                CornerRadius = new CornerRadius(3),
                                Background = FluentTheme.SuccessBrush,
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(0, 0, 5, 0)
                            },
                            new TextBlock
                            {
                                Text = entry.RunningWindows.Count > 1 ? $"{entry.RunningWindows.Count} open" : "Running",
                                FontSize = 10.5,
                                Foreground = FluentTheme.TextSecondary
                            }
                        }
                    }
                };
                badgesPanel.Children.Add(runningPill);
            }

            // Bins with an accent colour use it for the pill border and text; without one, the
            // pill falls back to the default card border and secondary text.
            var accentBrush = FluentTheme.GetEffectiveAccentBrush(entry.Bin.AccentColorHex);
            var pillBgBrush = FluentTheme.GetTintedPillBgBrush(entry.Bin.AccentColorHex, 36);
            var binPill = new Border
            {
                Background = pillBgBrush,
                BorderBrush = string.IsNullOrWhiteSpace(entry.Bin.AccentColorHex)
                    ? FluentTheme.CardBorder
                    : accentBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8, 2, 8, 2),
                Child = new TextBlock
                {
                    Text = entry.Bin.Name,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = string.IsNullOrWhiteSpace(entry.Bin.AccentColorHex)
                        ? FluentTheme.TextSecondary
                        : accentBrush
                }
            };
            badgesPanel.Children.Add(binPill);
            Grid.SetColumn(badgesPanel, 2);
            innerGrid.Children.Add(badgesPanel);

            row.Child = innerGrid;

            // Hovering moves the shared selection, so mouse and keyboard always agree on which row
            // Enter will run.
            row.MouseEnter += (_, __) =>
            {
                _selectedIndex = index;
                UpdateSelectionHighlight();
            };

            row.MouseLeftButtonUp += (_, e) =>
            {
                // Same modifier mapping as Enter: Shift forces a new instance, and Ctrl+Shift also
                // runs as admin; Ctrl alone changes nothing.
                var isShiftPressed = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                var isCtrlPressed = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
                var forceNewInstance = isShiftPressed;
                var runAsAdmin = isCtrlPressed && isShiftPressed;
                ExecuteSelectedEntry(entry, forceNewInstance, runAsAdmin);
                e.Handled = true;
            };

            return row;
        }

        /// <summary>
        /// Repaints every row each time rather than only the old and new rows; BringIntoView
        /// scrolls the ScrollViewer so a row reached by keyboard is visible.
        /// </summary>
        private void UpdateSelectionHighlight()
        {
            for (int i = 0; i < _currentEntries.Count; i++)
            {
                var rowBorder = _currentEntries[i].RowBorder;
                if (rowBorder != null)
                {
                    bool isSelected = i == _selectedIndex;
                    rowBorder.Background = isSelected ? FluentTheme.CardSelectedBg : Brushes.Transparent;
                    rowBorder.BorderBrush = isSelected ? FluentTheme.AccentBrush : Brushes.Transparent;

                    if (isSelected)
                    {
                        rowBorder.BringIntoView();
                    }
                }
            }
        }

        /// <summary>
        /// Hides first; the entry is held by this parameter, so clearing _currentEntries inside
        /// HideSearch does not affect it.
        /// </summary>
        private void ExecuteSelectedEntry(SearchEntry entry, bool forceNewInstance, bool runAsAdmin)
        {
            if (entry == null) return;

            HideSearch();

            // Bring an already running window to the front unless a new instance or admin launch was requested
            if (!forceNewInstance && !runAsAdmin && entry.RunningWindows != null && entry.RunningWindows.Count > 0)
            {
                // Focuses the first window recorded when the results were built, not a fresh
                // lookup.
                Win32Interop.ActivateAndRestoreWindow(entry.RunningWindows[0].Hwnd);
                return;
            }

            // Reached when nothing was running, or when Shift or Ctrl+Shift asked for a new
            // launch.
            LauncherService.LaunchItem(entry.Item, runAsAdmin);
        }

        private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                HideSearch();
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                if (_currentEntries.Count > 0)
                {
                    // Wraps from the last row back to the first; for example, with 3 rows, index 2
                    // becomes 0.
                    _selectedIndex = (_selectedIndex + 1) % _currentEntries.Count;
                    UpdateSelectionHighlight();
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Up)
            {
                if (_currentEntries.Count > 0)
                {
                    // Adding Count before the modulo avoids C#'s negative remainder; for example,
                    // with 5 rows, index 0 becomes (0 - 1 + 5) % 5 = 4.
                    _selectedIndex = (_selectedIndex - 1 + _currentEntries.Count) % _currentEntries.Count;
                    UpdateSelectionHighlight();
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Return)
            {
                // The bounds check covers an empty result list, where index 0 is not valid.
                if (_selectedIndex >= 0 && _selectedIndex < _currentEntries.Count)
                {
                    var isShiftPressed = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                    var isCtrlPressed = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
                    var forceNewInstance = isShiftPressed;
                    var runAsAdmin = isShiftPressed && isCtrlPressed;
                    ExecuteSelectedEntry(_currentEntries[_selectedIndex], forceNewInstance, runAsAdmin);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Links a matched item to the bin it came from, used for the bin pill and its accent. It
        /// also holds the running windows found at rebuild time and the row drawn for it, which the
        /// highlight code changes.
        /// </summary>
        private sealed class SearchEntry
        {
            public BinGroup Bin;
            public BinItem Item;
            public List<RunningWindowEntry> RunningWindows;
            public Border RowBorder;
        }
    }
}
