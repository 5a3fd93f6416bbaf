/*
 * Gives a UWP XAML visual tree a Windows 11 look: rounded corners, acrylic "Mica" surfaces and
 * recoloured settings icons. Turning the settings off restores the values each element had when it
 * was first styled. InitializeWindow hooks the root frame. From then on, navigation, page Loaded,
 * theme changes, window activation and Refresh walk the live tree again, and the public Style
 * methods restyle single elements. Weak tables record which elements already carry handlers, so
 * each subscribes once, and hold snapshots of original values. A snapshot is taken on the first
 * GetValue for an element, so it must happen before the first change. Acrylic brushes are cached
 * per dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Windows.Foundation.Metadata;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Xaml.Shapes;

namespace EVNOVIO.Services;

public static class Windows11VisualStyleService
{
    /// <summary>
    /// Lowest OS build number that IsSupported accepts, compared against
    /// DeviceCompatibilityService.WindowsBuildNumber.
    /// </summary>
    private const int Windows11Build = 22000;
    /// <summary>
    /// Tag values are matched against an element's Tag with an ordinal, case-sensitive comparison,
    /// so the XAML must use exactly these strings.
    /// </summary>
    private const string RoundAvatarSurfaceTag = "UserAvatarSurface";
    private const string PageHeaderSurfaceTag = "PageHeaderSurface";
    /// <summary>
    /// Radii applied only while IsEnabled is true. When it is false, the snapshotted radii are put
    /// back instead.
    /// </summary>
    private const double CheckBoxCornerRadius = 4;
    private const double ButtonCornerRadius = 8;
    private const double AssistantReplyCornerRadius = 10;
    private const double UserMessageCornerRadius = 10;
    private const double MenuFlyoutCornerRadius = 10;
    private const double MenuItemCornerRadius = 8;

    /// <summary>
    /// One lock serves both the TryObserve check-then-add and the reads and writes of the
    /// per-dispatcher brush dictionaries.
    /// </summary>
    private static readonly object ObservedElementsLock = new();
    /// <summary>
    /// ConditionalWeakTable keys do not keep elements alive, so styled elements can still be
    /// collected. Tables typed with object values only mark that an element has its handlers.
    /// </summary>
    private static readonly ConditionalWeakTable<Frame, object> ObservedFrames = new();
    /// <summary>
    /// Page background as first seen. ApplyWindows11Background restores it when Mica is off.
    /// </summary>
    private static readonly ConditionalWeakTable<Page, PageAppearance> OriginalPageAppearances = new();
    private static readonly ConditionalWeakTable<Page, object> ObservedPages = new();
    private static readonly ConditionalWeakTable<Border, object> ObservedReplyBubbles = new();
    private static readonly ConditionalWeakTable<Border, object> ObservedUserBubbles = new();
    private static readonly ConditionalWeakTable<MenuFlyout, object> ObservedMenus = new();
    private static readonly ConditionalWeakTable<MenuFlyoutSubItem, object> ObservedSubMenus = new();
    private static readonly ConditionalWeakTable<Control, object> ObservedTemplateCornerControls = new();
    private static readonly ConditionalWeakTable<Control, ControlAppearance> OriginalControlAppearances = new();
    private static readonly ConditionalWeakTable<Border, TemplateAppearance> OriginalTemplateAppearances = new();
    private static readonly ConditionalWeakTable<Border, ReplyAppearance> OriginalReplyAppearances = new();
    private static readonly ConditionalWeakTable<FontIcon, FontIconAppearance> OriginalSettingsIconAppearances = new();
    /// <summary>
    /// Header background to restore. SetPageHeaderBackground overwrites this value, so it holds the
    /// caller's brush rather than the element's first value.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, PageAppearance> OriginalHeaderAppearances = new();
    /// <summary>
    /// Brushes are shared by every element styled on the same dispatcher. They are keyed by theme,
    /// highlight and opacity mode, so changing the mode yields a new key rather than a changed
    /// brush.
    /// </summary>
    private static readonly ConditionalWeakTable<CoreDispatcher, Dictionary<string, AcrylicBrush>> AcrylicBrushCaches = new();
    /// <summary>
    /// Records whether Window_Activated is attached to a window, so the handler is added at most
    /// once and removed only when it was added.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, WindowBackdropState> WindowBackdropStates = new();

    /// <summary>
    /// The snapshot classes hold values copied from an element before its first restyle. The null!
    /// defaults are always replaced by the GetValue factories that create them.
    /// </summary>
    private sealed class FontIconAppearance
    {
        public global::Windows.UI.Xaml.Media.FontFamily FontFamily { get; set; } = null!;
        public string Glyph { get; set; } = null!;
        public Brush Foreground { get; set; } = null!;
    }

    private sealed class PageAppearance
    {
        public Brush Background { get; set; } = null!;
    }

    private sealed class ControlAppearance
    {
        public Brush Background { get; set; } = null!;
        public Brush Foreground { get; set; } = null!;
        public Brush BorderBrush { get; set; } = null!;
        public Thickness BorderThickness { get; set; }
        public CornerRadius CornerRadius { get; set; }
    }

    private sealed class TemplateAppearance
    {
        public Brush BorderBrush { get; set; } = null!;
        public Thickness BorderThickness { get; set; }
        public CornerRadius CornerRadius { get; set; }
    }

    private sealed class ReplyAppearance
    {
        public Brush Background { get; set; } = null!;
        public CornerRadius CornerRadius { get; set; }
    }

    private sealed class WindowBackdropState
    {
        public bool Subscribed;
    }

    /// <summary>
    /// Checks only device and platform capability, not user settings. While it is false, no element
    /// is observed or changed.
    /// </summary>
    public static bool IsSupported =>
        IsDesktopDevice()
        && GetWindowsBuildNumber() >= Windows11Build
        && ApiInformation.IsPropertyPresent("Windows.UI.Xaml.Controls.Control", "CornerRadius")
        && ApiInformation.IsTypePresent("Windows.UI.Xaml.Media.AcrylicBrush");

    /// <summary>
    /// Corner radii and settings icons follow this flag.
    /// </summary>
    public static bool IsEnabled => IsSupported
        && EVNOVIO.Models.ServerConfig.GetWindows11VisualEffectsEnabled();

    /// <summary>
    /// Requires IsEnabled as well, so switching off visual effects also switches off every acrylic
    /// surface, even if the Mica setting stays on.
    /// </summary>
    private static bool IsMicaEnabled => IsEnabled
        && EVNOVIO.Models.ServerConfig.GetWindows11MicaEffectEnabled();

    /// <summary>
    /// The frame is observed whenever the platform is supported, even with effects off, so a later
    /// Refresh can turn the styling on without a restart.
    /// </summary>
    public static void InitializeWindow(Frame rootFrame)
    {
        if (!IsSupported || rootFrame == null) return;
        ObserveFrame(rootFrame);

        EnsureWindowBackdrop();
    }

    public static void Refresh()
    {
        if (!IsSupported) return;

        // Both the enabling and disabling paths run the same Apply methods, which restore
        // snapshots when a flag is off. An exception ends the walk silently, leaving the elements
        // already visited in their new state.
        try
        {
            if (Window.Current?.Content is not Frame rootFrame) return;
            // With Mica on, Activated is attached so reactivation restyles the tree. With Mica
            // off, it is detached.
            if (IsMicaEnabled) EnsureWindowBackdrop();
            else RemoveWindowBackdrop(Window.Current);

            RefreshVisibleTree(rootFrame);
        }
        catch
        {
        }
    }

    /// <summary>
    /// On unsupported systems only the header surfaces are refreshed, by
    /// BackgroundPersonalizationService. Otherwise the subtree is restyled exactly as Refresh does
    /// for the whole window.
    /// </summary>
    public static void RefreshElement(DependencyObject root)
    {
        if (root == null) return;

        if (!IsSupported)
        {
            BackgroundPersonalizationService.RefreshHeaderSurfaces(root);
            return;
        }

        try
        {
            if (IsMicaEnabled) EnsureWindowBackdrop();
            RefreshVisibleTree(root);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Pointer handlers are attached only on the first call for a bubble, so repeated styling does
    /// not stack hover handlers.
    /// </summary>
    public static void StyleAssistantReplyBubble(Border? bubble)
    {
        if (!IsSupported || bubble == null) return;

        if (TryObserve(ObservedReplyBubbles, bubble))
        {
            bubble.PointerEntered += AssistantReplyBubble_PointerEntered;
            bubble.PointerExited += AssistantReplyBubble_PointerExited;

        }

        // The result is discarded. The call exists to capture background and corner radius before
        // ApplyAssistantReplySurface changes them, and later calls leave the first snapshot in
        // place.
        OriginalReplyAppearances.GetValue(bubble, key => new ReplyAppearance
        {
            Background = key.Background,
            CornerRadius = key.CornerRadius
        });

        ApplyAssistantReplySurface(bubble, isHighlighted: false);
    }

    /// <summary>
    /// User bubbles get no hover handling. Marking them lets RefreshVisibleTree find them and apply
    /// their corners again.
    /// </summary>
    public static void StyleUserMessageBubble(Border? bubble)
    {
        if (!IsSupported || bubble == null) return;

        TryObserve(ObservedUserBubbles, bubble);

        // Shares the snapshot table with reply bubbles, which is where ApplyUserMessageCorner
        // looks for the radius to restore.
        OriginalReplyAppearances.GetValue(bubble, key => new ReplyAppearance
        {
            Background = key.Background,
            CornerRadius = key.CornerRadius
        });

        ApplyUserMessageCorner(bubble);
    }

    /// <summary>
    /// Goes through ApplyRoundedCorner, so only the control types listed there are changed. Any
    /// other control passes through untouched.
    /// </summary>
    public static void StyleTextInput(Control? control)
    {
        if (!IsSupported || control == null) return;
        ApplyRoundedCorner(control);
    }

    public static void StyleCheckBox(CheckBox? checkBox)
    {
        if (!IsSupported || checkBox == null) return;
        ApplyControlCorner(checkBox, new CornerRadius(CheckBoxCornerRadius));
    }

    /// <summary>
    /// ApplyMicaSurface runs first so the control's original values are snapshotted before anything
    /// changes. The template border is rounded for any control type, while ApplyRoundedCorner
    /// changes Control.CornerRadius only for the types it recognises.
    /// </summary>
    public static void StyleRoundedControl(Control? control)
    {
        if (!IsSupported || control == null) return;

        ApplyMicaSurface(control);
        ObserveTemplateCornerControl(control);
        ApplyRoundedCorner(control);
    }

    /// <summary>
    /// The padding is set on every call, whatever the settings.
    /// </summary>
    public static void StyleFlyoutPresenter(Control? presenter)
    {
        if (!IsSupported || presenter == null) return;
        ApplyMicaSurface(presenter);
        ApplyMenuCorner(presenter);
        presenter.Padding = new Thickness(4);
    }

    /// <summary>
    /// Items are styled now. The presenter exists only while the menu is open, so the Opened
    /// handler styles it then.
    /// </summary>
    public static void StyleMenuFlyout(MenuFlyout? menu)
    {
        if (!IsSupported || menu == null) return;

        if (TryObserve(ObservedMenus, menu))
        {
            menu.Opened += MenuFlyout_Opened;
        }

        StyleMenuItems(menu.Items);
    }

    private static void ObserveFrame(Frame frame)
    {
        if (TryObserve(ObservedFrames, frame))
        {
            frame.Navigated += Frame_Navigated;
        }

        if (frame.Content is Page page)
        {
            ObservePage(page);
        }
    }

    /// <summary>
    /// The Refresh is queued at low dispatcher priority instead of running inside the navigation
    /// event. The operation RunAsync returns is not awaited.
    /// </summary>
    private static void Frame_Navigated(object sender, NavigationEventArgs e)
    {
        if (e.Content is Page page) ObservePage(page);
        Window.Current?.Dispatcher?.RunAsync(CoreDispatcherPriority.Low, () => Refresh());
    }

    /// <summary>
    /// The background is applied on every call. Loaded and theme handlers are attached only when
    /// this page is seen for the first time.
    /// </summary>
    private static void ObservePage(Page page)
    {
        var firstObservation = TryObserve(ObservedPages, page);
        OriginalPageAppearances.GetValue(page, key => new PageAppearance
        {
            Background = key.Background
        });
        ApplyWindows11Background(page);
        if (!firstObservation) return;

        page.Loaded += Page_Loaded;
        page.ActualThemeChanged += Page_ActualThemeChanged;
    }

    /// <summary>
    /// Runs again on every load of the page, so content rebuilt while it was unloaded is restyled.
    /// </summary>
    private static void Page_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Page page) return;
        EnsureWindowBackdrop();
        ApplyWindows11Background(page);
        ApplyRoundedControls(page);
        StyleSettingsPage(page);
    }

    private static void Page_ActualThemeChanged(FrameworkElement sender, object args)
    {
        if (sender is Page page)
        {
            ApplyWindows11Background(page);
            ApplyRoundedControls(page);
        }
    }

    /// <summary>
    /// Order of precedence: a custom personalised background comes first. Only the root page shows
    /// it, and other pages become transparent over it. Next, with Mica off, the snapshot is
    /// restored. Last, an acrylic brush is used, with base colour (32,32,32) in dark theme or
    /// (243,243,243) in light theme.
    /// </summary>
    private static void ApplyWindows11Background(Page page)
    {
        var original = OriginalPageAppearances.GetValue(page, key => new PageAppearance
        {
            Background = key.Background
        });

        if (BackgroundPersonalizationService.TryGetBrush(out var customBackground))
        {
            page.Background = BackgroundPersonalizationService.IsRootPage(page)
                ? customBackground
                : BackgroundPersonalizationService.TransparentBrush;
            return;
        }

        if (!IsMicaEnabled)
        {
            // An original ImageBrush is swapped for the service's theme page brush when one is
            // returned. Any other original brush comes back as it was.
            var standardBackground = original.Background is ImageBrush
                ? BackgroundPersonalizationService.GetThemePageBrush() ?? original.Background
                : original.Background;

            page.Background = standardBackground;
            return;
        }

        var baseColor = page.ActualTheme == ElementTheme.Dark
            ? Color.FromArgb(255, 32, 32, 32)
            : Color.FromArgb(255, 243, 243, 243);

        page.Background = CreatePageAcrylicBrush(page.ActualTheme, baseColor);
    }

    /// <summary>
    /// When supported, the passed brush is stored as the header's restore value and then the
    /// current rules are applied to it. When not supported, it is set directly unless a custom
    /// background should show through the header.
    /// </summary>
    public static void SetPageHeaderBackground(FrameworkElement? element, Brush background)
    {
        if (element == null) return;

        if (!IsSupported)
        {
            if (BackgroundPersonalizationService.IsCustomActive()
                && BackgroundPersonalizationService.ShouldShowBackgroundInHeader(element))
            {
                SetHeaderBackground(element, new SolidColorBrush(Colors.Transparent));
                return;
            }

            SetHeaderBackground(element, background);
            return;
        }

        // The empty factory together with the overwrite means the caller's brush always replaces
        // any earlier snapshot.
        var original = OriginalHeaderAppearances.GetValue(element, _ => new PageAppearance());
        original.Background = background;
        ApplyPageHeaderBackground(element);
    }

    private static bool IsPageHeaderSurface(FrameworkElement element)
        => element.Tag is string tag && string.Equals(tag, PageHeaderSurfaceTag, StringComparison.Ordinal);

    /// <summary>
    /// Falls back to the element's current Border or Panel background when SetPageHeaderBackground
    /// never recorded one.
    /// </summary>
    private static void ApplyPageHeaderBackground(FrameworkElement element)
    {
        var original = OriginalHeaderAppearances.GetValue(element, key => new PageAppearance
        {
            Background = GetHeaderBackground(key)
        });

        if (BackgroundPersonalizationService.IsCustomActive()
            && BackgroundPersonalizationService.ShouldShowBackgroundInHeader(element))
        {
            SetHeaderBackground(element, new SolidColorBrush(Colors.Transparent));
            return;
        }

        if (!IsMicaEnabled)
        {
            SetHeaderBackground(element, original.Background);
            return;
        }

        var baseColor = element.ActualTheme == ElementTheme.Dark
            ? Color.FromArgb(255, 32, 32, 32)
            : Color.FromArgb(255, 243, 243, 243);

        // A coloured header keeps its own hue as the acrylic tint. For example, (0,120,215) has a
        // spread of 215 - 0 = 215, which is at least 24, so that colour replaces the grey base.
        if (original.Background is SolidColorBrush colorBrush && IsAccentSurface(colorBrush))
        {
            baseColor = colorBrush.Color;
        }

        SetHeaderBackground(element, CreatePageAcrylicBrush(element.ActualTheme, baseColor));
    }

    /// <summary>
    /// Only Border and Panel are read. Other elements yield null, and SetHeaderBackground ignores
    /// them in the same way.
    /// </summary>
    private static Brush? GetHeaderBackground(FrameworkElement element)
    {
        if (element is Border border) return border.Background;
        if (element is Panel panel) return panel.Background;
        return null;
    }

    private static void SetHeaderBackground(FrameworkElement element, Brush? brush)
    {
        if (element is Border border)
            border.Background = brush;
        else if (element is Panel panel)
            panel.Background = brush;
    }

    /// <summary>
    /// Depth-first walk using an explicit stack, so deep trees cannot overflow the call stack.
    /// Nested frames and button menus met along the way are hooked too.
    /// </summary>
    private static void ApplyRoundedControls(DependencyObject root)
    {
        var stack = new Stack<DependencyObject>();
        stack.Push(root);

        while (stack.Count > 0)
        {
            var current = stack.Pop();
            ApplyRoundedCorner(current);

            if (current is Button { Flyout: MenuFlyout menu })
                StyleMenuFlyout(menu);
            if (current is Frame frame) ObserveFrame(frame);

            var childCount = VisualTreeHelper.GetChildrenCount(current);
            for (var i = 0; i < childCount; i++)
                stack.Push(VisualTreeHelper.GetChild(current, i));
        }
    }

    /// <summary>
    /// A page counts as a settings page when its type name starts with "Settings". Every FontIcon
    /// below it is checked for a category tag.
    /// </summary>
    private static void StyleSettingsPage(Page page)
    {
        if (!IsSettingsPage(page)) return;

        var stack = new Stack<DependencyObject>();
        stack.Push(page);

        while (stack.Count > 0)
        {
            var current = stack.Pop();
            if (current is FontIcon icon)
                ApplySettingsFontIcon(icon);

            var childCount = VisualTreeHelper.GetChildrenCount(current);
            for (var i = 0; i < childCount; i++)
                stack.Push(VisualTreeHelper.GetChild(current, i));
        }
    }

    /// <summary>
    /// Precedence: tagged avatar borders stay circular, header surfaces get header backgrounds, and
    /// buttons get radius 8 with a template border and Mica. The listed controls follow:
    /// AutoSuggestBox gets 10, CheckBox gets 4 and the rest get 8. Toggle switches and menu items
    /// skip Mica, and ListViewItem is skipped later inside ApplyMicaSurface.
    /// </summary>
    private static void ApplyRoundedCorner(DependencyObject element)
    {
        if (element is Border border && IsRoundAvatarSurface(border))
        {
            PreserveAvatarCircle(border);
            return;
        }

        if (element is FrameworkElement headerElement && IsPageHeaderSurface(headerElement))
        {
            ApplyPageHeaderBackground(headerElement);
            return;
        }

        if (element is Button button)
        {
            ApplyControlCorner(button, new CornerRadius(ButtonCornerRadius));
            ObserveTemplateCornerControl(button);
            ApplyMicaSurface(button);
            return;
        }

        if (element is not Control control)
            return;

        if (control is TextBox or
            PasswordBox or
            ComboBox or
            ListViewItem or
            CheckBox or
            AutoSuggestBox or
            ToggleSwitch or
            MenuFlyoutItem or
            MenuFlyoutSubItem)
        {
            ApplyControlCorner(control, new CornerRadius(control is AutoSuggestBox ? 10 : control is CheckBox ? CheckBoxCornerRadius : ButtonCornerRadius));
            ObserveTemplateCornerControl(control);
            if (control is not ToggleSwitch and not MenuFlyoutItem and not MenuFlyoutSubItem)
                ApplyMicaSurface(control);
        }
    }

    /// <summary>
    /// Loaded reapplies the template corner because template parts may not exist yet when styling
    /// first runs.
    /// </summary>
    private static void ObserveTemplateCornerControl(Control control)
    {
        if (TryObserve(ObservedTemplateCornerControls, control))
        {
            control.Loaded += TemplateCornerControl_Loaded;
        }

        ApplyTemplateCorner(control);
    }

    private static void TemplateCornerControl_Loaded(object sender, RoutedEventArgs e)
        => ApplyTemplateCorner(sender as Control);

    /// <summary>
    /// ApplyTemplate builds the template if it is not built yet. The shallowest Border in the
    /// control's template is treated as its visible surface.
    /// </summary>
    private static void ApplyTemplateCorner(Control? control)
    {
        if (control == null) return;
        control.ApplyTemplate();

        var border = FindTemplateSurfaceBorder(control);
        if (border == null) return;
        if (IsRoundAvatarSurface(border))
        {
            PreserveAvatarCircle(border);
            return;
        }

        var original = OriginalTemplateAppearances.GetValue(border, key => new TemplateAppearance
        {
            CornerRadius = key.CornerRadius,
            BorderBrush = key.BorderBrush,
            BorderThickness = key.BorderThickness
        });

        if (IsEnabled)
            border.CornerRadius = new CornerRadius(control is AutoSuggestBox ? 10 : control is CheckBox ? CheckBoxCornerRadius : ButtonCornerRadius);
        else
            border.CornerRadius = original.CornerRadius;

        // Only plain buttons under Mica get the translucent outline. Transparent buttons and
        // coloured accent buttons keep their original border.
        if (control is Button && IsMicaEnabled &&
            !IsTransparent(control.Background) &&
            !IsAccentSurface(control.Background))
        {
            border.BorderBrush = CreateMicaBorderBrush(control.ActualTheme);
            // A width of 1 is added only when every side is zero or less, so a border width
            // already set by the template is kept.
            if (IsEmpty(border.BorderThickness))
            {
                border.BorderThickness = new Thickness(1);
            }
        }
        else
        {
            border.BorderBrush = original.BorderBrush;
            border.BorderThickness = original.BorderThickness;
        }
    }

    /// <summary>
    /// The snapshot is shared with ApplyControlCorner, and whichever runs first for a control
    /// captures it. With Mica off, colours and border are restored here, and the corner radius is
    /// left to ApplyControlCorner.
    /// </summary>
    private static void ApplyMicaSurface(Control control)
    {
        if (control is ListViewItem)
            return;

        var original = OriginalControlAppearances.GetValue(control, key => new ControlAppearance
        {
            Background = key.Background,
            Foreground = key.Foreground,
            BorderBrush = key.BorderBrush,
            BorderThickness = key.BorderThickness,
            CornerRadius = key.CornerRadius
        });

        if (!IsMicaEnabled)
        {
            control.Background = original.Background;
            control.Foreground = original.Foreground;
            control.BorderBrush = original.BorderBrush;
            control.BorderThickness = original.BorderThickness;
            return;
        }

        // Transparent controls keep their look, unless they are flyout or menu presenters, which
        // are matched by type name. Accent buttons keep theirs as well. For example, a button with
        // background (0,120,215) returns here unchanged.
        if ((!string.Equals(control.GetType().Name, "FlyoutPresenter", StringComparison.Ordinal)
            && !string.Equals(control.GetType().Name, "MenuFlyoutPresenter", StringComparison.Ordinal)
            && IsTransparent(control.Background))
            || control is Button && IsAccentSurface(control.Background))
        {
            return;
        }

        control.Background = CreateAcrylicBrush(control.ActualTheme, isHighlighted: false);

        // The foreground is set only for controls that show text on the new surface, so it stays
        // readable on the acrylic tint.
        if (control is Button or TextBox or PasswordBox or AutoSuggestBox)
            control.Foreground = CreateSurfaceForegroundBrush(control.ActualTheme);

        if (control is Button)
        {
            control.BorderBrush = CreateMicaBorderBrush(control.ActualTheme);
            if (IsEmpty(control.BorderThickness))
                control.BorderThickness = new Thickness(1);
        }
    }

    private static void AssistantReplyBubble_PointerEntered(object sender, PointerRoutedEventArgs e)
        => ApplyAssistantReplySurface(sender as Border, isHighlighted: true);

    private static void AssistantReplyBubble_PointerExited(object sender, PointerRoutedEventArgs e)
        => ApplyAssistantReplySurface(sender as Border, isHighlighted: false);

    /// <summary>
    /// Corners follow IsEnabled and the background follows IsMicaEnabled, independently. With
    /// effects on but Mica off, the bubble is rounded but keeps its original background.
    /// </summary>
    private static void ApplyAssistantReplySurface(Border? bubble, bool isHighlighted)
    {
        if (bubble == null) return;

        var original = OriginalReplyAppearances.GetValue(bubble, key => new ReplyAppearance
        {
            Background = key.Background,
            CornerRadius = key.CornerRadius
        });

        if (!IsEnabled)
        {
            bubble.CornerRadius = original.CornerRadius;
        }
        else
        {
            bubble.CornerRadius = new CornerRadius(AssistantReplyCornerRadius);
        }

        if (!IsMicaEnabled)
        {
            bubble.Background = original.Background;
            return;
        }

        bubble.Background = CreateAcrylicBrush(bubble.ActualTheme, isHighlighted);
    }

    /// <summary>
    /// User bubbles only ever have their corners changed. Without a snapshot, the current radius is
    /// left alone.
    /// </summary>
    private static void ApplyUserMessageCorner(Border bubble)
    {
        if (IsEnabled)
        {
            bubble.CornerRadius = new CornerRadius(UserMessageCornerRadius);
            return;
        }

        if (OriginalReplyAppearances.TryGetValue(bubble, out var original))
            bubble.CornerRadius = original.CornerRadius;
    }

    private static void MenuFlyout_Opened(object? sender, object e)
    {
        ApplyOpenMenuCorners();
    }

    /// <summary>
    /// Recurses into submenus, attaching the hover handler once per submenu item.
    /// </summary>
    private static void StyleMenuItems(IList<MenuFlyoutItemBase> items)
    {
        foreach (var item in items)
        {
            if (item is Control control) ApplyMenuCorner(control);
            if (item is MenuFlyoutSubItem subItem)
            {
                if (TryObserve(ObservedSubMenus, subItem))
                {
                    subItem.PointerEntered += MenuFlyoutSubItem_PointerEntered;
                }

                StyleMenuItems(subItem.Items);
            }
        }
    }

    /// <summary>
    /// A new one-shot timer is created on each hover and stops on its first tick. The 125 ms delay
    /// lets a popup that opens after the hover be found by the scan.
    /// </summary>
    private static void MenuFlyoutSubItem_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (Window.Current == null) return;

        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(125) };
        timer.Tick += (timerSender, timerArgs) =>
        {
            timer.Stop();
            ApplyOpenMenuCorners();
        };
        timer.Start();
    }

    /// <summary>
    /// Only the first presenter found in each open popup is styled.
    /// </summary>
    private static void ApplyOpenMenuCorners()
    {
        if (Window.Current == null) return;

        foreach (var popup in VisualTreeHelper.GetOpenPopups(Window.Current))
        {
            var presenter = FindFlyoutPresenter(popup.Child);
            if (presenter != null) StyleFlyoutPresenter(presenter);
        }
    }

    /// <summary>
    /// Captures all five values, not only the radius, so that ApplyMicaSurface finds a complete
    /// snapshot if this method reaches the control first.
    /// </summary>
    private static void ApplyControlCorner(Control control, CornerRadius windows11CornerRadius)
    {
        var original = OriginalControlAppearances.GetValue(control, key => new ControlAppearance
        {
            Background = key.Background,
            Foreground = key.Foreground,
            BorderBrush = key.BorderBrush,
            BorderThickness = key.BorderThickness,
            CornerRadius = key.CornerRadius
        });

        if (IsEnabled)
        {
            control.CornerRadius = windows11CornerRadius;
            return;
        }

        control.CornerRadius = original.CornerRadius;
    }

    /// <summary>
    /// A menu presenter gets radius 10 and its items get 8. Presenters are recognised by type name
    /// because the code never references their types directly.
    /// </summary>
    private static void ApplyMenuCorner(Control control)
    {
        ApplyControlCorner(control, new CornerRadius(control.GetType().Name == "MenuFlyoutPresenter" ? MenuFlyoutCornerRadius : MenuItemCornerRadius));
    }

    /// <summary>
    /// Depth-first, checking the node itself before its children, and returns the first
    /// FlyoutPresenter or MenuFlyoutPresenter found.
    /// </summary>
    private static Control? FindFlyoutPresenter(DependencyObject? root)
    {
        if (root is Control control)
        {
            if (string.Equals(control.GetType().Name, "MenuFlyoutPresenter", StringComparison.Ordinal)
                || string.Equals(control.GetType().Name, "FlyoutPresenter", StringComparison.Ordinal))
            {
                return control;
            }
        }

        if (root == null) return null;

        var childCount = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < childCount; i++)
        {
            control = FindFlyoutPresenter(VisualTreeHelper.GetChild(root, i));
            if (control != null) return control;
        }

        return null;
    }

    /// <summary>
    /// The key joins theme, highlight and mode. For example, dark, highlighted, "high" gives
    /// "dark:True:high", since a bool becomes True or False in a string. Without a dispatcher,
    /// every call creates a fresh brush.
    /// </summary>
    private static AcrylicBrush CreateAcrylicBrush(ElementTheme theme, bool isHighlighted)
    {
        var isDark = theme == ElementTheme.Dark;
        var mode = EVNOVIO.Models.ServerConfig.GetWindows11MicaOpacityMode();
        var key = (isDark ? "dark" : "light") + ":" + isHighlighted + ":" + mode;
        var dispatcher = Window.Current?.Dispatcher;
        if (dispatcher == null) return CreateUncachedAcrylicBrush(theme, isHighlighted);

        var cache = AcrylicBrushCaches.GetValue(dispatcher, _ => new Dictionary<string, AcrylicBrush>());
        lock (ObservedElementsLock)
        {
            if (cache.TryGetValue(key, out var cachedBrush))
                return cachedBrush;
        }

        // The brush is built outside the lock. Two simultaneous misses can each create one, and
        // the later write is the one kept.
        var brush = CreateUncachedAcrylicBrush(theme, isHighlighted);
        lock (ObservedElementsLock)
        {
            cache[key] = brush;
        }

        return brush;
    }

    private static AcrylicBrush CreatePageAcrylicBrush(ElementTheme theme, Color baseColor)
    {
        var dispatcher = Window.Current?.Dispatcher;
        if (dispatcher == null) return CreateUncachedPageAcrylicBrush(baseColor);

        var isDark = theme == ElementTheme.Dark;
        var mode = EVNOVIO.Models.ServerConfig.GetWindows11MicaOpacityMode();
        // The base colour is part of the key, so each accent header colour gets its own cached
        // brush.
        var key = "page:" + (isDark ? "dark" : "light") + ":" + mode + ":" + baseColor;
        var cache = AcrylicBrushCaches.GetValue(dispatcher, _ => new Dictionary<string, AcrylicBrush>());
        lock (ObservedElementsLock)
        {
            if (cache.TryGetValue(key, out var cachedBrush)) return cachedBrush;
        }

        var brush = CreateUncachedPageAcrylicBrush(baseColor);
        lock (ObservedElementsLock)
        {
            cache[key] = brush;
        }

        return brush;
    }

    /// <summary>
    /// In dark theme the tint is (40,40,44), or (52,52,58) when highlighted. In light theme it is
    /// (244,244,244), or (232,239,250) when highlighted. The fallback equals the tint, so a solid
    /// colour shows where acrylic cannot render.
    /// </summary>
    private static AcrylicBrush CreateUncachedAcrylicBrush(ElementTheme theme, bool isHighlighted)
    {
        var isDark = theme == ElementTheme.Dark;
        var tint = isDark
            ? Color.FromArgb(255, isHighlighted ? (byte)52 : (byte)40, isHighlighted ? (byte)52 : (byte)40, isHighlighted ? (byte)58 : (byte)44)
            : Color.FromArgb(255, isHighlighted ? (byte)232 : (byte)244, isHighlighted ? (byte)239 : (byte)244, isHighlighted ? (byte)250 : (byte)244);

        return new AcrylicBrush
        {
            BackgroundSource = AcrylicBackgroundSource.HostBackdrop,
            FallbackColor = tint,
            TintColor = tint,
            TintOpacity = GetMicaTintOpacity(isSurface: true, isHighlighted)
        };
    }

    private static AcrylicBrush CreateUncachedPageAcrylicBrush(Color baseColor)
    {
        return new AcrylicBrush
        {
            BackgroundSource = AcrylicBackgroundSource.HostBackdrop,
            FallbackColor = baseColor,
            TintColor = baseColor,
            TintOpacity = GetMicaTintOpacity(isSurface: false, isHighlighted: false)
        };
    }

    private static Brush CreateSurfaceForegroundBrush(ElementTheme theme)
    {
        var color = theme == ElementTheme.Dark
            ? Color.FromArgb(255, 242, 242, 242)
            : Color.FromArgb(255, 30, 30, 30);

        return new SolidColorBrush(color);
    }

    /// <summary>
    /// Semi-transparent white on dark themes and black on light themes. Alpha is 120 or 112,
    /// roughly half opacity.
    /// </summary>
    private static Brush CreateMicaBorderBrush(ElementTheme theme)
    {
        var color = theme == ElementTheme.Dark
            ? Color.FromArgb(120, 255, 255, 255)
            : Color.FromArgb(112, 0, 0, 0);

        return new SolidColorBrush(color);
    }

    /// <summary>
    /// Surfaces are more opaque than pages, and highlighted surfaces slightly less than normal
    /// ones. For example, "high" gives 0.85 for a surface, 0.80 when highlighted and 0.82 for a
    /// page, while any unrecognised mode uses the 0.72/0.65/0.68 arms.
    /// </summary>
    private static double GetMicaTintOpacity(bool isSurface, bool isHighlighted)
    {
        var intensity = EVNOVIO.Models.ServerConfig.GetWindows11MicaOpacityMode();
        return intensity switch
        {
            "low" when isSurface => isHighlighted ? 0.52 : 0.58,
            "low" => 0.54,
            "high" when isSurface => isHighlighted ? 0.80 : 0.85,
            "high" => 0.82,
            _ when isSurface => isHighlighted ? 0.65 : 0.72,
            _ => 0.68
        };
    }

    /// <summary>
    /// Only a SolidColorBrush with alpha 0 counts as transparent. A null brush or any other brush
    /// type does not.
    /// </summary>
    private static bool IsTransparent(Brush? brush)
    {
        return brush is SolidColorBrush solid && solid.Color.A == 0;
    }

    /// <summary>
    /// A colour counts as accent when the largest and smallest RGB channels differ by 24 or more.
    /// Grey (32,32,32) has a spread of 0, so it is not an accent.
    /// </summary>
    private static bool IsAccentSurface(Brush? brush)
    {
        if (brush is not SolidColorBrush solid || solid.Color.A == 0) return false;

        var max = Math.Max(solid.Color.R, Math.Max(solid.Color.G, solid.Color.B));
        var min = Math.Min(solid.Color.R, Math.Min(solid.Color.G, solid.Color.B));
        return max - min >= 24;
    }

    private static bool IsEmpty(Thickness thickness)
    {
        return thickness.Left <= 0 && thickness.Top <= 0 && thickness.Right <= 0 && thickness.Bottom <= 0;
    }

    /// <summary>
    /// Breadth-first walk that starts at the control's children and excludes the control itself, so
    /// the nearest Border wins over deeper ones.
    /// </summary>
    private static Border? FindTemplateSurfaceBorder(Control control)
    {
        var queue = new Queue<DependencyObject>();
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(control); i++)
            queue.Enqueue(VisualTreeHelper.GetChild(control, i));

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            if (current is Border border)
                return border;

            var childCount = VisualTreeHelper.GetChildrenCount(current);
            for (var i = 0; i < childCount; i++)
                queue.Enqueue(VisualTreeHelper.GetChild(current, i));
        }

        return null;
    }

    private static bool IsRoundAvatarSurface(Border? border)
        => border?.Tag is string tag && string.Equals(tag, RoundAvatarSurfaceTag, StringComparison.Ordinal);

    /// <summary>
    /// Applied whether or not effects are enabled. An unset Width or Height is NaN, which fails the
    /// &gt; 0 test and falls back to 32, giving radius 16. A 40x48 avatar gets radius 20.
    /// </summary>
    private static void PreserveAvatarCircle(Border avatar)
    {
        var width = avatar.Width;
        var height = avatar.Height;
        var diameter = width > 0 && height > 0 ? Math.Min(width, height) : 32;
        avatar.CornerRadius = new CornerRadius(diameter / 2);
    }

    private static bool IsSettingsPage(Page? page)
        => page != null && page.GetType().Name.StartsWith("Settings", StringComparison.Ordinal);

    /// <summary>
    /// Icons whose Tag is not one of the eight known categories are never changed. The first
    /// snapshot keeps the glyph, font and colour that were present before any restyle.
    /// </summary>
    private static void ApplySettingsFontIcon(FontIcon icon)
    {
        var category = icon.Tag as string;
        if (!IsSettingsCategory(category)) return;

        var original = OriginalSettingsIconAppearances.GetValue(icon, key => new FontIconAppearance
        {
            FontFamily = key.FontFamily,
            Glyph = key.Glyph,
            Foreground = key.Foreground
        });

        if (!IsEnabled)
        {
            icon.FontFamily = original.FontFamily;
            icon.Glyph = original.Glyph;
            icon.Foreground = original.Foreground;
            return;
        }

        // Icons use the "Segoe Fluent Icons" font. The glyph falls back to the icon's current
        // glyph if a category has no mapping.
        icon.FontFamily = new global::Windows.UI.Xaml.Media.FontFamily("Segoe Fluent Icons");
        icon.Glyph = GetSettingsIconGlyph(category, icon.Glyph);
        icon.Foreground = GetSettingsIconBrush(category, icon.ActualTheme);
    }

    /// <summary>
    /// Bubbles are restyled only if a Style method registered them earlier. Every node also passes
    /// through the generic corner rules. Open popups are styled at the end through GetOpenPopups.
    /// </summary>
    private static void RefreshVisibleTree(DependencyObject root)
    {
        var stack = new Stack<DependencyObject>();
        stack.Push(root);

        while (stack.Count > 0)
        {
            var current = stack.Pop();

            if (current is Page observedPage)
            {
                ObservePage(observedPage);
                ApplyWindows11Background(observedPage);
                StyleSettingsPage(observedPage);
            }
            if (current is Border bubble)
            {
                if (ObservedReplyBubbles.TryGetValue(bubble, out _))
                    ApplyAssistantReplySurface(bubble, false);
                else if (ObservedUserBubbles.TryGetValue(bubble, out _))
                    ApplyUserMessageCorner(bubble);
            }

            ApplyRoundedCorner(current);
            if (current is Button { Flyout: MenuFlyout buttonMenu })
                StyleMenuFlyout(buttonMenu);
            if (current is Frame frame) ObserveFrame(frame);

            var childCount = VisualTreeHelper.GetChildrenCount(current);
            for (var i = 0; i < childCount; i++)
                stack.Push(VisualTreeHelper.GetChild(current, i));
        }

        ApplyOpenMenuCorners();
    }

    /// <summary>
    /// Only attaches the Activated handler, once per window, and does so only when Mica is on and
    /// the window has content.
    /// </summary>
    private static void EnsureWindowBackdrop()
    {
        if (!IsMicaEnabled) return;
        if (Window.Current?.Content == null) return;

        var state = WindowBackdropStates.GetValue(Window.Current, _ => new WindowBackdropState());
        if (state.Subscribed) return;

        state.Subscribed = true;
        Window.Current.Activated += Window_Activated;
    }

    private static void RemoveWindowBackdrop(Window? window)
    {
        if (window == null) return;
        if (!WindowBackdropStates.TryGetValue(window, out var state) || !state.Subscribed) return;

        window.Activated -= Window_Activated;
        state.Subscribed = false;
    }

    /// <summary>
    /// Each activation other than a deactivation restyles the whole window content.
    /// </summary>
    private static void Window_Activated(object sender, WindowActivatedEventArgs e)
    {
        if (!IsMicaEnabled || e.WindowActivationState == CoreWindowActivationState.Deactivated) return;
        if (sender is Window { Content: not null } window)
        {
            RefreshVisibleTree(window.Content);
        }
    }

    /// <summary>
    /// Returns true only on the first call for a value. The check and the Add share the lock
    /// because Add throws if the key is already present.
    /// </summary>
    private static bool TryObserve<T>(ConditionalWeakTable<T, object> table, T value)
        where T : class
    {
        lock (ObservedElementsLock)
        {
            if (table.TryGetValue(value, out _)) return false;
            table.Add(value, new object());
            return true;
        }
    }

    /// <summary>
    /// Known categories map to fixed glyphs, and any other value returns the fallback unchanged.
    /// </summary>
    private static string GetSettingsIconGlyph(string? category, string fallback)
    {
        return category switch
        {
            "general" => "\uE713",
            "account" => "\uE77B",
            "personalization" => "\uE771",
            "memory" => "\uE8F1",
            "notifications" => "\uE7F4",
            "storage" => "\uE74E",
            "server" => "\uE90F",
            "about" => "\uE946",
            _ => fallback
        };
    }

    /// <summary>
    /// Each category has a lighter colour for dark theme and a darker one for light theme. The
    /// default arm covers any other value.
    /// </summary>
    private static Brush GetSettingsIconBrush(string? category, ElementTheme theme)
    {
        var isDark = theme == ElementTheme.Dark;
        var color = category switch
        {
            "general" => isDark ? Color.FromArgb(255, 105, 205, 240) : Color.FromArgb(255, 0, 106, 156),
            "account" => isDark ? Color.FromArgb(255, 100, 220, 190) : Color.FromArgb(255, 0, 110, 85),
            "personalization" => isDark ? Color.FromArgb(255, 245, 177, 94) : Color.FromArgb(255, 145, 75, 0),
            "memory" => isDark ? Color.FromArgb(255, 194, 164, 255) : Color.FromArgb(255, 94, 58, 160),
            "notifications" => isDark ? Color.FromArgb(255, 128, 180, 255) : Color.FromArgb(255, 0, 91, 185),
            "storage" => isDark ? Color.FromArgb(255, 116, 207, 235) : Color.FromArgb(255, 0, 103, 134),
            "server" => isDark ? Color.FromArgb(255, 125, 202, 222) : Color.FromArgb(255, 0, 101, 127),
            "about" => isDark ? Color.FromArgb(255, 136, 186, 255) : Color.FromArgb(255, 0, 90, 175),
            _ => isDark ? Color.FromArgb(255, 210, 220, 235) : Color.FromArgb(255, 38, 57, 75)
        };

        return new SolidColorBrush(color);
    }

    /// <summary>
    /// Lists the same eight categories as the glyph and colour switches. A new category must be
    /// added in all three places to get both glyph and colour.
    /// </summary>
    private static bool IsSettingsCategory(string? tag)
        => tag == "general" || tag == "account" || tag == "personalization" || tag == "memory"
            || tag == "notifications" || tag == "storage" || tag == "server" || tag == "about";

    /// <summary>
    /// Both platform checks come from DeviceCompatibilityService, which decides what counts as
    /// desktop and reports the build number.
    /// </summary>
    private static bool IsDesktopDevice()
        => DeviceCompatibilityService.UseDesktopWinUi;

    private static int GetWindowsBuildNumber()
        => DeviceCompatibilityService.WindowsBuildNumber;
}
