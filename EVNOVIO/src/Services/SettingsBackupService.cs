/*
 * Saves and restores app settings as a text backup: a header followed by indented JSON holding
 * every custom API configuration and a filtered list of local settings tagged with their value
 * type. Import skips the header by starting at the first '{', checks the format version, and
 * validates every API entry and parses every setting value before anything is written. Only then
 * are local settings written, followed by a full replacement of the custom API list. Export and
 * import skip the same keys, exact names from two sets plus some prefix families, so those
 * settings are neither saved nor restored.
 */
using EVNOVIO.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Windows.Storage;

namespace EVNOVIO.Services
{
    public static class SettingsBackupService
    {
        /// <summary>
        /// Written into each export; import rejects any backup whose version differs, so raising
        /// this value makes older backups unreadable unless import is changed too.
        /// </summary>
        private const int CurrentFormatVersion = 1;

        /// <summary>
        /// Matched case-insensitively; IsExcludedLocalSettingKey also rejects several key prefixes,
        /// so a key needn't appear here to be skipped.
        /// </summary>
        private static readonly HashSet<string> ExcludedLocalSettingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "LORLEVEL_JwtToken",
            "LORLEVEL_SavedEmail",
            "LORLEVEL_SavedPassword",
            "LORLEVEL_WebRefreshSession",
            "LORLEVEL_SuspendedChatState",
            "LORLEVEL_ReplyUnreadSessionIds",
            "LORLEVEL_SessionsCache",
            "LORLEVEL_CachedSessions",
            "LORLEVEL_GeneratedImageCache",
            "LORLEVEL_DeviceId"
        };

        /// <summary>
        /// Handled exactly like the excluded keys in both directions: never exported and ignored if
        /// present in a backup.
        /// </summary>
        private static readonly HashSet<string> RestrictedSettingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "LORLEVEL_FolderNamingMode",
            "LORLEVEL_LastOpenedCloudSessionScope",
            "LORLEVEL_GithubPromptCommit",
            "LORLEVEL_CrfTemporarySignatureServerUrl",
            "LORLEVEL_CrfTemporarySignatureServerEnabled",
            "LORLEVEL_CrfFormalSignatureServerMigration",
            "LORLEVEL_Email",
            "LORLEVEL_Username",
            "LORLEVEL_Markdown14393CompatibilityModeEnabled",
            "LORLEVEL_Windows11VisualEffectsEnabled",
            "LORLEVEL_Windows11MicaEffectEnabled",
            "LORLEVEL_Windows11MicaOpacityMode",
            "LORLEVEL_ServerUrl"
        };

        /// <summary>
        /// Written into each exported entry's 注释 field as a human-readable note; keys missing here
        /// fall back to the generic note in GetSettingComment.
        /// </summary>
        private static readonly Dictionary<string, string> SettingComments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "LORLEVEL_ServerUrl", "服务器地址" },
            { "LORLEVEL_Username", "用户名" },
            { "LORLEVEL_Email", "邮箱" },
            { "LORLEVEL_AvatarUrl", "头像地址" },
            { "LORLEVEL_RememberPassword", "记住密码" },
            { "LORLEVEL_AutoLoginEnabled", "自动登录" },
            { "LORLEVEL_ReplyWindowsNotificationEnabled", "回复通知（系统）" },
            { "LORLEVEL_ReplyUnreadBadgeEnabled", "未读回复角标" },
            { "LORLEVEL_ImageDownloadNotificationEnabled", "图片下载完成通知" },
            { "LORLEVEL_HelperErrorNotificationEnabled", "辅助程序错误通知（默认关闭）" },
            { "LORLEVEL_DefaultModel", "默认模型" },
            { "LORLEVEL_ThinkingModeEnabled", "思考模式" },
            { "LORLEVEL_ReasoningProfile", "推理强度档位" },
            { "LORLEVEL_ChatFontSize", "聊天字体大小" },
            { "LORLEVEL_ChatHistoryLimit", "聊天记录保留条数" },
            { "LORLEVEL_EnterToSendEnabled", "回车发送消息" },
            { "LORLEVEL_FolderConversationHeightMode", "文件夹对话高度" },
            { "LORLEVEL_FoldersExpanded", "文件夹区块展开状态" },
            { "LORLEVEL_UncategorizedConversationHeightMode", "未分类对话高度" },
            { "LORLEVEL_PinnedConversationHeightMode", "置顶对话高度" },
            { "LORLEVEL_SidebarMenuFontSizeMode", "侧边栏菜单字体大小" },
            { "LORLEVEL_FolderNamingMode", "文件夹命名方式" },
            { "LORLEVEL_Markdown14393CompatibilityModeEnabled", "Markdown 兼容模式（Windows 10 14393）" },
            { "LORLEVEL_Windows11VisualEffectsEnabled", "Windows 11 视觉特效" },
            { "LORLEVEL_Windows11MicaEffectEnabled", "Windows 11 云母（Mica）效果" },
            { "LORLEVEL_Windows11MicaOpacityMode", "云母效果不透明度" },
            { "LORLEVEL_SidebarAcrylicEnabled", "侧边栏透明效果（Windows 10 1809+）" },
            { "LORLEVEL_SidebarAcrylicTransparency", "侧边栏亚克力透明度（0-1，数值越高越透明）" },
            { "LORLEVEL_BackgroundShowInSidebar", "图片背景在侧边栏显示" },
            { "LORLEVEL_BackgroundShowInTitleBar", "图片背景在标题栏显示" },
            { "LORLEVEL_AppThemeMode", "显示模式（system/light/dark）" },
            { "LORLEVEL_InternetSearchEnabled", "联网搜索" },
            { "LORLEVEL_CustomApiLocalChatSavingEnabled", "第三方模型对话保存到本地" },
            { "LORLEVEL_CrfAutoImportEnabled", "CRF 文件自动导入" },
            { "LORLEVEL_CrfTemporarySignatureServerEnabled", "临时 CRF 签名服务器开关" },
            { "LORLEVEL_CrfTemporarySignatureServerUrl", "临时 CRF 签名服务器地址" },
            { "LORLEVEL_CrfFormalSignatureServerMigration", "CRF 签名服务器迁移标记" },
            { "LORLEVEL_StartupDestination", "启动时打开的位置" },
            { "LORLEVEL_LastOpenedCloudSessionId", "上次打开的云端会话 ID" },
            { "LORLEVEL_LastOpenedCloudSessionScope", "上次打开的云端会话范围" },
            { "LORLEVEL_GithubPromptLastVerification", "基线提示词最近校验时间" },
            { "LORLEVEL_GithubPromptCommit", "基线提示词版本（commit）" },
            { "LORLEVEL_GithubPromptBlob", "基线提示词内容缓存" },
            { "LORLEVEL_GithubPromptVerificationStatus", "基线提示词校验状态" },
            { "LORLEVEL_PendingShareFolder", "待处理的分享文件夹" },
            { "LORLEVEL_PendingShareFile", "待处理的分享文件" },
            { "LORLEVEL_PendingShareSessionId", "待处理的分享会话 ID" },
            { "LORLEVEL_BackgroundMode", "界面背景模式（default/image）" },
            { "LORLEVEL_BackgroundBrightness", "界面背景亮度（0-1）" },
            { "LORLEVEL_BackgroundBlurRadius", "背景图片模糊度（0-24 px）" },
            { "LORLEVEL_BackgroundOpacity", "旧版界面背景不透明度（读取后迁移为亮度）" },
            { "LORLEVEL_BackgroundImageFile", "界面背景图片文件名（图片本体不包含在备份中）" },
            { "LORLEVEL_CustomAccentColor", "自定义强调色（#RRGGBB，缺失表示跟随系统）" },
            { "LORLEVEL_MobileStatusBarColor", "Windows Phone 状态栏颜色（#RRGGBB，缺失表示跟随顶栏）" }
        };

        public static string ExportToText()
        {
            // The custom API entries include the API key as stored, so the backup text carries it
            // in plain JSON.
            var backup = new SettingsBackup
            {
                FormatVersion = CurrentFormatVersion,
                ExportDate = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                CustomApis = CustomApiConfig.GetAll().Select(config => new CustomApiBackup
                {
                    Id = config.Id,
                    DisplayName = config.DisplayName,
                    ModelName = config.ModelName,
                    ApiUrl = config.ApiUrl,
                    ApiKey = config.ApiKey
                }).ToList(),
                LocalSettings = ExportLocalSettings()
            };

            // The header lines contain no '{', so ImportFromText's search for the first brace
            // lands on the start of the JSON object.
            return "LORDAVIO LORLEVEL 设置备份\r\n"
                + "导出日期: " + backup.ExportDate + "\r\n"
                + JsonConvert.SerializeObject(backup, Formatting.Indented);
        }

        /// <summary>
        /// Every detected problem surfaces as InvalidOperationException with a user-facing message;
        /// parse failures from DeserializeSettingValue can surface as other exception types.
        /// </summary>
        public static void ImportFromText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                throw new InvalidOperationException("备份文件为空。");

            // Anything before the first brace, such as the header, is ignored; text with no brace
            // at all is rejected.
            int jsonStart = text.IndexOf('{');
            if (jsonStart < 0)
                throw new InvalidOperationException("不是有效的 LORDAVIO LORLEVEL 设置备份文件。");

            SettingsBackup backup;
            try
            {
                backup = JsonConvert.DeserializeObject<SettingsBackup>(text.Substring(jsonStart));
            }
            catch (JsonException)
            {
                // Only JsonException is translated; the original exception is not kept as an inner
                // exception.
                throw new InvalidOperationException("备份文件格式无效或已损坏。");
            }

            // A missing CustomApis or LocalSettings list is treated like a wrong version rather
            // than as empty.
            if (backup == null || backup.FormatVersion != CurrentFormatVersion || backup.CustomApis == null || backup.LocalSettings == null)
                throw new InvalidOperationException("不支持此备份文件版本。");

            var configurations = new List<CustomApiConfig>();
            foreach (CustomApiBackup api in backup.CustomApis)
            {
                string normalizedUrl;
                // One bad entry aborts the whole import, and since nothing has been written yet,
                // existing settings and configurations stay as they were.
                if (api == null
                    || string.IsNullOrWhiteSpace(api.Id)
                    || string.IsNullOrWhiteSpace(api.DisplayName)
                    || string.IsNullOrWhiteSpace(api.ModelName)
                    || !CustomApiConfig.TryNormalizeApiUrl(api.ApiUrl, out normalizedUrl))
                {
                    throw new InvalidOperationException("备份中包含无效的自定义 API 配置。");
                }

                // Linear scan over entries already accepted, so Ids differing only in case, such
                // as "a1" and "A1", count as duplicates.
                if (configurations.Any(config => string.Equals(config.Id, api.Id, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("备份中包含重复的自定义 API 配置。");

                // Names and key are trimmed and the URL normalized, but the Id is stored exactly
                // as in the backup; a null key becomes an empty string.
                configurations.Add(new CustomApiConfig
                {
                    Id = api.Id,
                    DisplayName = api.DisplayName.Trim(),
                    ModelName = api.ModelName.Trim(),
                    ApiUrl = normalizedUrl,
                    ApiKey = (api.ApiKey ?? string.Empty).Trim()
                });
            }

            // Values are collected first so a value that fails to parse throws before any setting
            // changes; the case-insensitive keys mean a later duplicate entry overwrites an
            // earlier one.
            var localSettingValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (LocalSettingBackup item in backup.LocalSettings)
            {
                // Blank entries are skipped silently, unlike invalid API entries, which abort the
                // import.
                if (item == null || string.IsNullOrWhiteSpace(item.Key))
                    continue;

                // Filtering again here means excluded or restricted keys in a hand-edited backup
                // are simply dropped.
                if (IsExcludedLocalSettingKey(item.Key) || RestrictedSettingKeys.Contains(item.Key))
                    continue;

                localSettingValues[item.Key] = DeserializeSettingValue(item);
            }

            // Only keys present in the backup are set; settings absent from the backup keep their
            // current values.
            var settings = ApplicationData.Current.LocalSettings.Values;
            foreach (KeyValuePair<string, object> item in localSettingValues)
                settings[item.Key] = item.Value;

            // Runs after the local settings are written, so an exception thrown here leaves the
            // imported local settings in place.
            CustomApiConfig.ReplaceAll(configurations);
        }

        /// <summary>
        /// Turns each eligible value into a typed string entry; values of any type not handled
        /// below are skipped without notice.
        /// </summary>
        private static List<LocalSettingBackup> ExportLocalSettings()
        {
            var items = new List<LocalSettingBackup>();
            foreach (string key in ApplicationData.Current.LocalSettings.Values.Keys)
            {
                if (IsExcludedLocalSettingKey(key) || RestrictedSettingKeys.Contains(key))
                    continue;

                object value = ApplicationData.Current.LocalSettings.Values[key];
                // Null values produce no entry and therefore are not restored on import.
                if (value == null)
                    continue;

                // Byte arrays are stored as Base64 under the type "bytes", which
                // DeserializeSettingValue decodes back.
                if (value is byte[] bytes)
                {
                    items.Add(new LocalSettingBackup
                    {
                        Key = key,
                        Type = "bytes",
                        Value = Convert.ToBase64String(bytes),
                        注释 = GetSettingComment(key)
                    });
                    continue;
                }

                // The round-trip "o" format keeps the offset, for example
                // "2020-01-02T03:04:05.0000000+08:00", which DateTimeOffset.Parse reads back
                // unchanged.
                if (value is DateTimeOffset dateTime)
                {
                    items.Add(new LocalSettingBackup
                    {
                        Key = key,
                        Type = "datetime",
                        Value = dateTime.ToString("o"),
                        注释 = GetSettingComment(key)
                    });
                    continue;
                }

                // Type is the CLR short name, so int becomes "Int32", float "Single" and bool
                // "Boolean"; import lowercases it to match "int32", "single" and "boolean". Values
                // use invariant formatting, so 0.5 is written as "0.5" in every locale.
                if (value is bool || value is int || value is uint || value is long || value is ulong
                    || value is float || value is double || value is Guid || value is TimeSpan || value is string)
                {
                    items.Add(new LocalSettingBackup
                    {
                        Key = key,
                        Type = value.GetType().Name,
                        Value = Convert.ToString(value, CultureInfo.InvariantCulture),
                        注释 = GetSettingComment(key)
                    });
                }
            }
            return items;
        }

        private static string GetSettingComment(string key)
        {
            string comment;
            // Keys without a specific note get the generic local-setting description.
            return SettingComments.TryGetValue(key, out comment) ? comment : "本地应用设置";
        }

        /// <summary>
        /// Combines the exact-name set with prefix families, so any key such as
        /// "LORLEVEL_SuspendedChat_" followed by a suffix is skipped too.
        /// </summary>
        private static bool IsExcludedLocalSettingKey(string key)
        {
            return ExcludedLocalSettingKeys.Contains(key)
                || key.StartsWith("LORLEVEL_SessionsCache_", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("LORLEVEL_GeneratedImageContentType_", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("LORLEVEL_CrfPublicKey_", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("LORLEVEL_UnreadReplySessionIds_", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("LORLEVEL_SuspendedChat_", StringComparison.OrdinalIgnoreCase);
        }

        private static object DeserializeSettingValue(LocalSettingBackup item)
        {
            // A null Type falls through to the default case and throws; matching is
            // case-insensitive.
            switch ((item.Type ?? string.Empty).ToLowerInvariant())
            {
                // These Parse calls throw their own format or null-argument exceptions on bad
                // values rather than InvalidOperationException, aborting the import before any
                // write.
                case "boolean": return bool.Parse(item.Value);
                case "int32": return int.Parse(item.Value, CultureInfo.InvariantCulture);
                case "uint32": return uint.Parse(item.Value, CultureInfo.InvariantCulture);
                case "int64": return long.Parse(item.Value, CultureInfo.InvariantCulture);
                case "uint64": return ulong.Parse(item.Value, CultureInfo.InvariantCulture);
                case "single": return float.Parse(item.Value, CultureInfo.InvariantCulture);
                case "double": return double.Parse(item.Value, CultureInfo.InvariantCulture);
                case "guid": return Guid.Parse(item.Value);
                case "timespan": return TimeSpan.Parse(item.Value, CultureInfo.InvariantCulture);
                case "datetime": return DateTimeOffset.Parse(item.Value, CultureInfo.InvariantCulture);
                case "bytes": return Convert.FromBase64String(item.Value);
                // A null string value is restored as an empty string rather than null.
                case "string": return item.Value ?? string.Empty;
                default: throw new InvalidOperationException("备份中包含不支持的本地设置类型。");
            }
        }
    }
}
