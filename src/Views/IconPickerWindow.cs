using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using WinBins.Interop;
using WinBins.Services;

namespace WinBins.Views
{
    /// <summary>
    /// Modal picker for an icon as a (file, index) pair. An image file gives one icon at index 0;
    /// an .exe or .dll gives one tile per icon it holds, previewed by IconService. With showReset it
    /// also offers the caller's reset choice, which returns an empty path and index 0.
    /// </summary>
    public class IconPickerWindow : Window
    {
        // Files shown as they are, at index 0: the same list the backup bundles as image icons.
        private static readonly string[] ImageExtensions = { ".png", ".ico", ".jpg", ".jpeg", ".bmp" };

        private readonly IconService _iconService;
        private readonly TextBox _pathBox;
        private readonly TextBlock _statusText;
        private readonly WrapPanel _iconsPanel;
        private readonly Button _chooseBtn;

        private string _loadedPath;
        private Border _selectedTile;
        private int _selectedIndex;

        public string SelectedIconPath { get; private set; }
        public int SelectedIconIndex { get; private set; }

        public IconPickerWindow(IconService iconService, string currentPath, int currentIndex, bool showReset, string windowTitle, string resetLabel, string resetGlyph)
        {
            _iconService = iconService;

            var stack = new StackPanel();

            // Icon file (read-only) + Browse
            stack.Children.Add(ItemPropertiesDialogWindow.CreateFieldLabel("Icon file", 0));
            var pathRow = new Grid();
            pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _pathBox = FluentTheme.CreateTextBox(string.Empty, "Browse to an .ico, .png, .exe or .dll file");
            _pathBox.IsReadOnly = true;
            pathRow.Children.Add(_pathBox);
            var browseBtn = FluentTheme.CreateButton("Browse...", padding: new Thickness(10, 6, 10, 6));
            browseBtn.Margin = new Thickness(8, 0, 0, 0);
            browseBtn.Click += Browse_Click;
            Grid.SetColumn(browseBtn, 1);
            pathRow.Children.Add(browseBtn);
            stack.Children.Add(pathRow);

            // Icon grid
            stack.Children.Add(ItemPropertiesDialogWindow.CreateFieldLabel("Icons"));
            _statusText = new TextBlock
            {
                FontSize = 12,
                Foreground = FluentTheme.TextMuted,
                Margin = new Thickness(0, 0, 0, 6),
            };
            stack.Children.Add(_statusText);
            _iconsPanel = new WrapPanel { Margin = new Thickness(4) };
            stack.Children.Add(CreateScrolledCard(_iconsPanel, 280));

            var buttonBar = CreateDialogButtonBar("Choose", (_, __) => Confirm(), out _chooseBtn);
            if (showReset)
            {
                var resetBtn = FluentTheme.CreateButton(resetLabel, padding: new Thickness(12, 6, 14, 6), iconGlyph: resetGlyph);
                resetBtn.Click += (_, __) =>
                {
                    SelectedIconPath = string.Empty;
                    SelectedIconIndex = 0;
                    DialogResult = true;
                    Close();
                };
                DockPanel.SetDock(resetBtn, Dock.Left);
                buttonBar.Children.Add(resetBtn);
            }
            stack.Children.Add(buttonBar);

            ApplyFramedDialogLook(this, windowTitle, 560, stack);

            LoadIcons(currentPath, currentIndex);
            // Scrolling needs the laid-out grid, so a preselected icon far down the list is brought
            // into view only once the window has loaded.
            Loaded += (_, __) => _selectedTile?.BringIntoView();
        }

        /// <summary>
        /// The framed look of ItemPropertiesDialogWindow, shared by the pickers and the URL dialog:
        /// a fixed width, the height of the content, a caption in the theme's colour, centred on the
        /// owner.
        /// </summary>
        internal static void ApplyFramedDialogLook(Window window, string title, double width, UIElement body)
        {
            window.Title = title;
            window.Width = width;
            window.SizeToContent = SizeToContent.Height;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.ResizeMode = ResizeMode.NoResize;
            window.WindowStyle = WindowStyle.SingleBorderWindow;
            window.Background = FluentTheme.WindowBg;
            window.Foreground = FluentTheme.TextPrimary;
            window.FontFamily = FluentTheme.BodyFont;
            window.ShowInTaskbar = false;

            FluentTheme.ApplyGlobalResources(window.Resources);

            // The handle first exists at SourceInitialized, so the caption is styled there.
            window.SourceInitialized += (_, __) =>
                Win32Interop.ApplyWindows11WindowStyling(new WindowInteropHelper(window).Handle, false, false,
                    FluentTheme.ActiveCaptionColorRef, false, !FluentTheme.IsLightThemeActive);

            window.Content = new Border
            {
                Background = FluentTheme.WindowBg,
                Padding = new Thickness(22, 16, 22, 20),
                Child = body,
            };
        }

        /// <summary>A card of the given height whose content scrolls vertically, as both pickers list.</summary>
        internal static Border CreateScrolledCard(Panel content, double height) => new Border
        {
            Background = FluentTheme.CardBg,
            BorderBrush = FluentTheme.CardBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = new ScrollViewer
            {
                Height = height,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = content,
            },
        };

        /// <summary>
        /// The right-aligned Cancel and primary buttons of ItemPropertiesDialogWindow. Enter presses
        /// the primary button while it is enabled; Esc or Cancel closes the dialog as cancelled.
        /// Further buttons can be docked to the left of the returned bar.
        /// </summary>
        internal static DockPanel CreateDialogButtonBar(string primaryText, RoutedEventHandler onPrimary, out Button primaryButton)
        {
            var bar = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 18, 0, 0) };

            primaryButton = FluentTheme.CreateButton(primaryText, isPrimary: true, padding: new Thickness(20, 6, 20, 6));
            primaryButton.IsDefault = true;
            primaryButton.Click += onPrimary;
            DockPanel.SetDock(primaryButton, Dock.Right);
            bar.Children.Add(primaryButton);

            // IsCancel makes WPF set DialogResult to false and close on a click or on Esc.
            var cancelBtn = FluentTheme.CreateButton("Cancel", padding: new Thickness(16, 6, 16, 6));
            cancelBtn.Margin = new Thickness(0, 0, 8, 0);
            cancelBtn.IsCancel = true;
            DockPanel.SetDock(cancelBtn, Dock.Right);
            bar.Children.Add(cancelBtn);

            return bar;
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            // Without a file yet, the dialog opens in System32, whose shell32.dll and imageres.dll
            // hold the standard Windows icons.
            string startDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
            string loaded = ExpandStoredPath(_loadedPath);
            if (File.Exists(loaded)) startDir = Path.GetDirectoryName(loaded);

            var dialog = new OpenFileDialog
            {
                Title = "Choose an Icon File",
                Filter = "Icon files (*.ico;*.png;*.exe;*.dll)|*.ico;*.png;*.exe;*.dll|All Files (*.*)|*.*",
                InitialDirectory = startDir,
            };
            if (dialog.ShowDialog(this) == true)
            {
                LoadIcons(dialog.FileName, 0);
            }
        }

        /// <summary>
        /// Fills the grid with the icons of path and selects the one at selectIndex if it exists.
        /// </summary>
        private void LoadIcons(string path, int selectIndex)
        {
            _iconsPanel.Children.Clear();
            _selectedTile = null;
            _chooseBtn.IsEnabled = false;
            _loadedPath = path ?? string.Empty;
            _pathBox.Text = _loadedPath;

            if (string.IsNullOrWhiteSpace(_loadedPath))
            {
                _statusText.Text = "No icon file chosen yet.";
                return;
            }

            int count = CountIcons(_loadedPath);
            _statusText.Text = count == 0
                ? "No icons found in this file."
                : count == 1 ? "1 icon" : $"{count} icons";

            for (int i = 0; i < count; i++)
            {
                var tile = CreateIconTile(_loadedPath, i);
                _iconsPanel.Children.Add(tile);
                if (i == selectIndex) SelectTile(tile, i);
            }
        }

        private Border CreateIconTile(string path, int index)
        {
            var image = new Image { Width = 32, Height = 32 };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            // A dll can hold hundreds of icons, so each preview is loaded after the grid is shown,
            // at background priority, keeping the window responsive while they fill in.
            Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(() => image.Source = _iconService.GetPathImageSource(path, index)));

            var tile = new Border
            {
                Width = 56,
                Height = 56,
                Margin = new Thickness(3),
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                BorderBrush = Brushes.Transparent,
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                ToolTip = $"Icon {index}",
                Child = image,
            };
            // A click selects the icon; a double click also chooses it.
            tile.MouseLeftButtonDown += (_, e) =>
            {
                SelectTile(tile, index);
                if (e.ClickCount == 2) Confirm();
                e.Handled = true;
            };
            return tile;
        }

        private void SelectTile(Border tile, int index)
        {
            if (_selectedTile != null)
            {
                _selectedTile.Background = Brushes.Transparent;
                _selectedTile.BorderBrush = Brushes.Transparent;
            }
            _selectedTile = tile;
            _selectedIndex = index;
            tile.Background = FluentTheme.CardSelectedBg;
            tile.BorderBrush = FluentTheme.AccentBrush;
            _chooseBtn.IsEnabled = true;
        }

        private void Confirm()
        {
            if (_selectedTile == null) return;
            SelectedIconPath = _loadedPath;
            SelectedIconIndex = _selectedIndex;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// How many icons the file offers: one for an image file, the count ExtractIconEx reports
        /// for anything else (an .exe or .dll), and none for a missing file.
        /// </summary>
        private static int CountIcons(string path)
        {
            try
            {
                string expanded = ExpandStoredPath(path);
                if (!File.Exists(expanded)) return 0;
                if (ImageExtensions.Contains(Path.GetExtension(expanded).ToLowerInvariant())) return 1;
                // Index -1 with no output arrays returns the number of icons in the file. A
                // failure can come back as UINT_MAX, which is taken as no icons.
                uint count = Win32Interop.ExtractIconExW(expanded, -1, null, null, 0);
                return count > int.MaxValue ? 0 : (int)count;
            }
            catch
            {
                return 0;
            }
        }

        // Stored paths may be quoted or contain variables such as %SystemRoot%.
        private static string ExpandStoredPath(string path)
            => Environment.ExpandEnvironmentVariables((path ?? string.Empty).Trim().Trim('"'));
    }
}
