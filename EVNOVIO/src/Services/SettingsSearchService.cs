/*
 * Builds an in-memory keyword index of settings entries and ranks those entries against a
 * free-text query. Entries are registered as definitions in an observable collection. Once the
 * static constructor has finished, each later change to that collection rebuilds the whole index
 * through the collection-changed handler. A rebuild joins each definition with its category from
 * SettingsPageNavigation into one lowercase-insensitive search text and skips definitions whose
 * category key finds no category. Search then keeps only visible categories and entries matching
 * every query term, and orders them by a score that favours hits in the entry name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using EVNOVIO.Views;

namespace EVNOVIO.Services
{
    internal static class SettingsSearchService
    {
        /// <summary>
        /// Source list for every rebuild, read in registration order. Entries are never checked for
        /// duplicates, so registering the same name twice yields two search results.
        /// </summary>
        private static readonly ObservableCollection<SettingsSearchDefinition> _registeredSettings =
            new ObservableCollection<SettingsSearchDefinition>();
        /// <summary>
        /// Replaced as a whole by RebuildIndex rather than changed in place, so a Search already
        /// enumerating the previous list keeps working on that snapshot.
        /// </summary>
        private static IReadOnlyList<SettingsSearchResult> _index = new List<SettingsSearchResult>();
        /// <summary>
        /// True only while the static constructor fills the defaults, so that fill costs one
        /// rebuild at the end instead of one per registered entry.
        /// </summary>
        private static bool _isRegisteringDefaults;

        static SettingsSearchService()
        {
            // The handler is attached before the defaults are added. Without it, RegisterSetting
            // calls made after startup would not reach the index until someone called RebuildIndex
            // directly.
            _registeredSettings.CollectionChanged += RegisteredSettings_CollectionChanged;
            _isRegisteringDefaults = true;
            RegisterDefaultSettings();
            _isRegisteringDefaults = false;
            RebuildIndex();
        }

        public static void RegisterSetting(
            string name,
            string categoryKey,
            Type pageType,
            params string[] searchTerms)
        {
            // Entries without a name, category key or page type are dropped without any error, so
            // a bad registration simply never shows up in search.
            if (string.IsNullOrWhiteSpace(name) ||
                string.IsNullOrWhiteSpace(categoryKey) ||
                pageType == null)
            {
                return;
            }

            // Adding raises CollectionChanged, which rebuilds the entire index unless the defaults
            // are still being registered.
            _registeredSettings.Add(new SettingsSearchDefinition(
                name,
                categoryKey,
                pageType,
                searchTerms));
        }

        public static void RebuildIndex()
        {
            // Each rebuild walks all definitions, so every registration after startup costs a full
            // pass over the list.
            var index = new List<SettingsSearchResult>();

            foreach (SettingsSearchDefinition definition in _registeredSettings)
            {
                // The category is looked up at rebuild time, not at registration. A definition
                // whose key finds no category is left out of this index but stays registered, so
                // it is tried again on every later rebuild.
                SettingsCategoryDefinition category =
                    SettingsPageNavigation.GetCategory(definition.CategoryKey);

                if (category == null)
                {
                    continue;
                }

                // For example, a definition with two terms gives "name categoryName
                // categoryDescription term1 term2". Because every entry carries its category's
                // name and description, a query naming a category matches every entry in it.
                string searchText = definition.Name + " " +
                                    category.Name + " " +
                                    category.Description;

                foreach (string term in definition.SearchTerms)
                {
                    // Blank terms are skipped, so they add no stray spaces and cannot match on
                    // their own.
                    if (!string.IsNullOrWhiteSpace(term))
                    {
                        searchText += " " + term;
                    }
                }

                // The key, display name and glyph come from the category object, not from the
                // definition, so the result shows whatever the category currently defines.
                index.Add(new SettingsSearchResult(
                    definition.Name,
                    category.Key,
                    category.Name,
                    category.IconGlyph,
                    definition.PageType,
                    searchText));
            }

            _index = index;
        }

        public static IReadOnlyList<SettingsSearchResult> Search(string query)
        {
            // An empty or whitespace-only query returns a new empty list rather than every entry.
            if (string.IsNullOrWhiteSpace(query))
            {
                return new List<SettingsSearchResult>();
            }

            // Terms are split on whitespace and all of them must match, so adding a word can only
            // narrow the results.
            string[] terms = query.Trim().Split(
                new[] { ' ', '\t', '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries);
            var matches = new List<SearchMatch>();

            foreach (SettingsSearchResult result in _index)
            {
                // Visibility is checked on each query, not at index time, so hiding or showing a
                // category takes effect without a rebuild.
                if (!SettingsPageNavigation.IsCategoryVisible(result.CategoryKey))
                {
                    continue;
                }

                int score = 0;
                bool matchesAllTerms = true;

                foreach (string term in terms)
                {
                    int nameIndex = result.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase);
                    // The name is also part of SearchText, so a name hit always implies a text
                    // hit. This second lookup matters only for terms that appear outside the name.
                    int searchIndex = result.SearchText.IndexOf(term, StringComparison.OrdinalIgnoreCase);

                    if (nameIndex < 0 && searchIndex < 0)
                    {
                        matchesAllTerms = false;
                        break;
                    }

                    // Each term adds 100 for a hit in the name or 10 for a hit elsewhere, plus 25
                    // when the name starts with it. For the query "API Key", the entry named "API
                    // Key" scores 125 + 100 = 225, while "设置备份", which has the term "API Key",
                    // scores 10 + 10 = 20. A repeated query word is scored once for each time it
                    // appears.
                    score += nameIndex >= 0 ? 100 : 10;
                    if (nameIndex == 0)
                    {
                        score += 25;
                    }
                }

                if (matchesAllTerms)
                {
                    matches.Add(new SearchMatch(result, score));
                }
            }

            // Sorts by descending score. List.Sort is not stable, so results with equal scores
            // have no guaranteed order.
            matches.Sort(delegate (SearchMatch left, SearchMatch right)
            {
                return right.Score.CompareTo(left.Score);
            });

            var sortedResults = new List<SettingsSearchResult>(matches.Count);
            foreach (SearchMatch match in matches)
            {
                sortedResults.Add(match.Result);
            }

            return sortedResults;
        }

        /// <summary>
        /// Runs on any change to the collection, not only on additions.
        /// </summary>
        private static void RegisteredSettings_CollectionChanged(
            object sender,
            NotifyCollectionChangedEventArgs e)
        {
            if (!_isRegisteringDefaults)
            {
                RebuildIndex();
            }
        }

        private static void RegisterDefaultSettings()
        {
            // Categories are registered first, so each settings page can be found by its own name
            // and description as well as through its individual entries.
            RegisterCategoryResults();

            RegisterSetting("启动时打开", "general", typeof(SettingsGeneralPage),
                "启动", "新对话", "上一次离开的对话", "主页");
            RegisterSetting("自动导入 CRF 文件", "general", typeof(SettingsGeneralPage),
                "资源管理器", "第三方模型", "本地对话");
            RegisterSetting("默认模型", "general", typeof(SettingsGeneralPage),
                "智能模型", "快速", "推理", "研究", "GPT", "Claude", "Gemini", "DeepSeek", "Nemotron", "Kolors", "Image");
            RegisterSetting("推理程度", "general", typeof(SettingsGeneralPage), "低", "中", "高", "自动");
            RegisterSetting("聊天内容文字大小", "general", typeof(SettingsGeneralPage), "字体", "文字大小");
            RegisterSetting("按 Enter 发送消息", "general", typeof(SettingsGeneralPage), "Enter", "Shift", "Ctrl", "换行");
            RegisterSetting("历史消息数量", "general", typeof(SettingsGeneralPage), "上下文", "最近消息", "完整历史");
            RegisterSetting("14393 兼容模式", "general", typeof(SettingsGeneralPage), "Windows 10", "兼容");
            RegisterSetting("侧边栏菜单字体", "general", typeof(SettingsGeneralPage), "汉堡菜单", "字体大小");
            RegisterSetting("文件夹对话展开高度", "general", typeof(SettingsGeneralPage), "侧边栏", "文件夹", "高度");
            RegisterSetting("未分类对话展开高度", "general", typeof(SettingsGeneralPage), "官方", "未分类", "高度");
            RegisterSetting("置顶对话展开高度", "general", typeof(SettingsGeneralPage), "置顶", "高度");
            RegisterSetting("文件夹命名方式", "general", typeof(SettingsGeneralPage), "弹窗式", "内联式", "重命名");

            RegisterSetting("导入 CRF 文件", "custom-api", typeof(SettingsCustomApiPage), "导入对话");
            RegisterSetting("对话内容保存本地", "custom-api", typeof(SettingsCustomApiPage), "第三方模型", "本地");
            RegisterSetting("新增 API", "custom-api", typeof(SettingsCustomApiPage), "自定义", "提供商");
            RegisterSetting("显示名称", "custom-api", typeof(SettingsCustomApiPage), "模型名称");
            RegisterSetting("API 模型 ID", "custom-api", typeof(SettingsCustomApiPage), "模型", "Model ID");
            RegisterSetting("API URL", "custom-api", typeof(SettingsCustomApiPage), "地址", "接口");
            RegisterSetting("API Key", "custom-api", typeof(SettingsCustomApiPage), "密钥");
            RegisterSetting("保存 API", "custom-api", typeof(SettingsCustomApiPage), "保存配置");
            RegisterSetting("删除 API", "custom-api", typeof(SettingsCustomApiPage), "删除");

            RegisterSetting("显示模式", "personalization", typeof(SettingsPersonalizationPage), "深色", "浅色", "跟随系统", "主题");
            RegisterSetting("在以下区域显示背景图片", "personalization", typeof(SettingsPersonalizationPage), "侧边栏", "标题栏", "背景");
            RegisterSetting("强调色", "personalization", typeof(SettingsPersonalizationPage), "主题色", "颜色", "跟随系统");
            RegisterSetting("自定义强调色", "personalization", typeof(SettingsPersonalizationPage), "取色器", "常用色块", "颜色");
            // The platform and capability checks in this method are read once, when the static
            // constructor runs. A later change in those values does not add or remove the guarded
            // entries.
            if (DeviceCompatibilityService.IsWindowsMobile)
            {
                RegisterSetting("状态栏颜色", "personalization", typeof(SettingsPersonalizationPage), "Windows Phone", "Windows Mobile", "顶部栏");
            }
            RegisterSetting("界面背景", "personalization", typeof(SettingsPersonalizationPage), "图片", "背景");
            RegisterSetting("背景图片", "personalization", typeof(SettingsPersonalizationPage), "本机", "图片", "背景");
            RegisterSetting("背景亮度", "personalization", typeof(SettingsPersonalizationPage), "亮度", "图片", "背景", "Brightness");
            RegisterSetting("背景图片模糊度", "personalization", typeof(SettingsPersonalizationPage), "模糊", "图片", "背景", "Blur");
            if (BackgroundPersonalizationService.IsSidebarAcrylicSupported)
            {
                RegisterSetting("侧边栏透明效果", "personalization", typeof(SettingsPersonalizationPage), "亚克力", "透明", "毛玻璃", "Acrylic");
                RegisterSetting("亚克力透明度", "personalization", typeof(SettingsPersonalizationPage), "透明", "Win10", "毛玻璃", "侧边栏", "Acrylic");
            }
            if (Windows11VisualStyleService.IsSupported)
            {
                RegisterSetting("启用 Windows 11 视觉效果", "personalization", typeof(SettingsPersonalizationPage), "圆角", "Fluent");
                RegisterSetting("启用 Windows 11 云母效果", "personalization", typeof(SettingsPersonalizationPage), "Mica", "背景");
                RegisterSetting("云母透明度", "personalization", typeof(SettingsPersonalizationPage), "透明", "不透明");
            }

            RegisterSetting("启用长期记忆", "memory", typeof(SettingsMemoryPage), "LORLEVEL 记忆", "记住", "个人信息", "偏好");
            RegisterSetting("添加记忆", "memory", typeof(SettingsMemoryPage), "长期记住");
            RegisterSetting("清空记忆", "memory", typeof(SettingsMemoryPage), "删除记忆");

            RegisterSetting("修改用户名", "account", typeof(SettingsAccountPage), "用户名");
            RegisterSetting("更换头像", "account", typeof(SettingsAccountPage), "头像");
            RegisterSetting("会员与点数", "account", typeof(SettingsAccountPage), "会员", "点数");
            RegisterSetting("点数兑换会员", "account", typeof(SettingsAccountPage), "兑换", "Pro", "MAX");
            RegisterSetting("登录设备管理", "account", typeof(SettingsDevicesPage), "设备", "安全");
            RegisterSetting("自动登录", "account", typeof(SettingsAccountPage), "下次启动");
            RegisterSetting("退出登录", "account", typeof(SettingsAccountPage), "登出");
            RegisterSetting("刷新登录设备", "account", typeof(SettingsDevicesPage), "刷新");
            RegisterSetting("登出所有设备", "account", typeof(SettingsDevicesPage), "全部设备", "安全");

            RegisterSetting("应用运行期间收到回复时显示 Windows 通知", "notifications", typeof(SettingsNotificationsPage), "回复", "通知");
            RegisterSetting("LORLEVEL 回复未查看时在菜单显示红点", "notifications", typeof(SettingsNotificationsPage), "未读", "红点", "菜单");
            RegisterSetting("Image 2 图片下载完成后显示 Windows 通知", "notifications", typeof(SettingsNotificationsPage), "图片", "下载");
            RegisterSetting("AI 请求工具授权时显示 Windows 通知", "notifications", typeof(SettingsNotificationsPage), "工具", "授权");
            RegisterSetting("文件生成或修改完成时显示 Windows 通知", "notifications", typeof(SettingsNotificationsPage), "文件", "生成", "修改");
            RegisterSetting("辅助程序报错时显示 Windows 通知", "notifications", typeof(SettingsNotificationsPage), "helper", "本地程序", "失败", "错误");

            RegisterSetting("开机自启", "desktop", typeof(SettingsDesktopPage), "后台", "系统托盘");
            RegisterSetting("始终以管理员模式运行辅助程序", "desktop", typeof(SettingsDesktopPage), "管理员", "辅助程序", "权限");
            RegisterSetting("划词解释", "desktop", typeof(SettingsDesktopPage), "选择文本", "解释");
            RegisterSetting("划词翻译", "desktop", typeof(SettingsDesktopPage), "选择文本", "翻译");
            RegisterSetting("启用桌面宠物", "desktop", typeof(SettingsDesktopPage), "MasterTea", "隐藏", "宠物");
            RegisterSetting("宠物大小", "desktop", typeof(SettingsDesktopPage), "小", "中", "大");
            RegisterSetting("始终置顶", "desktop", typeof(SettingsDesktopPage), "悬浮", "窗口");
            RegisterSetting("动态效果", "desktop", typeof(SettingsDesktopPage), "动画", "表情");
            RegisterSetting("点击宠物", "desktop", typeof(SettingsDesktopPage), "主界面", "新建对话", "小窗口");
            RegisterSetting("闲话频率", "desktop", typeof(SettingsDesktopPage), "本地", "AI", "聊天");
            RegisterSetting("气泡样式", "desktop", typeof(SettingsDesktopPage), "圆角", "方角");

            RegisterSetting("文字消息缓存", "storage", typeof(SettingsStoragePage), "历史对话", "本机");
            RegisterSetting("清除文字消息缓存", "storage", typeof(SettingsStoragePage), "删除缓存");
            RegisterSetting("第三方模型对话缓存", "storage", typeof(SettingsStoragePage), "自定义 API", "本地");
            RegisterSetting("清除第三方模型对话缓存", "storage", typeof(SettingsStoragePage), "删除缓存");
            RegisterSetting("图片缓存", "storage", typeof(SettingsStoragePage), "生成图片", "下载");
            RegisterSetting("清除图片缓存", "storage", typeof(SettingsStoragePage), "删除缓存");

            RegisterSetting("服务器地址", "server", typeof(SettingsServerPage), "URL", "连接");
            RegisterSetting("保存服务器地址", "server", typeof(SettingsServerPage), "切换服务器");
            RegisterSetting("线路自动择优", "server", typeof(SettingsServerPage), "延迟", "线路", "自动切换");
            RegisterSetting("手动选择线路", "server", typeof(SettingsServerPage), "线路");
            RegisterSetting("恢复自动", "server", typeof(SettingsServerPage), "自动");
            RegisterSetting("临时 CRF 签名服务器", "server", typeof(SettingsServerPage), "开发调试", "签名");
            RegisterSetting("使用临时签名服务器", "server", typeof(SettingsServerPage), "临时", "服务器");
            RegisterSetting("临时签名服务器地址", "server", typeof(SettingsServerPage), "URL", "地址");
            RegisterSetting("保存临时签名服务器", "server", typeof(SettingsServerPage), "保存", "开发调试");
            RegisterSetting("桌宠调试", "server", typeof(SettingsServerPage), "桌面宠物", "冒泡");
            RegisterSetting("现在让宠物冒泡（本地）", "server", typeof(SettingsServerPage), "闲话");
            RegisterSetting("现在让宠物冒泡（AI）", "server", typeof(SettingsServerPage), "闲话");

            RegisterSetting("更新源", "about", typeof(SettingsAboutPage), "Github", "OneDrive");
            RegisterSetting("检查更新", "about", typeof(SettingsAboutPage), "版本", "升级");
            RegisterSetting("设置备份", "about", typeof(SettingsAboutPage), "导出", "导入", "API Key");
            RegisterSetting("导出设置", "about", typeof(SettingsAboutPage), "备份");
            RegisterSetting("导入设置", "about", typeof(SettingsAboutPage), "备份");
        }

        private static void RegisterCategoryResults()
        {
            // Each category becomes an entry whose only search term is its description. Its search
            // text therefore holds the name and the description twice each, and a query for the
            // category name earns the name bonus on this entry.
            foreach (SettingsCategoryDefinition category in SettingsPageNavigation.Categories)
            {
                RegisterSetting(
                    category.Name,
                    category.Key,
                    category.PageType,
                    category.Description);
            }
        }

        /// <summary>
        /// Pairs a result with its score only for sorting inside Search; only the results are
        /// returned.
        /// </summary>
        private sealed class SearchMatch
        {
            public SearchMatch(SettingsSearchResult result, int score)
            {
                Result = result;
                Score = score;
            }

            public SettingsSearchResult Result { get; }

            public int Score { get; }
        }
    }
}
