using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using WinBins.Models;
using WinBins.Services;

namespace WinBins.Views
{
    /// <summary>
    /// Lists the Start-menu shortcuts and Store apps with a search box; any number can be ticked
    /// and added at once. The list loads on a worker thread, since discovery walks folders and
    /// reads shell:AppsFolder through COM.
    /// </summary>
    public class StartMenuPickerWindow : Window
    {
        private readonly IconService _iconService;
        private readonly TextBox _searchBox;
        private readonly TextBlock _statusText;
        // One tick box per app, with the DiscoveredAppEntry in its Tag.
        private readonly StackPanel _listPanel;
        private readonly Button _addBtn;
        private bool _appsListed;
        private bool _closed;

        /// <summary>The ticked apps in list order; empty until Add is pressed.</summary>
        public List<DiscoveredAppEntry> SelectedApps { get; private set; } = new List<DiscoveredAppEntry>();

        public StartMenuPickerWindow(IconService iconService)
        {
            _iconService = iconService;

            var stack = new StackPanel();

            _searchBox = FluentTheme.CreateTextBox(string.Empty, "Search installed apps");
            _searchBox.TextChanged += (_, __) => ApplyFilter();
            stack.Children.Add(_searchBox);

            _statusText = new TextBlock
            {
                Text = "Loading apps...",
                FontSize = 12,
                Foreground = FluentTheme.TextMuted,
                Margin = new Thickness(0, 10, 0, 6),
            };
            stack.Children.Add(_statusText);

            _listPanel = new StackPanel { Margin = new Thickness(6) };
            stack.Children.Add(IconPickerWindow.CreateScrolledCard(_listPanel, 380));

            stack.Children.Add(IconPickerWindow.CreateDialogButtonBar("Add", Add_Click, out _addBtn));
            _addBtn.IsEnabled = false;

            IconPickerWindow.ApplyFramedDialogLook(this, "Add Installed Apps", 520, stack);
            Loaded += (_, __) => _searchBox.Focus();
            Closed += (_, __) => _closed = true;

            // The Shell.Application object behind shell:AppsFolder wants an STA thread.
            var worker = new Thread(() =>
            {
                var apps = LauncherService.DiscoverStartMenuApps();
                Dispatcher.BeginInvoke(new Action(() => ShowApps(apps)));
            })
            {
                IsBackground = true
            };
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
        }

        private void ShowApps(List<DiscoveredAppEntry> apps)
        {
            // A dialog closed while discovery ran has nothing left to fill.
            if (_closed) return;

            foreach (var app in apps)
            {
                var image = new Image { Width = 24, Height = 24, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                // FromPath gives a shortcut or a shell:AppsFolder entry the kind whose icon the
                // tile will show. Icons load at background priority after the rows appear, so a
                // long list stays responsive.
                var item = BinItem.FromPath(app.ShortcutPath);
                Dispatcher.BeginInvoke(DispatcherPriority.Background,
                    new Action(() => image.Source = _iconService.GetItemImageSource(item)));

                var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                texts.Children.Add(new TextBlock { Text = app.Name, FontSize = 13, Foreground = FluentTheme.TextPrimary });
                texts.Children.Add(new TextBlock { Text = app.Category, FontSize = 11, Foreground = FluentTheme.TextMuted });

                var row = FluentTheme.CreateTickCheckBox(app.Name, false);
                // The name passed above makes the template show Content; the content is then the
                // icon and the two lines of text.
                row.Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { image, texts } };
                row.Margin = new Thickness(4, 3, 4, 3);
                row.Tag = app;
                row.Checked += (_, __) => UpdateAddButton();
                row.Unchecked += (_, __) => UpdateAddButton();
                _listPanel.Children.Add(row);
            }

            _appsListed = true;
            ApplyFilter();
        }

        /// <summary>
        /// Shows the rows whose name or category contains the search text; hidden rows keep their
        /// ticks, so a search does not drop what was picked before it.
        /// </summary>
        private void ApplyFilter()
        {
            if (!_appsListed) return;

            string query = _searchBox.Text.Trim();
            int shown = 0;
            foreach (CheckBox row in _listPanel.Children)
            {
                var app = (DiscoveredAppEntry)row.Tag;
                bool match = query.Length == 0
                    || (app.Name ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                    || (app.Category ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
                row.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                if (match) shown++;
            }

            _statusText.Text = shown > 1 ? $"{shown} apps"
                : shown == 1 ? "1 app"
                : query.Length == 0 ? "No apps found in the Start menu." : "No apps match the search.";
        }

        private List<DiscoveredAppEntry> GetTickedApps()
            => _listPanel.Children.Cast<CheckBox>()
                .Where(row => row.IsChecked == true)
                .Select(row => (DiscoveredAppEntry)row.Tag)
                .ToList();

        private void UpdateAddButton()
        {
            int count = GetTickedApps().Count;
            _addBtn.IsEnabled = count > 0;
            _addBtn.Content = count > 0 ? $"Add {count}" : "Add";
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            SelectedApps = GetTickedApps();
            DialogResult = true;
            Close();
        }
    }
}
