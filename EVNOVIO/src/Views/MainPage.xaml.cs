/*
 * Code-behind for the main shell page, which manages the session sidebar, the custom title bar and
 * the QR approval state. The constructor registers the sidebar and top bar with personalization,
 * restores which sidebar sections are expanded, builds a one-minute refresh timer and subscribes
 * to Loaded and window visibility. Loaded revives the page after each navigation back: it triggers
 * the server refresh once, restarts the timer, lays out the sidebar for the window width, and
 * subscribes to size changes and back requests once each. OnNavigatedFrom stops the timer and
 * tears down any QR approval. The comparison helpers at the end decide whether a newly fetched
 * session list differs enough to repaint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Threading;
using Windows.ApplicationModel.Core;
using Windows.UI;
using Windows.UI.ViewManagement;
using Windows.Storage;
using EVNOVIO.Models;
using EVNOVIO.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.UI.Core;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;
using ZXing;
using ZXing.Common;

namespace EVNOVIO.Views
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// The current approval attempt; IsQrApprovalCurrent compares against it by reference, so
        /// results from a replaced attempt are ignored.
        /// </summary>
        private QrApprovalAttempt _qrApprovalAttempt;
        /// <summary>
        /// This and the camera and dialog fields below are all torn down together by
        /// CloseQrApproval.
        /// </summary>
        private CancellationTokenSource _qrScanCancellation;
        private QrCameraScanner _qrCamera;
        private ContentDialog _qrScannerDialog;
        private ContentDialog _qrConfirmationDialog;
        /// <summary>
        /// When true, hiding the window does not end the QR approval (see
        /// QrWindow_VisibilityChanged).
        /// </summary>
        private bool _qrPickingFile;
        private DispatcherTimer _qrContextTimer;
        private List<SessionInfo> _sessions = new List<SessionInfo>();
        private List<SessionInfo> _customLocalSessions = new List<SessionInfo>();
        private DispatcherTimer _refreshTimer;
        /// <summary>
        /// Guards against adding the SizeChanged handler again on every Loaded.
        /// </summary>
        private bool _isSizeChangedSubscribed;
        private bool _isSidebarOpen;
        private bool _isAnimating;
        /// <summary>
        /// Pinned means the sidebar is docked in its grid column because the window is wide (over
        /// 840 px); unpinned means it is hidden off-screen.
        /// </summary>
        private bool _isSidebarPinned;
        private Storyboard _activeSidebarStoryboard;
        private bool _isBackRequestedSubscribed;
        /// <summary>
        /// Set in OnNavigatedFrom and cleared in Loaded; while set, IsQrApprovalCurrent returns
        /// false for any attempt.
        /// </summary>
        private bool _isNavigatedAway;
        /// <summary>
        /// Makes the server refresh in MainPage_Loaded run only once per page instance, even though
        /// Loaded can fire again.
        /// </summary>
        private bool _cacheLoadScheduled;
        /// <summary>
        /// Panel width clamped to the window by UpdateSidebarLayout; it can be less than
        /// SidebarWidth on narrow windows.
        /// </summary>
        private double _activeSidebarWidth;
        private string _activeSessionId;
        private Brush _defaultTopBarBackground;
        private List<ChatFolder> _folders = new List<ChatFolder>();
        private bool _areFoldersExpanded;
        private bool _arePinnedSessionsExpanded;
        private bool _areUncategorizedSessionsExpanded;
        private bool _areCustomLocalSessionsExpanded;
        private string _renamingFolderId;
        private bool _isCreatingFolder;
        private string _folderToAnimateId;
        private bool _animateFolderSectionExpansion;
        private bool _animatePinnedSectionExpansion;
        private bool _animateUncategorizedSectionExpansion;
        private bool _animateCustomLocalSectionExpansion;
        private const double SidebarWidth = 280d;
        private const int AnimationDurationMs = 250;
        /// <summary>
        /// Stays false until the first Loaded, so size changes arriving earlier are ignored.
        /// </summary>
        private bool _initialized;
        private bool _navigationErrorVisible;
        private string _activeTopBarSessionKind;

        public MainPage()
        {
            InitializeComponent();
            // Read right after InitializeComponent, so it holds the brush defined in XAML.
            _defaultTopBarBackground = TopBar.Background;
            // The personalization settings (sidebar acrylic, picture behind the sidebar and title bar) act on these two.
            BackgroundPersonalizationService.RegisterSidebarSurface(SidebarPanel);
            BackgroundPersonalizationService.RegisterTitleBarSurface(TopBar);
            // The sections open as the sidebar settings left them.
            _areFoldersExpanded = ServerConfig.GetFoldersExpanded();
            // Any stored mode other than "collapsed" opens the section.
            _arePinnedSessionsExpanded = ServerConfig.GetPinnedConversationHeightMode() != "collapsed";
            _areUncategorizedSessionsExpanded = ServerConfig.GetUncategorizedConversationHeightMode() != "collapsed";
            // Runs every minute once Loaded starts it; OnNavigatedFrom stops it and the next
            // Loaded starts it again.
            _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _refreshTimer.Tick += (sender, args) => RefreshSessionsInBackground();
            Loaded += MainPage_Loaded;
            ActualThemeChanged += MainPage_ActualThemeChanged;
            Window.Current.VisibilityChanged += QrWindow_VisibilityChanged;
            TryExtendTitleBar();
            SetTopBarTitle(null);
            LoadUserInfo();
            UpdateUnreadReplyIndicator();
        }

        /// <summary>
        /// Leaving the page (sign-out) stops its refreshes and any QR approval; Loaded revives it.
        /// </summary>
        protected override void OnNavigatedFrom(Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // Any QR attempt still in flight now fails IsQrApprovalCurrent and its result is
            // dropped.
            _isNavigatedAway = true;
            _refreshTimer.Stop();
            CloseQrApproval();
            SelectionBridgeService.TranslationSaved -= SelectionBridgeService_TranslationSaved;
            Window.Current.VisibilityChanged -= QrWindow_VisibilityChanged;
        }

        /// <summary>
        /// An attempt counts only if the page is still shown, it is the stored attempt, and it can
        /// still approve for the current server URL and token, so a sign-out or a server change
        /// invalidates it.
        /// </summary>
        private bool IsQrApprovalCurrent(QrApprovalAttempt attempt)
        {
            return !_isNavigatedAway && ReferenceEquals(_qrApprovalAttempt, attempt) &&
                   attempt.CanApprove(ServerConfig.GetServerUrl(), ServerConfig.GetToken());
        }

        /// <summary>
        /// Each step is null-conditional, so this can run when no scan was ever started; the fields
        /// themselves are not cleared.
        /// </summary>
        private void CloseQrApproval()
        {
            _qrApprovalAttempt?.Close();
            _qrScanCancellation?.Cancel();
            _qrCamera?.Dispose();
            _qrScannerDialog?.Hide();
            _qrConfirmationDialog?.Hide();
        }

        private void QrWindow_VisibilityChanged(object sender, Windows.UI.Core.VisibilityChangedEventArgs args)
        {
            // Hiding the window cancels the approval unless a file is being picked at that moment.
            if (!args.Visible && !_qrPickingFile) CloseQrApproval();
        }

        /// <summary>
        /// Strips control characters, trims and truncates. Example: "ab\ncd " with maxLength 3
        /// becomes "abcd", then "abc". Null or whitespace returns fallback, but a value made only
        /// of control characters passes that check and comes back as an empty string.
        /// </summary>
        private static string LimitQrDisplay(string value, string fallback, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value)) return fallback;
            value = System.Text.RegularExpressions.Regex.Replace(value, "[\\x00-\\x1F\\x7F]", "").Trim();
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }

        /// <summary>
        /// Shows a light-themed dialog with a single close button and completes when the user
        /// dismisses it.
        /// </summary>
        private static async Task ShowQrNoticeAsync(string title, string message)
        {
            async Task ShowAsync()
            {
                var dialog = new ContentDialog
                {
                    Title = title,
                    Content = message,
                    PrimaryButtonText = "关闭",
                    DefaultButton = ContentDialogButton.Primary,
                    RequestedTheme = ElementTheme.Light
                };

                await dialog.ShowAsync();
            }

            await ShowAsync();
        }

        /// <summary>
        /// Runs only on the desktop WinUI path: it extends content into the title bar, makes the
        /// caption buttons transparent with a translucent grey on hover (alpha 32) and press (alpha
        /// 64), makes TitleBarDragRegion the drag area, and re-applies insets whenever the title
        /// bar metrics change.
        /// </summary>
        private void TryExtendTitleBar()
        {
            try
            {
                if (!DeviceCompatibilityService.UseDesktopWinUi)
                {
                    return;
                }

                var coreTitleBar = CoreApplication.GetCurrentView().TitleBar;
                if (coreTitleBar == null)
                {
                    return;
                }

                coreTitleBar.ExtendViewIntoTitleBar = true;
                var appTitleBar = ApplicationView.GetForCurrentView().TitleBar;
                appTitleBar.ButtonBackgroundColor = Colors.Transparent;
                appTitleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
                appTitleBar.ButtonHoverBackgroundColor = Color.FromArgb(32, 128, 128, 128);
                appTitleBar.ButtonPressedBackgroundColor = Color.FromArgb(64, 128, 128, 128);
                Window.Current.SetTitleBar(TitleBarDragRegion);
                UpdateTitleBarInsets(coreTitleBar);

                coreTitleBar.LayoutMetricsChanged += (sender, args) =>
                {
                    UpdateTitleBarInsets(sender);
                };
            }
            catch
            {
                // 不同 Windows 版本对自定义标题栏的支持不同，失败时保持原始标题栏。
            }
        }

        /// <summary>
        /// Keeps RefreshCurrentChatButton clear of the system caption buttons by giving it a right
        /// margin equal to their inset. Example: an inset of 138 gives a margin of 138; a reported
        /// 0 in a normal window falls back to 140; a reported 0 in full screen keeps 0. If the view
        /// is null the comparison with false fails and no fallback is applied.
        /// </summary>
        private void UpdateTitleBarInsets(CoreApplicationViewTitleBar titleBar)
        {
            try
            {
                double rightInset = titleBar?.SystemOverlayRightInset ?? 0;
                if (rightInset <= 0 && ApplicationView.GetForCurrentView()?.IsFullScreenMode == false)
                {
                    rightInset = 140;
                }
                RefreshCurrentChatButton.Margin = new Thickness(0, 0, rightInset, 0);
            }
            catch
            {
                // 标题栏指标在全屏/恢复状态切换时可能暂时不可用，保持上一次布局。
            }
        }

        private void RefreshTitleBarInsets()
        {
            try
            {
                UpdateTitleBarInsets(CoreApplication.GetCurrentView()?.TitleBar);
            }
            catch
            {
                // 启动早期 WinUI 可能尚未挂载标题栏，保持默认布局即可。
            }
        }

        /// <summary>
        /// Size events before the first Loaded are ignored; any exception during relayout is
        /// swallowed.
        /// </summary>
        private void Current_SizeChanged(object sender, WindowSizeChangedEventArgs e)
        {
            try
            {
                if (!_initialized)
                {
                    return;
                }

                UpdateSidebarLayout(e.Size.Width);
                RefreshTitleBarInsets();
            }
            catch
            {
            }
        }

        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can occur again after the page returns from navigation.  Revive the page state so
            // QR notices behave exactly like they do immediately after launch.
            _isNavigatedAway = false;
            _initialized = true;
            Windows11VisualStyleService.RefreshElement(this);

            // The sessions and custom local sessions are fetched here once per page instance;
            // later updates come from the timer.
            if (!_cacheLoadScheduled)
            {
                _cacheLoadScheduled = true;
                // 默认始终从服务器刷新会话和项目；服务器返回失败时才回退本地缓存
                RefreshSessionsFromServer();
                RefreshCustomLocalSessionsAsync();
            }

            // Restarted on every Loaded because OnNavigatedFrom stops it.
            _refreshTimer.Start();
            UpdateSidebarLayout(Window.Current.Bounds.Width);
            // 先执行一次同步布局，再等待属性完成 measure/arrange，防止快速点击读到旧的标题栏按钮间距
            RefreshTitleBarInsets();
            // Second pass at low priority, after measure and arrange have run, so the title bar
            // metrics are final.
            _ = Dispatcher.RunAsync(CoreDispatcherPriority.Low, RefreshTitleBarInsets);

            if (!_isSizeChangedSubscribed)
            {
                Window.Current.SizeChanged += Current_SizeChanged;
                _isSizeChangedSubscribed = true;
            }

            // 处理系统返回按钮
            if (!_isBackRequestedSubscribed)
            {
                try
                {
                    var navigationManager = SystemNavigationManager.GetForCurrentView();
                    navigationManager.BackRequested += MainPage_BackRequested;
                    _isBackRequestedSubscribed = true;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Failed to subscribe to BackRequested: {ex.Message}");
                }
            }

            // 从 Share Target 打开的摄像头等大型文件不通过 Activation 参数传递，
            // 而是通过 SharedStorageAccessManager 后台拷贝。这里边载入主页边领取并导入，
            // 让进入应用的 Activation 参数和共享数据保持同一节奏，避免冷启动卡在空白页。
            _ = OpenPendingSharedFileAsync();
        }

        private bool _isOpeningSharedFile;   // prevents concurrent shared-file imports
        /// <summary>
        /// A count of one lets only one session refresh run at a time.
        /// </summary>
        private readonly SemaphoreSlim _sessionRefreshLock = new(1, 1);
        private bool _isImportingCrfFile;   // prevents concurrent CRF file imports
        private bool _isRefreshingSessionList;  // prevents concurrent session list refresh from timer + manual triggers

        /// <summary>
        /// Chooses docked or overlay mode from the window width. Panel width is min(280, max(240,
        /// width - 24)): 1200 gives 280, 270 gives 246 and 250 gives 240. Docking happens when 280
        /// &lt; width / 3, that is above 840 px, where the panel width is always 280, matching the
        /// column width.
        /// </summary>
        private void UpdateSidebarLayout(double windowWidth)
        {
            if (windowWidth <= 0)
            {
                return;
            }

            // 侧边栏在桌面窗口中使用固定宽度；折叠时 Grid 列宽变为 0，让主内容自然撑满。
            _activeSidebarWidth = Math.Min(SidebarWidth, Math.Max(240, windowWidth - 24));
            SidebarPanel.Width = _activeSidebarWidth;

            if (SidebarWidth < windowWidth / 3)
            {
                // Only the switch into docked mode opens the sidebar; while already docked, the
                // user's open or closed choice is kept.
                if (!_isSidebarPinned)
                {
                    _isSidebarOpen = true;
                }

                _isSidebarPinned = true;
                StopSidebarAnimation();
                SidebarColumn.Width = new GridLength(_isSidebarOpen ? SidebarWidth : 0);
                SidebarOverlay.Visibility = Visibility.Collapsed;
                SidebarOverlay.Opacity = 0;
                SidebarPanel.Visibility = _isSidebarOpen ? Visibility.Visible : Visibility.Collapsed;
                SidebarTransform.TranslateX = _isSidebarOpen ? 0 : -_activeSidebarWidth;
            }
            else
            {
                // Leaving docked mode closes the sidebar and moves it a full panel width off to
                // the left; an already undocked sidebar is left as it is.
                if (_isSidebarPinned)
                {
                    _isSidebarPinned = false;
                    _isSidebarOpen = false;
                    StopSidebarAnimation();
                    SidebarColumn.Width = new GridLength(0);
                    SidebarOverlay.Visibility = Visibility.Collapsed;
                    SidebarOverlay.Opacity = 0;
                    SidebarPanel.Visibility = Visibility.Collapsed;
                    SidebarTransform.TranslateX = -_activeSidebarWidth;
                }
            }
        }

        /// <summary>
        /// The field and flag are cleared before Stop, so the sidebar state resets even if Stop
        /// throws.
        /// </summary>
        private void StopSidebarAnimation()
        {
            var storyboard = _activeSidebarStoryboard;
            _activeSidebarStoryboard = null;
            _isAnimating = false;

            if (storyboard == null)
            {
                return;
            }

            try
            {
                storyboard.Stop();
            }
            catch (Exception)
            {
                // 页面卸载或快速切换时可能已经停止动画
            }
        }

        // 处理 Frame 导航失败
        private void ContentFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine($"[MainPage] Navigation failed: {e.SourcePageType} - {e.Exception}");
            // Marking it handled keeps the frame from raising the failure as an unhandled
            // exception; the page shows its own failure view instead.
            e.Handled = true;
            ShowPageLoadFailure(e.SourcePageType, e.Exception);
        }

        private void LoadCachedSessionsImmediately()
        {
            try
            {
                // Sessions already in memory win over the disk cache, so a repeated call does not
                // reload the cache.
                var cached = _sessions.Count > 0 ? _sessions : ChatService.Instance.LoadSessionsFromCache();
                if (cached != null && cached.Count > 0)
                {
                    _sessions = cached;
                    if (_folders.Count == 0)
                    {
                        // Folders are rebuilt from the cache only when none are loaded yet, so
                        // folders already in memory are not overwritten.
                        _folders = ChatFolderService.Instance.LoadFoldersFromCache(cached);
                    }
                    // The list is drawn from the cache but still marked as waiting for the server,
                    // and the loading indicator is hidden; an empty cache or any exception shows
                    // the loading indicator instead.
                    RefreshSessionList("", keepLoadingUntilServerSync: true);
                    ShowLoading(false);
                }
                else
                {
                    ShowLoading(true);
                }
            }
            catch
            {
                ShowLoading(true);
            }
        }

        private static bool HasSessionMetadataChanged(SessionInfo previous, SessionInfo current)
        {
            // A missing side counts as unchanged. Only UpdatedAt and LastMessage are compared,
            // ordinally.
            if (previous == null || current == null) return false;
            return !string.Equals(previous.UpdatedAt, current.UpdatedAt, StringComparison.Ordinal)
                || !string.Equals(previous.LastMessage, current.LastMessage, StringComparison.Ordinal);
        }

        /// <summary>
        /// Order-sensitive, position-by-position comparison of the fields that affect the sidebar
        /// layout; the same sessions in a different order count as different. A null entry makes
        /// the lists unequal even if both entries are null. LastMessage is not compared here.
        /// </summary>
        private static bool SessionListsEqual(IList<SessionInfo> previous, IList<SessionInfo> current)
        {
            if (previous == null || current == null || previous.Count != current.Count) return false;
            for (var index = 0; index < previous.Count; index++)
            {
                var left = previous[index];
                var right = current[index];
                if (left == null || right == null ||
                    left.Id != right.Id ||
                    left.Title != right.Title ||
                    left.Model != right.Model ||
                    left.IsPinned != right.IsPinned ||
                    // LOCAL/custom-local role changes alter sidebar membership and must repaint.
                    left.SessionKind != right.SessionKind ||
                    left.LocalComputerUsedFlag != right.LocalComputerUsedFlag ||
                    left.WorkingDirectory != right.WorkingDirectory ||
                    left.UpdatedAt != right.UpdatedAt ||
                    left.CreatedAt != right.CreatedAt)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares only UpdatedAt and LastMessage by position. Because of the null-conditionals,
        /// two null entries count as equal here, unlike in SessionListsEqual.
        /// </summary>
        private static bool SessionMetadataListsEqual(IList<SessionInfo> previous, IList<SessionInfo> current)
        {
            if (previous == null || current == null || previous.Count != current.Count) return false;
            for (var index = 0; index < previous.Count; index++)
            {
                if (previous[index]?.UpdatedAt != current[index]?.UpdatedAt
                    || previous[index]?.LastMessage != current[index]?.LastMessage)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
