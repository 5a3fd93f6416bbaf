/*
 * Builds the personalization settings page and wires each control to its stored setting. Each of
 * the page's sections (accent color, the mobile status bar color, display mode, desktop visual
 * effects and the image background) has a Load method that reads the saved values into the
 * controls, and change handlers that write them back and ask the matching service to refresh.
 * Per-section loading flags mute those handlers while the page sets controls from code, so loading
 * never writes back. Acrylic transparency and blur slider moves are buffered in pending fields and
 * committed by one shared 220 ms debounce timer. `_isNavigatedAway` stops dialogs and file
 * operations from touching the page after the user has left it.
 */
using EVNOVIO.Models;
using EVNOVIO.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;

namespace EVNOVIO.Views;

public sealed partial class SettingsPersonalizationPage : Page
{
    /// <summary>
    /// Set when the page is left and cleared on arrival; awaited dialogs, pickers and service calls
    /// check it before applying results or updating controls.
    /// </summary>
    private bool _isNavigatedAway;
    /// <summary>
    /// Guards against building the swatch grid twice when the same page instance is navigated to
    /// again.
    /// </summary>
    private bool _isAccentControlsReady;
    /// <summary>
    /// The three loading flags start true, so any change events raised before the first Load call
    /// are ignored rather than saved.
    /// </summary>
    private bool _isLoadingBackground = true;
    private bool _isLoadingThemeMode = true;
    private bool _isLoadingDesktopVisualEffects = true;
    /// <summary>
    /// Each palette button paired with the hex string it applies; `UpdateAccentSelection` walks
    /// this list to move the check mark.
    /// </summary>
    private readonly List<(Button Swatch, string Hex)> _accentSwatches = new();
    /// <summary>
    /// Created on the first slider change and reused afterwards; its Tick handler is attached only
    /// once.
    /// </summary>
    private DispatcherTimer? _visualSettingsDebounceTimer;
    /// <summary>
    /// Each has-pending flag tells "nothing to commit" apart from a real pending value of 0.
    /// </summary>
    private bool _hasPendingAcrylicTransparency;
    private double _pendingAcrylicTransparency;
    private bool _hasPendingBackgroundBlurRadius;
    private int _pendingBackgroundBlurRadius;

    public SettingsPersonalizationPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Localizes first, then builds the swatches before `LoadAccentSettings`, because the selection
    /// update only marks swatches already in `_accentSwatches`.
    /// </summary>
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _isNavigatedAway = false;
        if (Window.Current.Content is Frame currentFrame &&
            currentFrame.Content is MainPage mainPage)
        {
            mainPage.SetTopBarTitle("个性化");
        }

        LocalizeColorControls();
        InitializeAccentControls();
        LoadAccentSettings();
        LoadMobileStatusBarColorSettings();

        LoadThemeModeSetting();
        LoadDesktopVisualEffectsSettings();
        LoadBackgroundSettings();
    }

    /// <summary>
    /// Flushes any debounced slider value right away instead of waiting for the timer;
    /// `_isNavigatedAway` is already true, so a blur failure during that commit leaves the controls
    /// alone.
    /// </summary>
    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        _isNavigatedAway = true;
        if (_visualSettingsDebounceTimer is not null)
        {
            _visualSettingsDebounceTimer.Stop();
            // Not awaited; the navigation continues while the commit runs.
            _ = CommitPendingVisualSettingsAsync();
        }
    }

    /// <summary>
    /// Every `UiText.Get` call passes Simplified Chinese, English and Traditional Chinese variants
    /// of the same text, and the service returns the one to show.
    /// </summary>
    private void LocalizeColorControls()
    {
        AccentHeading.Text = UiText.Get("强调色", "Accent color", "強調色");
        AccentDescription.Text = UiText.Get(
            "自定义 LORDAVIO LORLEVEL 内按钮、选中项等强调主题色，不再跟随系统。",
            "Choose an accent color for buttons and selected controls instead of following the system.",
            "自訂 LORDAVIO LORLEVEL 內按鈕、選取項目等強調色，不再跟隨系統。");
        DesktopVisualEffectsHeading.Text = UiText.Get("桌面视觉效果", "Desktop visual effects", "桌面視覺效果");
        DesktopVisualEffectsDescription.Text = UiText.Get(
            "管理 Windows 11 云母效果和 Windows 10 侧边栏亚克力效果。",
            "Manage Windows 11 Mica and Windows 10 sidebar Acrylic effects.",
            "管理 Windows 11 雲母效果和 Windows 10 側邊欄壓克力效果。");
        Windows11VisualEffectsToggleSwitch.Header = UiText.Get(
            "启用 Windows 11 视觉效果", "Enable Windows 11 visual effects", "啟用 Windows 11 視覺效果");
        Windows11MicaEffectToggleSwitch.Header = UiText.Get(
            "启用 Windows 11 云母效果", "Enable Windows 11 Mica", "啟用 Windows 11 雲母效果");
        Windows11MicaOpacityHeading.Text = UiText.Get("云母透明度", "Mica opacity", "雲母透明度");
        SidebarAcrylicToggleSwitch.Header = UiText.Get("侧边栏透明效果", "Sidebar transparency", "側邊欄透明效果");
        MobileStatusBarColorHeading.Text = UiText.Get("状态栏颜色", "Status bar color", "狀態列顏色");
        MobileStatusBarColorDescription.Text = UiText.Get(
            "仅 Windows Phone 显示；未设置时跟随应用顶栏颜色。",
            "Windows Phone only. When unset, the status bar follows the app's top bar.",
            "僅 Windows Phone 顯示；未設定時跟隨應用程式頂欄顏色。");
        ChooseMobileStatusBarColorButton.Content = UiText.Get("自定义状态栏颜色…", "Choose status bar color…", "自訂狀態列顏色…");
        ResetMobileStatusBarColorButton.Content = UiText.Get("跟随顶栏", "Follow top bar", "跟隨頂欄");

        // 本地化背景区域说明、亮度和模糊度
        BackgroundHeading.Text = UiText.Get("界面背景", "Background", "介面背景");
        BackgroundDescription.Text = UiText.Get(
            "为所有页面设置统一的图片背景，设置仅保存在本机。",
            "Use an image background on all pages. The image and settings stay on this device.",
            "為所有頁面設定統一的圖片背景，設定僅儲存在本機。");
        BrightnessHeading.Text = UiText.Get("亮度调节", "Brightness", "亮度調節");
        BrightnessDescription.Text = UiText.Get(
            "调节图片背景亮度；100% 为原图，数值越低越暗。",
            "Adjust the image background brightness; 100% is the original image, and lower values are darker.",
            "調整圖片背景亮度；100% 為原圖，數值越低越暗。");
        BackgroundBlurHeading.Text = UiText.Get("背景图片模糊度", "Background image blur", "背景圖片模糊度");
        BackgroundBlurDescription.Text = UiText.Get(
            "0 为原图；数值越大，背景图片越模糊。",
            "0 keeps the original image; higher values blur the background more.",
            "0 為原圖；數值越大，背景圖片越模糊。");
        AcrylicTransparencyHeading.Text = UiText.Get("亚克力透明度调节", "Acrylic transparency", "壓克力透明度調節");
        AcrylicTransparencyDescription.Text = UiText.Get(
            "仅适用于 Windows 10 1809 及以上桌面端；请先开启本节的侧边栏透明效果，且侧边栏不能显示图片背景。数值越高越透明。",
            "Windows 10 version 1809+ desktop only. Enable the sidebar transparency switch above and turn off the sidebar image background. Higher values are more transparent.",
            "僅適用於 Windows 10 1809 及以上桌面端；請先開啟本節的側邊欄透明效果，且側邊欄不能顯示圖片背景。數值越高越透明。");
        ChooseCustomAccentButton.Content = UiText.Get("自定义颜色…", "Custom color…", "自訂顏色…");
        ResetAccentButton.Content = UiText.Get("恢复系统强调色", "Use system accent", "恢復系統強調色");

        // 本地化背景工具（开关、按钮）
        BackgroundImageToggleSwitch.Header = UiText.Get("使用图片背景", "Use image background", "使用圖片背景");

        ChooseBackgroundImageButton.Content = UiText.Get("选择图片", "Choose image", "選擇圖片");
        RemoveBackgroundImageButton.Content = UiText.Get("移除图片", "Remove image", "移除圖片");

        // Localize display mode control
        ThemeModeHeading.Text = UiText.Get("显示模式", "Display mode", "顯示模式");
        ThemeModeDescription.Text = UiText.Get(
            "默认跟随系统；也可以强制 LORDAVIO LORLEVEL 使用浅色或深色显示。",
            "Follow the system by default, or force LORDAVIO LORLEVEL to use light or dark.",
            "預設跟隨系統；也可以強制 LORDAVIO LORLEVEL 使用淺色或深色顯示。");
        AppThemeModeComboBox.Header = UiText.Get("界面颜色", "App color", "介面顏色");
        SetComboBoxItemText(AppThemeModeComboBox, 0, UiText.Get("跟随系统", "Follow system", "跟隨系統"));
        SetComboBoxItemText(AppThemeModeComboBox, 1, UiText.Get("浅色", "Light", "淺色"));
        SetComboBoxItemText(AppThemeModeComboBox, 2, UiText.Get("深色", "Dark", "深色"));
        SetComboBoxItemText(Windows11MicaOpacityComboBox, 0, UiText.Get(
            "低（更透明）", "Low (more transparent)", "低（更透明）"));
        SetComboBoxItemText(Windows11MicaOpacityComboBox, 1, UiText.Get(
            "标准", "Standard", "標準"));
        SetComboBoxItemText(Windows11MicaOpacityComboBox, 2, UiText.Get(
            "高（更不透明）", "High (more opaque)", "高（更不透明）"));

        // Localize scope section
        BackgroundAreasHeading.Text = UiText.Get(
            "在以下区域显示背景图片",
            "Show the background image in",
            "在以下區域顯示背景圖片");
        ShowBackgroundInSidebarCheckBox.Content = UiText.Get("侧边栏", "Sidebar", "側邊欄");
        ShowBackgroundInTitleBarCheckBox.Content = UiText.Get("标题栏", "Title bar", "標題列");
    }

    /// <summary>
    /// Skips the update when the index is out of range or the item is not a `ComboBoxItem`, so a
    /// change to the XAML items cannot throw here.
    /// </summary>
    private static void SetComboBoxItemText(ComboBox comboBox, int index, string text)
    {
        if (index >= 0 && index < comboBox.Items.Count &&
            comboBox.Items[index] is ComboBoxItem item)
        {
            item.Content = text;
        }
    }

    /// <summary>
    /// Lays out the palette in rows of eight, each swatch a 32×32 button filled with its color and
    /// holding a hidden check-mark glyph.
    /// </summary>
    private void InitializeAccentControls()
    {
        if (_isAccentControlsReady)
        {
            return;
        }
        _isAccentControlsReady = true;

        const int columns = 8;
        for (var col = 0; col < columns; col++)
            AccentPaletteGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Ceiling division: a palette of 20 colors gives (20 + 7) / 8 = 3 rows, the last one
        // partly filled.
        var rows = (AccentColorService.Palette.Length + columns - 1) / columns;
        for (var row = 0; row < rows; row++)
            AccentPaletteGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (var i = 0; i < AccentColorService.Palette.Length; i++)
        {
            var hex = AccentColorService.Palette[i];
            var color = ParseAccentColor(hex);
            // The check-mark glyph uses a color chosen by `GetContrastColor`, so it stays readable
            // on both light and dark swatches.
            var check = new FontIcon
            {
                Glyph = "\uE73E",
                FontSize = 14,
                Foreground = new SolidColorBrush(GetContrastColor(color)),
                Visibility = Visibility.Collapsed
            };
            var swatch = new Button
            {
                Width = 32,
                Height = 32,
                MinWidth = 32,
                MinHeight = 32,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 8, 8),
                BorderThickness = new Thickness(0),
                Background = new SolidColorBrush(color),
                Content = check,
                Tag = hex
            };
            ToolTipService.SetToolTip(swatch, hex);
            AutomationProperties.SetName(swatch, "强调色 " + hex);
            swatch.Click += AccentSwatch_Click;
            // Index 13 lands at row 13 / 8 = 1 and column 13 % 8 = 5.
            Grid.SetRow(swatch, i / columns);
            Grid.SetColumn(swatch, i % columns);
            AccentPaletteGrid.Children.Add(swatch);
            _accentSwatches.Add((swatch, hex));
        }
    }

    private void LoadAccentSettings()
    {
        // A null or empty result means the system accent is in use, so no swatch is checked and
        // reset is disabled.
        var custom = AccentColorService.GetAccentHex();
        UpdateAccentSelection(custom);
        ResetAccentButton.IsEnabled = !string.IsNullOrEmpty(custom);
    }
    private void LoadMobileStatusBarColorSettings()
    {
        // WP 独占的状态栏颜色设置；仅在 WP 平台显示。
        MobileStatusBarColorPanel.Visibility = DeviceCompatibilityService.IsWindowsMobile
            ? Visibility.Visible
            : Visibility.Collapsed;

        if (DeviceCompatibilityService.IsWindowsMobile)
        {
            UpdateMobileStatusBarColorPreview();
        }
    }
    /// <summary>
    /// When no valid color is saved, the swatch is transparent, the label says it follows the top
    /// bar, and reset is disabled.
    /// </summary>
    private void UpdateMobileStatusBarColorPreview()
    {
        var hasColor = AccentColorService.TryParseColor(ServerConfig.GetMobileStatusBarColor(), out var color);
        MobileStatusBarColorPreview.Background = hasColor
            ? new SolidColorBrush(Color.FromArgb(255, color.R, color.G, color.B))
            : new SolidColorBrush(Colors.Transparent);
        MobileStatusBarColorValueText.Text = hasColor
            ? AccentColorService.ToHex(color)
            : UiText.Get("跟随顶栏", "Following top bar", "跟隨頂欄");
        ResetMobileStatusBarColorButton.IsEnabled = hasColor;
    }
    private async void ChooseMobileStatusBarColorButton_Click(object sender, RoutedEventArgs e)
    {
        // With no saved color, the picker starts on near-black (32,32,32) in dark theme or
        // near-white (243,243,243) in light theme.
        var currentColor = AccentColorService.TryParseColor(ServerConfig.GetMobileStatusBarColor(), out var saved)
            ? saved
            : AppThemeService.IsDarkThemeActive()
                ? Color.FromArgb(255, 32, 32, 32)
                : Color.FromArgb(255, 243, 243, 243);
        var input = new StackPanel();
        ColorPicker? colorPicker = null;
        TextBox? hexInput = null;
        // `ColorPicker` is only present on some platform versions; when it is missing, a plain hex
        // text box is shown instead.
        if (Windows.Foundation.Metadata.ApiInformation.IsTypePresent(
                "Windows.UI.Xaml.Controls.ColorPicker"))
        {
            colorPicker = new ColorPicker
            {
                IsAlphaEnabled = false,
                IsAlphaSliderVisible = false,
                IsAlphaTextInputVisible = false,
                IsColorSliderVisible = true,
                IsColorChannelTextInputVisible = true,
                IsHexInputVisible = true,
                IsMoreButtonVisible = false,
                ColorSpectrumShape = ColorSpectrumShape.Box,
                Color = currentColor,
                MinWidth = 280,
                MinHeight = 300
            };
            input.Children.Add(colorPicker);
        }
        else
        {
            hexInput = new TextBox
            {
                Header = UiText.Get("十六进制颜色", "Hex color", "十六進位顏色"),
                PlaceholderText = "#RRGGBB",
                MaxLength = 9,
                Text = AccentColorService.ToHex(currentColor)
            };
            input.Children.Add(hexInput);
        }

        var dialog = new ContentDialog
        {
            Title = UiText.Get("状态栏颜色", "Status bar color", "狀態列顏色"),
            Content = input,
            PrimaryButtonText = UiText.Get("应用", "Apply", "套用"),
            SecondaryButtonText = UiText.Get("取消", "Cancel", "取消"),
            DefaultButton = ContentDialogButton.Primary
        };
        var result = await dialog.ShowAsync();
        // Cancel, closing the dialog, or leaving the page while it was open all discard the
        // choice.
        if (result != ContentDialogResult.Primary || _isNavigatedAway)
        {
            return;
        }

        // Only one of the two inputs exists; the hex box text is trimmed and may be null, and the
        // setter's false result covers both invalid and missing input.
        var colorHex = colorPicker is not null
            ? AccentColorService.ToHex(colorPicker.Color)
            : hexInput?.Text?.Trim();
        // An invalid color is reported and nothing else changes, so the preview keeps showing the
        // old value.
        if (!ServerConfig.SetMobileStatusBarColor(colorHex))
        {
            await ShowMessageAsync(
                UiText.Get("颜色无效", "Invalid color", "顏色無效"),
                UiText.Get(
                    "请输入 #RRGGBB 格式的十六进制颜色。",
                    "Enter a hex color in #RRGGBB format.",
                    "請輸入 #RRGGBB 格式的十六進位顏色。"));
            return;
        }

        UpdateMobileStatusBarColorPreview();
        // The preview only updates this page; the main page must re-tint the actual status bar
        // itself.
        RefreshMobileStatusBarTint();
    }
    /// <summary>
    /// Clearing the saved color makes the status bar follow the top bar again, which the preview
    /// then shows.
    /// </summary>
    private void ResetMobileStatusBarColorButton_Click(object sender, RoutedEventArgs e)
    {
        ServerConfig.ResetMobileStatusBarColor();
        UpdateMobileStatusBarColorPreview();
        RefreshMobileStatusBarTint();
    }
    private static void RefreshMobileStatusBarTint()
    {
        // Does nothing when the window content is not a frame showing `MainPage`.
        if (Window.Current?.Content is Frame { Content: MainPage mainPage })
        {
            mainPage.RefreshMobileStatusBarTint();
        }
    }
    /// <summary>
    /// Matching ignores case, so "#0078d7" checks the "#0078D7" swatch. A null or empty hex clears
    /// every check, and a custom color not in the palette leaves none checked.
    /// </summary>
    private void UpdateAccentSelection(string? customHex)
    {
        foreach (var (swatch, hex) in _accentSwatches)
        {
            var selected = !string.IsNullOrEmpty(customHex) &&
                string.Equals(hex, customHex, StringComparison.OrdinalIgnoreCase);
            if (swatch.Content is FontIcon check)
            {
                check.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    private void AccentSwatch_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string hex })
        {
            return;
        }
        // A rejected hex leaves the selection and reset button as they were.
        if (!AccentColorService.SetAccent(hex))
        {
            return;
        }
        // Re-reads the stored hex instead of using the tag, so the check follows whatever form the
        // service saved.
        UpdateAccentSelection(AccentColorService.GetAccentHex());
        ResetAccentButton.IsEnabled = true;
    }

    private void ResetAccentButton_Click(object sender, RoutedEventArgs e)
    {
        AccentColorService.ResetToSystem();
        UpdateAccentSelection(null);
        ResetAccentButton.IsEnabled = false;
    }

    /// <summary>
    /// Works like the status bar dialog, but starts from the accent currently in effect and saves
    /// through `AccentColorService`.
    /// </summary>
    private async void ChooseCustomAccentButton_Click(object sender, RoutedEventArgs e)
    {
        var current = AccentColorService.GetCurrentAccentColor();
        var input = new StackPanel();
        ColorPicker? colorPicker = null;
        TextBox? hexInput = null;

        if (Windows.Foundation.Metadata.ApiInformation.IsTypePresent(
                "Windows.UI.Xaml.Controls.ColorPicker"))
        {
            colorPicker = new ColorPicker
            {
                IsAlphaEnabled = false,
                IsAlphaSliderVisible = false,
                IsAlphaTextInputVisible = false,
                IsColorSliderVisible = true,
                IsColorChannelTextInputVisible = true,
                IsHexInputVisible = true,
                IsMoreButtonVisible = false,
                ColorSpectrumShape = ColorSpectrumShape.Box,
                Color = current,
                MinWidth = 280,
                MinHeight = 300
            };
            input.Children.Add(colorPicker);
        }
        else
        {
            hexInput = new TextBox
            {
                Header = UiText.Get("十六进制颜色", "Hex color", "十六進位顏色"),
                PlaceholderText = "#RRGGBB",
                MaxLength = 9,
                Text = AccentColorService.ToHex(current)
            };
            input.Children.Add(hexInput);
        }

        var dialog = new ContentDialog
        {
            Title = UiText.Get("自定义强调色", "Custom accent color", "自訂強調色"),
            Content = input,
            PrimaryButtonText = UiText.Get("应用", "Apply", "套用"),
            SecondaryButtonText = UiText.Get("取消", "Cancel", "取消"),
            DefaultButton = ContentDialogButton.Primary
        };
        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary || _isNavigatedAway)
        {
            return;
        }

        var colorHex = colorPicker is not null
            ? AccentColorService.ToHex(colorPicker.Color)
            : hexInput?.Text?.Trim();
        if (!AccentColorService.SetAccent(colorHex))
        {
            await ShowMessageAsync(
                UiText.Get("颜色无效", "Invalid color", "顏色無效"),
                UiText.Get(
                    "请输入 #RRGGBB 格式的十六进制颜色。",
                    "Enter a hex color in #RRGGBB format.",
                    "請輸入 #RRGGBB 格式的十六進位顏色。"));
            return;
        }

        // A custom color that matches a palette entry also checks that swatch.
        UpdateAccentSelection(AccentColorService.GetAccentHex());
        ResetAccentButton.IsEnabled = true;
    }

    /// <summary>
    /// A palette entry that fails to parse is shown as (0,120,215) rather than throwing.
    /// </summary>
    private static Color ParseAccentColor(string hex)
    {
        return AccentColorService.TryParseColor(hex, out var color)
            ? color
            : Color.FromArgb(255, 0, 120, 215);
    }

    /// <summary>
    /// Weighted brightness from 0 to 255. For (0,120,215) it is 0 + 70.44 + 24.51 = 94.95, below
    /// 160, so white is used. For (255,255,0) it is 76.25 + 149.69 = 225.94, so black is used.
    /// </summary>
    private static Color GetContrastColor(Color background)
    {
        var luminance = (0.299 * background.R) + (0.587 * background.G) + (0.114 * background.B);
        return luminance > 160 ? Colors.Black : Colors.White;
    }

    // ----- 浅色/深色模式选择 -----

    private void LoadThemeModeSetting()
    {
        // Holds the flag so that setting `SelectedIndex` here does not run the handler and save
        // the mode again.
        _isLoadingThemeMode = true;
        try
        {
            var mode = ServerConfig.GetAppThemeMode();
            // Falls back to the first item when no item's `Tag` equals the stored mode exactly
            // (ordinal comparison).
            AppThemeModeComboBox.SelectedIndex = 0;
            for (var i = 0; i < AppThemeModeComboBox.Items.Count; i++)
            {
                if (AppThemeModeComboBox.Items[i] is ComboBoxItem item &&
                    string.Equals(item.Tag as string, mode, StringComparison.Ordinal))
                {
                    AppThemeModeComboBox.SelectedIndex = i;
                    break;
                }
            }
        }
        finally
        {
            _isLoadingThemeMode = false;
        }
    }

    private void AppThemeModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoadingThemeMode || AppThemeModeComboBox.SelectedItem is not ComboBoxItem item)
        {
            return;
        }
        // The item's `Tag` string is the stored mode value, and every open window is re-themed at
        // once.
        ServerConfig.SetAppThemeMode(item.Tag?.ToString());
        AppThemeService.ApplyToAllWindows();
    }

    /// <summary>
    /// Nested availability: the visual effects switch needs Windows 11 support, Mica needs visual
    /// effects on, and the opacity list needs both. The whole section is hidden when neither the
    /// Windows 11 options nor sidebar Acrylic apply.
    /// </summary>
    private void LoadDesktopVisualEffectsSettings()
    {
        _isLoadingDesktopVisualEffects = true;
        try
        {
            var windows11 = Windows11VisualStyleService.IsSupported;
            // Shows off on unsupported systems even if a true value is stored.
            var enabled = windows11 && ServerConfig.GetWindows11VisualEffectsEnabled();
            Windows11VisualEffectsPanel.Visibility = windows11
                ? Visibility.Visible : Visibility.Collapsed;
            Windows11VisualEffectsToggleSwitch.IsOn = enabled;
            Windows11VisualEffectsToggleSwitch.IsEnabled = windows11;
            Windows11VisualEffectsDescriptionTextBlock.Text = windows11
                ? UiText.Get(
                    "使用圆角控件、Fluent 图标和圆角悬停反馈。关闭后使用 Windows 10 风格。",
                    "Use rounded controls, Fluent icons and rounded hover feedback. Turn off to use the Windows 10 style.",
                    "使用圓角控制項、Fluent 圖示和圓角懸停回饋。關閉後使用 Windows 10 樣式。")
                : UiText.Get("仅可在 Windows 11 电脑上开启。", "Only available on Windows 11.", "僅可在 Windows 11 電腦上開啟。");

            // The Mica switch only shows on while visual effects are enabled, whatever its own
            // stored value.
            var mica = enabled && ServerConfig.GetWindows11MicaEffectEnabled();
            Windows11MicaEffectToggleSwitch.IsOn = mica;
            Windows11MicaEffectToggleSwitch.IsEnabled = enabled;
            Windows11MicaOpacityComboBox.IsEnabled = enabled && mica;
            Windows11MicaEffectDescriptionTextBlock.Text = windows11
                ? UiText.Get(
                    "在页面背景上显示 Windows 11 云母效果。关闭视觉效果时会一并关闭。",
                    "Show the Windows 11 Mica material behind pages. Disabling visual effects also disables Mica.",
                    "在頁面背景上顯示 Windows 11 雲母效果。關閉視覺效果時會一併關閉。")
                : UiText.Get("仅可在 Windows 11 电脑上开启。", "Only available on Windows 11.", "僅可在 Windows 11 電腦上開啟。");
            // Runs under the loading flag, so this selection does not save the opacity mode back.
            SelectWindows11MicaOpacity(ServerConfig.GetWindows11MicaOpacityMode());

            var acrylicSupported = BackgroundPersonalizationService.IsSidebarAcrylicSupported;
            SidebarAcrylicPanel.Visibility = acrylicSupported
                ? Visibility.Visible : Visibility.Collapsed;
            SidebarAcrylicToggleSwitch.IsEnabled = acrylicSupported;
            // The switch reflects the stored value even where Acrylic is unsupported; it is then
            // disabled and its panel is hidden.
            SidebarAcrylicToggleSwitch.IsOn = ServerConfig.GetSidebarAcrylicEnabled();
            SidebarAcrylicDescriptionText.Text = UiText.Get(
                "仅适用于 Windows 10 1809 及以上桌面端；侧边栏显示图片背景时，亚克力效果会被图片覆盖。",
                "Windows 10 version 1809+ desktop only. A sidebar image background takes precedence over Acrylic.",
                "僅適用於 Windows 10 1809 及以上桌面端；側邊欄顯示圖片背景時，壓克力效果會被圖片覆蓋。");

            DesktopVisualEffectsPanel.Visibility = windows11 || acrylicSupported
                ? Visibility.Visible : Visibility.Collapsed;
        }
        finally
        {
            _isLoadingDesktopVisualEffects = false;
        }
    }

    private void Windows11MicaEffectToggleSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_isLoadingDesktopVisualEffects || !Windows11VisualStyleService.IsSupported)
        {
            return;
        }
        ServerConfig.SetWindows11MicaEffectEnabled(Windows11MicaEffectToggleSwitch.IsOn);
        // The opacity list follows both switches, matching the rule used when loading.
        Windows11MicaOpacityComboBox.IsEnabled =
            Windows11MicaEffectToggleSwitch.IsOn && Windows11VisualEffectsToggleSwitch.IsOn;
        Windows11VisualStyleService.Refresh();
    }

    private void Windows11VisualEffectsToggleSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_isLoadingDesktopVisualEffects || !Windows11VisualStyleService.IsSupported)
        {
            return;
        }
        var enabled = Windows11VisualEffectsToggleSwitch.IsOn;
        // Raises the loading flag while it sets the Mica switch from code, so the Mica handler
        // does not overwrite the stored Mica preference. Turning visual effects back on then
        // restores the user's earlier Mica choice.
        _isLoadingDesktopVisualEffects = true;
        try
        {
            ServerConfig.SetWindows11VisualEffectsEnabled(enabled);
            Windows11MicaEffectToggleSwitch.IsOn =
                enabled && ServerConfig.GetWindows11MicaEffectEnabled();
            Windows11MicaEffectToggleSwitch.IsEnabled = enabled;
            Windows11MicaOpacityComboBox.IsEnabled =
                enabled && Windows11MicaEffectToggleSwitch.IsOn;
        }
        finally
        {
            _isLoadingDesktopVisualEffects = false;
        }
        // Refreshes once, after the flag is cleared and all dependent controls agree.
        Windows11VisualStyleService.Refresh();
    }

    private void Windows11MicaOpacityComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoadingDesktopVisualEffects ||
            Windows11MicaOpacityComboBox.SelectedItem is not ComboBoxItem item)
        {
            return;
        }
        ServerConfig.SetWindows11MicaOpacityMode(item.Tag?.ToString());
        Windows11VisualStyleService.Refresh();
    }

    private void SidebarAcrylicToggleSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_isLoadingDesktopVisualEffects || !BackgroundPersonalizationService.IsSidebarAcrylicSupported)
        {
            return;
        }
        ServerConfig.SetSidebarAcrylicEnabled(SidebarAcrylicToggleSwitch.IsOn);
        BackgroundPersonalizationService.RefreshAll();
    }

    /// <summary>
    /// Selects the item whose `Tag` equals the mode; an unknown mode falls back to index 1, the
    /// "Standard" item.
    /// </summary>
    private void SelectWindows11MicaOpacity(string mode)
    {
        foreach (var item in Windows11MicaOpacityComboBox.Items)
        {
            if (item is ComboBoxItem comboItem &&
                comboItem.Tag?.ToString() == mode)
            {
                Windows11MicaOpacityComboBox.SelectedItem = comboItem;
                return;
            }
        }
        Windows11MicaOpacityComboBox.SelectedIndex = 1;
    }

    // ----- 背景种类与设置 -----

    private void LoadBackgroundSettings()
    {
        // Every control in the background section is set under the loading flag, so none of its
        // sliders, switches or checkboxes write back. Running it again after a new image import is
        // safe.
        _isLoadingBackground = true;
        try
        {
            var mode = BackgroundPersonalizationService.GetMode();
            // The switch is on only for mode "image"; any other stored mode shows as off.
            BackgroundImageToggleSwitch.IsOn = mode == "image";

            // The brightness is stored as a fraction and shown as a percentage: 0.75 becomes
            // slider value 75 and label "75%".
            var brightness = Math.Round(BackgroundPersonalizationService.GetBrightness() * 100);
            BackgroundBrightnessSlider.Value = brightness;
            BackgroundBrightnessValueText.Text =
                brightness.ToString("0", CultureInfo.InvariantCulture) + "%";

            var backgroundBlurRadius = BackgroundPersonalizationService.GetBackgroundBlurRadius();
            BackgroundBlurSlider.Value = backgroundBlurRadius;
            BackgroundBlurValueText.Text =
                backgroundBlurRadius.ToString(CultureInfo.InvariantCulture);

            // The transparency slider has a narrower condition than the Acrylic switch: it is also
            // hidden on mobile and on Windows 11.
            var acrylicSupported = BackgroundPersonalizationService.IsSidebarAcrylicSupported &&
                !DeviceCompatibilityService.IsWindowsMobile && !DeviceCompatibilityService.IsWindows11;
            AcrylicTransparencyPanel.Visibility = acrylicSupported
                ? Visibility.Visible : Visibility.Collapsed;
            // Same fraction-to-percent conversion as brightness: 0.6 becomes 60 and "60%".
            var acrylicTransparency = Math.Round(ServerConfig.GetSidebarAcrylicTransparency() * 100);
            AcrylicTransparencySlider.Value = acrylicTransparency;
            AcrylicTransparencyValueText.Text =
                acrylicTransparency.ToString("0", CultureInfo.InvariantCulture) + "%";

            // 显示区域复选框
            ShowBackgroundInSidebarCheckBox.IsChecked = ServerConfig.GetBackgroundShowInSidebar();
            ShowBackgroundInTitleBarCheckBox.IsChecked = ServerConfig.GetBackgroundShowInTitleBar();

            UpdateBackgroundImagePreview();
            UpdateBackgroundPanels();
        }
        finally
        {
            _isLoadingBackground = false;
        }
    }

    /// <summary>
    /// The image options panel is shown only while the image switch is on.
    /// </summary>
    private void UpdateBackgroundPanels()
    {
        var isImage = BackgroundImageToggleSwitch.IsOn;
        ImageBackgroundPanel.Visibility = isImage ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BackgroundImageToggleSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_isLoadingBackground)
        {
            return;
        }
        // Writes "image" or "default"; the panel is then updated to match.
        BackgroundPersonalizationService.SetMode(BackgroundImageToggleSwitch.IsOn ? "image" : "default");
        UpdateBackgroundPanels();
    }

    /// <summary>
    /// A null URI with `HasImage` still true means the saved file is gone. In that case remove
    /// stays enabled so the stale entry can be cleared, and the status text asks the user to remove
    /// and choose again.
    /// </summary>
    private void UpdateBackgroundImagePreview()
    {
        var imageUri = BackgroundPersonalizationService.GetImageUri();
        if (imageUri is null)
        {
            var hasSavedImage = BackgroundPersonalizationService.HasImage();
            BackgroundImagePreview.Source = null;
            BackgroundImagePreview.Visibility = Visibility.Collapsed;
            BackgroundImageStatusText.Text = hasSavedImage
                ? UiText.Get(
                    "已保存的背景图片文件不存在，请移除后重新选择；当前沿用系统背景。",
                    "The saved background image is missing. Remove it and choose another; using the system background.",
                    "已儲存的背景圖片檔案不存在，請移除後重新選擇；目前沿用系統背景。")
                : UiText.Get("尚未选择图片，当前沿用系统背景。", "No image selected; using the system background.", "尚未選擇圖片，目前沿用系統背景。");
            RemoveBackgroundImageButton.IsEnabled = hasSavedImage;
            return;
        }

        BackgroundImagePreview.Source = new Windows.UI.Xaml.Media.Imaging.BitmapImage(imageUri);
        BackgroundImagePreview.Visibility = Visibility.Visible;
        BackgroundImageStatusText.Text = UiText.Get(
            "背景图片仅保存在本机。",
            "The background image stays on this device.",
            "背景圖片僅儲存在本機。");
        RemoveBackgroundImageButton.IsEnabled = true;
    }

    private void BackgroundBrightnessSlider_ValueChanged(object sender, Windows.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (_isLoadingBackground)
        {
            return;
        }
        // Rounds to a whole percent before saving: a slider value of 42.6 is saved as 0.43 and
        // shown as "43%".
        var brightness = Math.Round(e.NewValue);
        BackgroundBrightnessValueText.Text =
            brightness.ToString("0", CultureInfo.InvariantCulture) + "%";
        BackgroundPersonalizationService.SetBrightness(brightness / 100);
    }

    /// <summary>
    /// Updates the label at once but only buffers the value; the service call happens after the
    /// debounce.
    /// </summary>
    private void AcrylicTransparencySlider_ValueChanged(object sender, Windows.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (_isLoadingBackground || !BackgroundPersonalizationService.IsSidebarAcrylicSupported)
        {
            return;
        }
        var transparency = Math.Round(e.NewValue);
        AcrylicTransparencyValueText.Text =
            transparency.ToString("0", CultureInfo.InvariantCulture) + "%";
        _pendingAcrylicTransparency = transparency / 100;
        _hasPendingAcrylicTransparency = true;
        ScheduleVisualSettingsCommit();
    }

    private void BackgroundBlurSlider_ValueChanged(object sender, Windows.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (_isLoadingBackground)
        {
            return;
        }
        // The blur radius is stored as an integer and rounded half-to-even, so 2.5 becomes 2 and
        // 3.5 becomes 4.
        var radius = (int)Math.Round(e.NewValue);
        BackgroundBlurValueText.Text =
            radius.ToString(CultureInfo.InvariantCulture);
        _pendingBackgroundBlurRadius = radius;
        _hasPendingBackgroundBlurRadius = true;
        ScheduleVisualSettingsCommit();
    }

    /// <summary>
    /// Restarting the timer on every call means a commit runs only once 220 ms pass with no slider
    /// movement. Only the last value of each slider is kept.
    /// </summary>
    private void ScheduleVisualSettingsCommit()
    {
        if (_visualSettingsDebounceTimer is null)
        {
            _visualSettingsDebounceTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(220)
            };
            _visualSettingsDebounceTimer.Tick += VisualSettingsDebounceTimer_Tick;
        }

        _visualSettingsDebounceTimer.Stop();
        _visualSettingsDebounceTimer.Start();
    }

    private async void VisualSettingsDebounceTimer_Tick(object? sender, object? e)
    {
        // Stopped first so the tick fires once per quiet period rather than repeating every 220
        // ms.
        _visualSettingsDebounceTimer!.Stop();
        await CommitPendingVisualSettingsAsync();
    }

    /// <summary>
    /// Commits acrylic transparency and then blur, each only if pending.
    /// </summary>
    private async Task CommitPendingVisualSettingsAsync()
    {
        if (_hasPendingAcrylicTransparency)
        {
            var transparency = _pendingAcrylicTransparency;
            // Each flag is cleared before the service call, so a slider move during the awaited
            // blur call sets a fresh pending value and is not lost.
            _hasPendingAcrylicTransparency = false;
            BackgroundPersonalizationService.SetSidebarAcrylicTransparency(transparency);
        }

        if (_hasPendingBackgroundBlurRadius)
        {
            var blurRadius = _pendingBackgroundBlurRadius;
            _hasPendingBackgroundBlurRadius = false;
            try
            {
                await BackgroundPersonalizationService.SetBackgroundBlurRadiusAsync(blurRadius);
            }
            catch (Exception)
            {
                // On failure the slider is put back to the saved radius under the loading flag, so
                // that assignment does not schedule another commit. This is skipped once the page
                // has been left.
                if (!_isNavigatedAway)
                {
                    _isLoadingBackground = true;
                    try
                    {
                        var savedBlurRadius = BackgroundPersonalizationService.GetBackgroundBlurRadius();
                        BackgroundBlurSlider.Value = savedBlurRadius;
                        BackgroundBlurValueText.Text = savedBlurRadius.ToString(CultureInfo.InvariantCulture);
                    }
                    finally
                    {
                        _isLoadingBackground = false;
                    }
                    BackgroundImageStatusText.Text = UiText.Get("无法应用图片模糊效果，已保留原背景。", "Could not apply image blur; the original background is unchanged.", "無法套用圖片模糊效果，已保留原背景。");
                }
            }
        }
    }

    /// <summary>
    /// Shared by both checkboxes; either change saves both values and then refreshes all
    /// backgrounds. An indeterminate checkbox counts as unchecked.
    /// </summary>
    private void BackgroundAreasCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoadingBackground)
        {
            return;
        }
        ServerConfig.SetBackgroundShowInSidebar(ShowBackgroundInSidebarCheckBox.IsChecked ?? false);
        ServerConfig.SetBackgroundShowInTitleBar(ShowBackgroundInTitleBarCheckBox.IsChecked ?? false);
        BackgroundPersonalizationService.RefreshAll();
    }

    private async void ChooseBackgroundImageButton_Click(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker();
        picker.SuggestedStartLocation = PickerLocationId.PicturesLibrary;
        // Limits the picker to these six image extensions.
        foreach (var type in new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp" })
        {
            picker.FileTypeFilter.Add(type);
        }

        var file = await picker.PickSingleFileAsync();
        // A cancelled pick or leaving the page during the pick ends here with nothing changed.
        if (file is null || _isNavigatedAway)
        {
            return;
        }

        // Disabled during the import to prevent a second import at the same time; the finally
        // block re-enables it even on the early return.
        ChooseBackgroundImageButton.IsEnabled = false;
        try
        {
            await BackgroundPersonalizationService.SetImageAsync(file);
            if (_isNavigatedAway)
            {
                return;
            }

            // Reloads the whole background section, so the preview, mode switch and sliders
            // reflect what the service stored.
            LoadBackgroundSettings();
        }
        catch (Exception ex)
        {
            // The exception's own message is shown as the dialog body.
            await ShowMessageAsync(UiText.Get("无法使用该图片", "Cannot use this image", "無法使用此圖片"), ex.Message);
        }
        finally
        {
            ChooseBackgroundImageButton.IsEnabled = true;
        }
    }

    private async void RemoveBackgroundImageButton_Click(object sender, RoutedEventArgs e)
    {
        RemoveBackgroundImageButton.IsEnabled = false;
        try
        {
            await BackgroundPersonalizationService.ClearImageAsync();
            if (_isNavigatedAway)
            {
                return;
            }

            // The refreshed preview sets its own status text, which the removal message then
            // replaces.
            UpdateBackgroundImagePreview();
            BackgroundImageStatusText.Text = UiText.Get(
                "已移除背景图片，当前沿用系统背景。",
                "Image removed; using the system background.",
                "已移除背景圖片，目前沿用系統背景。");
        }
        finally
        {
            // Re-enabled only if an image is still stored after the attempt.
            RemoveBackgroundImageButton.IsEnabled = BackgroundPersonalizationService.HasImage();
        }
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when the frame has no back history.
        if (Frame.CanGoBack) { Frame.GoBack(); }
    }

    /// <summary>
    /// A dialog with only a close button, used for every error message on this page.
    /// </summary>
    private static async System.Threading.Tasks.Task ShowMessageAsync(string title, string content)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = content,
            CloseButtonText = "确定"
        };
        await dialog.ShowAsync();
    }
}
