using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using EVNOVIO.Models;
using Windows.Foundation.Metadata;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Notifications;
using Windows.UI.Xaml;

namespace EVNOVIO.Services
{
    /// <summary>
    /// The app's Windows toast notifications and the unread-reply marks behind the sidebar badge.
    /// Each toast honours its switch on the notifications settings page; the endpoint switch has
    /// no switch and always shows.
    /// </summary>
    internal static class ReplyNotificationService
    {
        private const string UnreadReplySessionIdsKeyPrefix = "LORLEVEL_UnreadReplySessionIds_";
        private static readonly object UnreadLock = new object();
        private static string _unreadKey;
        private static HashSet<string> _unreadSessionIds = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// A finished reply the user cannot see right now: the session is marked unread for the
        /// badge, and the reply toast is shown.
        /// </summary>
        public static void NotifyUnviewedReply(string sessionId)
        {
            if (!string.IsNullOrEmpty(sessionId))
            {
                UpdateUnread(ids => ids.Add(sessionId));
            }
            if (ServerConfig.GetReplyWindowsNotificationEnabled())
            {
                Show("reply", "AI 回复已完成", "有一条新回复尚未查看。");
            }
        }

        public static void MarkReplyRead(string sessionId)
        {
            if (!string.IsNullOrEmpty(sessionId))
            {
                UpdateUnread(ids => ids.Remove(sessionId));
            }
        }

        public static bool HasUnreadReplies()
        {
            lock (UnreadLock)
            {
                return LoadUnread().Count > 0;
            }
        }

        public static bool IsReplyUnread(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                return false;
            }
            lock (UnreadLock)
            {
                return LoadUnread().Contains(sessionId);
            }
        }

        /// <summary>
        /// The page shows the hint itself; the toast is for a user who is not looking. Mode
        /// switches are made for the file tools, so they follow the tool file switch.
        /// </summary>
        public static void NotifyToolModeSwitch(string message)
        {
            if (ServerConfig.GetToolFileNotificationEnabled() && !IsWindowInForeground())
            {
                Show("mode", "模式已切换", message);
            }
        }

        public static void NotifyToolPermissionRequested(string toolName, string description)
        {
            if (ServerConfig.GetToolPermissionNotificationEnabled() && !IsWindowInForeground())
            {
                Show("permission", "AI 请求执行敏感操作",
                    (string.IsNullOrWhiteSpace(description) ? toolName : description) + "\n60 秒内未操作将返回授权超时，操作不会执行。");
            }
        }

        public static void NotifyWorkingDirectoryRequested()
        {
            if (ServerConfig.GetToolPermissionNotificationEnabled() && !IsWindowInForeground())
            {
                Show("directory", "AI 请求访问本机目录", "请返回应用选择当前生成结果要使用的工作目录。");
            }
        }

        public static void NotifyEndpointSwitched(string endpoint)
        {
            Show("endpoint", "已切换线路", endpoint);
        }

        public static void NotifyHelperError()
        {
            if (ServerConfig.GetHelperErrorNotificationEnabled())
            {
                Show("helper", "辅助程序出错", "本机辅助程序未能完成操作。");
            }
        }

        public static void NotifyGeneratedImageDownloadCompleted()
        {
            if (ServerConfig.GetImageDownloadNotificationEnabled())
            {
                Show("image", "图片下载完成", "生成的图片已下载完成。");
            }
        }

        /// <summary>
        /// Off the UI thread there is no current window, which counts as not in the foreground.
        /// ActivationMode (newer builds) tells a window behind other apps from the active one;
        /// 14393 only knows whether the window is visible.
        /// </summary>
        private static bool IsWindowInForeground()
        {
            try
            {
                var window = Window.Current?.CoreWindow;
                if (window == null || !window.Visible)
                {
                    return false;
                }
                return !ApiInformation.IsPropertyPresent("Windows.UI.Core.CoreWindow", "ActivationMode")
                    || window.ActivationMode == CoreWindowActivationMode.ActivatedInForeground;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The tag replaces an earlier toast of the same kind. A failure is logged and never
        /// reaches the caller, which is often a service in the middle of other work.
        /// </summary>
        private static void Show(string tag, string title, string body)
        {
            try
            {
                var xml = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastText02);
                var texts = xml.GetElementsByTagName("text");
                texts[0].AppendChild(xml.CreateTextNode(title));
                texts[1].AppendChild(xml.CreateTextNode(body ?? string.Empty));
                ToastNotificationManager.CreateToastNotifier().Show(new ToastNotification(xml) { Tag = tag });
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write("notification", "toast-failed", status: ex.HResult);
            }
        }

        /// <summary>
        /// The marks are kept per account (a hash of the cache scope) in LocalSettings; signed
        /// out, they live in memory only. Callers hold UnreadLock.
        /// </summary>
        private static HashSet<string> LoadUnread()
        {
            var scope = ServerConfig.GetCacheScope();
            var key = string.IsNullOrEmpty(scope)
                ? null
                : UnreadReplySessionIdsKeyPrefix + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope)), 0, 8);
            if (key != _unreadKey)
            {
                _unreadKey = key;
                var stored = key == null ? null : ApplicationData.Current.LocalSettings.Values[key] as string;
                _unreadSessionIds = new HashSet<string>(
                    (stored ?? string.Empty).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries),
                    StringComparer.Ordinal);
            }
            return _unreadSessionIds;
        }

        private static void UpdateUnread(Func<HashSet<string>, bool> change)
        {
            lock (UnreadLock)
            {
                var ids = LoadUnread();
                if (change(ids) && _unreadKey != null)
                {
                    ApplicationData.Current.LocalSettings.Values[_unreadKey] = string.Join("\n", ids);
                }
            }
        }
    }
}
