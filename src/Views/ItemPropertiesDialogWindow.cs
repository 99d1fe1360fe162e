/*
 * Builds and runs a modal editor for one BinItem entirely in code, with no XAML. The constructor
 * classifies the item from its Kind or its TargetPath as a system action, PowerShell command, web
 * URL or packaged app, and that classification decides which fields are shown or editable. Edits
 * stay in the text boxes and in two pending fields (_selectedWindowStyle, _selectedDelayMs) until
 * Save_Click copies them into the item and sets DialogResult to true. Cancel and Escape close with
 * false and leave the item unchanged. Controls that are never created stay null, so the update and
 * save methods check for null before touching them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using WinBins.Interop;
using WinBins.Models;

namespace WinBins.Views
{
    /// <summary>
    /// Fluent modal dialog for editing a single BinItem's properties.
    /// Styled to match the app's frameless dialog conventions (dark titlebar, owner-centered placement).
    /// Supports URLs directly in the target field, a PowerShell command, a working directory override,
    /// a Normal/Maximized/Minimized window-style segmented control, and a step-based (clamped)
    /// startup delay control.
    /// </summary>
    public class ItemPropertiesDialogWindow : Window
    {
        // Preset delay steps (ms) for the startup-delay stepper.
        private static readonly int[] DelayStepsMs = { 0, 250, 500, 1000, 2000, 3000, 5000 };

        /// <summary>
        /// The item is edited in place, and only Save_Click writes to it, so the caller sees
        /// changes only after the dialog returns true.
        /// </summary>
        private readonly BinItem _item;

        // Basic fields
        private readonly TextBox _nameBox;
        private readonly TextBox _targetBox;
        /// <summary>
        /// Stays null when the arguments row is hidden (web URLs, packaged apps, and system actions
        /// other than PowerShell). Save_Click then leaves Arguments untouched.
        /// </summary>
        private readonly TextBox _argsBox;

        // Working directory and section fields
        private readonly TextBox _workDirBox;
        /// <summary>
        /// Always created, because the section row appears for every kind of item.
        /// </summary>
        private readonly TextBox _sectionBox;

        // Window-style segmented control state
        private BinWindowStyle _selectedWindowStyle;
        /// <summary>
        /// These six controls are assigned only when the options card shows the run-window row.
        /// Otherwise they stay null, and UpdateWindowStyleVisuals returns early.
        /// </summary>
        private readonly Border _winNormalBtn;
        private readonly TextBlock _winNormalTxt;
        private readonly Border _winMaxBtn;
        private readonly TextBlock _winMaxTxt;
        private readonly Border _winMinBtn;
        private readonly TextBlock _winMinTxt;

        // Startup delay stepper state
        private readonly TextBlock _delayValueText;
        /// <summary>
        /// Starts from the stored value, which need not be one of the presets. The first StepDelay
        /// call snaps it onto the preset list.
        /// </summary>
        private int _selectedDelayMs;

        /// <summary>
        /// Null for the same item kinds that hide the run-window row. Save_Click then keeps the
        /// item's RunAsAdmin as it was.
        /// </summary>
        private readonly CheckBox _adminToggle;
        private readonly CheckBox _openAllToggle;

        /// <summary>
        /// A null existingSections is treated as empty, so no suggestion chips are shown.
        /// </summary>
        public ItemPropertiesDialogWindow(BinItem item, IEnumerable<string>? existingSections = null)
        {
            // Rejects a null item before any window setup runs.
            _item = item ?? throw new ArgumentNullException(nameof(item));
            _selectedWindowStyle = item.WindowStyle;
            _selectedDelayMs = item.OpenAllDelayMs;

            // Checks both the stored Kind and the TargetPath, so an item whose Kind no longer
            // matches its path still gets the layout for what the path looks like.
            var isSystemAction = item.Kind == BinItemKind.SystemCommand || BinItem.IsSystemCommand(item.TargetPath);
            // True only for a system action whose key equals "powershell" in any letter case. Such
            // an item keeps an editable arguments box, relabeled as the command.
            var isPowerShell = isSystemAction && string.Equals(
                BinItem.GetSystemActionKey(item.TargetPath), "powershell", StringComparison.OrdinalIgnoreCase);
            var isWebUrl = item.Kind == BinItemKind.WebUrl || BinItem.IsWebUrl(item.TargetPath);
            var isPackagedApp = item.Kind == BinItemKind.PackagedApp || BinItem.IsPackagedApp(item.TargetPath);

            Title = $"Properties — {item.Name}";
            Width = 540;
            // Width is fixed and height follows content, because the number of rows varies with
            // the item kind.
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.SingleBorderWindow;
            Background = FluentTheme.WindowBg;
            Foreground = FluentTheme.TextPrimary;
            FontFamily = FluentTheme.BodyFont;
            ShowInTaskbar = false;

            // Loads the shared theme resources into this window's own Resources, so controls
            // created below pick up the theme styles.
            FluentTheme.ApplyGlobalResources(Resources);

            // Dark titlebar to match the rest of the app.
            SourceInitialized += (_, __) =>
            {
                // The native handle exists only once SourceInitialized fires, which is why the
                // titlebar styling is deferred to this handler.
                var hwnd = new WindowInteropHelper(this).Handle;
                Win32Interop.ApplyWindows11WindowStyling(hwnd, captionMica: false, immersiveDark: false,
                    captionColorRef: FluentTheme.ActiveCaptionColorRef, rounded: false,
                    captionImmersiveDark: !FluentTheme.IsLightThemeActive);
            };

            // PreviewKeyDown tunnels from the window down, so Escape cancels even while a text box
            // has focus. Marking it handled stops it from reaching that control.
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    DialogResult = false;
                    Close();
                    e.Handled = true;
                }
            };

            // ── Content panel ──
            var root = new Border
            {
                Background = FluentTheme.WindowBg,
                Padding = new Thickness(22, 16, 22, 20),
            };

            var stack = new StackPanel();

            // Display name
            stack.Children.Add(CreateFieldLabel("Display name", 0));
            // The first label gets a top margin of 0. Every later label uses the default 12.
            _nameBox = FluentTheme.CreateTextBox(item.Name ?? string.Empty, "Item display name");
            stack.Children.Add(_nameBox);

            // Target path / URL + Browse
            stack.Children.Add(CreateFieldLabel(isWebUrl ? "Website URL" : "Target path"));
            var targetRow = new Grid();
            targetRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            targetRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _targetBox = FluentTheme.CreateTextBox(item.TargetPath ?? string.Empty, "Path or command");
            // System actions and packaged apps can't have their target edited. Save_Click skips a
            // read-only target box, so their TargetPath and Kind survive unchanged.
            if (isSystemAction || isPackagedApp)
            {
                _targetBox.IsReadOnly = true;
                _targetBox.Opacity = 0.75;
            }
            Grid.SetColumn(_targetBox, 0);
            targetRow.Children.Add(_targetBox);

            // A file picker makes sense only for file-like targets, so web URLs, packaged apps and
            // system actions get no Browse button.
            if (!isSystemAction && !isWebUrl && !isPackagedApp)
            {
                var browseBtn = FluentTheme.CreateButton("Browse...", padding: new Thickness(10, 6, 10, 6));
                browseBtn.Margin = new Thickness(8, 0, 0, 0);
                browseBtn.Click += BrowseTarget_Click;
                Grid.SetColumn(browseBtn, 1);
                targetRow.Children.Add(browseBtn);
            }

            stack.Children.Add(targetRow);

            // Arguments (shown for file targets and PowerShell commands; hidden otherwise)
            var showArgs = !isWebUrl && !isPackagedApp && (!isSystemAction || isPowerShell);
            // For example, a file target shows "Command-line arguments", a PowerShell action shows
            // "PowerShell command", and any other system action, URL or packaged app shows
            // neither.
            if (showArgs)
            {
                stack.Children.Add(CreateFieldLabel(isPowerShell ? "PowerShell command" : "Command-line arguments (optional)"));
                _argsBox = FluentTheme.CreateTextBox(item.Arguments ?? string.Empty,
                    isPowerShell ? "e.g. Get-Process | Out-GridView" : "e.g. --profile \"Work\"");
                stack.Children.Add(_argsBox);
            }

            // Working directory
            var showWorkDir = showArgs;
            // Uses the same condition as the arguments row, so _argsBox and _workDirBox are either
            // both created or both null.
            if (showWorkDir)
            {
                stack.Children.Add(CreateFieldLabel("Start in directory (optional)"));
                var workRow = new Grid();
                workRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                workRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                _workDirBox = FluentTheme.CreateTextBox(item.WorkingDirectory ?? string.Empty, "Defaults to target folder");
                Grid.SetColumn(_workDirBox, 0);
                workRow.Children.Add(_workDirBox);

                var workBrowseBtn = FluentTheme.CreateButton("Folder...", padding: new Thickness(10, 6, 10, 6));
                workBrowseBtn.Margin = new Thickness(8, 0, 0, 0);
                workBrowseBtn.Click += BrowseWorkDir_Click;
                Grid.SetColumn(workBrowseBtn, 1);
                workRow.Children.Add(workBrowseBtn);

                stack.Children.Add(workRow);
            }

            // Category / Section
            stack.Children.Add(CreateFieldLabel("Category / Tab inside Bin (optional)"));
            _sectionBox = FluentTheme.CreateTextBox(item.Section ?? string.Empty, "e.g. IDEs, Browsers, Docs (leave blank for default)");
            stack.Children.Add(_sectionBox);

            // Quick suggestions from existing sections
            var uniqueSections = (existingSections ?? Enumerable.Empty<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(6)
                .ToList();
            // Blank names are dropped, the rest are trimmed and deduplicated ignoring case (the
            // first spelling wins), and at most six are kept. For example, [" IDEs", "ides", "",
            // "Docs"] becomes ["IDEs", "Docs"].
            if (uniqueSections.Count > 0)
            {
                var suggestPanel = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
                foreach (var sect in uniqueSections)
                {
                    // Each chip's handler replaces the whole section box text with its own section
                    // name.
                    var captured = sect;
                    var chip = FluentTheme.CreateButton(captured, padding: new Thickness(9, 3, 9, 3));
                    chip.FontSize = 11.5;
                    chip.Margin = new Thickness(0, 0, 6, 4);
                    chip.Click += (_, __) => _sectionBox.Text = captured;
                    suggestPanel.Children.Add(chip);
                }
                stack.Children.Add(suggestPanel);
            }

            // ── Options card ──
            var card = new Border
            {
                Background = FluentTheme.CardBg,
                BorderBrush = FluentTheme.CardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 14, 0, 0),
            };
            var cardStack = new StackPanel();

            // The run-window and administrator rows are built only for items that also get the
            // arguments and working-directory fields. Otherwise their backing fields stay null.
            if (showWorkDir)
            {
                // Window style — segmented control
                var segTrack = new Border
                {
                    Background = FluentTheme.SegmentedTrackBg,
                    BorderBrush = FluentTheme.CardBorder,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(2),
                };
                var segPanel = new StackPanel { Orientation = Orientation.Horizontal };

                // Each option's click only records the chosen style and repaints all three, so
                // exactly one segment looks selected at a time.
                _winNormalBtn = CreateSegOption("Normal", out _winNormalTxt, () => SetWindowStyleOption(BinWindowStyle.Normal));
                _winMaxBtn = CreateSegOption("Maximized", out _winMaxTxt, () => SetWindowStyleOption(BinWindowStyle.Maximized));
                _winMinBtn = CreateSegOption("Minimized", out _winMinTxt, () => SetWindowStyleOption(BinWindowStyle.Minimized));

                segPanel.Children.Add(_winNormalBtn);
                segPanel.Children.Add(_winMaxBtn);
                segPanel.Children.Add(_winMinBtn);
                segTrack.Child = segPanel;

                cardStack.Children.Add(CreateOptionRow("Run window", segTrack, showBottomBorder: true));

                // Run as administrator
                _adminToggle = FluentTheme.CreateToggleCheckBox(null, item.RunAsAdmin);
                cardStack.Children.Add(CreateOptionRow("Always run as administrator", _adminToggle, showBottomBorder: true));
            }

            // Include in "Open all" workspace
            _openAllToggle = FluentTheme.CreateToggleCheckBox(null, item.IncludeInOpenAll);
            // Created for every item kind, so Save_Click always writes IncludeInOpenAll without a
            // null check.
            cardStack.Children.Add(CreateOptionRow("Include in \"Open all\" workspace", _openAllToggle, showBottomBorder: true));

            // Startup delay — clamped step control: [−] [value] [+], moving one preset step at a time.
            var delayPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var delayDec = FluentTheme.CreateIconButton("\uE738", "Decrease delay", false, 26, 10);
            // Both stepper buttons route through StepDelay, which clamps at the ends of the preset
            // list, so repeated clicks at a limit do nothing.
            delayDec.Click += (_, __) => StepDelay(-1);

            _delayValueText = new TextBlock
            {
                MinWidth = 58,
                TextAlignment = TextAlignment.Center,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = FluentTheme.TextPrimary,
                VerticalAlignment = VerticalAlignment.Center,
            };

            var delayInc = FluentTheme.CreateIconButton("\uE710", "Increase delay", false, 26, 10);
            delayInc.Click += (_, __) => StepDelay(+1);

            delayPanel.Children.Add(delayDec);
            delayPanel.Children.Add(_delayValueText);
            delayPanel.Children.Add(delayInc);

            cardStack.Children.Add(CreateOptionRow("Workspace launch delay", delayPanel, showBottomBorder: false));

            card.Child = cardStack;
            stack.Children.Add(card);

            // Paints the initial selection and delay label once every control exists. It is a
            // no-op for the segments when the run-window row was not built.
            UpdateWindowStyleVisuals();
            UpdateDelayText();

            // ── Button bar ──
            var btnBar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0),
            };
            var cancelBtn = FluentTheme.CreateButton("Cancel", padding: new Thickness(16, 6, 16, 6));
            cancelBtn.Margin = new Thickness(0, 0, 8, 0);
            // Closes without touching the item, just like Escape.
            cancelBtn.Click += (_, __) => { DialogResult = false; Close(); };

            var saveBtn = FluentTheme.CreateButton("Save", isPrimary: true, padding: new Thickness(20, 6, 20, 6));
            // Save_Click may keep the dialog open when the name is blank.
            saveBtn.Click += Save_Click;

            btnBar.Children.Add(cancelBtn);
            btnBar.Children.Add(saveBtn);
            stack.Children.Add(btnBar);

            root.Child = stack;
            Content = root;
        }

        // ════════════════════════════════════ LAYOUT HELPERS ════════════════════════════════════

        internal static TextBlock CreateFieldLabel(string text, double topMargin = 12) => new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = FluentTheme.TextSecondary,
            Margin = new Thickness(0, topMargin, 0, 5),
        };

        /// <summary>
        /// A Settings-style option row: title on the left, the interactive control on the right,
        /// optionally separated from the next row by a subtle divider.
        /// </summary>
        private static UIElement CreateOptionRow(string title, UIElement control, bool showBottomBorder)
        {
            // The divider is a one-pixel bottom border. The last row in the card passes false so
            // the card edge isn't doubled.
            var row = new Border
            {
                BorderBrush = FluentTheme.DividerBrush,
                BorderThickness = showBottomBorder ? new Thickness(0, 0, 0, 1) : new Thickness(0),
                Padding = new Thickness(12, 9, 12, 9),
            };

            // The control is added first and docked right, so it claims the right edge. The title
            // is added next, takes the default left dock, and with LastChildFill off it doesn't
            // stretch.
            var dock = new DockPanel { LastChildFill = false };

            DockPanel.SetDock(control, Dock.Right);
            dock.Children.Add(control);

            var titleText = new TextBlock
            {
                Text = title,
                FontSize = 12.5,
                Foreground = FluentTheme.TextPrimary,
                VerticalAlignment = VerticalAlignment.Center,
            };
            dock.Children.Add(titleText);

            row.Child = dock;
            return row;
        }

        /// <summary>Creates a single option of the Normal/Maximized/Minimized segmented control.</summary>
        private static Border CreateSegOption(string label, out TextBlock tb, Action onClick)
        {
            // The TextBlock is handed back through out so ApplySegState can restyle the label
            // separately from its border.
            tb = new TextBlock
            {
                Text = label,
                FontSize = 11.5,
                Foreground = FluentTheme.TextSecondary,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // A Transparent background, unlike a null one, makes the whole padded border
            // hit-testable, not just the text.
            var border = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(9, 4, 9, 4),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
                Child = tb,
            };
            // Marking the event handled keeps the click from bubbling further up the tree.
            border.MouseLeftButtonDown += (s, e) => { onClick?.Invoke(); e.Handled = true; };
            return border;
        }

        private void SetWindowStyleOption(BinWindowStyle style)
        {
            _selectedWindowStyle = style;
            UpdateWindowStyleVisuals();
        }

        private void UpdateWindowStyleVisuals()
        {
            // Checking one segment is enough, because all six segment fields are set together or
            // not at all.
            if (_winNormalBtn == null) return;
            ApplySegState(_winNormalBtn, _winNormalTxt, _selectedWindowStyle == BinWindowStyle.Normal);
            ApplySegState(_winMaxBtn, _winMaxTxt, _selectedWindowStyle == BinWindowStyle.Maximized);
            ApplySegState(_winMinBtn, _winMinTxt, _selectedWindowStyle == BinWindowStyle.Minimized);
        }

        private static void ApplySegState(Border border, TextBlock tb, bool active)
        {
            // The active segment gets the selected card background and semi-bold primary text. The
            // others go back to transparent with secondary text.
            border.Background = active ? FluentTheme.CardSelectedBg : Brushes.Transparent;
            tb.Foreground = active ? FluentTheme.TextPrimary : FluentTheme.TextSecondary;
            tb.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
        }

        private void StepDelay(int delta)
        {
            // Finds the largest preset not above the current value. For example, 750 ms maps to
            // index 2 (500), so +1 gives 1000 and −1 gives 250. A negative value leaves index 0,
            // so +1 gives 250.
            var idx = 0;
            for (var i = 0; i < DelayStepsMs.Length; i++)
            {
                if (DelayStepsMs[i] <= _selectedDelayMs) idx = i;
            }

            // Clamps the new index to the list bounds. At 5000 ms, +1 stays at 5000, and at 0, −1
            // stays at 0.
            var newIdx = Math.Max(0, Math.Min(DelayStepsMs.Length - 1, idx + delta));
            _selectedDelayMs = DelayStepsMs[newIdx];
            UpdateDelayText();
        }

        private void UpdateDelayText()
        {
            if (_delayValueText == null) return;
            // Zero or below reads "None", values under a second read like "250 ms", and larger
            // ones are shown in seconds with at most one decimal. For example, 1000 shows "1 s"
            // and 2500 shows "2.5 s".
            _delayValueText.Text = _selectedDelayMs <= 0
                ? "None"
                : _selectedDelayMs >= 1000
                    ? $"{_selectedDelayMs / 1000.0:0.#} s"
                    : $"{_selectedDelayMs} ms";
        }

        private void BrowseTarget_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select Target File or Application",
                Filter = "All Files (*.*)|*.*|Applications (*.exe;*.lnk;*.bat;*.cmd)|*.exe;*.lnk;*.bat;*.cmd",
                DereferenceLinks = false, // Preserves shortcut files (.lnk)
            };
            // Only a confirmed choice replaces the target text. Cancelling keeps whatever was
            // typed.
            if (dialog.ShowDialog(this) == true) _targetBox.Text = dialog.FileName;
        }

        private void BrowseWorkDir_Click(object sender, RoutedEventArgs e)
        {
            // The WinForms dialog holds native resources, so the using block disposes it after the
            // choice is read.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = "Select starting directory";
                dialog.ShowNewFolderButton = false;
                // The box is overwritten only on OK with a non-blank path.
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK &&
                    !string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    _workDirBox.Text = dialog.SelectedPath;
                }
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // A blank or whitespace-only name keeps the dialog open, focuses the name box and
            // changes nothing on the item.
            var newName = (_nameBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(newName))
            {
                _nameBox.Focus();
                return;
            }

            _item.Name = newName;

            // A blank target keeps the old path. A new path also re-derives Kind, so the item may
            // get a different layout the next time the dialog opens.
            if (!_targetBox.IsReadOnly && !string.IsNullOrWhiteSpace(_targetBox.Text))
            {
                _item.TargetPath = _targetBox.Text.Trim();
                _item.Kind = BinItem.DetectKind(_item.TargetPath);
            }

            // Null means the row was hidden, so the stored value is kept rather than cleared.
            if (_argsBox != null)
            {
                _item.Arguments = (_argsBox.Text ?? string.Empty).Trim();
            }

            if (_workDirBox != null)
            {
                _item.WorkingDirectory = (_workDirBox.Text ?? string.Empty).Trim();
            }

            // Section is always written, and a blank box stores an empty string.
            _item.Section = (_sectionBox.Text ?? string.Empty).Trim();
            // Written even when the segmented control was hidden. It started from the item's own
            // value, so in that case it doesn't change.
            _item.WindowStyle = _selectedWindowStyle;

            if (_adminToggle != null)
            {
                _item.RunAsAdmin = _adminToggle.IsChecked == true;
            }

            _item.IncludeInOpenAll = _openAllToggle.IsChecked == true;
            // Always one of the presets if the stepper was used, otherwise the value the item
            // already had.
            _item.OpenAllDelayMs = _selectedDelayMs;

            // A true result tells the caller the item was modified and can be persisted.
            DialogResult = true;
            Close();
        }
    }
}
