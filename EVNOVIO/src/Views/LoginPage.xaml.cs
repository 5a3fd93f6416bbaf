/*
 * Runs the login page, which has two ways to sign in: email and password with an optional
 * two-factor step, or a QR code polled from the server. The password path starts in
 * LoginButton_Click. It normalizes the server address and clears cached session data when the
 * server or email changes. It then calls LoginAsync and, if a second factor is needed, collects
 * the code either in an inline panel (compatibility mode) or in a dialog before navigating to
 * MainPage. The QR path builds a fresh QrDialogState, sends "create", then a DispatcherTimer
 * repeatedly calls Refresh to poll "image" until the phone approves, denies, or the dialog closes.
 * _qrAttempt and _qrDialog let OnNavigatedFrom end a running QR attempt, and _twoFactorChallenge
 * decides whether the login button is re-enabled.
 */
using EVNOVIO.Models;
using EVNOVIO.Services;
using System;
using System.Threading.Tasks;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml;
using System.Diagnostics;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Newtonsoft.Json.Linq;
using Windows.System.Profile;
using Windows.System;
using Windows.Storage.Streams;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Navigation;

namespace EVNOVIO.Views
{
    public sealed partial class LoginPage : Page
    {
        /// <summary>
        /// Non-null while a QR login is running; QrLoginButton_Click returns early when it is set,
        /// so at most one attempt runs per page, and OnNavigatedFrom closes it.
        /// </summary>
        private QrLoginAttempt _qrAttempt;
        /// <summary>
        /// Dialog of the running QR attempt, kept so OnNavigatedFrom can hide it; the click
        /// handler's finally block resets it to null.
        /// </summary>
        private ContentDialog _qrDialog;
        /// <summary>
        /// Holds per-attempt state shared by the click handler, the two timers and the dialog's
        /// Closed event; a new instance is filled in on every click before any timer starts.
        /// </summary>
        private sealed class QrDialogState
        {
            public Image image;
            /// <summary>
            /// One-shot timer that hides the code once its rotation window has passed, so no stale
            /// code is shown while the next poll is pending.
            /// </summary>
            public DispatcherTimer imageExpiry;
            /// <summary>
            /// Set by Close or by the click handler's finally block; Refresh rechecks it after
            /// every await because the dialog can close while a request is in flight.
            /// </summary>
            public bool closed;
            /// <summary>
            /// Stops polls from overlapping: if a timer tick arrives while the previous request is
            /// still awaiting, that call returns at once.
            /// </summary>
            public bool busy;
            /// <summary>
            /// The id and ownerSecret from the "create" response, sent with every later request;
            /// Refresh does nothing while it is null.
            /// </summary>
            public JObject owner;
            public QrLoginAttempt attempt;
            public TextBlock status;
            /// <summary>
            /// Becomes true only after "consume" returns; the click handler reads it after the
            /// dialog closes to decide whether to navigate and whether to send "cancel".
            /// </summary>
            public bool authenticated;
            public ContentDialog dialog;
            /// <summary>
            /// Polling timer; each successful pending poll resets its Interval to the time left in
            /// the current code's rotation window.
            /// </summary>
            public DispatcherTimer timer;
            public Func<Task> refresh;

            /// <summary>
            /// Tick handler of imageExpiry: hides the image and stops the timer so it fires once
            /// per image.
            /// </summary>
            public void Expire(object s, object args)
            {
                image.Opacity = 0;
                imageExpiry.Stop();
            }

            /// <summary>
            /// Makes one poll. An "approved" status consumes the login and closes the dialog. A
            /// "denied" status throws into the general catch, which stops polling. Any other
            /// non-pending status leaves the code hidden and waits for the next tick. A "pending"
            /// status decodes the new image and schedules the next poll.
            /// </summary>
            public async Task Refresh()
            {
                if (closed || busy || owner == null) return;
                busy = true;
                // Hides the previous code before the round trip, so an expired code is not visible
                // while the new one loads.
                image.Opacity = 0;
                imageExpiry.Stop();
                // Measures request and decode time, which is subtracted from the rotation window
                // below.
                var stopwatch = Stopwatch.StartNew();
                try
                {
                    var response = await AuthService.Instance.QrRequestAsync("image", owner, attempt);
                    // The dialog may have closed during the request; returning here keeps a closed
                    // attempt from touching the UI or consuming the login.
                    if (closed) return;
                    var state = response.Value<string>("status");
                    // Every status shows the security code; "scanned" asks the user to confirm on
                    // the phone, and any other state shows the waiting text.
                    status.Text = $"安全码 {response.Value<string>("code")}"
                        + (state == "scanned" ? " · 请在手机确认" : " · 等待扫描");
                    if (state == "approved")
                    {
                        // Consumes before setting authenticated: if this request throws, the
                        // general catch reports failure and authenticated stays false, so the
                        // handler sends "cancel" instead of navigating.
                        await AuthService.Instance.QrRequestAsync("consume", owner, attempt);
                        authenticated = true;
                        // Hiding the dialog completes the ShowAsync task that the click handler
                        // awaits and raises Closed, which runs Close.
                        dialog.Hide();
                        return;
                    }
                    if (state == "denied") throw new InvalidOperationException("手机已拒绝此次登录");
                    // States such as "scanned" stop here: the image stays hidden and the timer
                    // keeps its current Interval, so polling continues.
                    if (state != "pending") return;
                    var source = response.Value<string>("image");
                    if (string.IsNullOrWhiteSpace(source) || closed) return;
                    // Keeps only the text after the first comma, so "data:image/png;base64,AAA"
                    // yields "AAA", while a string without a comma (IndexOf is -1) is kept whole;
                    // invalid base64 throws into the general catch.
                    var bytes = Convert.FromBase64String(source.Substring(source.IndexOf(',') + 1));
                    // BitmapImage.SetSourceAsync reads from a random-access stream, so the bytes
                    // are copied into an in-memory one, which is disposed after decoding.
                    using (var stream = new InMemoryRandomAccessStream())
                    using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
                    {
                        writer.WriteBytes(bytes);
                        // DataWriter buffers its writes; StoreAsync commits them to the stream
                        // before the bitmap reads it.
                        await writer.StoreAsync();
                        var bitmap = new BitmapImage();
                        await bitmap.SetSourceAsync(stream);
                        if (!closed) image.Source = bitmap;
                    }
                    if (closed) return;
                    // The server's rotateAfterMs is capped at 3000 ms, minus time already spent:
                    // rotateAfterMs 2500 with a 400 ms request gives 2100; rotateAfterMs 5000 with
                    // 200 ms spent gives 2800.
                    var remaining = Math.Min(3000, response.Value<double>("rotateAfterMs")) - stopwatch.Elapsed.TotalMilliseconds;
                    // A floor of 100 ms stops a late response from making the timer fire with no
                    // delay: 3200 ms spent gives -200, so the next poll runs 100 ms later.
                    timer.Interval = TimeSpan.FromMilliseconds(Math.Max(100, remaining));
                    // The code is shown only if more than 100 ms of validity remain, and
                    // imageExpiry hides it exactly when the window ends.
                    if (remaining > 100)
                    {
                        imageExpiry.Interval = TimeSpan.FromMilliseconds(remaining);
                        imageExpiry.Start();
                        image.Opacity = 1;
                    }
                }
                catch (OperationCanceledException)
                {
                    timer.Stop();
                    imageExpiry.Stop();
                    image.Opacity = 0;
                }
                catch (Exception exception)
                {
                    // Once the dialog is closed, errors are dropped; the finally block still
                    // clears busy.
                    if (closed) return;
                    // Logs only the exception type name, not its message.
                    DiagnosticLog.Write("auth", exception.GetType().Name);
                    status.Text = "扫码已失效、被拒绝或网络异常，请关闭后重试。";
                    // Polling stops, but the dialog stays open with the failure text until the
                    // user presses cancel.
                    timer.Stop();
                    imageExpiry.Stop();
                    image.Opacity = 0;
                }
                finally { busy = false; }
            }

            /// <summary>
            /// Timer handler; Refresh catches its own exceptions, so nothing escapes this async
            /// void method.
            /// </summary>
            public async void Tick(object s, object args) { await refresh(); }

            /// <summary>
            /// Closed handler of the dialog: sets closed so a running Refresh and the click handler
            /// stop at their next check, and stops both timers.
            /// </summary>
            public void Close(object s, object args)
            {
                attempt.Close();
                closed = true;
                timer.Stop();
                imageExpiry.Stop();
                image.Opacity = 0;
            }
        }

        /// <summary>
        /// Starts a QR login. It validates and stores the server address, builds the dialog and
        /// state, and sends "create" while the dialog is showing. It then polls until the dialog
        /// closes, navigates if the login was approved, and always cleans up, cancelling the
        /// server-side request when no login happened.
        /// </summary>
        private async void QrLoginButton_Click(object sender, RoutedEventArgs e)
        {
            // Created before the guard, so a repeated click during an attempt simply discards this
            // instance.
            var state = new QrDialogState();
            if (_qrAttempt != null)
            {
                return;
            }
            // An invalid address shows an error and leaves all stored settings untouched.
            if (!ServerConfig.TryNormalizeServerUrl(ServerUrlTextBox.Text.Trim(), out var serverUrl))
            {
                await ShowErrorAsync("请填写有效的 HTTPS 服务器地址");
                return;
            }
            // Switching servers (compared case-insensitively) clears cached chats, refresh
            // cookies, saved credentials and login data, so nothing from the old server is reused.
            if (!string.Equals(ServerConfig.GetServerUrl(), serverUrl, StringComparison.OrdinalIgnoreCase))
            {
                ChatService.Instance.ClearSessionsCache();
                AuthService.Instance.ClearWebRefreshSessionCookies();
                ServerConfig.ClearSavedCredentials();
                ServerConfig.ClearLoginData();
            }
            ServerConfig.SetRememberPassword(RememberPasswordCheckBox.IsChecked ?? false);
            ServerConfig.SetServerUrl(serverUrl);
            // Built from the normalized address and the token currently stored in ServerConfig.
            state.attempt = new QrLoginAttempt(serverUrl, ServerConfig.GetToken());
            _qrAttempt = state.attempt;
            var content = new StackPanel();
            state.image = new Image { Width = 240, Height = 240 };
            state.status = new TextBlock { Text = "正在生成二维码…", TextWrapping = TextWrapping.Wrap };
            content.Children.Add(new TextBlock
            {
                Text = "用已登录 LORLEVEL 的手机扫码，核对安全码并确认。二维码每 3 秒轮换，2 分钟后失效。",
                TextWrapping = TextWrapping.Wrap
            });
            content.Children.Add(state.image);
            content.Children.Add(state.status);
            // The only button is a cancel button; however the dialog closes, Closed fires and
            // Close stops polling.
            state.dialog = new ContentDialog { Title = "扫码登录", Content = content, PrimaryButtonText = "取消" };
            _qrDialog = state.dialog;
            state.closed = false;
            state.authenticated = false;
            state.busy = false;
            state.owner = null;
            // The three-second interval applies only until the first Refresh replaces it.
            state.timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            state.imageExpiry = new DispatcherTimer();
            state.imageExpiry.Tick += state.Expire;
            state.refresh = state.Refresh;
            state.timer.Tick += state.Tick;
            // Closing the dialog must stop polling even while this handler is awaiting a request,
            // so the handler is attached before any request.
            state.dialog.Closed += state.Close;
            try
            {
                // Not awaited yet: the "create" request runs while the dialog is already visible,
                // and the task is awaited after polling starts.
                var shown = state.dialog.ShowAsync();
                var ownerResponse = await AuthService.Instance.QrRequestAsync("create", new JObject(), state.attempt);
                // Only id and ownerSecret are kept; they identify this attempt in every later
                // request.
                state.owner = new JObject { ["id"] = ownerResponse["id"], ["ownerSecret"] = ownerResponse["ownerSecret"] };
                // If the user closed the dialog during "create", this returns and the finally
                // block sends "cancel", since owner is now set.
                if (state.closed) return;
                state.timer.Start();
                // The first poll runs at once instead of waiting three seconds for the first tick.
                await state.refresh();
                // Completes when the dialog closes, whether by the cancel button, by Hide after
                // approval, or by OnNavigatedFrom.
                await shown;
                // True only when Refresh saw "approved" and "consume" succeeded.
                if (state.authenticated)
                {
                    (Window.Current.Content as Frame)?.Navigate(typeof(MainPage));
                }
            }
            catch (OperationCanceledException)
            {
                state.dialog.Hide();
            }
            catch (Exception exception)
            {
                // A failure after the user closed the dialog is not reported.
                if (state.closed) return;
                DiagnosticLog.Write("auth", exception.GetType().Name);
                state.dialog.Hide();
                await ShowErrorAsync("扫码登录未完成，请检查网络后重新尝试。");
            }
            finally
            {
                // Repeats Close's cleanup on every path and clears both fields, so a new QR login
                // can start.
                state.attempt.Close();
                state.closed = true;
                state.timer.Stop();
                state.imageExpiry.Stop();
                state.image.Opacity = 0;
                _qrAttempt = null;
                _qrDialog = null;
                // "cancel" is sent only if "create" succeeded and no login happened; any error
                // from it is swallowed so cleanup never shows an error.
                if (!state.authenticated && state.owner != null)
                {
                    try { await AuthService.Instance.QrRequestAsync("cancel", state.owner, state.attempt); }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Non-null while the inline two-factor panel is shown; the finally blocks of the login and
        /// verify handlers use it to decide which buttons to re-enable.
        /// </summary>
        private LoginResult _twoFactorChallenge;
        /// <summary>
        /// The email entered at login, reused for verification.
        /// </summary>
        private string _twoFactorEmail;
        /// <summary>
        /// Logo taps counted within the reset window.
        /// </summary>
        private int _logoTapCount;
        /// <summary>
        /// Restarted on each tap; if 1.5 seconds pass without a tap, the count returns to zero.
        /// </summary>
        private readonly DispatcherTimer _logoTapResetTimer;

        public LoginPage()
        {
            InitializeComponent();
            _logoTapResetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            _logoTapResetTimer.Tick += LogoTapResetTimer_Tick;
            // Runs before the fields are filled; it only changes layout on Windows Mobile.
            ConfigureLayoutForDevice();

            // 加载服务器地址
            ServerUrlTextBox.Text = ServerConfig.GetServerUrl();
            // Sets the remember box, email and password from ServerConfig.
            LoadSavedCredentials();
        }

        /// <summary>
        /// Reveals the hidden server address panel after seven taps, each no more than 1.5 seconds
        /// after the last: taps at 0, 1, 2, 3, 4, 5 and 6 seconds reveal it, but a two-second pause
        /// starts the count over.
        /// </summary>
        private void AppLogoImage_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // Once the panel is visible, taps are ignored.
            if (ServerAddressPanel.Visibility == Visibility.Visible)
            {
                return;
            }

            _logoTapCount++;
            _logoTapResetTimer.Stop();
            _logoTapResetTimer.Start();

            if (_logoTapCount < 7)
            {
                return;
            }

            _logoTapCount = 0;
            _logoTapResetTimer.Stop();
            ServerAddressPanel.Visibility = Visibility.Visible;
            ServerUrlTextBox.Focus(FocusState.Programmatic);
        }

        private void LogoTapResetTimer_Tick(object sender, object e)
        {
            _logoTapCount = 0;
            _logoTapResetTimer.Stop();
        }

        private void FaqToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // The new state is the inverse of the current visibility, so each click flips the
            // panel.
            var isExpanded = FaqContentPanel.Visibility != Visibility.Visible;
            FaqContentPanel.Visibility = isExpanded
                ? Visibility.Visible
                : Visibility.Collapsed;
            FaqToggleIcon.Glyph = isExpanded ? "\uE70E" : "\uE70D";
        }

        /// <summary>
        /// On phones the container fills the screen: NaN width means automatic sizing, and the
        /// border, margin and background are removed.
        /// </summary>
        private void ConfigureLayoutForDevice()
        {
            if (!IsWindowsMobile)
            {
                return;
            }

            LoginContainer.Width = double.NaN;
            LoginContainer.Margin = new Thickness(0);
            LoginContainer.Padding = new Thickness(20, 28, 20, 20);
            LoginContainer.HorizontalAlignment = HorizontalAlignment.Stretch;
            LoginContainer.VerticalAlignment = VerticalAlignment.Stretch;
            LoginContainer.BorderThickness = new Thickness(0);
            LoginContainer.Background = null;
        }

        /// <summary>
        /// Unchecking immediately clears the saved credentials and refresh cookies, not just at the
        /// next login.
        /// </summary>
        private void RememberPasswordCheckBox_Click(object sender, RoutedEventArgs e)
        {
            var isChecked = RememberPasswordCheckBox.IsChecked ?? false;
            ServerConfig.SetRememberPassword(isChecked);
            if (!isChecked)
            {
                AuthService.Instance.ClearWebRefreshSessionCookies();
                ServerConfig.ClearSavedCredentials();
            }
        }

        private void LoadSavedCredentials()
        {
            RememberPasswordCheckBox.IsChecked = ServerConfig.GetRememberPassword();
            EmailTextBox.Text = ServerConfig.GetSavedEmail();
            PasswordBox.Password = ServerConfig.GetSavedPassword();
        }

        /// <summary>
        /// Signs in with email and password. It validates input, stores the normalized server
        /// address, clears old data when the server or email changes, and calls LoginAsync. When a
        /// second factor is required, it collects the code through the inline panel or a dialog,
        /// then navigates to MainPage and processes any pending file.
        /// </summary>
        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clears any earlier message or inline two-factor panel before a new attempt.
                ClearLoginMessage();
                HideTwoFactorChallenge();
                var serverUrl = ServerUrlTextBox.Text.Trim();
                var email = EmailTextBox.Text.Trim();
                var password = PasswordBox.Password;

                // 验证输入
                if (string.IsNullOrEmpty(serverUrl) ||
                    string.IsNullOrEmpty(email) ||
                    string.IsNullOrEmpty(password))
                {
                    await ShowErrorAsync("请填写所有字段");
                    return;
                }

                // The normalized value is the one stored and compared below, not the raw text.
                if (!ServerConfig.TryNormalizeServerUrl(serverUrl, out var normalized))
                {
                    await ShowErrorAsync("服务器地址必须是有效的 HTTPS 地址，例如 https://lorlevel.example");
                    return;
                }

                // Disabled during the request; the finally block re-enables it unless the inline
                // two-factor panel took over.
                LoginButton.IsEnabled = false;
                LoginButton.Content = "登录中...";

                var previousServerUrl = ServerConfig.GetServerUrl();
                var previousEmail = ServerConfig.GetEmail();
                // Either a different server or a different email (case-insensitive) clears the old
                // account's data; the same server with the email changed from a@x to b@x also
                // clears it.
                if (!string.Equals(previousServerUrl, normalized, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(previousEmail, email, StringComparison.OrdinalIgnoreCase))
                {
                    ChatService.Instance.ClearSessionsCache();
                    AuthService.Instance.ClearWebRefreshSessionCookies();
                    ServerConfig.ClearSavedCredentials();
                    ServerConfig.ClearLoginData();
                }

                ServerConfig.SetServerUrl(normalized);
                var rememberPassword = RememberPasswordCheckBox.IsChecked ?? false;
                // With the box unchecked, stored credentials are cleared before logging in.
                if (!rememberPassword)
                {
                    AuthService.Instance.ClearWebRefreshSessionCookies();
                    ServerConfig.ClearSavedCredentials();
                }
                ServerConfig.SetRememberPassword(rememberPassword);

                var authService = AuthService.Instance;
                var result = await authService.LoginAsync(email, password);
                // In compatibility mode, the inline panel collects the code; returning with
                // _twoFactorChallenge set leaves the login button disabled.
                if (result.RequiresTwoFactor
                    && ServerConfig.Get14393CompatibilityModeEnabled())
                {
                    ShowTwoFactorChallenge(result, email);
                    return;
                }
                if (result.RequiresTwoFactor)
                {
                    var code = await PromptForTwoFactorCodeAsync();
                    // Null means the dialog was cancelled; the finally block re-enables the
                    // button.
                    if (code == null) return;

                    // Replaces result with the verification outcome, which the Success check below
                    // handles.
                    result = await authService.VerifyTwoFactorAsync(
                        email,
                        result.TwoFactorToken,
                        code);
                }

                if (result.Success)
                {
                    try
                    {
                        // The password is saved only after a successful login and only while the
                        // box is checked.
                        if (RememberPasswordCheckBox.IsChecked ?? false)
                        {
                            ServerConfig.SetSavedPassword(password);
                        }

                        // The warning is shown, but the login still proceeds.
                        if (!string.IsNullOrWhiteSpace(result.RefreshSessionWarning))
                        {
                            await ShowErrorAsync(result.RefreshSessionWarning);
                        }
                        await Task.Delay(200);

                        var rootFrame = Window.Current.Content as Frame;
                        // Navigate returns false on failure; the pending file is processed only
                        // after a successful navigation.
                        if (rootFrame != null && rootFrame.Navigate(typeof(MainPage)))
                        {
                            var app = Application.Current as App;
                            if (app != null)
                            {
                                await app.ProcessPendingCrfFileAsync();
                            }
                        }
                        else
                        {
                            await ShowErrorAsync("无法跳转到主页，请重试");
                        }
                    }
                    catch (Exception ex)
                    {
                        await ShowErrorAsync($"导航异常: {ex.Message}");
                    }
                }
                else
                {
                    // In compatibility mode, a blank message is replaced by the default failure
                    // text.
                    await ShowErrorAsync(result.Message);
                }
            }
            catch (Exception ex)
            {
                await ShowErrorAsync($"登录异常: {ex.Message}");
            }
            finally
            {
                if (_twoFactorChallenge == null)
                {
                    LoginButton.IsEnabled = true;
                    LoginButton.Content = "登 录";
                }
            }
        }

        /// <summary>
        /// Verifies the code typed into the inline panel. On failure the panel stays open for
        /// another try; on success it navigates and hides the panel.
        /// </summary>
        private async void VerifyTwoFactorButton_Click(object sender, RoutedEventArgs e)
        {
            if (_twoFactorChallenge == null) return;
            var code = TwoFactorCodeTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                await ShowErrorAsync("请输入双因素验证码");
                return;
            }

            try
            {
                ClearLoginMessage();
                // Both buttons stay disabled during the request; the finally block re-enables them
                // only while the challenge is still set, which is not the case after success.
                VerifyTwoFactorButton.IsEnabled = false;
                CancelTwoFactorButton.IsEnabled = false;
                VerifyTwoFactorButton.Content = "验证中...";
                var result = await AuthService.Instance.VerifyTwoFactorAsync(
                    _twoFactorEmail,
                    _twoFactorChallenge.TwoFactorToken,
                    code);
                if (!result.Success)
                {
                    await ShowErrorAsync(result.Message);
                    return;
                }

                if (RememberPasswordCheckBox.IsChecked ?? false)
                {
                    // The password box has been disabled since the challenge began, so this is the
                    // password used at login.
                    ServerConfig.SetSavedPassword(PasswordBox.Password);
                }

                var rootFrame = Window.Current.Content as Frame;
                if (rootFrame?.Navigate(typeof(MainPage)) == true)
                {
                    if (Application.Current is App app)
                    {
                        await app.ProcessPendingCrfFileAsync();
                    }
                    // Hidden only after navigation succeeds; if navigation fails, the panel stays
                    // for another try.
                    HideTwoFactorChallenge();
                }
                else
                {
                    await ShowErrorAsync("无法跳转到主页，请重试");
                }
            }
            catch (Exception ex)
            {
                await ShowErrorAsync($"双因素验证异常: {ex.Message}");
            }
            finally
            {
                if (_twoFactorChallenge != null)
                {
                    VerifyTwoFactorButton.IsEnabled = true;
                    CancelTwoFactorButton.IsEnabled = true;
                    VerifyTwoFactorButton.Content = "验 证";
                }
            }
        }

        /// <summary>
        /// Leaves the inline panel and re-enables the login button that ShowTwoFactorChallenge
        /// disabled.
        /// </summary>
        private void CancelTwoFactorButton_Click(object sender, RoutedEventArgs e)
        {
            HideTwoFactorChallenge();
            ClearLoginMessage();
            LoginButton.IsEnabled = true;
            LoginButton.Content = "登 录";
        }

        /// <summary>
        /// Enter verifies only while the button is enabled, so a second request cannot start while
        /// one is pending.
        /// </summary>
        private void TwoFactorCodeTextBox_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key != VirtualKey.Enter || !VerifyTwoFactorButton.IsEnabled)
            {
                return;
            }

            e.Handled = true;
            VerifyTwoFactorButton_Click(VerifyTwoFactorButton, new RoutedEventArgs());
        }

        /// <summary>
        /// Enter moves from server address to email to password, and submits from the password box
        /// or any other sender; a disabled login button blocks a double submit.
        /// </summary>
        private void LoginInput_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key != VirtualKey.Enter || !LoginButton.IsEnabled)
            {
                return;
            }

            e.Handled = true;
            if (sender == ServerUrlTextBox)
            {
                EmailTextBox.Focus(FocusState.Programmatic);
                return;
            }

            if (sender == EmailTextBox)
            {
                PasswordBox.Focus(FocusState.Programmatic);
                return;
            }

            LoginButton_Click(LoginButton, new RoutedEventArgs());
        }

        private void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            Frame.Navigate(typeof(LoginRegisterPage));
        }

        private void CheckUpdatesEntryButton_Click(object sender, RoutedEventArgs e)
        {
            Frame.Navigate(typeof(LoginUpdatePage));
        }

        /// <summary>
        /// Compatibility mode shows the message inline; otherwise it uses a dialog, and any
        /// exception from showing it is swallowed, so callers never fail on the message itself.
        /// </summary>
        private async Task ShowErrorAsync(string message)
        {
            if (ServerConfig.Get14393CompatibilityModeEnabled())
            {
                ShowLoginMessage(message);
                return;
            }

            try
            {
                var dialog = new ContentDialog
                {
                    Title = "提示",
                    Content = message,
                    CloseButtonText = "确定"
                };
                await dialog.ShowAsync();
            }
            catch (Exception)
            {
                // 忽略对话框错误
            }
        }

        private static bool IsWindowsMobile =>
            string.Equals(AnalyticsInfo.VersionInfo.DeviceFamily, "Windows.Mobile", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Switches to the inline code panel: it stores the challenge and email, disables the
        /// inputs and login button, and focuses the code box.
        /// </summary>
        private void ShowTwoFactorChallenge(LoginResult challenge, string email)
        {
            _twoFactorChallenge = challenge;
            _twoFactorEmail = email;
            TwoFactorCodeTextBox.Text = string.Empty;
            TwoFactorPanel.Visibility = Visibility.Visible;
            SetLoginInputsEnabled(false);
            LoginButton.IsEnabled = false;
            LoginButton.Content = "等待验证码";
            ClearLoginMessage();
            TwoFactorCodeTextBox.Focus(FocusState.Programmatic);
        }

        /// <summary>
        /// Re-enables the inputs but not the login button; each caller restores that itself.
        /// </summary>
        private void HideTwoFactorChallenge()
        {
            _twoFactorChallenge = null;
            _twoFactorEmail = null;
            TwoFactorCodeTextBox.Text = string.Empty;
            TwoFactorPanel.Visibility = Visibility.Collapsed;
            SetLoginInputsEnabled(true);
        }

        private void SetLoginInputsEnabled(bool enabled)
        {
            ServerUrlTextBox.IsEnabled = enabled;
            EmailTextBox.IsEnabled = enabled;
            PasswordBox.IsEnabled = enabled;
            RememberPasswordCheckBox.IsEnabled = enabled;
        }

        /// <summary>
        /// Returns the trimmed text when the user presses verify, or null on cancel; an empty box
        /// yields an empty string, which is still sent for verification.
        /// </summary>
        private async Task<string> PromptForTwoFactorCodeAsync()
        {
            var codeTextBox = new TextBox
            {
                PlaceholderText = "6 位验证码或恢复码",
                MaxLength = 16,
                InputScope = new InputScope
                {
                    Names =
                    {
                        new InputScopeName { NameValue = InputScopeNameValue.AlphanumericHalfWidth }
                    }
                }
            };
            Windows11VisualStyleService.StyleTextInput(codeTextBox);
            var dialog = new ContentDialog
            {
                Title = "双因素认证",
                Content = codeTextBox,
                PrimaryButtonText = "验证",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Primary
            };
            return await dialog.ShowAsync() == ContentDialogResult.Primary
                ? codeTextBox.Text.Trim()
                : null;
        }

        /// <summary>
        /// A blank message is replaced with a default failure text.
        /// </summary>
        private void ShowLoginMessage(string message)
        {
            LoginMessageTextBlock.Text = string.IsNullOrWhiteSpace(message)
                ? "登录失败，请重试。"
                : message;
            LoginMessageTextBlock.Visibility = Visibility.Visible;
        }

        private void ClearLoginMessage()
        {
            LoginMessageTextBlock.Text = string.Empty;
            LoginMessageTextBlock.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Closing the attempt and hiding the dialog lets the QR handler's awaited dialog task
        /// finish, so its finally block runs.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            _qrAttempt?.Close();
            _qrDialog?.Hide();
            base.OnNavigatedFrom(e);
        }

        /// <summary>
        /// A non-empty string passed as the navigation parameter is shown as a message when the
        /// page opens.
        /// </summary>
        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (e.Parameter is string message && !string.IsNullOrWhiteSpace(message))
            {
                await ShowErrorAsync(message);
            }
        }
    }
}
