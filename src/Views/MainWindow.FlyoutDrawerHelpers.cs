/*
 * Builds the themed WPF pieces of the flyout options drawer and settings panels, and decides when
 * the drawer overlay is shown. The static factories return detached elements for callers to
 * compose: labels and headers, bordered cards, dividers, two-column setting rows, steppers and
 * segmented options. The stepper and segment factories return their inner TextBlock through an out
 * parameter so callers can update its text later, and they route clicks to actions the caller
 * supplies. SetFlyoutOptionsOpen stores the expanded flag, and UpdateFlyoutExpanderVisual combines
 * it with the active pane and the selected bin to set visibility, sliding the drawer in only on a
 * closed-to-open change.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WinBins.Models;
using WinBins.Services;
using WinForms = System.Windows.Forms;

namespace WinBins.Views
{
    public partial class MainWindow : Window
    {
        // ── Flyout drawer helpers ────────────────────────────────────────────

        private static TextBlock CreateDrawerSectionLabel(string text, bool isFirst = false)
        {
            // The first label gets no top margin so it sits flush with its container; every later
            // label gets 10 pixels of space above it.
            return new TextBlock
            {
                Text = text,
                FontSize = 12.0,
                FontWeight = FontWeights.SemiBold,
                Foreground = FluentTheme.TextMuted,
                Margin = new Thickness(4, isFirst ? 0 : 10, 0, 5)
            };
        }

        /// <summary>
        /// Only the card built with isLast set gets a 2-pixel bottom margin. Every other card has
        /// no outer margin.
        /// </summary>
        private static Border CreateDrawerGroupCard(bool isLast = false)
        {
            return new Border
            {
                Background = FluentTheme.CardBg,
                BorderBrush = FluentTheme.CardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 0, isLast ? 2 : 0)
            };
        }

        // Compact − [value] + stepper: a flat StackPanel of two icon buttons around a value label.
        private static StackPanel CreateBareStepper(string tooltipNoun, out TextBlock valueTextOut, Action onMinus, Action onPlus, double valueWidth = 34)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            var minusButton = FluentTheme.CreateIconButton("\uE738", "Decrease " + tooltipNoun, false, 26, 10);
            // The null-conditional invoke means a null onMinus leaves the button clickable but
            // without effect; the same applies to onPlus below.
            minusButton.Click += (_, __) => onMinus?.Invoke();
            panel.Children.Add(minusButton);

            // The label starts as "4" until the caller writes the real value through valueTextOut.
            // Its fixed width (34 by default) keeps the plus button in place when the value
            // changes between one and two digits.
            var valueText = new TextBlock
            {
                Text = "4",
                FontSize = 12.5,
                Foreground = FluentTheme.TextPrimary,
                Width = valueWidth,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The out parameter is assigned before the label is added, so callers always receive
            // the same TextBlock instance that is shown.
            valueTextOut = valueText;
            panel.Children.Add(valueText);

            var plusButton = FluentTheme.CreateIconButton("\uE710", "Increase " + tooltipNoun, false, 26, 10);
            plusButton.Click += (_, __) => onPlus?.Invoke();
            panel.Children.Add(plusButton);

            return panel;
        }

        private static Border CreateSettingsRowDivider()
        {
            return new Border
            {
                Height = 1,
                Background = FluentTheme.DividerBrush
            };
        }

        // Label on the left, control on the right.
        private static Grid CreateFlyoutSettingRow(string labelText, UIElement rightControl)
        {
            var row = new Grid
            {
                Margin = new Thickness(15, 7, 15, 7),
                MinHeight = 28
            };
            // The star column takes all remaining width and the auto column sizes to the control,
            // so extra space goes to the label and the control stays against the right edge.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var label = new TextBlock
            {
                Text = labelText,
                FontSize = 13,
                Foreground = FluentTheme.TextPrimary,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(label, 0);
            row.Children.Add(label);

            // Setting the dependency property directly lets a FrameworkElement passed in as a
            // UIElement be centred without a cast.
            rightControl.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            Grid.SetColumn(rightControl, 1);
            row.Children.Add(rightControl);

            return row;
        }

        // One option of a segmented selector; the optional glyph TextBlock is stored in Tag.
        private Border CreateSegmentOption(string glyph, string text, out TextBlock labelOut, Action onClick)
        {
            // A Transparent background, rather than none, makes the whole padded area
            // hit-testable, so clicks between or around the texts still reach MouseLeftButtonUp.
            var option = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(9, 4, 10, 4),
                Cursor = Cursors.Hand,
                Background = System.Windows.Media.Brushes.Transparent
            };

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            // When glyph is null or empty, no icon is created and Tag is set to null, so any code
            // that reads Tag must allow for that.
            TextBlock? glyphText = null;
            if (!string.IsNullOrEmpty(glyph))
            {
                glyphText = new TextBlock
                {
                    Text = glyph,
                    FontFamily = FluentTheme.IconFont,
                    FontSize = 12,
                    Foreground = FluentTheme.TextSecondary,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0)
                };
                content.Children.Add(glyphText);
            }

            var label = new TextBlock
            {
                Text = text,
                FontSize = 12,
                Foreground = FluentTheme.TextSecondary,
                VerticalAlignment = VerticalAlignment.Center
            };
            labelOut = label;
            content.Children.Add(label);

            option.Child = content;
            option.Tag = glyphText;
            // Border has no Click event, so the action runs on left-button release over the
            // option.
            option.MouseLeftButtonUp += (_, __) => onClick?.Invoke();

            return option;
        }

        private void SetFlyoutOptionsOpen(bool open)
        {
            // animateIn is true only on a false-to-true change, so calling open while already open
            // does not replay the slide-in.
            bool wasOpen = _flyoutOptionsExpanded;
            _flyoutOptionsExpanded = open;
            UpdateFlyoutExpanderVisual(open && !wasOpen);
        }

        private void UpdateFlyoutExpanderVisual(bool animateIn = false)
        {
            // Before the overlay exists the method does nothing, but the flag set by
            // SetFlyoutOptionsOpen is kept and applied on a later call.
            if (_flyoutDrawerOverlay == null)
                return;

            // The drawer shows only when expanded, the Bin pane is active and a bin is
            // selected, so switching panes or clearing the selection hides it while
            // _flyoutOptionsExpanded stays true.
            bool visible = _flyoutOptionsExpanded && _activePane == WorkspacePane.Bin && _selectedBin != null;
            _flyoutDrawerOverlay.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

            if (visible && animateIn && _flyoutDrawerTranslate != null)
            {
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                // The card slides from 22 pixels to the right into place over 160 ms while fading
                // in over 140 ms, both easing out.
                var slide = new DoubleAnimation(22, 0, TimeSpan.FromMilliseconds(160)) { EasingFunction = ease };
                var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)) { EasingFunction = ease };
                _flyoutDrawerTranslate.BeginAnimation(TranslateTransform.XProperty, slide);
                _flyoutOptionsCard.BeginAnimation(UIElement.OpacityProperty, fade);
                // Returning here skips the reset below, which would otherwise cancel the animation
                // that just started.
                return;
            }

            if (visible && _flyoutDrawerTranslate != null)
            {
                // Passing null removes any running or held animation. Without this, a finished
                // slide or fade would keep overriding X and Opacity, and the local values set here
                // would not take effect when the drawer reappears without animating, for example
                // after switching back to the Bin pane.
                _flyoutDrawerTranslate.BeginAnimation(TranslateTransform.XProperty, null);
                _flyoutDrawerTranslate.X = 0;
                _flyoutOptionsCard.BeginAnimation(UIElement.OpacityProperty, null);
                _flyoutOptionsCard.Opacity = 1;
            }
        }

        // Create a settings section header: 13px semibold, secondary text colour.
        private static TextBlock CreateSettingsSectionHeader(string text, bool isFirst = false)
        {
            // Headers are one point larger and use a stronger colour than drawer labels, and they
            // have wider spacing: 14 pixels above (0 when first) and 8 pixels below.
            return new TextBlock
            {
                Text = text,
                FontSize = 13.0,
                FontWeight = FontWeights.SemiBold,
                Foreground = FluentTheme.TextSecondary,
                Margin = new Thickness(2, isFirst ? 0 : 14, 0, 8)
            };
        }
    }
}
