/*
 * Builds a borderless modal dialog that shows a title, a wrapped message and a footer of one or
 * two buttons, and reports the user's choice through DialogResult. The constructor builds the
 * whole visual tree in code. A rounded outer border holds a two-row grid: the top row is the
 * draggable content panel and the bottom row is the button footer. Whether closeButtonText is null
 * or empty decides between a two-button confirm layout and a single right-aligned button.
 * ShowConfirm and ShowMessage create the window, choose owner-centred or screen-centred placement
 * and show it modally.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Interop;
using WinBins.Interop;

namespace WinBins.Views
{
    /// <summary>
    /// Every button and key path sets DialogResult before calling Close, so ShowDialog sees true
    /// for accept and false for cancel.
    /// </summary>
    public class ContentDialogWindow : Window
    {
        /// <summary>The panel holding the title and message, where a derived dialog adds its input.</summary>
        protected StackPanel BodyPanel { get; }

        /// <summary>
        /// A null or empty closeButtonText gives the one-button layout. isDestructive only changes
        /// the primary button's style in the two-button layout.
        /// </summary>
        public ContentDialogWindow(string title, string message, string primaryButtonText, string closeButtonText = null, bool isDestructive = false)
        {
            // The window caption falls back to "Bins", but the visible heading below falls back to
            // an empty string, so a null title shows no heading text.
            this.Title = title ?? "Bins";
            this.Width = 400;
            // The width is fixed at 400 and the height follows the content, so a long message
            // wraps and makes the window taller rather than wider.
            this.SizeToContent = SizeToContent.Height;
            this.ResizeMode = ResizeMode.NoResize;
            this.WindowStyle = WindowStyle.None;
            this.ShowInTaskbar = false;
            this.Background = FluentTheme.LayerBg;
            this.Foreground = FluentTheme.TextPrimary;
            this.FontFamily = FluentTheme.BodyFont;

            // With zero caption height and zero resize border, the chrome gives no drag area and
            // no resize edges; the content panel's mouse handler below provides dragging instead.
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 0,
                ResizeBorderThickness = new Thickness(0),
                GlassFrameThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0)
            });

            // The window handle only exists from SourceInitialized onward, so the styling call has
            // to wait for this event. The last argument is the negation of the light-theme flag.
            this.SourceInitialized += (_, __) =>
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                Win32Interop.ApplyWindows11WindowStyling(hwnd, false, false, null, false, !FluentTheme.IsLightThemeActive);
            };

            bool hasClose = !string.IsNullOrEmpty(closeButtonText);

            // This is a preview handler, so it runs before any focused button sees the key. Enter
            // returns true, also in the one-button message form, unless a button has focus: that
            // button then takes Enter as its own click, so a focused Cancel cancels.
            this.PreviewKeyDown += (s, e) =>
            {
                // Escape cancels whatever has focus, including a focused primary button.
                if (e.Key == Key.Escape)
                {
                    this.DialogResult = false;
                    this.Close();
                    e.Handled = true;
                }
                else if (e.Key == Key.Return && !(Keyboard.FocusedElement is Button))
                {
                    this.DialogResult = true;
                    this.Close();
                    e.Handled = true;
                }
            };

            var rootBorder = new Border
            {
                Background = FluentTheme.LayerBg,
                BorderBrush = FluentTheme.SubtleBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8)
            };

            var mainGrid = new Grid();
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The transparent background lets clicks on empty space between the text blocks reach
            // the panel and start a drag; with a null background those clicks would pass through.
            var content = new StackPanel { Margin = new Thickness(24, 22, 24, 22), Background = Brushes.Transparent };
            BodyPanel = content;
            content.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    // Any exception from DragMove is swallowed, so a failed drag leaves the dialog
                    // open and unchanged.
                    try { DragMove(); } catch { }
                }
            };
            
            content.Children.Add(new TextBlock
            {
                Text = title ?? string.Empty,
                FontFamily = FluentTheme.DisplayFont,
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Foreground = FluentTheme.TextPrimary,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            });
            
            content.Children.Add(new TextBlock
            {
                Text = message ?? string.Empty,
                FontSize = 13.5,
                Foreground = FluentTheme.TextSecondary,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20
            });
            
            Grid.SetRow(content, 0);
            mainGrid.Children.Add(content);

            // Only the bottom corners are rounded, matching the 8-pixel radius of the outer border
            // so the footer fits inside it.
            var buttonsBorder = new Border
            {
                Background = FluentTheme.ShellBg,
                BorderBrush = FluentTheme.DividerBrush,
                BorderThickness = new Thickness(0, 1, 0, 0),
                CornerRadius = new CornerRadius(0, 0, 8, 8),
                Padding = new Thickness(24, 16, 24, 16)
            };

            if (hasClose)
            {
                // UniformGrid gives both buttons equal width. Their 4-pixel inner margins add up
                // to an 8-pixel gap between them.
                var buttonsGrid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
                // For a destructive action the primary button drops the primary style and uses the
                // solid danger style instead.
                var primaryButton = FluentTheme.CreateButton(primaryButtonText ?? "OK", isPrimary: !isDestructive, padding: new Thickness(16, 7, 16, 7), isDangerSolid: isDestructive);
                primaryButton.Height = 32;
                primaryButton.Margin = new Thickness(0, 0, 4, 0);
                primaryButton.Click += (_, __) =>
                {
                    this.DialogResult = true;
                    this.Close();
                };

                var closeButton = FluentTheme.CreateButton(closeButtonText, isPrimary: false, padding: new Thickness(16, 7, 16, 7));
                closeButton.Height = 32;
                closeButton.Margin = new Thickness(4, 0, 0, 0);
                closeButton.Click += (_, __) =>
                {
                    this.DialogResult = false;
                    this.Close();
                };

                buttonsGrid.Children.Add(primaryButton);
                buttonsGrid.Children.Add(closeButton);
                buttonsBorder.Child = buttonsGrid;
            }
            else
            {
                // The single button ignores isDestructive. It gets wider padding and a minimum
                // width of 110 so that a short label like "OK" is still a comfortable target.
                var primaryButton = FluentTheme.CreateButton(primaryButtonText ?? "OK", isPrimary: true, padding: new Thickness(24, 7, 24, 7));
                primaryButton.Height = 32;
                primaryButton.MinWidth = 110;
                primaryButton.HorizontalAlignment = HorizontalAlignment.Right;
                primaryButton.Click += (_, __) =>
                {
                    this.DialogResult = true;
                    this.Close();
                };
                buttonsBorder.Child = primaryButton;
            }

            Grid.SetRow(buttonsBorder, 1);
            mainGrid.Children.Add(buttonsBorder);

            rootBorder.Child = mainGrid;
            this.Content = rootBorder;
        }

        public static bool ShowConfirm(Window owner, string title, string message, string primaryText = "Confirm", string cancelText = "Cancel", bool isDestructive = false)
        {
            var win = new ContentDialogWindow(title, message, primaryText, cancelText, isDestructive);
            // An owner is used only if it is loaded and visible; otherwise the dialog centres on
            // the screen with no owner.
            if (owner != null && owner.IsLoaded && owner.IsVisible)
            {
                win.Owner = owner;
                win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // DialogResult is nullable, so both false and null count as declined.
            return win.ShowDialog() == true;
        }

        public static void ShowMessage(Window owner, string title, string message, string buttonText = "OK")
        {
            var win = new ContentDialogWindow(title, message, buttonText, null, false);
            if (owner != null && owner.IsLoaded && owner.IsVisible)
            {
                win.Owner = owner;
                win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // The result is discarded, because the single button, Enter and Escape all simply
            // dismiss the message.
            win.ShowDialog();
        }
    }
}
