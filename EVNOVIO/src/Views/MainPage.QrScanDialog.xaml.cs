/*
 * Runs several dialogs for MainPage: a QR sign-in scanner, a notice when a page fails to load,
 * prompts to create or rename a folder, and a plain message box. The scanner waits on one
 * completion source that either the camera loop or a picked image can fill first. Closing the
 * dialog cancels a token that cancels that wait. The scanner publishes its token source, dialog
 * and camera through page fields and keeps `_qrPickingFile` set while the file picker is open. The
 * load-failure notice uses `_navigationErrorVisible` so that only one such dialog is shown at a
 * time.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Provider;
using Windows.Graphics.Printing;
using Windows.System;
using Windows.UI;
using Windows.UI.Notifications;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Markup;
using Windows.Graphics.Imaging;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using EVNOVIO.Models;
using EVNOVIO.Services;
using EVNOVIO.Controls;

namespace EVNOVIO.Views
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Shows the dialog without awaiting it, then starts the camera loop and awaits `found`.
        /// The first source to complete `found` decides the result, and later `TrySetResult` calls
        /// do nothing. If the scan is cancelled, awaiting `found.Task` throws a cancellation
        /// exception that reaches the caller after the finally block has cleaned up.
        /// </summary>
        private async Task<QrLoginCode> ScanQrLoginCodeAsync(QrApprovalAttempt attempt)
        {
            var scan = new CancellationTokenSource();
            // Other code can reach this source through `_qrScanCancellation`. Unlike `_qrCamera`
            // and `_qrScannerDialog`, the finally block below does not reset this field.
            _qrScanCancellation = scan;
            // `RunContinuationsAsynchronously` stops the code after `await found.Task` from
            // running inline inside `TrySetResult` or the token callback, such as inside the click
            // handler or `scan.Cancel()`.
            var found = new TaskCompletionSource<QrLoginCode>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Closing the dialog also ends the wait for a code, so the camera is released below.
            scan.Token.Register(() => found.TrySetCanceled());
            // The render-transform origin is set to the centre, so any transform applied to the
            // preview pivots around its middle.
            var preview = new CaptureElement
            {
                Width = 300d,
                Height = 210d,
                Stretch = Stretch.UniformToFill,
                RenderTransformOrigin = new Point(0.5, 0.5)
            };
            var status = new TextBlock { Text = UiText.Get("正在开启相机…", "Starting camera…", "正在開啟相機…"), TextWrapping = TextWrapping.Wrap };
            var pick = new Button { Content = UiText.Get("选择二维码图片", "Choose QR image", "選擇 QR 碼圖片"), HorizontalAlignment = HorizontalAlignment.Left };
            var mirrorLabel = new StackPanel { Orientation = Orientation.Horizontal };
            mirrorLabel.Children.Add(new FontIcon { Glyph = "\uE8AB", FontSize = 14, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
            mirrorLabel.Children.Add(new TextBlock { Text = UiText.Get("镜像画面", "Mirror preview", "鏡像畫面"), VerticalAlignment = VerticalAlignment.Center });
            var mirror = new ToggleButton { Content = mirrorLabel, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(8, 0, 0, 0) };
            ToolTipService.SetToolTip(mirror, UiText.Get("左右翻转相机画面，仅影响本机预览", "Flip the camera preview horizontally; decoding is unchanged", "左右翻轉相機畫面，僅影響本機預覽"));
            mirror.Checked += (_, _) => ApplyQrPreviewMirror(preview, true);
            mirror.Unchecked += (_, _) => ApplyQrPreviewMirror(preview, false);
            var imageActions = new StackPanel { Orientation = Orientation.Horizontal };
            imageActions.Children.Add(pick);
            imageActions.Children.Add(mirror);
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = UiText.Get("扫描另一台设备正在显示的 LORLEVEL 登录二维码。图片只在本机识别，不会上传。", "Scan the LORLEVEL sign-in QR code displayed on another device. Images are decoded locally and are not uploaded.", "掃描另一台裝置正在顯示的 LORLEVEL 登入 QR 碼。圖片僅在本機辨識，不會上傳。"),
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(preview);
            panel.Children.Add(status);
            panel.Children.Add(imageActions);
            var scanner = new ContentDialog
            {
                Title = UiText.Get("扫码授权登录", "Scan to authorize sign-in", "掃碼授權登入"),
                Content = panel,
                PrimaryButtonText = UiText.Get("取消", "Cancel", "取消")
            };
            _qrScannerDialog = scanner;
            var camera = new QrCameraScanner();
            _qrCamera = camera;
            // The dialog closes either through Cancel or through `Hide()`. Both paths cancel the
            // token, and the registration above then cancels `found`.
            scanner.Closed += (_, _) => scan.Cancel();
            pick.Click += async (_, _) =>
            {
                status.Text = UiText.Get("正在读取二维码…", "Reading QR…", "正在讀取 QR 碼…");
                pick.IsEnabled = false;
                try
                {
                    ApplyQrPreviewMirror(preview, false);
                    var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.PicturesLibrary };
                    ConfigureQrImagePickerFilters(picker, QrLoginSecurity.SupportedImageExtensions);
                    // The camera pauses while the picker is open, and hiding the window for it
                    // does not end the approval (QrWindow_VisibilityChanged).
                    _qrPickingFile = true;
                    StorageFile selected;
                    // The finally clears the flag even if the picker throws, so a later visibility
                    // change is not treated as picking.
                    try { selected = await picker.PickSingleFileAsync(); }
                    finally { _qrPickingFile = false; }
                    // Null means the picker was dismissed. Nothing is set on `found`, the finally
                    // below restores the status and the button, and camera scanning continues.
                    if (selected != null)
                    {
                        var value = await DecodeQrFileAsync(selected);
                        if (QrLoginSecurity.TryCreateCode(value, out var code)) found.TrySetResult(code);
                        else
                        {
                            // The scan is cancelled and the scanner hidden before the error dialog
                            // opens, because UWP allows only one `ContentDialog` open at a time.
                            // Cancelling also makes the outer await throw. The finally then leaves
                            // the button disabled because the token is cancelled.
                            scan.Cancel();
                            scanner.Hide();
                            var invalid = new ContentDialog { Title = "无法开始扫码授权", Content = "这张图片中没有可识别的有效 LORLEVEL 登录二维码。", CloseButtonText = "知道了" };
                            await invalid.ShowAsync();
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors that arrive after the scan has already ended, for example because the
                    // dialog was closed while decoding, are swallowed without a second dialog.
                    if (!scan.IsCancellationRequested)
                    {
                        scan.Cancel();
                        scanner.Hide();
                        var failure = new ContentDialog { Title = "无法读取二维码图片", Content = $"请选择清晰、完整的二维码图片后重试。{ex.Message}", CloseButtonText = "知道了" };
                        await failure.ShowAsync();
                        return;
                    }
                }
                finally { if (!scan.IsCancellationRequested) { status.Text = UiText.Get("正在开启相机…", "Starting camera…", "正在開啟相機…"); pick.IsEnabled = true; } }
            };
            // Stays null if the dialog is closed before the loop starts, so the finally block
            // knows whether there is a task to await.
            Task? scanPump = null;
            // This is not awaited yet, so the camera loop runs while the dialog is open. It is
            // awaited at the end, after the dialog is hidden.
            var scannerShown = scanner.ShowAsync();
            try
            {
                scanPump = ScanQrApprovalAsync(camera, preview, status, scan.Token, found, attempt);
                var code = await found.Task;
                // The token is cancelled before the loop is awaited so the loop actually ends. Its
                // `OperationCanceledException` is expected and ignored.
                scan.Cancel();
                if (scanPump != null)
                {
                    try { await scanPump; } catch (OperationCanceledException) { }
                }
                await camera.StopAsync();
                if (scanner.IsPrimaryButtonEnabled) scanner.Hide();
                // Waits for the dialog's own show task to finish after hiding it, so the dialog
                // has fully closed before the code is returned.
                await scannerShown;
                return code;
            }
            finally
            {
                // The finally also runs on success, so cancelling, awaiting the finished loop and
                // `StopAsync` all happen a second time there. Awaiting an already-completed task
                // simply returns again.
                scan.Cancel();
                if (scanPump != null)
                {
                    try { await scanPump; } catch (OperationCanceledException) { }
                }
                await camera.StopAsync();
                camera.Dispose();
                // The fields are cleared only if they still refer to this call's objects, so a
                // newer scan's camera or dialog is not cleared.
                if (ReferenceEquals(_qrCamera, camera)) _qrCamera = null;
                if (ReferenceEquals(_qrScannerDialog, scanner)) _qrScannerDialog = null;
                if (scanner.IsPrimaryButtonEnabled) scanner.Hide();
            }
        }

        /// <summary>
        /// Logs the failure and shows the frame only if it already holds a `Page`; otherwise it
        /// shows the welcome panel. Failures that arrive while the notice is open still log and
        /// update the panels, but they return before opening a second dialog.
        /// </summary>
        private async void ShowPageLoadFailure(Type pageType, Exception exception)
        {
            // A null page type is logged as `"unknown_page"` and a null exception as `HResult` 0.
            DiagnosticLog.Write("navigation", pageType?.Name ?? "unknown_page", 0, exception?.HResult ?? 0);
            var hasPage = ContentFrame.Content is Page;
            ContentFrame.Visibility = hasPage ? Visibility.Visible : Visibility.Collapsed;
            WelcomePanel.Visibility = hasPage ? Visibility.Collapsed : Visibility.Visible;
            if (_navigationErrorVisible) return;
            _navigationErrorVisible = true;
            try
            {
                try
                {
                    var dialog = new ContentDialog
                    {
                        Title = pageType == typeof(FileLibraryPage) ? "文件暂时无法打开" : "页面暂时无法打开",
                        Content = "请关闭提示后重试。若仍失败，请在反馈中说明操作时间，以便核对诊断日志。",
                        CloseButtonText = "知道了"
                    };
                    await dialog.ShowAsync();
                }
                catch (Exception ex)
                {
                    // `ShowAsync` can throw, for example while another `ContentDialog` is open.
                    // The code logs this instead of surfacing it, and the outer finally still
                    // clears the flag.
                    DiagnosticLog.Write("navigation", "error_dialog_unavailable", 0, ex.HResult);
                }
            }
            finally
            {
                _navigationErrorVisible = false;
            }
        }

        /// <summary>
        /// Only the primary button creates the folder. Closing or cancelling does nothing. The raw
        /// text, limited to 80 characters by `MaxLength`, is passed on without trimming.
        /// </summary>
        private async void CreateFolder_Click(object sender, RoutedEventArgs e)
        {
            var input = new TextBox { PlaceholderText = "文件夹名称", MaxLength = 80 };
            var dialog = new ContentDialog { Title = "新建文件夹", Content = input, PrimaryButtonText = "创建", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Primary };
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                await CreateFolderAsync(input.Text);
            }
        }

        /// <summary>
        /// The box starts with the folder's current name. Only Save passes the edited text,
        /// unchanged, to `SaveFolderRenameAsync`.
        /// </summary>
        private async void RenameFolder(ChatFolder folder)
        {
            var input = new TextBox { Text = folder.Name, MaxLength = 80 };
            var dialog = new ContentDialog { Title = "重命名文件夹", Content = input, PrimaryButtonText = "保存", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Primary };
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                await SaveFolderRenameAsync(folder, input.Text);
            }
        }

        /// <summary>
        /// Shows a single-button dialog whose button label follows the UI language and completes
        /// once it is closed.
        /// </summary>
        private async Task ShowMessageAsync(string title, string message)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = message,
                CloseButtonText = UiText.Get("确定", "OK", "確定")
            };
            await dialog.ShowAsync();
        }
    }
}
