/*
 * Supplies the app's shared Fluent colour tokens and builds styled WPF controls from code.
 * ApplyTheme chooses light or dark values from the caller's mode or from the Windows app-theme
 * registry value, writes them into the registered brushes, and then raises ThemeChanged. The
 * factory methods pass these brushes to controls in one of two ways: direct assignment, or, inside
 * templates and style setters, a binding to the brush's relay slot. Either way, controls that
 * already exist repaint when the theme switches. ApplyGlobalResources puts implicit styles for
 * scroll bars, scroll viewers, tooltips and menus into a dictionary the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Data;
using System.Windows.Markup;
using WinBins.Models;

namespace WinBins.Views;

/// <summary>
/// All members are static and shared app-wide. The public brushes are unfrozen DispatcherObjects,
/// so ApplyTheme must run on the thread that first touched this class; changing them from another
/// thread throws.
/// </summary>
public static class FluentTheme
{
    /// <summary>
    /// Raised once at the end of every ApplyTheme call, after IsLightThemeActive and all brushes
    /// hold their new values, so handlers can read them. It fires even when the theme did not
    /// actually change.
    /// </summary>
    public static event Action? ThemeChanged;

    /// <summary>
    /// False until the first ApplyTheme call, which matches the dark values the brush fields start
    /// with. ActiveCaptionColorRef derives from it: both of its values are grey, so BGR and RGB
    /// byte order read the same, and each equals that theme's ShellBg hex.
    /// </summary>
    public static bool IsLightThemeActive { get; private set; }
    /// <summary>Caption COLORREF (BGR) matching the active theme's shell background.</summary>
    public static int ActiveCaptionColorRef => IsLightThemeActive ? 0xF3F3F3 : 0x202020;

    // --- Brush helpers -------------------------------------------------------
    // Every theme brush below is a stable, long-lived SolidColorBrush instance
    // whose color ApplyTheme updates in place. Each one also owns a relay
    // ThemeBrushSlot, so templates and style setters built in this class bind
    // to the slot and follow theme switches through INotifyPropertyChanged.
    private sealed class ThemeBrushSlot : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The frozen brush that template bindings read. It is replaced, never mutated, on each
        /// theme switch.
        /// </summary>
        private Brush _brush;

        /// <summary>
        /// Bindings made by BindBrush read this property, and the change notification is what makes
        /// a bound template or setter pick up the new brush.
        /// </summary>
        public Brush Brush
        {
            get => _brush;
            set
            {
                // Compares references, not colours. SetThemeBrush always passes a new frozen brush
                // from BrushFromHex, so every ApplyTheme call raises PropertyChanged, even when
                // the colour is unchanged.
                if (!ReferenceEquals(_brush, value))
                {
                    _brush = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Brush)));
                }
            }
        }

        /// <summary>
        /// Starts with a brush that RegisterThemeBrush built from the same hex as the public brush,
        /// so bound users and direct users agree before the first ApplyTheme.
        /// </summary>
        public ThemeBrushSlot(Brush initial) => _brush = initial;
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Keyed by brush instance, because DependencyObject equality is by reference. Static field
    /// initialisers run in textual order, so this field must stay above the brush fields. If it
    /// were below them, it would still be null when RegisterThemeBrush runs, and type
    /// initialisation would fail.
    /// </summary>
    private static readonly Dictionary<SolidColorBrush, ThemeBrushSlot> _slots = new();

    /// <summary>
    /// An unparsable string throws. Every input here is a literal except in
    /// GetEffectiveAccentBrush, which catches the exception. An #AARRGGBB string carries its alpha
    /// first: for example, #0DFFFFFF is white at 0x0D of 255.
    /// </summary>
    private static Color ParseColor(string hex)
        => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>
    /// Creates two brushes per token. The first is an unfrozen public brush that callers may assign
    /// directly and whose Color changes in place. The second is a separate frozen brush held in a
    /// new slot, which templates bind to.
    /// </summary>
    private static SolidColorBrush RegisterThemeBrush(string hex)
    {
        var publicBrush = new SolidColorBrush(ParseColor(hex));
        _slots[publicBrush] = new ThemeBrushSlot(BrushFromHex(hex));
        return publicBrush;
    }

    /// <summary>
    /// Updates both sides of a token: the public brush in place, so directly assigned users
    /// repaint, and the slot with a fresh frozen brush, so bindings refresh. A brush that has no
    /// slot only gets the in-place colour change.
    /// </summary>
    private static void SetThemeBrush(SolidColorBrush publicBrush, string hex)
    {
        publicBrush.Color = ParseColor(hex);
        if (_slots.TryGetValue(publicBrush, out var slot))
            slot.Brush = BrushFromHex(hex);
    }

    /// <summary>
    /// Indexing throws KeyNotFoundException for an unregistered brush, so both callers check
    /// ContainsKey first. The binding is OneWay because the slot is only ever a source.
    /// </summary>
    private static Binding BindBrush(SolidColorBrush scb)
        => new Binding(nameof(ThemeBrushSlot.Brush)) { Source = _slots[scb], Mode = BindingMode.OneWay };

    /// <summary>
    /// A registered theme brush becomes a binding, so a template built once keeps following theme
    /// switches. Any other brush is stored as a fixed value: frozen BrushFromHex results,
    /// Brushes.Transparent or null.
    /// </summary>
    private static void SetFactoryBrush(FrameworkElementFactory factory, DependencyProperty prop, Brush? brush)
    {
        if (brush is SolidColorBrush scb && _slots.ContainsKey(scb))
            factory.SetBinding(prop, BindBrush(scb));
        else
            factory.SetValue(prop, brush);
    }

    /// <summary>
    /// Makes the same split as SetFactoryBrush, but for style and trigger setters; a Setter accepts
    /// a Binding as its value. targetName selects a named element inside a template, which is how
    /// the trigger setters below use it.
    /// </summary>
    private static Setter CreateBrushSetter(DependencyProperty prop, Brush? brush, string? targetName = null)
    {
        object? value = brush is SolidColorBrush scb && _slots.ContainsKey(scb)
            ? BindBrush(scb)
            : brush;
        return targetName is null
            ? new Setter(prop, value)
            : new Setter(prop, value, targetName);
    }

    /// <summary>
    /// Freezing makes the brush immutable and shareable. A brush returned here never changes
    /// colour, so a control given one directly keeps that colour across theme switches.
    /// </summary>
    public static SolidColorBrush BrushFromHex(string hex)
    {
        var brush = new SolidColorBrush(ParseColor(hex));
        brush.Freeze();
        return brush;
    }

    // Fluent "Neon" semantic color tokens. Dark-first values; light overrides
    // are applied by ApplyTheme at runtime.
    public static readonly SolidColorBrush ShellBg = RegisterThemeBrush("#202020");       // Dark shell background
    /// <summary>
    /// Each registration adds one slot to _slots while the class initialises. Every start value
    /// equals the one the dark branch of ApplyTheme assigns, except PopupBg's.
    /// </summary>
    public static readonly SolidColorBrush WindowBg = RegisterThemeBrush("#202020");      // Primary background canvas
    public static readonly SolidColorBrush SidebarBg = RegisterThemeBrush("#202020");     // Sidebar background
    public static readonly SolidColorBrush LayerBg = RegisterThemeBrush("#272727");       // Elevated layer surfaces
    /// <summary>
    /// Starts opaque, but ApplyTheme gives it either an alpha-based Solid fill or an almost
    /// transparent one, so its look changes on the first call even in dark mode.
    /// </summary>
    public static readonly SolidColorBrush PopupBg = RegisterThemeBrush("#2C2C2C");       // Popup background
    public static readonly SolidColorBrush FlyoutBg = RegisterThemeBrush("#2C2C2C");      // Flyout surface
    public static readonly SolidColorBrush CardBg = RegisterThemeBrush("#0DFFFFFF");      // Fluent layer fill default (5%)
    public static readonly SolidColorBrush CardHoverBg = RegisterThemeBrush("#15FFFFFF"); // Fluent layer fill secondary/hover (8%)
    public static readonly SolidColorBrush CardSelectedBg = RegisterThemeBrush("#18FFFFFF"); // Slightly brighter selected layer
    public static readonly SolidColorBrush SubtleHoverBg = RegisterThemeBrush("#12FFFFFF");  // Subtle hover overlay (7%)
    public static readonly SolidColorBrush SubtlePressedBg = RegisterThemeBrush("#0AFFFFFF"); // Subtle pressed overlay (4%)
    public static readonly SolidColorBrush InputBg = RegisterThemeBrush("#12FFFFFF");      // Control fill default (7%)
    public static readonly SolidColorBrush SegmentedTrackBg = RegisterThemeBrush("#191919"); // Segmented track
    public static readonly SolidColorBrush SurfaceStroke = RegisterThemeBrush("#14FFFFFF");  // Rest-stroke border (8%)
    public static readonly SolidColorBrush CardBorder = RegisterThemeBrush("#12FFFFFF");     // Resting border (7%)
    public static readonly SolidColorBrush SubtleBorder = RegisterThemeBrush("#1EFFFFFF");   // Hover/Focused border (12%)
    public static readonly SolidColorBrush DividerBrush = RegisterThemeBrush("#14FFFFFF");   // Structural divider (8%)
    public static readonly SolidColorBrush SwitchTrackBorder = RegisterThemeBrush("#8AFFFFFF"); // Switch track visible border (54%)
    /// <summary>
    /// Also serves as the accent for any Bin whose stored accent is blank, such as the Default
    /// preset; see GetEffectiveAccentBrush.
    /// </summary>
    public static readonly SolidColorBrush AccentBrush = RegisterThemeBrush("#60CDFF");      // Neon Cyan Accent (Neon primary)
    public static readonly SolidColorBrush AccentHoverBrush = RegisterThemeBrush("#78D6FF");  // Neon Cyan Hover
    public static readonly SolidColorBrush AccentPressedBrush = RegisterThemeBrush("#4CC2FF"); // Neon Cyan Pressed
    /// <summary>
    /// The foreground drawn on accent fills: primary button text, the checked switch thumb and the
    /// tick glyph. It flips between a dark ink and white together with the accent.
    /// </summary>
    public static readonly SolidColorBrush AccentInkBrush = RegisterThemeBrush("#001420");     // Deep Ink
    public static readonly SolidColorBrush DangerBrush = RegisterThemeBrush("#FF99A4");      // Fluent Danger / Error (pastel red)
    public static readonly SolidColorBrush SuccessBrush = RegisterThemeBrush("#6CCB5F");     // Fluent Success / Restore
    public static readonly SolidColorBrush TextPrimary = RegisterThemeBrush("#FFFFFF");      // Primary text
    public static readonly SolidColorBrush TextSecondary = RegisterThemeBrush("#C5C5C5");    // Secondary text label
    public static readonly SolidColorBrush TextMuted = RegisterThemeBrush("#8A8A8A");        // Muted hint/placeholder

    // Preset accent palette
    public static readonly Tuple<string, string>[] PresetBinAccents =
    {
        Tuple.Create("Default", string.Empty), // Neon cyan
        Tuple.Create("Blue", "#3B82F6"),       // Nocturnal Blue
        Tuple.Create("Cyan", "#06B6D4"),       // Liquid Cyan
        Tuple.Create("Emerald", "#10B981"),    // Emerald Spark
        Tuple.Create("Amber", "#F59E0B"),      // Solar Amber
        Tuple.Create("Rose", "#F43F5E"),       // Crimson Rose
        Tuple.Create("Purple", "#8B5CF6"),     // Violet Night
        Tuple.Create("Pink", "#EC4899"),       // Magenta Glow
    };

    // Segoe UI Variable (Text & Display) or Segoe UI for UI text. Segoe Fluent Icons for system icons.
    public static readonly FontFamily BodyFont = new("Segoe UI Variable Text, Segoe UI");
    /// <summary>
    /// In a comma-separated FontFamily, WPF falls back to the next listed family when the first is
    /// not installed.
    /// </summary>
    public static readonly FontFamily DisplayFont = new("Segoe UI Variable Display, Segoe UI");
    /// <summary>
    /// The second family is the fallback when the first icon font is missing, so glyphs still
    /// render.
    /// </summary>
    public static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// Applies the Fluent Design colors at runtime based on the configured Bin theme mode or Windows system setting.
    /// </summary>
    public static void ApplyTheme(BinThemeMode mode, bool useAcrylicFlyout = true)
        => ApplyTheme(mode, useAcrylicFlyout ? BinBackdropStyle.Acrylic : BinBackdropStyle.Solid);

    /// <summary>
    /// Applies theme colors and optional user backdrop opacity.
    /// opacityPercent: 15 (super transparent) to 100 (opaque). Default 82.
    /// </summary>
    public static void ApplyTheme(BinThemeMode mode, BinBackdropStyle backdrop, int opacityPercent = 82)
    {
        // Thanks to short-circuit evaluation, the registry is read only in System mode and only
        // during this call. A later change to the Windows setting is not picked up until
        // ApplyTheme runs again.
        bool isLight = mode == BinThemeMode.Light || (mode == BinThemeMode.System && IsWindowsAppLightMode());
        IsLightThemeActive = isLight;
        // Clamps the opacity to 15..100 before deriving alpha; for example, 200 becomes 100 and 5
        // becomes 15.
        int clamped = Math.Max(15, Math.Min(100, opacityPercent));
        // Converts percent to a byte: 82 gives 255*82/100 = 209.1, which rounds to 209 (0xD1); 15
        // gives 38 (0x26); 100 gives 255. Only the Solid PopupBg fill uses this value.
        byte popupAlpha = (byte)Math.Round(255.0 * clamped / 100.0);

        // Each branch assigns every one of the 27 registered brushes. A new token must be added to
        // both branches, or it keeps its previous colour after a switch.
        if (isLight)
        {
            SetThemeBrush(ShellBg, "#F3F3F3");
            SetThemeBrush(WindowBg, "#F3F3F3");
            SetThemeBrush(SidebarBg, "#F3F3F3");
            SetThemeBrush(LayerBg, "#FBFBFB");
            // Only the "Solid" backdrop style uses a real flat fill; every other style
            // uses a nearly transparent base.
            SetThemeBrush(PopupBg, backdrop == BinBackdropStyle.Solid
                ? $"#{popupAlpha:X2}F6F6F6"
                : "#01FFFFFF");
            SetThemeBrush(FlyoutBg, "#F9F9F9");
            // Light cards are a mostly opaque white layer, while hover and selection switch to
            // faint black overlays; dark mode uses white overlays for all three.
            SetThemeBrush(CardBg, "#B8FFFFFF");
            SetThemeBrush(CardHoverBg, "#09000000");
            SetThemeBrush(CardSelectedBg, "#10000000");
            SetThemeBrush(SubtleHoverBg, "#0B000000");
            SetThemeBrush(SubtlePressedBg, "#14000000");
            // Opaque white in light mode, whereas the dark value is a translucent white overlay
            // over the surface beneath.
            SetThemeBrush(InputBg, "#FFFFFF");
            SetThemeBrush(SegmentedTrackBg, "#EBEBEB");
            SetThemeBrush(SurfaceStroke, "#16000000");
            SetThemeBrush(CardBorder, "#12000000");
            SetThemeBrush(SubtleBorder, "#20000000");
            SetThemeBrush(DividerBrush, "#14000000");
            SetThemeBrush(SwitchTrackBorder, "#72000000");
            SetThemeBrush(AccentBrush, "#005FB8");
            SetThemeBrush(AccentHoverBrush, "#196EC0");
            SetThemeBrush(AccentPressedBrush, "#00529E");
            SetThemeBrush(AccentInkBrush, "#FFFFFF");
            SetThemeBrush(DangerBrush, "#C42B1C");
            SetThemeBrush(SuccessBrush, "#0F7B0F");
            SetThemeBrush(TextPrimary, "#1A1A1A");
            SetThemeBrush(TextSecondary, "#484848");
            SetThemeBrush(TextMuted, "#6E6E6E");
        }
        else
        {
            SetThemeBrush(ShellBg, "#202020");
            SetThemeBrush(WindowBg, "#202020");
            SetThemeBrush(SidebarBg, "#202020");
            SetThemeBrush(LayerBg, "#272727");
            // X2 writes the alpha byte as two upper-case hex digits ahead of the RGB, so 82% gives
            // #D1242424. Any backdrop other than Solid gets alpha 0x01 instead.
            SetThemeBrush(PopupBg, backdrop == BinBackdropStyle.Solid
                ? $"#{popupAlpha:X2}242424"
                : "#01000000");
            SetThemeBrush(FlyoutBg, "#2C2C2C");
            SetThemeBrush(CardBg, "#0DFFFFFF");
            SetThemeBrush(CardHoverBg, "#15FFFFFF");
            SetThemeBrush(CardSelectedBg, "#18FFFFFF");
            SetThemeBrush(SubtleHoverBg, "#12FFFFFF");
            SetThemeBrush(SubtlePressedBg, "#0AFFFFFF");
            SetThemeBrush(InputBg, "#12FFFFFF");
            SetThemeBrush(SegmentedTrackBg, "#191919");
            SetThemeBrush(SurfaceStroke, "#14FFFFFF");
            SetThemeBrush(CardBorder, "#12FFFFFF");
            SetThemeBrush(SubtleBorder, "#1EFFFFFF");
            SetThemeBrush(DividerBrush, "#14FFFFFF");
            SetThemeBrush(SwitchTrackBorder, "#8AFFFFFF");
            SetThemeBrush(AccentBrush, "#60CDFF");
            SetThemeBrush(AccentHoverBrush, "#78D6FF");
            SetThemeBrush(AccentPressedBrush, "#4CC2FF");
            SetThemeBrush(AccentInkBrush, "#001420");
            SetThemeBrush(DangerBrush, "#FF99A4");
            SetThemeBrush(SuccessBrush, "#6CCB5F");
            SetThemeBrush(TextPrimary, "#FFFFFF");
            SetThemeBrush(TextSecondary, "#C5C5C5");
            SetThemeBrush(TextMuted, "#8A8A8A");
        }
        // Handlers run synchronously before ApplyTheme returns, and an exception in one reaches
        // ApplyTheme's caller after all brushes are already updated.
        ThemeChanged?.Invoke();
    }

    /// <summary>
    /// Reads the per-user AppsUseLightTheme value; only a non-zero value means light.
    /// </summary>
    public static bool IsWindowsAppLightMode()
    {
        try
        {
            // Opened read-only, because the second argument is false, and disposed by the using
            // declaration when the method returns.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", false);
            if (key != null)
            {
                // The default of 0 covers a missing value, so dark is the fallback.
                // Convert.ToInt32 accepts the usual DWORD but throws on a non-numeric string,
                // which the empty catch turns into false.
                var appsUseLightTheme = key.GetValue("AppsUseLightTheme", 0);
                return Convert.ToInt32(appsUseLightTheme) != 0;
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Entries keyed by Type act as implicit styles for every control of that type within the
    /// dictionary's scope. Calling again replaces them with new instances, and a null dictionary is
    /// ignored.
    /// </summary>
    public static void ApplyGlobalResources(ResourceDictionary resources)
    {
        if (resources == null) return;

        // The scroll bar style is parsed from XAML and the scroll viewer style only adds a wheel
        // handler. The other three are built from element factories, with bindings to theme slots.
        resources[typeof(ScrollBar)] = CreateWin11ScrollBarStyle();
        resources[typeof(ScrollViewer)] = CreateGentleScrollViewerStyle();
        resources[typeof(ToolTip)] = CreateWin11ToolTipStyle();
        resources[typeof(ContextMenu)] = CreateWin11ContextMenuStyle();
        resources[typeof(MenuItem)] = CreateWin11MenuItemStyle();
    }

    /// <summary>
    /// Adds only a wheel handler, so every other ScrollViewer property keeps its default.
    /// </summary>
    private static Style CreateGentleScrollViewerStyle()
    {
        var style = new Style(typeof(ScrollViewer));
        // The EventSetter attaches the static handler to each ScrollViewer that takes this style,
        // with that viewer as the sender.
        style.Setters.Add(new EventSetter(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(OnScrollViewerPreviewMouseWheel)));
        return style;
    }

    /// <summary>
    /// Replaces the default wheel step with a smaller fixed step for every ScrollViewer that uses
    /// the implicit style. Shift is left to default handling so horizontal scrolling keeps working,
    /// and an event that is already handled, or has zero delta, is not changed. A viewer that
    /// scrolls by items keeps the default step, since its offsets are not pixels.
    /// </summary>
    private static void OnScrollViewerPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || e.Delta == 0) return;
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) return;

        // The preview tunnels from the outermost viewer in, so a viewer leaves the wheel to a
        // scrollable viewer nested under the pointer.
        for (var node = e.OriginalSource as DependencyObject; node != null && node != sender;
             node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
        {
            // Stops at the first nested viewer that has vertical room. The walk uses the visual
            // parent for visuals and the logical parent otherwise, because text elements such as a
            // Run have no visual parent.
            if (node is ScrollViewer inner && inner.ScrollableHeight > 0) return;
        }

        // A viewer with ScrollableHeight 0 leaves the event unhandled, so an outer viewer or
        // default handling can still use it.
        if (sender is ScrollViewer scrollViewer && scrollViewer.ScrollableHeight > 0 && !scrollViewer.CanContentScroll)
        {
            // Natural mouse wheel delta (+120 per notch step is upward). We scroll 0.22 pixel per delta tick (approx 26 pixels per notch).
            double scrollAmount = -e.Delta * 0.22;
            // Worked case: one notch down has Delta -120, so scrollAmount is +26.4. From offset
            // 100 with ScrollableHeight 110, the target is min(110, 126.4) = 110; clamping keeps
            // it within 0..ScrollableHeight.
            double target = Math.Max(0, Math.Min(scrollViewer.ScrollableHeight, scrollViewer.VerticalOffset + scrollAmount));
            scrollViewer.ScrollToVerticalOffset(target);
            // Marking the event handled stops the normal wheel handling from scrolling the same
            // viewer a second time by the default step.
            e.Handled = true;
        }
    }

    private static Style CreateWin11ScrollBarStyle()
    {
        // Parsed from a XAML string because a Track with its parts needs the PART_Track name that
        // ScrollBar looks up. IsDirectionReversed keeps the thumb at the top when the offset is 0;
        // a horizontal bar is 8 pixels high instead of wide and keeps the thumb at the left.
        // The thumb colours are fixed mid-grey values with alpha, so they do not follow theme
        // switches.
        const string xaml = """
<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
       xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
       TargetType='{x:Type ScrollBar}'>
    <Setter Property='Background' Value='Transparent'/>
    <Setter Property='Width' Value='8'/>
    <Setter Property='MinWidth' Value='8'/>
    <Setter Property='Template'>
        <Setter.Value>
            <ControlTemplate TargetType='{x:Type ScrollBar}'>
                <Grid Background='Transparent'>
                    <Track x:Name='PART_Track' IsDirectionReversed='True'>
                        <Track.DecreaseRepeatButton>
                            <RepeatButton x:Name='PageBack' Command='ScrollBar.PageUpCommand' Opacity='0' Focusable='False'/>
                        </Track.DecreaseRepeatButton>
                        <Track.Thumb>
                            <Thumb>
                                <Thumb.Template>
                                    <ControlTemplate TargetType='{x:Type Thumb}'>
                                        <Border x:Name='Pill' Background='#48888888' CornerRadius='3' Margin='1.5,2,1.5,2'/>
                                        <ControlTemplate.Triggers>
                                            <Trigger Property='IsMouseOver' Value='True'>
                                                <Setter TargetName='Pill' Property='Background' Value='#80888888'/>
                                                <Setter TargetName='Pill' Property='Margin' Value='1,2,1,2'/>
                                            </Trigger>
                                        </ControlTemplate.Triggers>
                                    </ControlTemplate>
                                </Thumb.Template>
                            </Thumb>
                        </Track.Thumb>
                        <Track.IncreaseRepeatButton>
                            <RepeatButton x:Name='PageForward' Command='ScrollBar.PageDownCommand' Opacity='0' Focusable='False'/>
                        </Track.IncreaseRepeatButton>
                    </Track>
                </Grid>
                <ControlTemplate.Triggers>
                    <Trigger Property='Orientation' Value='Horizontal'>
                        <Setter TargetName='PART_Track' Property='IsDirectionReversed' Value='False'/>
                        <Setter TargetName='PageBack' Property='Command' Value='{x:Static ScrollBar.PageLeftCommand}'/>
                        <Setter TargetName='PageForward' Property='Command' Value='{x:Static ScrollBar.PageRightCommand}'/>
                    </Trigger>
                </ControlTemplate.Triggers>
            </ControlTemplate>
        </Setter.Value>
    </Setter>
    <Style.Triggers>
        <Trigger Property='Orientation' Value='Horizontal'>
            <Setter Property='Width' Value='Auto'/>
            <Setter Property='MinWidth' Value='0'/>
            <Setter Property='Height' Value='8'/>
            <Setter Property='MinHeight' Value='8'/>
        </Trigger>
    </Style.Triggers>
</Style>
""";
        // Parsing builds a new Style on each call, and invalid markup would throw from here into
        // ApplyGlobalResources. The page repeat buttons are invisible at Opacity 0 but still take
        // clicks, so clicking the track above or below the thumb pages.
        return (Style)XamlReader.Parse(xaml);
    }

    /// <summary>
    /// The template is only a rounded Border around a ContentPresenter, which picks up the
    /// ToolTip's Content by itself. Padding is fixed on the border, so a ToolTip's own Padding
    /// property has no effect under this template.
    /// </summary>
    private static Style CreateWin11ToolTipStyle()
    {
        var style = new Style(typeof(ToolTip));
        
        var template = new ControlTemplate(typeof(ToolTip));
        var borderFactory = new FrameworkElementFactory(typeof(Border));
        SetFactoryBrush(borderFactory, Border.BackgroundProperty, FlyoutBg);
        SetFactoryBrush(borderFactory, Border.BorderBrushProperty, SubtleBorder);
        borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        borderFactory.SetValue(Border.PaddingProperty, new Thickness(10, 6, 10, 6));
        
        var contentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        borderFactory.AppendChild(contentFactory);
        
        template.VisualTree = borderFactory;
        
        // Foreground is bound through the slot and inherited by the presented content, while the
        // font family and size are fixed setters.
        style.Setters.Add(CreateBrushSetter(Control.ForegroundProperty, TextPrimary));
        style.Setters.Add(new Setter(Control.FontFamilyProperty, BodyFont));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 12.0));
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        
        return style;
    }

    /// <summary>
    /// IsItemsHost makes the StackPanel the panel the menu's items are generated into. Cycle makes
    /// arrow keys wrap from the last item to the first.
    /// </summary>
    private static Style CreateWin11ContextMenuStyle()
    {
        var style = new Style(typeof(ContextMenu));
        
        var template = new ControlTemplate(typeof(ContextMenu));
        var borderFactory = new FrameworkElementFactory(typeof(Border));
        SetFactoryBrush(borderFactory, Border.BackgroundProperty, FlyoutBg);
        SetFactoryBrush(borderFactory, Border.BorderBrushProperty, SubtleBorder);
        borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        borderFactory.SetValue(Border.PaddingProperty, new Thickness(4));
        
        var stackFactory = new FrameworkElementFactory(typeof(StackPanel));
        stackFactory.SetValue(Panel.IsItemsHostProperty, true);
        stackFactory.SetValue(KeyboardNavigation.DirectionalNavigationProperty, KeyboardNavigationMode.Cycle);
        
        borderFactory.AppendChild(stackFactory);
        template.VisualTree = borderFactory;
        
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        style.Setters.Add(new Setter(ContextMenu.HasDropShadowProperty, true));
        
        return style;
    }

    /// <summary>
    /// One template serves every menu item, top-level or nested. A Grid stacks the visible row and
    /// the submenu Popup in the same cell, and since a Popup takes no layout space, only the row
    /// sizes the item.
    /// </summary>
    public static Style CreateWin11MenuItemStyle()
    {
        var style = new Style(typeof(MenuItem));
        
        var template = new ControlTemplate(typeof(MenuItem));
        
        var gridFactory = new FrameworkElementFactory(typeof(Grid));
        
        // Named so that triggers can target it. Its Transparent fill makes the whole row
        // hit-testable, where a null background would leave only the text clickable.
        var menuRowFactory = new FrameworkElementFactory(typeof(Border), "MenuRow");
        menuRowFactory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        menuRowFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        menuRowFactory.SetValue(Border.PaddingProperty, new Thickness(10, 7, 12, 7));
        menuRowFactory.SetValue(Border.MarginProperty, new Thickness(1));
        
        // Three columns: an auto-sized icon, a star-sized header and an auto-sized chevron. The
        // icon column shrinks to zero when IconHost is collapsed.
        var rowGridFactory = new FrameworkElementFactory(typeof(Grid));
        var col1 = new FrameworkElementFactory(typeof(ColumnDefinition));
        col1.SetValue(ColumnDefinition.WidthProperty, GridLength.Auto);
        var col2 = new FrameworkElementFactory(typeof(ColumnDefinition));
        col2.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star));
        var col3 = new FrameworkElementFactory(typeof(ColumnDefinition));
        col3.SetValue(ColumnDefinition.WidthProperty, GridLength.Auto);
        
        rowGridFactory.AppendChild(col1);
        rowGridFactory.AppendChild(col2);
        rowGridFactory.AppendChild(col3);
        
        var iconHostFactory = new FrameworkElementFactory(typeof(ContentPresenter), "IconHost");
        // ContentSource "Icon" binds this presenter to the MenuItem's Icon property instead of its
        // Content.
        iconHostFactory.SetValue(ContentPresenter.ContentSourceProperty, "Icon");
        iconHostFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        iconHostFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 0));
        iconHostFactory.SetValue(Grid.ColumnProperty, 0);
        
        var headerFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        headerFactory.SetValue(ContentPresenter.ContentSourceProperty, "Header");
        // With RecognizesAccessKey, an underscore in a string header marks the access key, so
        // "_Open" shows "Open" with O as the key.
        headerFactory.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        headerFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        headerFactory.SetValue(Grid.ColumnProperty, 1);
        
        var chevronFactory = new FrameworkElementFactory(typeof(TextBlock), "SubmenuChevron");
        chevronFactory.SetValue(TextBlock.TextProperty, "\uE76C");
        chevronFactory.SetValue(TextBlock.FontFamilyProperty, IconFont);
        chevronFactory.SetValue(TextBlock.FontSizeProperty, 10.0);
        SetFactoryBrush(chevronFactory, TextBlock.ForegroundProperty, TextMuted);
        chevronFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        chevronFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(14, 0, 0, 0));
        // Collapsed by default; the HasItems trigger below shows it only for items that have
        // children.
        chevronFactory.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        chevronFactory.SetValue(Grid.ColumnProperty, 2);
        
        rowGridFactory.AppendChild(iconHostFactory);
        rowGridFactory.AppendChild(headerFactory);
        rowGridFactory.AppendChild(chevronFactory);
        
        menuRowFactory.AppendChild(rowGridFactory);
        
        // MenuItem looks for a part named PART_Popup to manage its submenu. IsOpen follows
        // IsSubmenuOpen through the TemplatedParent binding, and Placement Right with a 2-pixel
        // offset opens the submenu beside the row.
        var popupFactory = new FrameworkElementFactory(typeof(Popup), "PART_Popup");
        // AllowsTransparency lets the submenu border's rounded corners show without a square
        // backing behind them.
        popupFactory.SetValue(Popup.AllowsTransparencyProperty, true);
        popupFactory.SetValue(Popup.PlacementProperty, PlacementMode.Right);
        popupFactory.SetValue(Popup.HorizontalOffsetProperty, 2.0);
        popupFactory.SetValue(UIElement.FocusableProperty, false);
        popupFactory.SetValue(Popup.PopupAnimationProperty, PopupAnimation.Fade);
        popupFactory.SetBinding(Popup.IsOpenProperty, new Binding("IsSubmenuOpen") 
        { 
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) 
        });
        
        var submenuBorderFactory = new FrameworkElementFactory(typeof(Border));
        SetFactoryBrush(submenuBorderFactory, Border.BackgroundProperty, FlyoutBg);
        SetFactoryBrush(submenuBorderFactory, Border.BorderBrushProperty, SubtleBorder);
        submenuBorderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        submenuBorderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        submenuBorderFactory.SetValue(Border.PaddingProperty, new Thickness(4));
        
        var scrollViewerFactory = new FrameworkElementFactory(typeof(ScrollViewer));
        scrollViewerFactory.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        scrollViewerFactory.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        // Once the items pass 380 pixels, the submenu scrolls vertically. Horizontal scrolling is
        // disabled, so items take the popup's width.
        scrollViewerFactory.SetValue(FrameworkElement.MaxHeightProperty, 380.0);
        
        var subStackFactory = new FrameworkElementFactory(typeof(StackPanel));
        subStackFactory.SetValue(Panel.IsItemsHostProperty, true);
        subStackFactory.SetValue(KeyboardNavigation.DirectionalNavigationProperty, KeyboardNavigationMode.Cycle);
        
        scrollViewerFactory.AppendChild(subStackFactory);
        submenuBorderFactory.AppendChild(scrollViewerFactory);
        popupFactory.AppendChild(submenuBorderFactory);
        
        gridFactory.AppendChild(menuRowFactory);
        gridFactory.AppendChild(popupFactory);
        
        template.VisualTree = gridFactory;
        
        // A null Value matches items whose Icon was never set, which collapses IconHost along with
        // its 10-pixel right margin.
        var noIconTrigger = new Trigger { Property = MenuItem.IconProperty, Value = null };
        noIconTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed, "IconHost"));
        template.Triggers.Add(noIconTrigger);
        
        var submenuTrigger = new Trigger { Property = ItemsControl.HasItemsProperty, Value = true };
        submenuTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "SubmenuChevron"));
        template.Triggers.Add(submenuTrigger);
        
        // IsHighlighted is true for both mouse hover and keyboard selection, so arrow-key
        // navigation shows the same fill.
        var isHoverTrigger = new Trigger { Property = MenuItem.IsHighlightedProperty, Value = true };
        isHoverTrigger.Setters.Add(CreateBrushSetter(Border.BackgroundProperty, SubtleHoverBg, "MenuRow"));
        template.Triggers.Add(isHoverTrigger);
        
        style.Setters.Add(new Setter(Control.FontFamilyProperty, BodyFont));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
        style.Setters.Add(CreateBrushSetter(Control.ForegroundProperty, TextPrimary));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        
        return style;
    }

    /// <summary>
    /// Returns a TextBlock drawing the glyph in IconFont. The default foreground is the public
    /// TextPrimary brush, assigned directly; it still follows theme switches because its colour
    /// changes in place.
    /// </summary>
    public static UIElement CreateFluentIcon(string glyph, double size = 14, Brush? foreground = null)
    {
        return new TextBlock
        {
            Text = glyph,
            FontFamily = IconFont,
            FontSize = size,
            Foreground = foreground ?? TextPrimary,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
    }

    /// <summary>
    /// Flag precedence is isDangerSolid, then isPrimary, then isDanger or isSubtle. For example,
    /// isPrimary with isDanger gives an accent fill and AccentInkBrush text, and the danger flag is
    /// ignored.
    /// </summary>
    public static Button CreateButton(string text, bool isPrimary = false, bool isSubtle = false, bool isDanger = false, Thickness? padding = null, string? iconGlyph = null, bool isDangerSolid = false)
    {
        var btn = new Button
        {
            FontFamily = BodyFont,
            FontSize = 13,
            FontWeight = isPrimary || isDangerSolid ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = isDangerSolid
                ? TextPrimary
                : isPrimary
                    ? AccentInkBrush
                    : isDanger ? DangerBrush : TextPrimary,
            Cursor = Cursors.Hand,
            Padding = padding ?? new Thickness(12, 6, 12, 6)
        };

        // The content depends on which strings are set. Both give an icon-then-label stack; icon
        // only gives a single icon TextBlock; otherwise the content is the text itself, possibly
        // null, which the presenter shows in the button's font.
        object content;
        if (!string.IsNullOrEmpty(iconGlyph) && !string.IsNullOrEmpty(text))
        {
            var stack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The child TextBlocks get colour and font as local values, using the same precedence
            // as the button's Foreground, so a later change to btn.Foreground does not reach them.
            stack.Children.Add(new TextBlock
            {
                Text = iconGlyph,
                FontFamily = IconFont,
                FontSize = 13,
                Foreground = isDangerSolid ? TextPrimary : isPrimary ? AccentInkBrush : (isDanger ? DangerBrush : TextPrimary),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 7, 0)
            });
            stack.Children.Add(new TextBlock
            {
                Text = text,
                FontFamily = BodyFont,
                FontSize = 13,
                FontWeight = isPrimary || isDangerSolid ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = isDangerSolid ? TextPrimary : isPrimary ? AccentInkBrush : (isDanger ? DangerBrush : TextPrimary),
                VerticalAlignment = VerticalAlignment.Center
            });
            content = stack;
        }
        else if (!string.IsNullOrEmpty(iconGlyph))
        {
            content = CreateFluentIcon(iconGlyph, 13.5, isDangerSolid ? TextPrimary : isPrimary ? AccentInkBrush : (isDanger ? DangerBrush : TextPrimary));
        }
        else
        {
            content = text;
        }
        btn.Content = content;

        // The solid-danger fills, and the white-tinted border shared by solid-danger and primary
        // buttons, are frozen BrushFromHex values that stay the same in both themes. The remaining
        // choices are registered theme brushes or Transparent, and SetFactoryBrush turns the
        // registered ones into bindings.
        var bg = isDangerSolid ? BrushFromHex("#C42B1C") : (isPrimary ? AccentBrush : (isSubtle ? Brushes.Transparent : CardBg));
        var bgHover = isDangerSolid ? BrushFromHex("#D6392A") : (isPrimary ? AccentHoverBrush : (isSubtle ? SubtleHoverBg : CardHoverBg));
        // Pressed has no case of its own for subtle buttons: subtle and standard buttons both use
        // SubtlePressedBg.
        var bgPressed = isDangerSolid ? BrushFromHex("#A92315") : (isPrimary ? AccentPressedBrush : SubtlePressedBg);
        var borderColor = isDangerSolid ? BrushFromHex("#28FFFFFF") : (isPrimary ? BrushFromHex("#28FFFFFF") : (isSubtle ? Brushes.Transparent : SurfaceStroke));

        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border), "rootBorder");
        SetFactoryBrush(border, Border.BackgroundProperty, bg);
        SetFactoryBrush(border, Border.BorderBrushProperty, borderColor);
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        // TemplateBinding to Padding lets the caller's padding reach the border, whether the
        // default 12,6,12,6 or CreateIconButton's zero.
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));

        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;

        // Trigger order matters. A pressed button is also under the mouse, and the later pressed
        // trigger wins over hover for the same target and property.
        var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hoverTrigger.Setters.Add(CreateBrushSetter(Border.BackgroundProperty, bgHover, "rootBorder"));
        template.Triggers.Add(hoverTrigger);

        var pressedTrigger = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        pressedTrigger.Setters.Add(CreateBrushSetter(Border.BackgroundProperty, bgPressed, "rootBorder"));
        template.Triggers.Add(pressedTrigger);
        
        var disabledTrigger = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        // A disabled button dims the whole border, content included, to 35% rather than swapping
        // colours.
        disabledTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.35, "rootBorder"));
        template.Triggers.Add(disabledTrigger);

        btn.Template = template;
        return btn;
    }

    /// <summary>
    /// Builds a subtle button with null text and zero padding, so CreateButton takes its icon-only
    /// branch and Content is an icon TextBlock sized 13.5, which is then resized to iconSize. An
    /// empty glyph leaves Content null and skips the resize.
    /// </summary>
    public static Button CreateIconButton(string glyph, string? tooltip = null, bool isDanger = false, double size = 30, double iconSize = 13)
    {
        var btn = CreateButton(null!, false, true, isDanger, new Thickness(0), glyph);
        btn.Width = size;
        btn.Height = size;
        if (btn.Content is TextBlock tb)
        {
            tb.FontSize = iconSize;
        }
        if (!string.IsNullOrEmpty(tooltip))
        {
            btn.ToolTip = tooltip;
        }
        return btn;
    }

    /// <summary>
    /// Background and border brushes are set on the control and reach the template through
    /// TemplateBinding, so a caller can override them per box. The public brushes assigned here
    /// follow theme switches in place.
    /// </summary>
    public static TextBox CreateTextBox(string initialText = "", string placeholder = "")
    {
        var tb = new TextBox
        {
            Text = initialText ?? string.Empty,
            FontFamily = BodyFont,
            FontSize = 13.5,
            Foreground = TextPrimary,
            CaretBrush = AccentBrush,
            Background = InputBg,
            BorderBrush = SurfaceStroke,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 6, 10, 6),
            VerticalContentAlignment = VerticalAlignment.Center
        };

        var template = new ControlTemplate(typeof(TextBox));
        var gridFactory = new FrameworkElementFactory(typeof(Grid));

        var borderFactory = new FrameworkElementFactory(typeof(Border), "tbBorder");
        borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        borderFactory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));

        var contentGridFactory = new FrameworkElementFactory(typeof(Grid));
        // TextBox draws its editable text inside the element named PART_ContentHost; without that
        // name the box would show no text.
        var scrollViewerFactory = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        scrollViewerFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 2, 0));
        contentGridFactory.AppendChild(scrollViewerFactory);

        // An empty placeholder means no watermark element and no trigger are created at all.
        if (!string.IsNullOrEmpty(placeholder))
        {
            var watermarkFactory = new FrameworkElementFactory(typeof(TextBlock), "WatermarkText");
            watermarkFactory.SetValue(TextBlock.TextProperty, placeholder);
            SetFactoryBrush(watermarkFactory, TextBlock.ForegroundProperty, TextMuted);
            watermarkFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 0, 10, 0));
            watermarkFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            watermarkFactory.SetValue(UIElement.IsHitTestVisibleProperty, false);
            watermarkFactory.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            contentGridFactory.AppendChild(watermarkFactory);

            // The watermark shows only while Text equals the empty string, so typing any
            // character, even a space, hides it.
            var phTrigger = new Trigger { Property = TextBox.TextProperty, Value = string.Empty };
            phTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "WatermarkText"));
            template.Triggers.Add(phTrigger);
        }

        borderFactory.AppendChild(contentGridFactory);
        gridFactory.AppendChild(borderFactory);

        // The 2-pixel FocusLine lies over the border's bottom edge in the same Grid cell. It rests
        // in SubtleBorder and turns AccentBrush while the box has keyboard focus.
        var underlineFactory = new FrameworkElementFactory(typeof(Border), "FocusLine");
        underlineFactory.SetValue(FrameworkElement.HeightProperty, 2.0);
        underlineFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Bottom);
        underlineFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(0, 0, 5, 5));
        SetFactoryBrush(underlineFactory, Border.BackgroundProperty, SubtleBorder);
        gridFactory.AppendChild(underlineFactory);

        template.VisualTree = gridFactory;

        var focusTrigger = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        // While focused, tbBorder is forced to InputBg, so a caller's custom Background shows only
        // when the box is unfocused.
        focusTrigger.Setters.Add(CreateBrushSetter(Border.BackgroundProperty, InputBg, "tbBorder"));
        focusTrigger.Setters.Add(CreateBrushSetter(Border.BackgroundProperty, AccentBrush, "FocusLine"));
        template.Triggers.Add(focusTrigger);

        tb.Template = template;
        return tb;
    }

    /// <summary>
    /// A title editor that looks like plain text at rest: the border and underline stay transparent
    /// until hover adds a subtle fill and focus adds the input fill, stroke and accent underline.
    /// </summary>
    public static TextBox CreateInlineTitleTextBox(string initialText = "")
    {
        var tb = new TextBox
        {
            Text = initialText ?? string.Empty,
            FontFamily = DisplayFont,
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Foreground = TextPrimary,
            CaretBrush = AccentBrush,
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 2, 8, 3),
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = "Click to rename Bin"
        };

        var template = new ControlTemplate(typeof(TextBox));
        var gridFactory = new FrameworkElementFactory(typeof(Grid));

        var borderFactory = new FrameworkElementFactory(typeof(Border), "TitleBorder");
        borderFactory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        borderFactory.SetValue(Border.BorderBrushProperty, Brushes.Transparent);
        borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));

        // Uses the same required part name as in CreateTextBox, without which no text would be
        // shown.
        var scrollViewerFactory = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        borderFactory.AppendChild(scrollViewerFactory);
        gridFactory.AppendChild(borderFactory);

        var underlineFactory = new FrameworkElementFactory(typeof(Border), "TitleFocusLine");
        underlineFactory.SetValue(FrameworkElement.HeightProperty, 2.0);
        underlineFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Bottom);
        underlineFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(1));
        underlineFactory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        gridFactory.AppendChild(underlineFactory);

        template.VisualTree = gridFactory;

        // The focus trigger comes later, so a box that is both hovered and focused shows the focus
        // fill.
        var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hoverTrigger.Setters.Add(CreateBrushSetter(Border.BackgroundProperty, SubtleHoverBg, "TitleBorder"));
        template.Triggers.Add(hoverTrigger);

        var focusTrigger = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        focusTrigger.Setters.Add(CreateBrushSetter(Border.BackgroundProperty, InputBg, "TitleBorder"));
        focusTrigger.Setters.Add(CreateBrushSetter(Border.BorderBrushProperty, SurfaceStroke, "TitleBorder"));
        focusTrigger.Setters.Add(CreateBrushSetter(Border.BackgroundProperty, AccentBrush, "TitleFocusLine"));
        template.Triggers.Add(focusTrigger);

        tb.Template = template;
        return tb;
    }

    /// <summary>
    /// Draws a switch rather than a box: a 40x20 pill track with a 12-pixel thumb aligned left. The
    /// checked trigger moves the thumb to the right edge, with no animation.
    /// </summary>
    public static CheckBox CreateToggleCheckBox(string label = null, bool isChecked = false)
    {
        var cb = new CheckBox
        {
            Content = label,
            IsChecked = isChecked,
            FontFamily = BodyFont,
            FontSize = 13,
            Foreground = TextPrimary,
            Cursor = Cursors.Hand,
            VerticalContentAlignment = VerticalAlignment.Center
        };

        var template = new ControlTemplate(typeof(CheckBox));
        var stackFactory = new FrameworkElementFactory(typeof(StackPanel));
        stackFactory.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        stackFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        var switchTrackFactory = new FrameworkElementFactory(typeof(Border), "SwitchTrack");
        switchTrackFactory.SetValue(FrameworkElement.WidthProperty, 40.0);
        switchTrackFactory.SetValue(FrameworkElement.HeightProperty, 20.0);
        switchTrackFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        SetFactoryBrush(switchTrackFactory, Border.BackgroundProperty, SubtleHoverBg);
        SetFactoryBrush(switchTrackFactory, Border.BorderBrushProperty, SwitchTrackBorder);
        switchTrackFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));

        var thumbFactory = new FrameworkElementFactory(typeof(Border), "SwitchThumb");
        thumbFactory.SetValue(FrameworkElement.WidthProperty, 12.0);
        thumbFactory.SetValue(FrameworkElement.HeightProperty, 12.0);
        thumbFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        SetFactoryBrush(thumbFactory, Border.BackgroundProperty, TextSecondary);
        thumbFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        thumbFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // With a 1-pixel border the inner track is 38 pixels wide. The thumb's left edge is at 3
        // when unchecked and at 38-3-12 = 23 when checked.
        thumbFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 0, 3, 0));

        switchTrackFactory.AppendChild(thumbFactory);
        stackFactory.AppendChild(switchTrackFactory);

        // The label presenter is added only for a non-empty label, although Content is always set;
        // the ContentPresenter takes the CheckBox's Content by itself.
        if (!string.IsNullOrEmpty(label))
        {
            var labelFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            labelFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(10, 0, 0, 0));
            labelFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            stackFactory.AppendChild(labelFactory);
        }

        template.VisualTree = stackFactory;

        // Only IsChecked true changes the look, so the indeterminate (null) state draws like
        // unchecked.
        var checkedTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        checkedTrigger.Setters.Add(CreateBrushSetter(Border.BackgroundProperty, AccentBrush, "SwitchTrack"));
        checkedTrigger.Setters.Add(CreateBrushSetter(Border.BorderBrushProperty, AccentBrush, "SwitchTrack"));
        checkedTrigger.Setters.Add(CreateBrushSetter(Border.BackgroundProperty, AccentInkBrush, "SwitchThumb"));
        checkedTrigger.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right, "SwitchThumb"));
        template.Triggers.Add(checkedTrigger);

        cb.Template = template;
        return cb;
    }

    /// <summary>
    /// Snapping rounds to the nearest tick counted from Minimum: with min 15, max 100 and
    /// tickFrequency 5, a drag to 47.2 lands on 45. IsMoveToPointEnabled makes a click on the track
    /// jump the thumb to that point.
    /// </summary>
    public static Slider CreateSlider(double min, double max, double value, double tickFrequency = 5)
    {
        var slider = new Slider
        {
            Minimum = min,
            Maximum = max,
            Value = value,
            TickFrequency = tickFrequency,
            IsSnapToTickEnabled = true,
            IsMoveToPointEnabled = true,
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center
        };

        const string sliderXaml = """
<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                 xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
                 TargetType='{x:Type Slider}'>
    <Grid VerticalAlignment='Center' Height='22' Background='Transparent'>
        <Border Height='4' CornerRadius='2' Background='#38888888' VerticalAlignment='Center'/>
        <Track x:Name='PART_Track' VerticalAlignment='Center'>
            <Track.DecreaseRepeatButton>
                <RepeatButton Command='Slider.DecreaseLarge' Focusable='False'>
                    <RepeatButton.Template>
                        <ControlTemplate TargetType='RepeatButton'>
                            <Border Height='4' CornerRadius='2,0,0,2' Background='#60CDFF' VerticalAlignment='Center'/>
                        </ControlTemplate>
                    </RepeatButton.Template>
                </RepeatButton>
            </Track.DecreaseRepeatButton>
            <Track.IncreaseRepeatButton>
                <RepeatButton Command='Slider.IncreaseLarge' Focusable='False'>
                    <RepeatButton.Template>
                        <ControlTemplate TargetType='RepeatButton'>
                            <Border Height='4' Background='Transparent' VerticalAlignment='Center'/>
                        </ControlTemplate>
                    </RepeatButton.Template>
                </RepeatButton>
            </Track.IncreaseRepeatButton>
            <Track.Thumb>
                <Thumb Width='18' Height='18'>
                    <Thumb.Template>
                        <ControlTemplate TargetType='Thumb'>
                            <Grid>
                                <Ellipse Width='18' Height='18' Fill='#3A3A3A' Stroke='#55FFFFFF' StrokeThickness='1'/>
                                <Ellipse x:Name='InnerDot' Width='10' Height='10' Fill='#60CDFF'/>
                            </Grid>
                            <ControlTemplate.Triggers>
                                <Trigger Property='IsMouseOver' Value='True'>
                                    <Setter TargetName='InnerDot' Property='Width' Value='12'/>
                                    <Setter TargetName='InnerDot' Property='Height' Value='12'/>
                                </Trigger>
                                <Trigger Property='IsDragging' Value='True'>
                                    <Setter TargetName='InnerDot' Property='Width' Value='8'/>
                                    <Setter TargetName='InnerDot' Property='Height' Value='8'/>
                                </Trigger>
                            </ControlTemplate.Triggers>
                        </ControlTemplate>
                    </Thumb.Template>
                </Thumb>
            </Track.Thumb>
        </Track>
    </Grid>
</ControlTemplate>
""";
        // Parsed on each call, so each slider owns its template. Its colours are fixed literals,
        // with the fill and dot matching AccentBrush's dark value, so they follow neither theme
        // switches nor a Bin's accent. The left repeat button draws the filled part of the track
        // up to the thumb.
        slider.Template = (ControlTemplate)XamlReader.Parse(sliderXaml);
        return slider;
    }

    /// <summary>
    /// An 18-pixel square whose check glyph stays collapsed until IsChecked is true. The label uses
    /// TextSecondary at 12.5 so it sits below primary text.
    /// </summary>
    public static CheckBox CreateTickCheckBox(string label, bool isChecked)
    {
        var cb = new CheckBox
        {
            Content = label,
            IsChecked = isChecked,
            FontFamily = BodyFont,
            FontSize = 12.5,
            Foreground = TextSecondary,
            Cursor = Cursors.Hand,
            VerticalContentAlignment = VerticalAlignment.Center
        };

        var template = new ControlTemplate(typeof(CheckBox));
        var stackFactory = new FrameworkElementFactory(typeof(StackPanel));
        stackFactory.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        stackFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        var checkBorderFactory = new FrameworkElementFactory(typeof(Border), "CheckBoxBorder");
        checkBorderFactory.SetValue(FrameworkElement.WidthProperty, 18.0);
        checkBorderFactory.SetValue(FrameworkElement.HeightProperty, 18.0);
        checkBorderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        SetFactoryBrush(checkBorderFactory, Border.BackgroundProperty, SubtleHoverBg);
        SetFactoryBrush(checkBorderFactory, Border.BorderBrushProperty, SwitchTrackBorder);
        checkBorderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));

        var glyphFactory = new FrameworkElementFactory(typeof(TextBlock), "CheckGlyph");
        glyphFactory.SetValue(TextBlock.TextProperty, "\uE73E");
        glyphFactory.SetValue(TextBlock.FontFamilyProperty, IconFont);
        glyphFactory.SetValue(TextBlock.FontSizeProperty, 11.0);
        glyphFactory.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        SetFactoryBrush(glyphFactory, TextBlock.ForegroundProperty, AccentInkBrush);
        glyphFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        glyphFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        glyphFactory.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        checkBorderFactory.AppendChild(glyphFactory);
        stackFactory.AppendChild(checkBorderFactory);

        if (!string.IsNullOrEmpty(label))
        {
            var labelFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            labelFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
            labelFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            stackFactory.AppendChild(labelFactory);
        }

        template.VisualTree = stackFactory;

        var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hoverTrigger.Setters.Add(CreateBrushSetter(Border.BackgroundProperty, CardHoverBg, "CheckBoxBorder"));
        template.Triggers.Add(hoverTrigger);

        // Declared after the hover trigger, so a checked box keeps its AccentBrush fill while
        // hovered.
        var checkedTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        checkedTrigger.Setters.Add(CreateBrushSetter(Border.BackgroundProperty, AccentBrush, "CheckBoxBorder"));
        checkedTrigger.Setters.Add(CreateBrushSetter(Border.BorderBrushProperty, AccentBrush, "CheckBoxBorder"));
        checkedTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "CheckGlyph"));
        template.Triggers.Add(checkedTrigger);

        cb.Template = template;
        return cb;
    }

    /// <summary>
    /// Returns an unstyled ContextMenu. Its look comes from the implicit ContextMenu and MenuItem
    /// styles, but only if ApplyGlobalResources put them into a dictionary the menu can reach.
    /// </summary>
    public static ContextMenu CreateDarkContextMenu()
    {
        return new ContextMenu();
    }

    /// <summary>
    /// Foreground is a local value, which overrides the TextPrimary setter of the implicit MenuItem
    /// style. The icon gets the same brush, so a danger item is coloured throughout.
    /// </summary>
    public static MenuItem CreateMenuItem(string header, Action onClick, bool isDanger = false, string? iconGlyph = null)
    {
        var itemColor = isDanger ? DangerBrush : TextPrimary;
        var item = new MenuItem
        {
            Header = header,
            Foreground = itemColor
        };
        if (!string.IsNullOrEmpty(iconGlyph))
        {
            item.Icon = CreateFluentIcon(iconGlyph, 13.5, itemColor);
        }
        // A null onClick is tolerated: the click handler then does nothing.
        item.Click += (_, __) => onClick?.Invoke();
        return item;
    }

    /// <summary>
    /// Turns a Bin's stored accent into a brush. Blank input, such as the Default preset's empty
    /// string, gives the theme AccentBrush, which follows theme switches; any other value gives a
    /// fixed, frozen brush.
    /// </summary>
    public static Brush GetEffectiveAccentBrush(string? accentColorHex)
    {
        if (string.IsNullOrWhiteSpace(accentColorHex)) return AccentBrush;
        try
        {
            string hex = accentColorHex.Trim();
            // A missing leading # is added, so "3B82F6" becomes "#3B82F6". Text that still does
            // not parse throws inside the try and falls back to AccentBrush.
            if (!hex.StartsWith("#", StringComparison.Ordinal)) hex = "#" + hex;
            return BrushFromHex(hex);
        }
        catch
        {
            return AccentBrush;
        }
    }

    /// <summary>
    /// The input's alpha is always replaced. For example, "#F43F5E" with the default alpha 42 gives
    /// ARGB (42, F4, 3F, 5E), about 16% opaque, and "#80F43F5E" gives the same result.
    /// </summary>
    public static Brush GetTintedPillBgBrush(string? accentColorHex, byte alpha = 42)
    {
        // Blank or unparsable input falls back to the theme's SubtleHoverBg, so untinted pills
        // keep following theme switches.
        if (string.IsNullOrWhiteSpace(accentColorHex)) return SubtleHoverBg;
        try
        {
            string hex = accentColorHex.Trim();
            if (!hex.StartsWith("#", StringComparison.Ordinal)) hex = "#" + hex;
            var c = (Color)ColorConverter.ConvertFromString(hex);
            var brush = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
            brush.Freeze();
            return brush;
        }
        catch
        {
            return SubtleHoverBg;
        }
    }

    public static Separator CreateMenuSeparator()
    {
        // The margins inset the rule 6 pixels from the menu's sides and put 4 pixels between it
        // and the neighbouring items.
        var sep = new Separator { Margin = new Thickness(6, 4, 6, 4) };
        // Restyle the separator as a 1px DividerBrush rule.
        var template = new ControlTemplate(typeof(Separator));
        var lineFactory = new FrameworkElementFactory(typeof(Border));
        lineFactory.SetValue(FrameworkElement.HeightProperty, 1.0);
        // Bound to the slot, so separators in menus that already exist recolour when the theme
        // switches.
        SetFactoryBrush(lineFactory, Border.BackgroundProperty, DividerBrush);
        template.VisualTree = lineFactory;
        sep.Template = template;
        return sep;
    }
}
