using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WinBins.Models;
using WinBins.Services;

namespace WinBins.Views
{
    /// <summary>
    /// Adds a website tile, or edits one when a URL is passed in: the address, a display name and
    /// an optional custom icon. Save keeps the dialog open until the address is a valid http or
    /// https URL.
    /// </summary>
    public class AddUrlDialogWindow : Window
    {
        private readonly IconService _iconService;
        private readonly TextBox _urlBox;
        private readonly TextBlock _urlError;
        private readonly TextBox _nameBox;
        private readonly Image _iconImage;
        private readonly UIElement _defaultIconGlyph;
        private readonly TextBlock _iconText;

        public string NormalizedUrl { get; private set; }
        public string DisplayName { get; private set; }
        // Blank means no custom icon, so the caller fetches the site's favicon.
        public string CustomIconPath { get; private set; }
        public int CustomIconIndex { get; private set; }

        public AddUrlDialogWindow(IconService iconService, string url = "", string name = "", string iconPath = "", int iconIndex = 0)
        {
            _iconService = iconService;
            CustomIconPath = iconPath ?? string.Empty;
            CustomIconIndex = iconIndex;
            bool isEdit = !string.IsNullOrWhiteSpace(url);

            var stack = new StackPanel();

            stack.Children.Add(ItemPropertiesDialogWindow.CreateFieldLabel("Website URL", 0));
            _urlBox = FluentTheme.CreateTextBox(url ?? string.Empty, "e.g. example.com or https://example.com/page");
            // The error note goes away as soon as the address is edited again.
            _urlBox.TextChanged += (_, __) => _urlError.Visibility = Visibility.Collapsed;
            stack.Children.Add(_urlBox);
            _urlError = new TextBlock
            {
                Text = "Enter a web address such as example.com or one starting with http:// or https://.",
                FontSize = 12,
                Foreground = FluentTheme.DangerBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
                Visibility = Visibility.Collapsed,
            };
            stack.Children.Add(_urlError);

            stack.Children.Add(ItemPropertiesDialogWindow.CreateFieldLabel("Display name"));
            _nameBox = FluentTheme.CreateTextBox(name ?? string.Empty, "Leave blank to use the site name");
            stack.Children.Add(_nameBox);

            // Icon: preview badge, description and Change
            stack.Children.Add(ItemPropertiesDialogWindow.CreateFieldLabel("Icon"));
            var iconRow = new Grid();
            iconRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            iconRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            iconRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _iconImage = new Image { Width = 24, Height = 24 };
            RenderOptions.SetBitmapScalingMode(_iconImage, BitmapScalingMode.HighQuality);
            _defaultIconGlyph = FluentTheme.CreateFluentIcon("\uE774", 18, FluentTheme.TextSecondary);
            var badge = new Border
            {
                Width = 38,
                Height = 38,
                CornerRadius = new CornerRadius(7),
                Background = FluentTheme.CardBg,
                BorderBrush = FluentTheme.SurfaceStroke,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 12, 0),
                Child = new Grid { Children = { _defaultIconGlyph, _iconImage } },
            };
            iconRow.Children.Add(badge);

            _iconText = new TextBlock
            {
                FontSize = 12.5,
                Foreground = FluentTheme.TextSecondary,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(_iconText, 1);
            iconRow.Children.Add(_iconText);

            var changeIconBtn = FluentTheme.CreateButton("Change...", padding: new Thickness(10, 6, 10, 6));
            changeIconBtn.Margin = new Thickness(8, 0, 0, 0);
            changeIconBtn.VerticalAlignment = VerticalAlignment.Center;
            changeIconBtn.Click += ChangeIcon_Click;
            Grid.SetColumn(changeIconBtn, 2);
            iconRow.Children.Add(changeIconBtn);
            stack.Children.Add(iconRow);

            stack.Children.Add(IconPickerWindow.CreateDialogButtonBar(isEdit ? "Save" : "Add", Save_Click, out _));

            IconPickerWindow.ApplyFramedDialogLook(this, isEdit ? "Edit Website" : "Add Website", 480, stack);
            UpdateIconPreview();
            Loaded += (_, __) => _urlBox.Focus();
        }

        private void ChangeIcon_Click(object sender, RoutedEventArgs e)
        {
            var title = string.IsNullOrWhiteSpace(_nameBox.Text) ? "Choose Icon" : "Choose Icon — " + _nameBox.Text.Trim();
            var picker = new IconPickerWindow(_iconService, CustomIconPath, CustomIconIndex,
                !string.IsNullOrWhiteSpace(CustomIconPath), title, "Reset Default Icon", "\uE777")
            {
                Owner = this
            };
            if (picker.ShowDialog() == true)
            {
                CustomIconPath = picker.SelectedIconPath ?? string.Empty;
                CustomIconIndex = picker.SelectedIconIndex;
                UpdateIconPreview();
            }
        }

        private void UpdateIconPreview()
        {
            bool hasCustom = !string.IsNullOrWhiteSpace(CustomIconPath);
            _iconImage.Source = hasCustom ? _iconService.GetPathImageSource(CustomIconPath, CustomIconIndex) : null;
            _defaultIconGlyph.Visibility = hasCustom ? Visibility.Collapsed : Visibility.Visible;
            _iconText.Text = hasCustom ? CustomIconPath : "Default website icon";
            _iconText.ToolTip = hasCustom ? CustomIconPath : null;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            string url = NormalizeUrl(_urlBox.Text);
            if (url == null)
            {
                _urlError.Visibility = Visibility.Visible;
                _urlBox.Focus();
                return;
            }

            NormalizedUrl = url;
            string name = (_nameBox.Text ?? string.Empty).Trim();
            // A blank name falls back to the host without "www.", the name a dropped link gets.
            DisplayName = name.Length > 0 ? name : BinItem.DeriveDisplayName(url);
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// The trimmed address, with "https://" put in front when no scheme was typed (as in
        /// "example.com"), or null when the result is not an http or https URL.
        /// </summary>
        private static string NormalizeUrl(string text)
        {
            string url = (text ?? string.Empty).Trim();
            if (url.Length == 0) return null;
            if (url.IndexOf("://", StringComparison.Ordinal) < 0) url = "https://" + url;
            return BinItem.IsWebUrl(url) ? url : null;
        }
    }
}
