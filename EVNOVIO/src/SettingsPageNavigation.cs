/*
 * Holds the fixed list of settings categories and decides which of them are shown. Each category
 * ties a key and its display text to a page type. GetCategory finds a category by key, ignoring
 * case, and IsCategoryVisible builds on it: unknown keys are hidden, server-only entries stay
 * hidden until UnlockServerMenu has been called, and desktop-only entries are hidden on Windows
 * Mobile. The unlock flag is static state for the whole process, and nothing here sets it back to
 * locked. SetTitle passes a title to the MainPage hosted in the window's root Frame.
 */
using System;
using System.Collections.Generic;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using EVNOVIO.Services;
using EVNOVIO.Views;

namespace EVNOVIO
{
    /// <summary>
    /// Immutable description of one settings entry. The two flags are read only by
    /// IsCategoryVisible, which uses them to hide the entry.
    /// </summary>
    internal sealed class SettingsCategoryDefinition
    {
        public SettingsCategoryDefinition(
            string key,
            string name,
            string description,
            string iconGlyph,
            Type pageType,
            bool isDesktopOnly = false,
            bool isServerOnly = false)
        {
            Key = key;
            Name = name;
            Description = description;
            IconGlyph = iconGlyph;
            PageType = pageType;
            IsDesktopOnly = isDesktopOnly;
            IsServerOnly = isServerOnly;
        }

        public string Key { get; }
        public string Name { get; }
        public string Description { get; }
        public string IconGlyph { get; }
        public Type PageType { get; }
        public bool IsDesktopOnly { get; }
        public bool IsServerOnly { get; }
    }

    internal static class SettingsPageNavigation
    {
        /// <summary>
        /// Starts false and is only ever set to true, by UnlockServerMenu. After that it stays true
        /// until the process ends.
        /// </summary>
        private static bool _serverMenuUnlocked;

        /// <summary>
        /// Categories returns the entries in this order. GetCategory returns the first key that
        /// matches while ignoring case, so a later key that differed only in letter case would
        /// never be found.
        /// </summary>
        private static readonly IReadOnlyList<SettingsCategoryDefinition> _categories =
            new List<SettingsCategoryDefinition>
    {
        new SettingsCategoryDefinition("general", "通用", "侧边栏、聊天和默认模型", "\uE713", typeof(SettingsGeneralPage)),
        new SettingsCategoryDefinition("custom-api", "导入自定义 API", "模型名称、API URL 和 API Key", "\uE8F2", typeof(SettingsCustomApiPage)),
        new SettingsCategoryDefinition("account", "账户", "头像、登录和自动登录", "\uE77B", typeof(SettingsAccountPage)),
        new SettingsCategoryDefinition("personalization", "个性化", "主题、界面背景和桌面视觉效果", "\uE771", typeof(SettingsPersonalizationPage)),
        new SettingsCategoryDefinition("memory", "LORLEVEL 记忆", "管理长期记忆和个人偏好", "\uE8F1", typeof(SettingsMemoryPage)),
        new SettingsCategoryDefinition("notifications", "通知", "回复、未读提醒和下载通知", "\uE789", typeof(SettingsNotificationsPage)),
        new SettingsCategoryDefinition("desktop", "桌面程序", "开机自启、系统划词和桌面宠物", "\uE968", typeof(SettingsDesktopPage), isDesktopOnly: true),
        new SettingsCategoryDefinition("storage", "缓存与存储", "文字消息与生成图片缓存", "\uE74E", typeof(SettingsStoragePage)),
        new SettingsCategoryDefinition("server", "开发者选项", "服务器地址和连接账户", "\uE90F", typeof(SettingsServerPage), isServerOnly: true),
        new SettingsCategoryDefinition("about", "关于", "版本、系统信息和项目链接", "\uE946", typeof(SettingsAboutPage)),
    };

        public static IReadOnlyList<SettingsCategoryDefinition> Categories
        {
            get { return _categories; }
        }

        public static bool IsServerMenuUnlocked
        {
            get { return _serverMenuUnlocked; }
        }

        public static SettingsCategoryDefinition GetCategory(string key)
        {
            // A null, empty or whitespace-only key returns null without scanning the list, so
            // IsCategoryVisible reports it as hidden.
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            foreach (var category in _categories)
            {
                // Ordinal matching that ignores case, so "Server" finds the "server" entry.
                if (string.Equals(category.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    return category;
                }
            }

            return null;
        }

        public static bool IsCategoryVisible(string key)
        {
            var category = GetCategory(key);
            if (category == null)
            {
                return false;
            }

            // The server check and the desktop check each return false on their own, so their
            // order does not change the result. An entry passes only if it clears both checks.
            if (category.IsServerOnly && !IsServerMenuUnlocked)
            {
                return false;
            }

            if (category.IsDesktopOnly && DeviceCompatibilityService.IsWindowsMobile)
            {
                return false;
            }

            return true;
        }

        public static void UnlockServerMenu()
        {
            _serverMenuUnlocked = true;
        }

        public static void SetTitle(string title)
        {
            // If the window's root content is not a Frame, or the Frame is not showing a MainPage,
            // the call does nothing.
            var frame = Window.Current.Content as Frame;
            var mainPage = frame?.Content as MainPage;
            mainPage?.SetTopBarTitle(title);
        }
    }
}
