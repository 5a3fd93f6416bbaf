/*
 * Routes launch, .crf file, share-target, protocol and toast activations into one root Frame,
 * where the app either shows MainPage straight from a cached auto-login session or shows
 * StartupPage and restores the session asynchronously. EnsureRootFrame builds the frame and
 * attaches the one-time window hooks on each activation. StartBackgroundServices is queued at low
 * dispatcher priority after activation and runs its helper services once per process. A .crf file
 * waits in _pendingCrfFile until MainPage exists, and then ProcessPendingCrfFileAsync imports it.
 * Closing the main window either exits the app or, when configured, keeps the view resident and
 * reports that to the command bridge; reopening the window clears that state.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Xaml.Media.Animation;
using EVNOVIO.Services;
using EVNOVIO.Views;
using EVNOVIO.Models;

namespace EVNOVIO
{
    public sealed partial class App : Application
    {
        /// <summary>
        /// Set from CoreWindow visibility and activation events, cleared on suspend and when the
        /// view goes resident, and reread on resume; only App writes it, but any code can read it.
        /// </summary>
        public static bool IsWindowVisible { get; private set; } = true;

        /// <summary>
        /// Re-entrancy guard shared by RestoreSession and the unauthorized handler, so only one
        /// session restore or auto-login runs at a time.
        /// </summary>
        private bool _isRestoringSession;
        /// <summary>
        /// Launch, file and protocol activations all queue StartBackgroundServices; this flag makes
        /// only the first of those calls do any work.
        /// </summary>
        private bool _startupServicesStarted;
        private bool _isValidatingStartupSession;
        /// <summary>
        /// EnsureRootFrame runs on every activation; this flag attaches the window, consolidation
        /// and close-request handlers once.
        /// </summary>
        private bool _isWindowActivationSubscribed;
        /// <summary>
        /// Set while a close request is being awaited, so that repeated close clicks are dropped.
        /// </summary>
        private bool _handlingMainClose;
        /// <summary>
        /// True while the main window has been closed but the process stays resident;
        /// MarkMainWindowReopened acts only when it is set.
        /// </summary>
        private bool _mainViewResident;
        /// <summary>
        /// Guards ProcessPendingCrfFileAsync so that at most one import runs at a time.
        /// </summary>
        private bool _isProcessingPendingCrfFile;
        /// <summary>
        /// Holds at most one .crf file waiting for MainPage; each file activation overwrites it,
        /// and sets it to null if that activation carries no .crf.
        /// </summary>
        private StorageFile _pendingCrfFile;
        /// <summary>
        /// Captured in EnsureRootFrame so that the unauthorized and resuming handlers, which may
        /// run off the UI thread, can marshal back; while it is null those handlers do nothing.
        /// </summary>
        private Windows.UI.Core.CoreDispatcher _uiDispatcher;

        public App()
        {
            InitializeComponent();
            DiagnosticLog.Write("app", "started");
            // Unhandled exceptions are only logged by type name and HResult; Handled is never set,
            // so the platform's default handling still applies.
            UnhandledException += (_, args) =>
            {
                DiagnosticLog.Write("app", args.Exception.GetType().Name, status: args.Exception.HResult);
            };
            Suspending += OnSuspending;
            Resuming += OnResuming;
            // Subscribed once for the life of the app; session-expiry signals from chat traffic
            // arrive through this handler.
            ChatService.Instance.OnUnauthorized += ChatService_OnUnauthorized;
        }

        protected override void OnLaunched(LaunchActivatedEventArgs e)
        {
            var rootFrame = EnsureRootFrame();

            // A prelaunch activation only builds the frame; navigation, activation and the
            // background services wait for a real launch.
            if (!e.PrelaunchActivated)
            {
                // Start-menu/desktop launch re-shows the resident window if it had been closed.
                MarkMainWindowReopened();
                // An empty frame means this is the first real launch, so the cached-session check
                // picks either MainPage or StartupPage.
                if (rootFrame.Content == null)
                {
                    if (HasCachedStartupSession())
                    {
                        ShowCachedMainPage(rootFrame);
                    }
                    else
                    {
                        rootFrame.Navigate(typeof(StartupPage));
                        // Run restore on next dispatcher tick so window has valid CoreWindow handle
                        _ = rootFrame.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                        {
                            RestoreSession(rootFrame);
                        });
                    }
                }
                else
                {
                    // 主页已经打开，打开待处理的共享文件和 .crf 文件。
                    if (rootFrame.Content is MainPage mainPage)
                    {
                        _ = mainPage.OpenPendingSharedFileAsync();
                        _ = ProcessPendingCrfFileAsync();
                    }
                    else if (rootFrame.Content is StartupPage)
                    {
                        // StartupPage is already shown, so the CoreWindow is valid and the restore
                        // can run directly; RestoreSession ignores the call if a restore is
                        // already running.
                        if (HasCachedStartupSession())
                        {
                            ShowCachedMainPage(rootFrame);
                        }
                        else
                        {
                            RestoreSession(rootFrame);
                        }
                    }
                }
                Window.Current.Activate();
                // Low priority lets window activation and the first navigation finish before the
                // helper services start.
                _ = rootFrame.Dispatcher.RunAsync(CoreDispatcherPriority.Low, StartBackgroundServices);
            }
        }

        private void StartBackgroundServices()
        {
            if (_startupServicesStarted)
            {
                return;
            }
            _startupServicesStarted = true;
            // Bridge-based helpers start only where CommandBridgeService reports support; the
            // endpoint switch and the settings registry refresh run everywhere.
            if (CommandBridgeService.IsSupported)
            {
                _ = CommandBridgeService.Instance.EnsureBridgeStartedAsync();
                SelectionBridgeService.Instance.Start();
                PetBridgeService.Instance.Start();
                PetChatterService.Instance.Start();
                KeepAliveService.Start();
                CommandBridgeService.StartAppLifetimeHeartbeat();
            }
            EndpointSwitchService.Instance.Start();
            _ = SettingsToolService.RefreshRegistryAsync();
            if (CommandBridgeService.IsSupported)
            {
                // Awaits EnsureBridgeStartedAsync again itself, so the greeting waits for the
                // bridge started above.
                _ = NotifyPetHelloAfterBridgeStartAsync();
            }
        }

        protected override void OnFileActivated(FileActivatedEventArgs e)
        {
            var rootFrame = EnsureRootFrame();

            StorageFile crfFile = null;
            // Only the first .crf file among the activated files is kept; any other files are
            // ignored.
            foreach (var item in e.Files)
            {
                if (item is StorageFile storageFile && string.Equals(storageFile.FileType, ".crf", StringComparison.OrdinalIgnoreCase))
                {
                    crfFile = storageFile;
                    break;
                }
            }
            // Auto-import is checked at activation time; when it is disabled, the opened file is
            // dropped rather than queued.
            _pendingCrfFile = ServerConfig.GetCrfAutoImportEnabled() ? crfFile : null;

            // With an empty frame the file stays pending until ShowCachedMainPage or
            // RestoreSession reaches MainPage and calls ProcessPendingCrfFileAsync.
            if (rootFrame.Content == null)
            {
                if (HasCachedStartupSession())
                {
                    ShowCachedMainPage(rootFrame);
                }
                else
                {
                    rootFrame.Navigate(typeof(StartupPage));
                    _ = rootFrame.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                    {
                        RestoreSession(rootFrame);
                    });
                }
            }
            else if (rootFrame.Content is MainPage)
            {
                // 主页已经打开，直接处理 .crf 文件
                _ = ProcessPendingCrfFileAsync();
            }
            else if (rootFrame.Content is StartupPage)
            {
                if (HasCachedStartupSession())
                {
                    ShowCachedMainPage(rootFrame);
                }
                else
                {
                    RestoreSession(rootFrame);
                }
            }
            Window.Current.Activate();
            // A .crf opened while the app is closed starts it, so the helper services start here too.
            _ = rootFrame.Dispatcher.RunAsync(CoreDispatcherPriority.Low, StartBackgroundServices);
        }

        /// <summary>
        /// 在启动页会话恢复成功后处理待处理的 .crf 文件。
        /// </summary>
        public async Task ProcessPendingCrfFileAsync()
        {
            // A file that arrives during an import is not lost; the finally block of the running
            // call picks it up.
            if (_isProcessingPendingCrfFile)
            {
                return;
            }
            // The setting is read again because it can change between the activation and the
            // import.
            if (!ServerConfig.GetCrfAutoImportEnabled())
            {
                _pendingCrfFile = null;
                return;
            }

            // Without a current MainPage the file stays pending for a later call from the startup
            // path.
            var mainPage = (Window.Current.Content as Frame)?.Content as MainPage;
            if (mainPage == null || _pendingCrfFile == null)
            {
                return;
            }
            _isProcessingPendingCrfFile = true;
            // The file is taken and the field cleared before awaiting, so an activation during the
            // import stores its file instead of being overwritten by this one.
            var crfFile = _pendingCrfFile;
            _pendingCrfFile = null;
            try
            {
                await mainPage.ImportCrfFileAsync(crfFile);
            }
            finally
            {
                _isProcessingPendingCrfFile = false;
                // For example, while file A imports, file B activates and its call returns on the
                // guard; once A finishes, this call starts B. An exception from the import still
                // propagates after this block runs.
                if (_pendingCrfFile != null)
                {
                    _ = ProcessPendingCrfFileAsync();
                }
            }
        }

        /// <summary>
        /// Runs in the share-target activation and works only through the ShareOperation; it hands
        /// the file to the main app by launching the app's own protocol.
        /// </summary>
        protected override async void OnShareTargetActivated(ShareTargetActivatedEventArgs e)
        {
            var operation = e.ShareOperation;
            try
            {
                var items = await operation.Data.GetStorageItemsAsync();
                StorageFile file = null;
                // Only the first StorageFile is used; folders and any further files are skipped.
                foreach (var item in items)
                {
                    if (item is StorageFile storageFile)
                    {
                        file = storageFile;
                        break;
                    }
                }
                if (file == null || !await ShareTargetService.Instance.StageFileAsync(file))
                {
                    operation.ReportError("无法暂存分享的文件，请重试。");
                    return;
                }
                // Tells the source app the data has been read, before the protocol launch that may
                // take time.
                operation.ReportDataRetrieved();
                // The "share" host comes back through OnActivated, which asks an already shown
                // MainPage to open the pending shared file.
                if (await Windows.System.Launcher.LaunchUriAsync(new Uri("evnovio://share")))
                {
                    operation.ReportCompleted();
                }
                else
                {
                    operation.ReportError("无法打开 LORDAVIO LORLEVEL，请重试。");
                }
            }
            catch
            {
                // Any failure in staging or launching is reported to the source app with one
                // generic message.
                operation.ReportError("处理分享的文件时发生错误，请重试。");
            }
        }

        protected override void OnActivated(IActivatedEventArgs e)
        {
            // A click on one of the app's toasts shows the window the same way a protocol launch does.
            if (e.Kind != ActivationKind.Protocol && e.Kind != ActivationKind.ToastNotification)
            {
                base.OnActivated(e);
                return;
            }

            // The rest of this method handles only protocol and toast activations; all other kinds
            // go to the base implementation above.
            var rootFrame = EnsureRootFrame();

            // 协议首次激活可能没有经过 OnLaunched 的正常展示流程；再次显示已驻留窗口。
            MarkMainWindowReopened();
            _ = rootFrame.Dispatcher.RunAsync(CoreDispatcherPriority.Low, StartBackgroundServices);
            // A toast activation yields null here, so it skips the conversation and share branches
            // and takes the general startup path.
            var protocolArgs = e as ProtocolActivatedEventArgs;
            // Conversation links bypass session restore: the frame gets LoginPage only if it is
            // empty, and SharedConversationService opens the link on the next dispatcher tick.
            if (string.Equals(protocolArgs?.Uri?.Host, "conversation", StringComparison.OrdinalIgnoreCase))
            {
                if (rootFrame.Content == null)
                {
                    rootFrame.Navigate(typeof(LoginPage));
                }
                Window.Current.Activate();
                _ = rootFrame.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal,
                    async () => await SharedConversationService.OpenAsync(protocolArgs.Uri));
                return;
            }

            bool isShareCommand = protocolArgs != null &&
                string.Equals(protocolArgs.Uri?.Host, "share", StringComparison.OrdinalIgnoreCase);
            // Same startup choice as OnLaunched; a non-share protocol activation while MainPage is
            // shown only activates the window.
            if (rootFrame.Content == null)
            {
                if (HasCachedStartupSession())
                {
                    ShowCachedMainPage(rootFrame);
                }
                else
                {
                    rootFrame.Navigate(typeof(StartupPage));
                    _ = rootFrame.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                    {
                        RestoreSession(rootFrame);
                    });
                }
            }
            else if (isShareCommand && rootFrame.Content is MainPage mainForShare)
            {
                _ = mainForShare.OpenPendingSharedFileAsync();
            }
            else if (rootFrame.Content is StartupPage)
            {
                if (HasCachedStartupSession())
                {
                    ShowCachedMainPage(rootFrame);
                }
                else
                {
                    RestoreSession(rootFrame);
                }
            }
            Window.Current.Activate();
        }

        private Windows.UI.Xaml.Controls.Frame EnsureRootFrame()
        {
            AccentColorService.EnsureInitialized();
            // Refreshed on every activation so that later marshalled handlers use the current
            // window's dispatcher.
            _uiDispatcher = Window.Current.Dispatcher;
            if (!_isWindowActivationSubscribed)
            {
                var core = Window.Current.CoreWindow;
                core.Activated += CoreWindow_Activated;
                core.VisibilityChanged += CoreWindow_VisibilityChanged;
                // Seeds visibility once; the VisibilityChanged and Activated handlers keep it
                // current afterwards.
                IsWindowVisible = Window.Current.CoreWindow.Visible;
                if (CommandBridgeService.IsSupported)
                {
                    ApplicationView.GetForCurrentView().Consolidated += MainView_Consolidated;
                    // The close hook depends on the SystemNavigationManagerPreview API; if it is
                    // missing or throws, the failure is logged and closing falls back to the
                    // Consolidated handler, which exits.
                    if (Windows.Foundation.Metadata.ApiInformation.IsTypePresent("Windows.UI.Core.Preview.SystemNavigationManagerPreview"))
                    {
                        try
                        {
                            Windows.UI.Core.Preview.SystemNavigationManagerPreview.GetForCurrentView()
                                   .CloseRequested += MainView_CloseRequested;
                        }
                        catch (Exception ex)
                        {
                            DiagnosticLog.Write("lifetime", "close-hook-unavailable", status: ex.HResult);
                        }
                    }
                }
                // Set even when the close hook failed, so the hook is not retried on later
                // activations.
                _isWindowActivationSubscribed = true;
            }

            var rootFrame = Window.Current.Content as Frame;
            // The frame is created once; later activations reuse it together with its current
            // page.
            if (rootFrame == null)
            {
                rootFrame = new Frame();
                rootFrame.NavigationFailed += OnNavigationFailed;
                Window.Current.Content = rootFrame;
            }
            // Theme, window style and background are reapplied on each activation, while the
            // transitions are set only if none exist yet.
            AppThemeService.Apply(rootFrame);
            if (rootFrame.ContentTransitions == null)
            {
                rootFrame.ContentTransitions = new TransitionCollection { new NavigationThemeTransition() };
            }
            Windows11VisualStyleService.InitializeWindow(rootFrame);
            BackgroundPersonalizationService.Initialize(rootFrame);
            return rootFrame;
        }

        /// <summary>
        /// 窗口激活后通知宠物主进程已启动，便于其更新状态。
        /// </summary>
        private static async Task NotifyPetHelloAfterBridgeStartAsync()
        {
            try
            {
                await CommandBridgeService.Instance.EnsureBridgeStartedAsync();
                await PetBridgeService.Instance.PushConfigAsync();
                await CommandBridgeService.Instance.NotifyPetStateAsync("hello");
                // 给 pet 一点时间拉取 config/summary 再弹出招呼气泡。
                await Task.Delay(1200);
                PetChatterService.Instance.TriggerGreeting();
            }
            catch
            {
                // 命令桥未开启时静默跳过。
            }
        }

        /// <summary>
        /// A session counts as cached only when the user is logged in and auto-login is enabled; an
        /// exception while reading the config counts as no session.
        /// </summary>
        private static bool HasCachedStartupSession()
        {
            try
            {
                return ServerConfig.IsLoggedIn() && ServerConfig.GetAutoLoginEnabled();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Shows MainPage immediately and defers the slower work to a low-priority tick, so the
        /// first frame is not held up by network checks.
        /// </summary>
        private void ShowCachedMainPage(Frame rootFrame)
        {
            NavigateFromStartup(rootFrame, typeof(MainPage));
            _ = rootFrame.Dispatcher.RunAsync(CoreDispatcherPriority.Low, () =>
            {
                // Checked because the navigation may have failed and been redirected to LoginPage
                // by OnNavigationFailed.
                if (rootFrame.Content is MainPage mainPage)
                {
                    _ = mainPage.OpenStartupDestinationAsync();
                    _ = ProcessPendingCrfFileAsync();
                }
                // Not awaited; ValidateCachedStartupSessionAsync catches its own exceptions and
                // only navigates when credentials are reported invalid.
                ValidateCachedStartupSessionAsync(rootFrame);
            });
        }

        /// <summary>
        /// Async void, so callers cannot await it; the guard flag is what stops overlapping
        /// restores.
        /// </summary>
        private async void RestoreSession(Frame rootFrame)
        {
            if (_isRestoringSession)
            {
                return;
            }
            _isRestoringSession = true;
            try
            {
                try
                {
                    // Checked again because the cached state may have changed since the caller
                    // decided to restore.
                    if (HasCachedStartupSession())
                    {
                        ShowCachedMainPage(rootFrame);
                        return;
                    }
                    // Client capabilities are verified before any login attempt; on failure the
                    // error text becomes the LoginPage parameter.
                    var (capabilitiesValid, capabilitiesError) =
                        await ClientIdentity.VerifyCapabilitiesAsync();
                    if (!capabilitiesValid)
                    {
                        NavigateFromStartup(rootFrame, typeof(LoginPage), capabilitiesError);
                        return;
                    }
                    // Verify the cached token when a cached session exists; otherwise fall back to password auto-login.
                    // If stored credentials are also invalid, return to LoginPage.
                    bool isValid = false;
                    // The check is repeated after the await; when it is false, isValid stays false
                    // and the auto-login result decides.
                    if (HasCachedStartupSession())
                    {
                        isValid = await AuthService.Instance.VerifyTokenAsync();
                    }
                    AutoLoginResult loginResult = null;
                    if (!isValid)
                    {
                        loginResult = await AuthService.Instance.TryAutoLoginWithDiagnosticAsync();
                    }
                    if (isValid || loginResult?.Success == true)
                    {
                        NavigateFromStartup(rootFrame, typeof(MainPage));
                        if (rootFrame.Content is MainPage mainPage)
                        {
                            await mainPage.OpenStartupDestinationAsync();
                            await ProcessPendingCrfFileAsync();
                        }
                    }
                    else
                    {
                        // The auto-login message, if any, is passed so that LoginPage can explain
                        // why it is shown.
                        NavigateFromStartup(rootFrame, typeof(LoginPage), loginResult?.Message);
                    }
                }
                catch (Exception)
                {
                    // Any exception during restore ends on LoginPage with a generic message
                    // instead of leaving StartupPage on screen.
                    NavigateFromStartup(rootFrame, typeof(LoginPage), "启动恢复会话失败，请手动登录。");
                }
            }
            finally
            {
                // Cleared on every exit path, including the early returns inside the try.
                _isRestoringSession = false;
            }
        }

        /// <summary>
        /// Runs after a cached MainPage is already showing: it checks capabilities, then the token,
        /// then auto-login, and returns at the first success.
        /// </summary>
        private async Task ValidateCachedStartupSessionAsync(Frame rootFrame)
        {
            if (_isValidatingStartupSession)
            {
                return;
            }
            _isValidatingStartupSession = true;
            try
            {
                var (capabilitiesValid, capabilitiesError) = await ClientIdentity.VerifyCapabilitiesAsync();
                if (!capabilitiesValid)
                {
                    // A capability failure here leaves the cached MainPage in place; only invalid
                    // credentials cause a navigation.
                    return;
                }
                var info = await AuthService.Instance.VerifyTokenWithDiagnosticAsync();
                if (info.Success)
                {
                    return;
                }
                var restored = await AuthService.Instance.TryAutoLoginWithDiagnosticAsync();
                if (restored.Success)
                {
                    return;
                }
                // Network or temporary failures leave the user on MainPage; only an explicit
                // invalid-credential result from either attempt logs them out.
                if (restored.CredentialInvalid || info.CredentialInvalid)
                {
                    if (rootFrame.Content is MainPage)
                    {
                        // Navigates only if MainPage is still current, and prefers the auto-login
                        // message, falling back to the token check's message when it is null.
                        NavigateFromStartup(rootFrame, typeof(LoginPage), restored.Message ?? info.Message);
                    }
                }
            }
            catch (Exception)
            {
                // Startup validation should not blank the UI. Unauthorized API calls still handle hard logout.
            }
            finally
            {
                _isValidatingStartupSession = false;
            }
        }

        private static void NavigateFromStartup(Frame rootFrame, Type pageType, object parameter = null)
        {
            rootFrame.Navigate(pageType, parameter);
            // Clearing the back stack keeps Back from returning to StartupPage or to the page that
            // was replaced.
            rootFrame.BackStack.Clear();
        }

        private void ChatService_OnUnauthorized()
        {
            if (_uiDispatcher == null)
            {
                return;
            }
            // Marshalled to the UI thread because the event can be raised from service code.
            _ = _uiDispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, async () =>
            {
                // 主窗口关闭后页面可能只存在于内存，但本地保存的会话仍然有效。
                // 遇到未授权时优先用本地凭据恢复，而不是直接覆盖为 LoginPage。
                var frame = Window.Current?.Content as Frame;
                // Skipped if RestoreSession or an earlier unauthorized event is already restoring,
                // since both share _isRestoringSession.
                if (frame == null || _isRestoringSession)
                {
                    return;
                }
                _isRestoringSession = true;
                try
                {
                    var restored = await AuthService.Instance.TryAutoLoginWithDiagnosticAsync();
                    if (restored.Success)
                    {
                        // A successful auto-login keeps the current MainPage and navigates only
                        // when another page is shown.
                        if (!(frame.Content is MainPage))
                        {
                            frame.Navigate(typeof(MainPage));
                        }
                    }
                    else if (restored.CredentialInvalid)
                    {
                        // Chat windows are closed before LoginPage is shown, so none stay open
                        // after the logout.
                        await ChatWindowService.CloseAllAsync();
                        frame.Navigate(typeof(LoginPage), restored.Message);
                    }
                    else
                    {
                        // A temporary refresh or identity-verification failure is not evidence that saved
                        // credentials are invalid. Keep the saved session intact instead of sending it
                        // through the hard-logout cleanup path.
                        await ShowAuthenticationRecoveryErrorAsync(restored.Message);
                    }
                }
                catch
                {
                    // An unexpected failure shows the same recovery dialog as a temporary failure
                    // and leaves the saved session as it was.
                    await ShowAuthenticationRecoveryErrorAsync("刷新登录状态时发生未知错误，请检查网络后重试。");
                }
                finally
                {
                    _isRestoringSession = false;
                }
            });
        }

        /// <summary>
        /// Called on launch, on protocol or toast activation and on window activation; it does
        /// nothing unless the view had gone resident.
        /// </summary>
        private void MarkMainWindowReopened()
        {
            if (!_mainViewResident)
            {
                return;
            }
            _mainViewResident = false;
            // Tells the bridge the app is no longer only resident, then restarts keep-alive.
            _ = CommandBridgeService.SetAppResidentAsync(false);
            KeepAliveService.Start();
        }

        private void CoreWindow_Activated(Windows.UI.Core.CoreWindow sender, Windows.UI.Core.WindowActivatedEventArgs args)
        {
            // Any state other than Deactivated (code or pointer activation) counts as the window
            // being shown again.
            if (args.WindowActivationState != Windows.UI.Core.CoreWindowActivationState.Deactivated)
            {
                IsWindowVisible = true;
                MarkMainWindowReopened();
            }
        }

        private static async Task ShowAuthenticationRecoveryErrorAsync(string message)
        {
            var dialog = new ContentDialog
            {
                Title = "登录状态未恢复",
                Content = string.IsNullOrWhiteSpace(message) ? "无法刷新登录状态，请检查网络后重试。" : message,
                CloseButtonText = "确定"
            };
            await dialog.ShowAsync();
        }

        private async void MainView_CloseRequested(object sender, Windows.UI.Core.Preview.SystemNavigationCloseRequestedPreviewEventArgs args)
        {
            // The close request is always handled so the view can stay resident; further requests
            // are ignored while one is still being processed.
            args.Handled = true;
            if (_handlingMainClose)
            {
                return;
            }
            _handlingMainClose = true;
            // The deferral keeps the close request open until the awaits below finish; it is
            // completed in finally on every path.
            var deferral = args.GetDeferral();
            try
            {
                // With keep-running off, closing the window exits the whole app.
                if (!ServerConfig.GetKeepRunningAfterMainWindowClose())
                {
                    await ExitDesktopApplicationAsync();
                    return;
                }
                // 保持后台运行：确保后台处理服务可用，并把主窗口保留为驻留界面。
                if (!await KeepAliveService.EnsureActiveAsync())
                {
                    // If the background service cannot be kept active, the window stays open
                    // because the close was already handled.
                    await new ContentDialog { Title = "无法后台常驻", Content = "系统未允许后台处理服务。主窗口将保留，以确保划词和翻译可用。", CloseButtonText = "确定" }.ShowAsync();
                    return;
                }
                // Reads the native window handle through the COM interface declared below and
                // passes it to the bridge as a 64-bit value with the resident state.
                var handle = global::WinRT.CastExtensions.As<ICoreWindowHandle>(Window.Current.CoreWindow).WindowHandle;
                long windowHandle = handle.ToInt64();
                // Resident state is set before the bridge calls; the catch below resets it and
                // tells the bridge if any of them fails.
                _mainViewResident = true;
                IsWindowVisible = false;
                await CommandBridgeService.Instance.EnsureBridgeStartedAsync();
                await CommandBridgeService.SetAppResidentAsync(true, windowHandle);
            }
            catch (Exception ex)
            {
                _mainViewResident = false;
                await CommandBridgeService.SetAppResidentAsync(false);
                DiagnosticLog.Write("lifetime", "resident-close-failed", status: ex.HResult);
            }
            finally
            {
                _handlingMainClose = false;
                deferral.Complete();
            }
        }

        /// <summary>
        /// Order matters: resident state is cleared, the bridge is told about the lifetime change,
        /// keep-alive is stopped and chat windows are closed, and only then does Exit end the
        /// process.
        /// </summary>
        private async Task ExitDesktopApplicationAsync()
        {
            _mainViewResident = false;
            await CommandBridgeService.SetAppLifetimeAsync(true);
            KeepAliveService.Stop();
            await ChatWindowService.CloseAllAsync();
            Exit();
        }

        /// <summary>
        /// Async void event handler; closing the main view, for example when the close hook was
        /// unavailable, always exits.
        /// </summary>
        private async void MainView_Consolidated(ApplicationView sender, ApplicationViewConsolidatedEventArgs args)
        {
            // 主视图被关闭时退出应用。
            await ExitDesktopApplicationAsync();
        }

        private void CoreWindow_VisibilityChanged(Windows.UI.Core.CoreWindow sender, Windows.UI.Core.VisibilityChangedEventArgs args)
        {
            IsWindowVisible = args.Visible;
        }

        private void OnNavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            // The failure is marked handled so that it does not become an unhandled exception.
            e.Handled = true;
            // LoginPage is never retried after its own navigation fails, which avoids a navigation
            // loop.
            if (sender is Frame frame && e.SourcePageType != typeof(LoginPage))
            {
                // The exception message, when present, is appended to the fixed text after a
                // space.
                frame.Navigate(typeof(LoginPage), "无法打开主页，请重新登录。" + (string.IsNullOrWhiteSpace(e.Exception?.Message) ? string.Empty : " " + e.Exception.Message));
            }
        }

        private void OnSuspending(object sender, SuspendingEventArgs e)
        {
            IsWindowVisible = false;
            // The work is synchronous; the deferral is completed in finally, even if a page
            // throws.
            var deferral = e.SuspendingOperation.GetDeferral();
            try
            {
                // Only MainPage and ChatPage save state; any other page is suspended as it is.
                if (Window.Current?.Content is Frame rootFrame)
                {
                    if (rootFrame.Content is MainPage mainPage)
                    {
                        mainPage.PrepareForSuspension();
                    }
                    else if (rootFrame.Content is ChatPage chatPage)
                    {
                        chatPage.SaveSuspensionState();
                    }
                }
            }
            finally
            {
                deferral.Complete();
            }
        }

        private void OnResuming(object sender, object e)
        {
            // Without a captured dispatcher, no activation has built the window yet, so there is
            // nothing to refresh.
            if (_uiDispatcher == null)
            {
                return;
            }
            _ = _uiDispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, async () =>
            {
                IsWindowVisible = Window.Current.CoreWindow.Visible;
                // Refresh credentials first, because restoring a hidden desktop window resumes this process
                // but the client’s replaceable token must be current before the active chat retries.
                if (ServerConfig.IsLoggedIn() || ServerConfig.HasSavedCredentials())
                {
                    if (ServerConfig.UsesMobilePersistentAuthentication())
                    {
                        await AuthService.Instance.RefreshAuthenticationIfNeededAsync();
                    }
                    else
                    {
                        await AuthService.Instance.TryRefreshAuthenticationAsync();
                    }
                }
                // The active chat is refreshed only after the credential refresh has been awaited.
                if (Window.Current?.Content is Frame rootFrame && rootFrame.Content is MainPage mainPage)
                {
                    mainPage.RefreshActiveChatAfterResume();
                }
                if (CommandBridgeService.IsSupported)
                {
                    // Keep-alive is restarted on resume only where the bridge is supported.
                    KeepAliveService.Start();
                }
            });
        }

        /// <summary>
        /// COM interface used only to read the CoreWindow's native handle; the order of the members
        /// defines the vtable slots, so they must stay in this order.
        /// </summary>
        [ComImport]
        [Guid("45D64A29-A63E-4CB6-B498-5781D298CB4F")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ICoreWindowHandle
        {
            IntPtr WindowHandle { get; }

            bool MessageHandled { [param: MarshalAs(UnmanagedType.Bool)] set; }
        }
    }
}
