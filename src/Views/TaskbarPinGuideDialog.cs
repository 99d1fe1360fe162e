/*
 * Builds, entirely in code, a borderless WPF dialog that guides the user through pinning a bin to
 * the taskbar by hand, and switches to a confirmation state once the bin is pinned. The
 * constructor creates the whole visual tree and keeps references to the elements whose content
 * changes, then calls UpdateForBin. UpdateForBin asks ShortcutService whether the bin is pinned
 * and rewrites those elements for either the pinned or the unpinned state. While the dialog is
 * open, it listens to the TaskbarBinHostManager pin-state event and reruns UpdateForBin on the
 * dispatcher, and it unsubscribes when closed. The "Don't show again" box writes
 * HidePinToTaskbarPrompt into the current config, saves it, and raises
 * SuppressionPreferenceChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WinBins.Services;
using WinBins.Interop;
using WinBins.Models;

namespace WinBins.Views
{
    /// <summary>
    /// Dialog that explains that an app cannot programmatically pin an icon to the
    /// Windows 11 taskbar directly, and guides the user through the single manual
    /// right-click -> "Pin to taskbar" step. Once the bin is pinned it switches to a confirmation state.
    /// </summary>
    public class TaskbarPinGuideDialog : Window
    {
        /// <summary>
        /// _taskbarManager may be null; every use of it below is guarded, so the dialog then simply
        /// never refreshes on its own.
        /// </summary>
        private readonly ConfigService _configService;
        private readonly IconService _iconService;
        private readonly TaskbarBinHostManager _taskbarManager;
        /// <summary>
        /// Not readonly because UpdateForBin replaces it; OnTaskbarPinStateChanged rereads it so a
        /// refresh targets the most recently shown bin.
        /// </summary>
        private BinGroup _bin;

        /// <summary>
        /// Elements that UpdateForBin rewrites; all of them must be assigned in the constructor
        /// before its closing UpdateForBin call, or that call would dereference null.
        /// </summary>
        private readonly Image      _binIconImage;
        private readonly TextBlock  _titleBlock;
        private readonly TextBlock  _introBlock;
        private readonly Border     _stepCard;
        private readonly TextBlock  _stepGlyph;
        private readonly TextBlock  _stepTitle;
        private readonly TextBlock  _stepDetail;
        private readonly CheckBox   _dontShowAgainCheck;
        private readonly Button     _primaryBtn;

        /// <summary>
        /// Raised only when the stored HidePinToTaskbarPrompt value actually changes, and only
        /// after the config has been saved.
        /// </summary>
        public event Action SuppressionPreferenceChanged;

        public TaskbarPinGuideDialog(ConfigService configService, IconService iconService, TaskbarBinHostManager taskbarManager, BinGroup bin)
        {
            _configService = configService;
            _iconService = iconService;
            _taskbarManager = taskbarManager;
            _bin = bin;

            Title                 = "Pin Bin to Taskbar";
            Width                 = 460;
            SizeToContent         = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode            = ResizeMode.NoResize;
            WindowStyle           = WindowStyle.None;
            ShowInTaskbar         = false;
            Background            = FluentTheme.LayerBg;
            Foreground            = FluentTheme.TextPrimary;
            FontFamily            = FluentTheme.BodyFont;

            // With WindowStyle.None and a zero caption height there is no system title bar, so
            // closing is handled by the hero's close button and keys, and moving by the drag
            // handler on the content panel.
            System.Windows.Shell.WindowChrome.SetWindowChrome(this, new System.Windows.Shell.WindowChrome
            {
                CaptionHeight           = 0,
                ResizeBorderThickness   = new Thickness(0),
                GlassFrameThickness     = new Thickness(0),
                CornerRadius            = new CornerRadius(0)
            });

            SourceInitialized += (_, __) =>
            {
                // The native handle exists only once SourceInitialized fires, so the Windows 11
                // styling cannot be applied earlier; the last argument asks for dark styling
                // whenever the light theme is not active.
                var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                Win32Interop.ApplyWindows11WindowStyling(hwnd, false, false, null, false, !FluentTheme.IsLightThemeActive);
            };

            PreviewKeyDown += (s, e) =>
            {
                // PreviewKeyDown tunnels before focused children see the key, so Enter closes the
                // dialog even while the checkbox or close button has focus.
                if (e.Key == System.Windows.Input.Key.Escape || e.Key == System.Windows.Input.Key.Return)
                {
                    Close();
                    e.Handled = true;
                }
            };

            // Outer frame with 8px rounded corners; the bottom bar uses matching bottom-only radii
            // so its background does not poke past the rounded edge.
            var shell = new Border { Background = FluentTheme.LayerBg, BorderBrush = FluentTheme.SubtleBorder, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8) };
            var dialogRoot = new Grid();
            dialogRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            dialogRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // A transparent (rather than null) background makes empty areas of the panel
            // hit-testable, so clicks between the text blocks still start a window drag.
            var content = new StackPanel { Margin = new Thickness(24, 22, 24, 20), Background = Brushes.Transparent };
            content.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                    try { DragMove(); } catch { }
            };

            // Hero: bin icon + title + close
            var hero = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            // Auto icon column, star title column taking the remaining width (where long names get
            // ellipsis trimming), auto close-button column.
            hero.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            hero.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            hero.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var iconBadge = new Border
            {
                Width = 38, Height = 38, CornerRadius = new CornerRadius(7),
                Background = FluentTheme.CardBg,
                BorderBrush = FluentTheme.SurfaceStroke, BorderThickness = new Thickness(1),
                Padding = new Thickness(5),
                Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center
            };
            _binIconImage = new Image { Width = 26, Height = 26 };
            RenderOptions.SetBitmapScalingMode(_binIconImage, BitmapScalingMode.HighQuality);
            iconBadge.Child = _binIconImage;
            Grid.SetColumn(iconBadge, 0);
            hero.Children.Add(iconBadge);

            _titleBlock = new TextBlock
            {
                FontFamily = FluentTheme.DisplayFont,
                FontSize = 17.5, FontWeight = FontWeights.SemiBold,
                Foreground = FluentTheme.TextPrimary,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
                // Text is set in UpdateForBin
            };
            Grid.SetColumn(_titleBlock, 1);
            hero.Children.Add(_titleBlock);

            var btnClose = FluentTheme.CreateIconButton("\uE711", "Close", false, 28, 11);
            // Negative right and top margins pull the close button toward the dialog's corner,
            // outside the content padding.
            btnClose.Margin = new Thickness(8, -4, -6, 0);
            btnClose.Click += (_, __) => Close();
            Grid.SetColumn(btnClose, 2);
            hero.Children.Add(btnClose);

            content.Children.Add(hero);

            // Explanation
            _introBlock = new TextBlock
            {
                FontSize = 13, Foreground = FluentTheme.TextSecondary,
                TextWrapping = TextWrapping.Wrap, LineHeight = 19,
                Margin = new Thickness(0, 0, 0, 14)
                // Text is set in UpdateForBin
            };
            content.Children.Add(_introBlock);

            // Highlighted step card
            _stepCard = new Border
            {
                Background = FluentTheme.BrushFromHex("#1460CDFF"),
                BorderBrush = FluentTheme.BrushFromHex("#3860CDFF"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 16)
            };
            var step = new Grid();
            step.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            step.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            _stepGlyph = new TextBlock
            {
                Text = "\uE718", FontFamily = FluentTheme.IconFont, FontSize = 16,
                Foreground = FluentTheme.AccentBrush,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 12, 0)
            };
            Grid.SetColumn(_stepGlyph, 0);
            step.Children.Add(_stepGlyph);

            var stepText = new StackPanel();
            _stepTitle = new TextBlock
            {
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = FluentTheme.TextPrimary, TextWrapping = TextWrapping.Wrap
                // Text is set in UpdateForBin
            };
            stepText.Children.Add(_stepTitle);
            _stepDetail = new TextBlock
            {
                FontSize = 12, Foreground = FluentTheme.TextSecondary,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0)
                // Text is set in UpdateForBin
            };
            stepText.Children.Add(_stepDetail);
            Grid.SetColumn(stepText, 1);
            step.Children.Add(stepText);

            _stepCard.Child = step;
            content.Children.Add(_stepCard);

            // Benefits list
            content.Children.Add(new TextBlock
            {
                Text = "Why pin your bin?",
                FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = FluentTheme.TextMuted,
                Margin = new Thickness(0, 0, 0, 8)
            });
            // Only the final row passes isLast, which drops its bottom margin so the list ends
            // flush with the content padding.
            content.Children.Add(CreateBenefitRow("\uE840", "Remembers taskbar location",
                "Windows 11 only saves rearranged taskbar positions across restarts for pinned icons."));
            content.Children.Add(CreateBenefitRow("\uED1A", "Hides window hover preview",
                "Once pinned, Bins removes the temporary background window so hovering won't pop up a preview card.",
                isLast: true));

            Grid.SetRow(content, 0);
            dialogRoot.Children.Add(content);

            // Bottom action bar
            var bottomBar = new Border
            {
                Background = FluentTheme.ShellBg,
                BorderBrush = FluentTheme.DividerBrush, BorderThickness = new Thickness(0, 1, 0, 0),
                CornerRadius = new CornerRadius(0, 0, 8, 8), Padding = new Thickness(24, 14, 24, 14)
            };
            // The button is docked right and added first; the checkbox, added last, fills the
            // remaining left space because LastChildFill is true.
            var bottomDock = new DockPanel { LastChildFill = true };

            _primaryBtn = FluentTheme.CreateButton("Got it", isPrimary: true, padding: new Thickness(22, 6, 22, 6));
            _primaryBtn.MinWidth = 88;
            _primaryBtn.Click += (_, __) => Close();
            DockPanel.SetDock(_primaryBtn, Dock.Right);
            bottomDock.Children.Add(_primaryBtn);

            // A missing config counts as "not hidden", so the box starts unchecked.
            bool hideAgain = _configService.Current?.HidePinToTaskbarPrompt ?? false;
            _dontShowAgainCheck = FluentTheme.CreateTickCheckBox("Don't show again", hideAgain);
            _dontShowAgainCheck.VerticalAlignment = VerticalAlignment.Center;
            // Handlers are attached only after the checkbox is created with its initial state, so
            // setting that state does not trigger a save.
            _dontShowAgainCheck.Checked   += DontShowAgain_Changed;
            _dontShowAgainCheck.Unchecked += DontShowAgain_Changed;
            bottomDock.Children.Add(_dontShowAgainCheck);

            bottomBar.Child = bottomDock;
            Grid.SetRow(bottomBar, 1);
            dialogRoot.Children.Add(bottomBar);

            shell.Child = dialogRoot;
            Content     = shell;
            
            if (_taskbarManager != null)
            {
                // Subscribed only while the dialog lives; the Closed handler below removes it so
                // the manager does not keep calling into a closed window.
                _taskbarManager.TaskbarPinStateChanged += OnTaskbarPinStateChanged;
            }

            Closed += (_, __) =>
            {
                if (_taskbarManager != null)
                {
                    _taskbarManager.TaskbarPinStateChanged -= OnTaskbarPinStateChanged;
                }
            };
            
            // Set initial state
            UpdateForBin(bin);
        }

        /// <summary>
        /// Applies one of two visual states for the bin. A null bin is ignored and leaves the
        /// previous bin and text in place. A blank or whitespace name shows as "Bin", e.g. the
        /// title becomes Pin "Bin" to taskbar.
        /// </summary>
        public void UpdateForBin(BinGroup bin)
        {
            if (bin == null) return;
            _bin = bin;
            _binIconImage.Source = _iconService.CreateBinImageSource(bin);

            var displayName = string.IsNullOrWhiteSpace(bin.Name) ? "Bin" : bin.Name;
            // Pin state is queried fresh on every call rather than cached, so each refresh
            // reflects the current taskbar.
            bool isPinned = ShortcutService.IsBinPinnedOnTaskbar(bin);

            if (isPinned)
            {
                _titleBlock.Text = $"\"{displayName}\" is pinned";
                _introBlock.Text = $"\"{displayName}\" is now pinned directly to your Windows 11 Taskbar.";
                
                // Change step card to a success state (green)
                _stepCard.Background  = FluentTheme.BrushFromHex("#146CCB5F");
                _stepCard.BorderBrush = FluentTheme.BrushFromHex("#406CCB5F");
                _stepGlyph.Text       = "\uE73E";
                _stepGlyph.Foreground = FluentTheme.SuccessBrush;
                _stepTitle.Text       = "All set — taskbar location locked";
                _stepDetail.Text      = "You can drag this icon anywhere on your taskbar. Windows will remember its spot and won't show a window preview on hover.";
                
                // Only the caption changes; the Click handler closes the dialog in both states.
                _primaryBtn.Content   = "Done";
            }
            else
            {
                _titleBlock.Text = $"Pin \"{displayName}\" to taskbar";
                _introBlock.Text = $"\"{displayName}\" has been placed on your taskbar. Because Windows 11 blocks apps from pinning icons automatically, complete one quick step:";
                
                // Restore step card to accent highlight state (blue)
                _stepCard.Background  = FluentTheme.BrushFromHex("#1460CDFF");
                _stepCard.BorderBrush = FluentTheme.BrushFromHex("#3860CDFF");
                _stepGlyph.Text       = "\uE718";
                _stepGlyph.Foreground = FluentTheme.AccentBrush;
                _stepTitle.Text       = $"Right-click \"{displayName}\" on your taskbar → Pin to taskbar";
                _stepDetail.Text      = "You can do this right now while this window is open, then drag the icon to your preferred spot.";
                
                _primaryBtn.Content   = "Got it";
            }
        }

        /// <summary>
        /// Handles the manager's pin-state notification by refreshing the dialog for the current
        /// bin.
        /// </summary>
        private void OnTaskbarPinStateChanged()
        {
            // The notification may arrive on another thread; dispatch to UI.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_bin != null)
                {
                    UpdateForBin(_bin);
                }
            }));
        }

        /// <summary>
        /// Shared by Checked and Unchecked. If there is no current config, the change is not stored
        /// and the box stays toggled only visually.
        /// </summary>
        private void DontShowAgain_Changed(object sender, RoutedEventArgs e)
        {
            if (_configService.Current == null) return;
            // Comparing with true maps an indeterminate (null) state to false.
            bool hidePrompt = _dontShowAgainCheck.IsChecked == true;
            // Skips saving and notifying when the stored value already matches, e.g. if a handler
            // fires without an actual change.
            if (_configService.Current.HidePinToTaskbarPrompt != hidePrompt)
            {
                _configService.Current.HidePinToTaskbarPrompt = hidePrompt;
                // Saves without raising ConfigChanged; this dialog's listeners are notified right
                // after the value is stored.
                _configService.Save(false);
                SuppressionPreferenceChanged?.Invoke();
            }
        }

        /// <summary>
        /// Builds one benefit line: an icon glyph in an auto-width column beside a bold title and a
        /// wrapped muted description in a star column.
        /// </summary>
        private static Grid CreateBenefitRow(string glyph, string title, string description, bool isLast = false)
        {
            var row = new Grid
            {
                Margin = new Thickness(2, 0, 0, isLast ? 0 : 10),
                ColumnDefinitions = {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
            };
            var icon = new TextBlock
            {
                Text = glyph, FontFamily = FluentTheme.IconFont, FontSize = 14,
                Foreground = FluentTheme.TextSecondary,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 11, 0)
            };
            Grid.SetColumn(icon, 0);
            row.Children.Add(icon);

            var body = new StackPanel();
            body.Children.Add(new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = FluentTheme.TextPrimary });
            // Only the description wraps; the title stays on a single line.
            body.Children.Add(new TextBlock { Text = description, FontSize = 12, Foreground = FluentTheme.TextMuted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0) });
            Grid.SetColumn(body, 1);
            row.Children.Add(body);
            return row;
        }
    }
}
