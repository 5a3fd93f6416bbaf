// Kept out of the build (EVNOVIO.csproj): members of MainPage.xaml.cs moved here unchanged but for mended faults, because another
// member does their job or their body was written for classes this program lacks. The README
// lists each.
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
    public sealed partial class MainPage
    {
        private async void ScanLoginButton_Click(object sender, RoutedEventArgs e)
        {
            var serverUrl = ServerConfig.GetServerUrl();
            if (string.Equals(serverUrl, "http://127.0.0.1:9888", StringComparison.OrdinalIgnoreCase))
            {
                await ShowInAppDialogAsync("扫码登录未生效", "请先切换到服务器地址：http://203.0.113.10:8998，然后重新扫码。");
                return;
            }
            var attempt = QrApprovalAttempt.Start(serverUrl, ServerConfig.GetToken());
            _qrApprovalAttempt = attempt;
            var info = new TextBlock { Text = "运行中", FontSize = 12, FontWeight = Windows.UI.Text.FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 120, 212)) };
            var status = new TextBlock { Text = "请将墙壁终端屏幕二维码对准摄像头", TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = new SolidColorBrush(Color.FromArgb(255, 80, 80, 80)) };
            var badge = new Border { Background = new SolidColorBrush(Color.FromArgb(31, 0, 120, 212)), CornerRadius = new CornerRadius(14), Padding = new Thickness(10, 5, 10, 5), HorizontalAlignment = HorizontalAlignment.Left, Child = info };
            var preview = new CaptureElement { Width = 320, Height = 320, Stretch = Stretch.UniformToFill };
            var uploadButton = new Button { Content = "上传二维码图片…", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 6, 12, 6) };
            var content = new StackPanel { Width = 360, Padding = new Thickness(16, 14, 16, 14) };
            content.Children.Add(badge);
            content.Children.Add(new Border { Height = 12 });
            content.Children.Add(new Border { Width = 340, Height = 340, Background = new SolidColorBrush(Colors.Black), CornerRadius = new CornerRadius(12), Child = preview, Margin = new Thickness(0, 8, 0, 12) });
            content.Children.Add(status);
            content.Children.Add(new Border { Height = 8 });
            content.Children.Add(uploadButton);
            var dialog = new ContentDialog
            {
                Title = "扫码登录",
                Content = content,
                PrimaryButtonText = "取消",
                RequestedTheme = ElementTheme.Light
            };
            _qrScannerDialog = dialog;
            // Completes with the first way the scanner dialog closed; TrySetResult makes later
            // Closed events harmless.
            var firstClosed = new TaskCompletionSource<string>();
            dialog.Closed += (_, args) => firstClosed.TrySetResult(args.Result.ToString());
            async Task<QrLoginCode> DecodeLoginImageAsync(StorageFile file)
            {
                // The encoded file is capped at 20 MiB before anything is read, so the buffer
                // below is never larger than that.
                const uint maximumEncodedBytes = 20u * 1024u * 1024u;
                var properties = await file.GetBasicPropertiesAsync();
                if (properties.Size > maximumEncodedBytes) throw new AppInputException("图片文件超过大小限制。");
                using var encodedStream = await file.OpenReadAsync();
                var encoded = new byte[properties.Size];
                var offset = 0;
                // A stream read can return fewer bytes than asked, so it loops until the buffer is
                // full; a zero-byte read before that means the file shrank and ends with an
                // exception instead of decoding a partial image.
                while (offset < encoded.Length)
                {
                    var read = await encodedStream.AsStreamForRead().ReadAsync(encoded, offset, encoded.Length - offset);
                    if (read == 0) throw new System.IO.EndOfStreamException();
                    offset += read;
                }
                var decoder = await BitmapDecoder.CreateAsync(new MemoryStream(encoded, false).AsRandomAccessStream());
                const uint maximumEdge = 4096u;
                const long maximumPixels = 16777216L;
                // Rejects empty images, any side over 4096 and more than 16,777,216 pixels; that
                // pixel cap equals 4096 × 4096, so a full 4096-square image still passes.
                if (decoder.PixelWidth == 0 || decoder.PixelHeight == 0 || decoder.PixelWidth > maximumEdge || decoder.PixelHeight > maximumEdge || (long)decoder.PixelWidth * decoder.PixelHeight > maximumPixels)
                    throw new AppInputException("图片尺寸无效或过大，请重新截图扫码。");
                uint scaledWidth = decoder.PixelWidth, scaledHeight = decoder.PixelHeight;
                if (scaledWidth < 160 || scaledHeight < 160)
                {
                    // Images under 160 pixels on a side are enlarged so the short side reaches
                    // about 240; a 120 × 200 image gets factor 2 and becomes 240 × 400. Larger
                    // images keep their size.
                    var factor = Math.Max(1.0, 240.0 / Math.Min(scaledWidth, scaledHeight));
                    // The enlarged size is capped at 4096 per side to match the edge limit checked
                    // above.
                    scaledWidth = (uint)Math.Min(4096, System.Math.Round(scaledWidth * factor));
                    scaledHeight = (uint)Math.Min(4096, System.Math.Round(scaledHeight * factor));
                }
                using var prepared = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                    new BitmapTransform { ScaledWidth = scaledWidth, ScaledHeight = scaledHeight, InterpolationMode = BitmapInterpolationMode.Fant },
                    ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
                var pixels = new byte[prepared.PixelWidth * prepared.PixelHeight * 4]; prepared.CopyToBuffer(pixels.AsBuffer());
                var luminances = new int[prepared.PixelWidth * prepared.PixelHeight]; int minimum = 255, maximum = 0;
                // Integer luminance with weights 30/59/11 on red, green and blue that sum to 100,
                // so pure white stays 255 and pure black stays 0; it also records the extremes for
                // the contrast stretch.
                for (var index = 0; index < luminances.Length; ++index) { var pixelOffset = index * 4; var value = (30 * pixels[pixelOffset + 2] + 59 * pixels[pixelOffset + 1] + 11 * pixels[pixelOffset]) / 100; luminances[index] = value; if (value < minimum) minimum = value; if (value > maximum) maximum = value; }
                // Only QR codes are accepted, TRY_HARDER trades speed for recall, and PURE_BARCODE
                // is off because screenshots carry a border and other content around the code.
                var reader = new ZXing.MultiFormatReader { Hints = new System.Collections.Generic.Dictionary<DecodeHintType, object> { [DecodeHintType.TRY_HARDER] = true, [DecodeHintType.PURE_BARCODE] = false, [DecodeHintType.POSSIBLE_FORMATS] = new[] { BarcodeFormat.QR_CODE }, [DecodeHintType.CHARACTER_SET] = "UTF-8" } };
                // Contrast decides the adjustment: a spread under 64 never shifts, and otherwise
                // the shift applies unless the darkest value is at most 96 and the brightest at
                // least 160.
                var invert = maximum - minimum < 64 ? false : !(minimum <= 96 && maximum >= 160);
                var adjusted = new byte[luminances.Length];
                for (var index = 0; index < adjusted.Length; ++index)
                {
                    // When shifted, each value moves by 255 − (min + max) before stretching, so
                    // with min 100 and max 200 a pixel at 150 becomes 105, stretches to (105 −
                    // 100) × 255 / 100 = 12, and a pixel at 100 drops below zero and clamps to 0.
                    var value = luminances[index] + (invert ? 255 - (minimum + maximum) : 0);
                    // Stretches the observed range onto 0–255; without a shift, min 100 and max
                    // 200 send a pixel at 150 to (150 − 100) × 255 / 100 = 127. A flat image,
                    // where max equals min, skips this to avoid dividing by zero.
                    value = maximum == minimum ? value : (value - minimum) * 255 / (maximum - minimum);
                    // The shift and stretch can leave the range, so the value is clamped before
                    // the byte cast to stop it wrapping.
                    adjusted[index] = (byte)Math.Max(0, Math.Min(255, value));
                }
                var binarizer = new HybridBinarizer(new RGBLuminanceSource(adjusted, prepared.PixelWidth, prepared.PixelHeight, RGBLuminanceSource.BitmapFormat.Gray8));
                Result result;
                // The reader is reset in finally so its state never carries into another decode,
                // even when decoding throws.
                try { result = reader.decode(new BinaryBitmap(binarizer)); }
                finally { reader.reset(); }
                // Both a non-QR result and any text other than the expected login marker are
                // refused with the same message; the comparison ignores case and surrounding
                // whitespace.
                if (result == null || result.BarcodeFormat != ZXing.BarcodeFormat.QR_CODE ||
                    !string.Equals(result.Text?.Trim(), "cx-lorlevel://login", StringComparison.OrdinalIgnoreCase))
                    throw new AppInputException("无效二维码，请重新扫描登录二维码");
                return new QrLoginCode(null);
            }
            uploadButton.Click += async (_, __) =>
            {
                var picker = new Windows.Storage.Pickers.FileOpenPicker();
                picker.ViewMode = Windows.Storage.Pickers.PickerViewMode.Thumbnail;
                picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary;
                picker.FileTypeFilter.Add(".png");
                picker.FileTypeFilter.Add(".jpg");
                picker.FileTypeFilter.Add(".jpeg");
                picker.FileTypeFilter.Add(".bmp");
                // Set before the picker opens so both the visibility handler and the camera loop
                // know a pick is in progress; it is cleared right after the picker returns,
                // whether or not a file was chosen.
                _qrPickingFile = true;
            const uint maximumEncodedBytes = 20u * 1024u * 1024u;
            var file = await picker.PickSingleFileAsync();
            _qrPickingFile = false;
            if (file == null) return;
            try
            {
                var properties = await file.GetBasicPropertiesAsync();
                if (properties.Size > maximumEncodedBytes) throw new AppInputException("图片文件超过大小限制。");
                var selectedImage = new BitmapImage();
                using (var stream = await file.OpenReadAsync())
                {
                    await selectedImage.SetSourceAsync(stream);
                }
                await DecodeLoginImageAsync(file);
                info.Text = "已选择二维码图片"; status.Text = "图片已识别";
                _qrConfirmationDialog = dialog;
                // Each await can outlive this scan, so before the dialog is touched the page,
                // attempt and dialog are checked again to still be the current ones.
                if (_isNavigatedAway || !attempt.IsCurrent || _qrScannerDialog != dialog || !ReferenceEquals(_qrApprovalAttempt, attempt)) { dialog.Hide(); return; }
                dialog.Hide();
            }
            catch (Exception ex) when (!(ex is OperationCanceledException) && !(ex is NotSupportedException))
            {
                info.Text = "二维码无效"; status.Text = UserFacingError.Describe(ex, "请换一张清晰的登录二维码图片。");
                if (_isNavigatedAway || !attempt.IsCurrent || _qrScannerDialog != dialog || !ReferenceEquals(_qrApprovalAttempt, attempt)) { dialog.Hide(); return; }
                dialog.Hide();
            }
        };
            // The dialog is shown without being awaited by the steps below, so the camera starts
            // while it is open and dialog results are handled inside this callback.
            await ContentFrame.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                dialog.CloseButtonText = IsChinese ? "关闭" : "Close";
                var result = await ShowInAppDialogAsync(dialog);
                // A dialog closed after navigation or after another scan took over tears
                // everything down; only a Primary result from the current dialog rejects the
                // attempt.
                if (_isNavigatedAway || !attempt.IsCurrent || _qrScannerDialog != dialog) CloseQrApproval();
                else if (result == ContentDialogResult.Primary) attempt.Reject();
                // A non-primary dismissal only closes the current scanner; concurrent approvals stay usable.
            });
            var camera = new QrCameraScanner();
            _qrCamera = camera;
            var scanCancellation = new CancellationTokenSource();
            _qrScanCancellation = scanCancellation;
            var found = new TaskCompletionSource<QrLoginCode>();
            var pump = Task.CompletedTask;
            try
            {
                var cameraUnavailable = string.Empty;
                try
                {
                    pump = PumpQrCameraAsync(camera, preview, status, found, attempt, scanCancellation.Token);
                    // Starting the pump yields at its first await, so currency is checked again
                    // before the status text is written.
                    if (_isNavigatedAway || !attempt.IsCurrent || _qrScannerDialog != dialog || !ReferenceEquals(_qrApprovalAttempt, attempt)) return;
                    await ContentFrame.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                    {
                        info.Text = "正在扫描"; status.Text = "请将墙壁终端屏幕二维码对准摄像头";
                    });
                }
                catch (Exception ex)
                {
                    cameraUnavailable = UserFacingError.Describe(ex, "请关闭其它相机应用或上传二维码图片。");
                }
                // An empty string means the camera started; any message switches the badge to the
                // unavailable state and leaves image upload as the way forward.
                if (cameraUnavailable.Length != 0)
                {
                    await ContentFrame.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                    {
                        info.Text = "相机不可用"; status.Text = cameraUnavailable;
                    });
                }

                // Waits for the pump to finish or the dialog to close, whichever happens first;
                // cancellation and unsupported-device errors are left to propagate.
                try { await Task.WhenAny(pump, firstClosed.Task); }
                catch (Exception ex) when (!(ex is OperationCanceledException) && !(ex is NotSupportedException))
                {
                    if (_isNavigatedAway || !attempt.IsCurrent || _qrScannerDialog != dialog || !ReferenceEquals(_qrApprovalAttempt, attempt)) return;
                    await ContentFrame.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                    {
                        info.Text = "二维码无效"; status.Text = UserFacingError.Describe(ex, "请重新显示二维码后再次扫描");
                    });
                }
            }
            finally
            {
                // Nothing takes over a handed-over dialog once this scan ends, so the camera,
                // token and dialogs are released here on every exit path.
                CloseQrApproval();
            }
        }

        private async Task<QrLoginCode> ScanLoginCodeAsync(QrApprovalAttempt attempt)
        {
            var camera = new QrCameraScanner();
            var found = new TaskCompletionSource<QrLoginCode>();
            using var cancellation = new CancellationTokenSource();
            var pump = PumpQrCameraAsync(camera, new CaptureElement(), new TextBlock(), found, attempt, cancellation.Token);
            try
            {
                await Task.WhenAny(found.Task, pump);
                // Null means the pump ended without a code, for example through cancellation or a
                // stale attempt.
                return found.Task.IsCompleted ? await found.Task : null;
            }
            finally
            {
                // Cancel first so the pump stops asking for frames, then dispose the camera, then
                // await the pump so none of its callbacks run after this method returns.
                cancellation.Cancel();
                await camera.DisposeAsync();
                try { await pump; }
                catch (Exception ex) when (ex is OperationCanceledException || ex is NotSupportedException) { }
                catch
                {
                }
            }
        }

        private async Task PumpQrCameraAsync(QrCameraScanner camera,
            CaptureElement preview, TextBlock status, TaskCompletionSource<QrLoginCode> found,
            QrApprovalAttempt attempt, CancellationToken cancel)
        {
            async Task InCurrentScanner(Action action)
            {
                // UI updates run only while the scan is uncancelled and current, which stops a
                // finished or replaced scan from writing to a dialog it no longer owns.
                if (!cancel.IsCancellationRequested && IsQrApprovalCurrent(attempt) && _qrScannerDialog != null)
                    await _qrScannerDialog.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => action());
            }
            try
            {
                await camera.StartPreviewAsync(preview);
                await InCurrentScanner(() => status.Text = "请将登录二维码对准摄像头");
                // While uploading an image, the camera can legitimately return no new frames.
                while (!cancel.IsCancellationRequested)
                {
                    if (!IsQrApprovalCurrent(attempt)) { camera.Quiet(); return; }
                    // While a file is being picked the camera is quieted and polled every 120 ms
                    // instead of decoding frames.
                    if (_qrPickingFile) { camera.Quiet(); await Task.Delay(120, cancel); continue; }
                    var decoded = await camera.DecodeNextAsync(cancel);
                    if (cancel.IsCancellationRequested || !IsQrApprovalCurrent(attempt)) return;
                    // A null frame result ends the loop; a frame with no barcode, handled next, is
                    // normal and keeps scanning.
                    if (decoded == null) return;
                    var result = decoded.Result;
                    if (result == null) { continue; /* non-QR frames are normal; keep scanning */ }
                    // The attempt can go stale during the decode await, so the result is disposed
                    // before returning.
                    if (!IsQrApprovalCurrent(attempt))
                    {
                        result.Dispose();
                        return;
                    }
                    try
                    {
                        if (result.BarcodeFormat != ZXing.BarcodeFormat.QR_CODE ||
                            !string.Equals(result.Text?.Trim(), "cx-lorlevel://login", StringComparison.OrdinalIgnoreCase))
                            throw new AppInputException("无效二维码，请重新扫描登录二维码");
                        await InCurrentScanner(() => status.Text = "正在读取二维码…");
                        // The raw frame bytes go to the waiter, and the first code wins; later
                        // ones are ignored by TrySetResult.
                        found.TrySetResult(new QrLoginCode(decoded.FrameBytes));
                        return;
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException) && !(ex is NotSupportedException))
                    {
                        var message = UserFacingError.Describe(ex, "无效二维码，请重新扫描登录二维码");
                        await InCurrentScanner(() =>
                        {
                            status.Text = message;
                        });
                    }
                    finally
                    {
                        result.Dispose();
                    }
                    // A 300 ms pause after a rejected code keeps the error readable before the
                    // prompt comes back; cancellation during the pause ends the loop.
                    try { await Task.Delay(300, cancel); }
                    catch (OperationCanceledException) { return; }
                    if (!cancel.IsCancellationRequested)
                        await InCurrentScanner(() => status.Text = "请将登录二维码对准摄像头");
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Errors after cancellation are expected during teardown and are not shown;
                // reporting is best effort, since the dialog may already be gone.
                if (!cancel.IsCancellationRequested)
                {
                    try { await _qrScannerDialog.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                    {
                        status.Text = UserFacingError.Describe(ex, "请关闭其它相机应用或上传二维码图片。");
                    }); }
                    catch { }
                }
            }
        }

        private async Task<bool> ConfirmQrApprovalAsync(QrApprovalAttempt attempt,
            JObject claim)
        {
            // Any claim without ok set to true is refused without asking.
            if (claim?["ok"]?.Value<bool?>() != true) return false;
            var measurements = claim["measurements"] as JObject;
            var columns = claim["workflow"]?["measurement_columns"] as JArray;
            System.Collections.Generic.List<string> displayNames = new();
            if (columns != null)
            {
                // At most 64 measurement columns are shown, and blank names are skipped.
                for (var index = 0; index < columns.Count && displayNames.Count < 64; ++index)
                {
                    var name = columns[index]?.ToString();
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // A column is shown only when its measurement is a finite integer or float;
                    // strings, objects, NaN and infinities are left out.
                    if (measurements != null && measurements.Property(name)?.Value is JValue value &&
                        value.Type is JTokenType.Integer or JTokenType.Float &&
                        !(value.Type == JTokenType.Float && value.Value<double>() is double number && (double.IsNaN(number) || double.IsInfinity(number))))
                        displayNames.Add(name);
                }
            }
            System.Collections.Generic.List<TextBlock> rows = new();
            void AddRow(string label, JToken raw)
            {
                var value = LimitQrDisplay(raw?.ToString(), "（无）", 2000);
                var row = new TextBlock
                {
                    Text = $"{label}：{value}", TextWrapping = TextWrapping.WrapWholeWords
                };
                // Each row names itself as its own label so screen readers read the row text.
                row.SetValue(Windows.UI.Xaml.Automation.AutomationProperties.LabelledByProperty, row);
                rows.Add(row);
            }
            AddRow("设备型号", claim["device_model"]);
            AddRow("IP 地址", claim["ip"]);
            foreach (var name in displayNames)
                AddRow(LimitQrDisplay(name, "未命名测量项", 120), measurements?[name]);
            var rowsPanel = new StackPanel();
            foreach (var rowText in rows) rowsPanel.Children.Add(rowText);
            var scroll = new ScrollViewer { Content = rowsPanel, MaxHeight = 360 };
            var content = new StackPanel { Children = { new TextBlock { Text = "确认允许以下信息？", TextWrapping = TextWrapping.Wrap }, scroll } };
            var decision = new TaskCompletionSource<bool>();
            await ContentFrame.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                var dialog = new ContentDialog
                {
                    Title = "确认登录",
                    Content = content,
                    PrimaryButtonText = "允许",
                    CloseButtonText = "取消",
                    DefaultButton = ContentDialogButton.Close,
                    RequestedTheme = ElementTheme.Light
                };
                _qrConfirmationDialog = dialog;
                var result = ContentDialogResult.None;
                try
                {
                    // A stale attempt resolves as denied without opening the dialog.
                    if (!IsQrApprovalCurrent(attempt)) { decision.TrySetResult(false); return; }
                    result = await dialog.ShowAsync();
                }
                catch (Exception ex)
                {
                    decision.TrySetException(ex);
                }
                finally
                {
                    // Only the dialog still stored in the field clears it, so a newer confirmation
                    // is never torn down by an older one closing.
                    if (_qrConfirmationDialog == dialog)
                    {
                        _qrConfirmationDialog = null;
                        // Anything other than an explicit Primary on a still-current attempt
                        // closes the whole approval.
                        bool closeOwner = _isNavigatedAway || !IsQrApprovalCurrent(attempt) || result != ContentDialogResult.Primary || !attempt.IsCurrent;
                        if (closeOwner) CloseQrApproval();
                    }
                }
                // After an exception this does nothing, because the task has already faulted.
                decision.TrySetResult(result == ContentDialogResult.Primary);
            });
            return await decision.Task;
        }

        public async Task OpenPendingSharedFileAsync()
        {
            // A second call while an import runs returns at once.
            if (_isOpeningSharedFile) return;
            _isOpeningSharedFile = true;

            string sharedTempPath = null;
            try
            {
                var sharedFile = await EVNOVIO.Services.SharedFileCollectionService.TryCollectCompletedAsync();
                if (sharedFile == null)
                {
                    System.Diagnostics.Debug.WriteLine("[SharedFile] No pending shared file");
                    return;
                }

                sharedTempPath = sharedFile.ShareBoxPath;
                System.Diagnostics.Debug.WriteLine($"[SharedFile] Sharing file: name={sharedFile.FileName}, path={sharedFile.ShareBoxPath}");

                // 复用文件库上传通道，负责上传并生成服务器可用的 files 引用。
                await OpenFileLibraryAsync(true, sharedFile.FileName, sharedFile.ShareBoxPath);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[SharedFile] ERROR: {ex.Message}");
                try
                {
                    _ = ShowNotificationAsync("打开文件失败: " + ex.Message);
                }
                catch { /* ignore notification errors */ }
            }
            finally
            {
                _isOpeningSharedFile = false;
                // 文件库上传读取完共享文件后主动删除，避免共享目录长期占用磁盘。
                if (!string.IsNullOrWhiteSpace(sharedTempPath))
                {
                    // The temporary share copy is deleted in finally whether the upload worked or
                    // not; a failed delete is ignored.
                    try { System.IO.File.Delete(sharedTempPath); }
                    catch { }
                }
            }
        }

        private async void ShowContentNavigationFailure(Type pageType, Exception exception)
        {
            // A disposed exception or a page already navigated away has no UI to show an error on.
            if (exception is ObjectDisposedException || _isNavigatedAway)
            {
                return;
            }

            try
            {
                await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    // Checked again inside the dispatcher callback because navigation can happen
                    // between scheduling and running.
                    if (_isNavigatedAway)
                    {
                        return;
                    }

                    _navigationErrorVisible = true;
                    WelcomePanel.Children.Cast<UIElement>().ToList().ForEach(
                        child => child.Visibility = Visibility.Collapsed);
                    ContentFrame.Visibility = Visibility.Collapsed;
                    WelcomePanel.Children.Add(new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Spacing = 8,
                        Children =
                        {
                            new TextBlock { Text = IsChinese ? "页面打开失败" : "Couldn’t open page",
                                Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
                                HorizontalAlignment = HorizontalAlignment.Center },
                            new TextBlock { Text = UserFacingError.Describe(exception,
                                    IsChinese ? "请检查服务器和网络后重试。" : "Check the server and network, then retry."),
                                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                                TextWrapping = TextWrapping.WrapWholeWords, HorizontalTextAlignment = TextAlignment.Center,
                                MaxWidth = 420 },
                            new Button { Content = IsChinese ? "重试" : "Retry", MinWidth = 100,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                Command = new RelayCommand(async () =>
                                {
                                    _navigationErrorVisible = false;
                                    foreach (UIElement child in WelcomePanel.Children)
                                        child.Visibility = child is StackPanel ? Visibility.Collapsed : Visibility.Visible;
                                    ContentFrame.Visibility = Visibility.Visible;
                                    await RefreshSessionsFromServer();
                                    // Retry reselects the active session when there is one, and
                                    // otherwise falls back to the welcome view.
                                    if (_activeSessionId is { Length: > 0 } activeSessionId) SelectSession(activeSessionId);
                                    else { ShowHeaderLogo(); await ShowWelcome(); }
                                }) }
                        }
                    });
                });
            }
            catch (ObjectDisposedException)
            {
                // Navigation callbacks can arrive during page shutdown; there is no UI left to report to.
            }
        }

        private async Task RefreshSessionsFromServer()
        {
            // Timer-driven and manual refreshes must not overlap; serialise this network synchronisation.
            if (!await _sessionRefreshLock.WaitAsync(TimeSpan.Zero)) return;
            // The runtime generation is captured before any await; if it changes while a fetch is
            // in flight, the results belong to an older client and are dropped without touching
            // the lists.
            var runtimeGeneration = NativeClient.RuntimeGeneration;
            bool isCurrentRuntime() => runtimeGeneration == NativeClient.RuntimeGeneration;
            try
            {
            var previousSessions = _sessions.ToList();
            var previousFolders = _folders.ToList();
            bool hadPreviousSessions = previousSessions.Count > 0;

            try
            {
                var freshSessions = await ChatService.Instance.FetchSessionsFromServerAsync();
                if (!isCurrentRuntime())
                {
                    return;
                }

                // 先恢复项目列表，再合并会话数据，避免合并时 folders 为空
                var freshFolders = await ChatFolderService.Instance.FetchFoldersFromServerAsync();
                if (!isCurrentRuntime())
                {
                    return;
                }

                _sessions = freshSessions;
                ChatFolderService.Instance.SaveFolders(freshFolders);
                _folders = ChatFolderService.Instance.MergeFolders(null, freshSessions);

                // 先用本次拉取的自定义 LOCAL 会话做一次合并渲染，避免因为重复 DB 查询
                // 命中拉取期间的 NEW 会话而被过期缓存清空，造成界面闪烁。
                var customLocalSessions = await ChatLocalHistoryService.Instance.GetCustomLocalSessionsAsync(freshSessions);
                if (!isCurrentRuntime())
                {
                    return;
                }
                _customLocalSessions = customLocalSessions;

                // Display merges the service's latest custom local sessions with the fresh server
                // list; with none cached, the server list is shown as it is.
                var custom = ChatLocalHistoryService.Instance.LastCustomLocalSessions;
                var effectiveLocalSessions = custom.Count > 0
                    ? ChatLocalHistoryService.Instance.MergeLocalSessionsForDisplay(custom, freshSessions)
                    : freshSessions;
                RefreshSessionList(SearchBox.Text, keepLoadingUntilServerSync: true, effectiveLocalSessions);

                // Changed means no prior data, any field compared by SessionListsEqual differing,
                // or folder identity, name or local flag differing; folders are compared through
                // their JSON form so order also counts.
                bool dataChanged = !hadPreviousSessions
                    || !SessionListsEqual(previousSessions, freshSessions)
                    || JsonConvert.SerializeObject(previousFolders.Select(f => new { f.Id, f.Name, IsSystem = SessionKindFilter.IsLocalFolder(f) }))
                       != JsonConvert.SerializeObject(_folders.Select(f => new { f.Id, f.Name, IsSystem = SessionKindFilter.IsLocalFolder(f) }));

                if (dataChanged)
                {
                    // 将去重合并后的结果回写缓存，确保后续从缓存冷启动时数据一致
                    ChatService.Instance.SaveSessions(freshSessions);
                    RefreshSessionList(SearchBox.Text, keepLoadingUntilServerSync: true, effectiveLocalSessions);
                }
                else if (hadPreviousSessions && _folders.Count == previousFolders.Count)
                {
                    var refreshedById = freshSessions.ToDictionary(s => s.Id);
                    foreach (var session in previousSessions)
                    {
                        if (refreshedById.TryGetValue(session.Id, out var refreshed)
                            && HasSessionMetadataChanged(session, refreshed))
                        {
                            // Pin state is kept from the local copy, while title, model and last
                            // message fall back to the local values when the server sends null.
                            UpdateSessionItem(session.Id,
                                refreshed.Title ?? session.Title,
                                refreshed.Model ?? session.Model,
                                session.IsPinned,
                                refreshed.UnreadCount,
                                refreshed.UpdatedAt,
                                refreshed.LastMessage ?? session.LastMessage);
                        }
                    }
                }

                // 成功同步服务器后关闭骨架屏（因为已经用缓存或新数据填充了列表内容）
                ShowLoading(false);
            }
            catch (HttpRequestException ex)
            {
                // 网络请求失败，回退到本地缓存
                System.Diagnostics.Debug.WriteLine($"[RefreshSessionsFromServer] Network error, falling back to cache: {ex.Message}");
                // A failed fetch keeps whatever is already on screen and loads the disk cache only
                // when the list was empty.
                if (!hadPreviousSessions)
                {
                    LoadCachedSessionsImmediately();
                }
                ShowLoading(false);
            }
            catch (Exception ex)
            {
                // 其他异常同样回退到本地缓存
                System.Diagnostics.Debug.WriteLine($"[RefreshSessionsFromServer] Exception, falling back to cache: {ex.Message}");
                if (!hadPreviousSessions)
                {
                    LoadCachedSessionsImmediately();
                }
                ShowLoading(false);
            }
            }
            finally
            {
                // Released only in this outer finally, so every early return after a stale
                // generation still frees the lock.
                _sessionRefreshLock.Release();
            }
        }

        private async Task RefreshFoldersFromServerAsync()
        {
            try
            {
                var freshFolders = await ChatFolderService.Instance.FetchFoldersFromServerAsync();
                _folders = ChatFolderService.Instance.MergeFolders(null, _sessions);
            }
            catch
            {
                // 网络请求失败，保持当前 folders
            }
        }

        private async void RefreshTimer_Tick(object sender, object e)
        {
            // Ticks after navigation are ignored, and refresh errors never escape the async void
            // handler.
            if (_isNavigatedAway) return;
            try
            {
                await RefreshSessionsFromServer();
            }
            catch
            {
                // Suppress exceptions in timer callback
            }
        }
    }
}
