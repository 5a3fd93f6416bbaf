/*
 * Lists the signed-in account's library files in pages of 50 with search, and lets the user
 * upload, open, save, delete or attach a file to a new chat. Navigating to the page creates
 * Lifetime and snapshots the account. Navigating away cancels Lifetime. Every async path rechecks
 * Active after each await, so results that arrive after the page closed or the account changed
 * never touch the UI. Generation lets only the newest load write the list, and Busy lets one
 * upload or menu action run at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using EVNOVIO.Models;
using EVNOVIO.Services;
using Newtonsoft.Json.Linq;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;

namespace EVNOVIO.Views
{
    public sealed partial class FileLibraryPage : Page
    {
        /// <summary>
        /// Created in OnNavigatedTo and cancelled, disposed and nulled in OnNavigatedFrom; its
        /// token goes to every request, so leaving the page cancels them.
        /// </summary>
        private CancellationTokenSource? Lifetime;
        /// <summary>
        /// Account seen at navigation; if FileLibraryService.AccountContext later differs, Active
        /// turns false and the page stops updating.
        /// </summary>
        private string? Account;
        /// <summary>
        /// Offset for the next page, taken from the server's nextOffset; null means no further page
        /// and hides More.
        /// </summary>
        private int? Offset;
        /// <summary>
        /// Bumped by each load and by leaving; a load writes results only while its captured value
        /// still matches, so a slower older response is dropped.
        /// </summary>
        private int Generation;
        /// <summary>
        /// Guards UploadAsync and menu actions only; LoadAsync does not check it.
        /// </summary>
        private bool Busy;

        private bool Active => Lifetime != null && !Lifetime.IsCancellationRequested
            && Account == FileLibraryService.AccountContext;

        public FileLibraryPage()
        {
            InitializeComponent();
            DiagnosticLog.Write("files", "page_constructed");
            // LoadAsync and UploadAsync catch their own failures, so these async lambdas do not
            // let exceptions escape.
            UploadButton.Click += async (s, e) => await UploadAsync();
            RefreshButton.Click += async (s, e) => await LoadAsync();
            Search.QuerySubmitted += async (s, e) => await LoadAsync();
            // Passing true keeps existing rows and requests from the stored Offset.
            More.Click += async (s, e) => await LoadAsync(true);
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Must exist before LoadAsync, which returns at once while Lifetime is null.
            Lifetime = new CancellationTokenSource();
            Account = FileLibraryService.AccountContext;
            DiagnosticLog.Write("files", "page_opened");
            await LoadAsync();
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            Lifetime?.Cancel();
            Lifetime?.Dispose();
            Lifetime = null;
            // If the page is reopened before an old request returns, Active is true again, but the
            // old load's generation no longer matches.
            Generation++;
            // Hidden here because the finally blocks skip it once Active is false.
            Progress.Visibility = Visibility.Collapsed;
            DiagnosticLog.Write("files", "page_closed");
            base.OnNavigatedFrom(e);
        }

        private async Task LoadAsync(bool append = false)
        {
            if (!Active)
                return;
            int generation = ++Generation;
            DiagnosticLog.Write("files", append ? "load_more_started" : "load_started");
            Progress.Visibility = Visibility.Visible;
            Status.Text = "正在加载…";
            // A fresh load clears rows and paging; an append keeps both.
            if (!append)
            {
                Files.Items.Clear();
                Offset = null;
                More.Visibility = Visibility.Collapsed;
            }
            try
            {
                string query = Search.Text ?? "";
                // Fresh loads always send offset 0; an append with Offset 50 sends
                // limit=50&offset=50. The query is URL-escaped.
                var result = await FileLibraryService.RequestAsync(HttpMethod.Get,
                    "?limit=50&offset=" + (append ? Offset ?? 0 : 0) +
                    "&query=" + Uri.EscapeDataString(query), Lifetime!.Token);
                if (!Active || generation != Generation)
                    return;
                // A missing or non-array files value counts as empty; a non-object entry makes the
                // cast throw, which the general catch reports.
                foreach (JToken token in result["files"] as JArray ?? new JArray())
                    Files.Items.Add(BuildRow((JObject)token));
                DiagnosticLog.Write("files", "load_completed", Files.Items.Count);
                // Only an integer nextOffset continues paging; null, missing or a string ends it.
                Offset = result["nextOffset"]?.Type == JTokenType.Integer
                    ? result.Value<int?>("nextOffset") : null;
                More.Visibility = Offset.HasValue ? Visibility.Visible : Visibility.Collapsed;
                var storage = result["storage"];
                // A missing storage object shows both figures as 0.0 KB.
                Quota.Text = $"已用 {Size(storage?.Value<long>("usedBytes") ?? 0)} / {Size(storage?.Value<long>("limitBytes") ?? 0)}";
                Status.Text = Files.Items.Count == 0 ? "没有匹配的文件，可上传文件或更换搜索词。" : "";
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                // Cancellation is ignored; other failures are logged and shown only if this load
                // is still current.
                if (Active && generation == Generation)
                {
                    DiagnosticLog.Write("files", exception.GetType().Name, status: exception.HResult);
                    Status.Text = "文件加载失败，请检查网络和登录状态后重试。";
                }
            }
            finally
            {
                // A superseded load must not hide the spinner of the newer load.
                if (Active && generation == Generation)
                    Progress.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Three columns: 40 px icon, star-width name and details, auto-width action button; the
        /// same menu is reachable from the button and by right-tapping the row.
        /// </summary>
        private FrameworkElement BuildRow(JObject file)
        {
            string name = file.Value<string>("fileName") ?? string.Empty;
            var row = new Grid { Padding = new Thickness(8, 12, 8, 12), HorizontalAlignment = HorizontalAlignment.Stretch };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            row.Children.Add(BuildFileIcon(name));

            var textPanel = new StackPanel { Margin = new Thickness(4, 0, 12, 0) };
            textPanel.Children.Add(new TextBlock { Text = name, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 15 });
            // Details line: formatted size, then createdAt exactly as the server sent it.
            textPanel.Children.Add(new TextBlock
            {
                Text = $"{Size(ReadFileSize(file))} · {file.Value<string>("createdAt")}",
                TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 12,
                Opacity = .65, Margin = new Thickness(0, 4, 0, 0)
            });
            Grid.SetColumn(textPanel, 1);
            row.Children.Add(textPanel);

            // Its flyout is built once when the row is built.
            var MoreButton = new Button
            {
                Content = "\xE10C", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12,
                Width = 28, Height = 28, Padding = new Thickness(0),
                Margin = new Thickness(8, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Background = new SolidColorBrush(Windows.UI.Colors.Transparent), BorderThickness = new Thickness(0),
                Flyout = CreateFileMenu(file)
            };
            AutomationProperties.SetName(MoreButton, "文件操作：" + file.Value<string>("fileName"));
            Grid.SetColumn(MoreButton, 2);
            row.Children.Add(MoreButton);

            // Each right-tap builds a fresh menu at the pointer; any failure is ignored and the
            // event stays unhandled.
            row.RightTapped += (s, e) =>
            {
                try
                {
                    var flyout = CreateFileMenu(file);
                    flyout.ShowAt(row, e.GetPosition(row));
                    e.Handled = true;
                }
                catch { }
            };
            return row;
        }

        /// <summary>
        /// If building the icon URI or bitmap throws, an empty 32x32 image still fills the column.
        /// </summary>
        private static FrameworkElement BuildFileIcon(string fileName)
        {
            var image = new Image { Width = 32, Height = 32, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Top };
            try { image.Source = new BitmapImage(Helpers.FileIconHelper.GetIconUri(fileName)); }
            catch { }
            return image;
        }

        /// <summary>
        /// Accepts an integer, a float (truncated) or a numeric string: "2048.7" gives 2048. Null,
        /// missing or unparsable values give 0.
        /// </summary>
        private static long ReadFileSize(JObject file)
        {
            var token = file?["size"];
            if (token == null || token.Type == JTokenType.Null)
                return 0;
            try
            {
                if (token.Type == JTokenType.Integer)
                    return token.Value<long>();
                if (token.Type == JTokenType.Float)
                    return (long)token.Value<double>();
                if (double.TryParse(token.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                    return (long)parsed;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// The chat entry navigates straight to ChatPage with the file as an attachment; it returns
        /// a completed task only to fit AddAction.
        /// </summary>
        private MenuFlyout CreateFileMenu(JObject file)
        {
            var menu = new MenuFlyout();
            AddAction(menu, "用于新对话", async () =>
            {
                Frame.Navigate(typeof(ChatPage), FileLibraryService.AsAttachment(file));
                await Task.CompletedTask;
            });
            AddAction(menu, "打开 / 预览", () => DownloadAsync(file, true));
            AddAction(menu, "另存为…", () => DownloadAsync(file, false));
            AddAction(menu, "删除", () => DeleteAsync(file));
            return menu;
        }

        /// <summary>
        /// Every action runs behind the Busy gate, and errors are caught here. DownloadAsync and
        /// DeleteAsync therefore throw freely. Only the exception type and HResult are logged, and
        /// the status shows a fixed message.
        /// </summary>
        private void AddAction(MenuFlyout menu, string label, Func<Task> action)
        {
            var item = new MenuFlyoutItem { Text = label };
            item.Click += async (s, e) =>
            {
                if (Busy || !Active)
                    return;
                // Set before awaiting and cleared in finally, even on failure.
                Busy = true;
                try { await action(); }
                catch (OperationCanceledException) { }
                catch (Exception exception)
                {
                    if (Active)
                    {
                        DiagnosticLog.Write("files", exception.GetType().Name, status: exception.HResult);
                        Status.Text = "操作未完成，请检查网络和登录状态后重试。";
                    }
                }
                finally { Busy = false; }
            };
            menu.Items.Add(item);
        }

        /// <summary>
        /// Pick, upload through ChatService, then reload the list; Busy stays set through the
        /// reload.
        /// </summary>
        private async Task UploadAsync()
        {
            if (Busy || !Active)
                return;
            Busy = true;
            try
            {
                var picker = new FileOpenPicker();
                // "*" allows any file type.
                picker.FileTypeFilter.Add("*");
                var file = await picker.PickSingleFileAsync();
                if (file == null || !Active)
                    return;
                Progress.Visibility = Visibility.Visible;
                Status.Text = "上传中…";
                var result = await ChatService.Instance.UploadFileAsync(file, Lifetime!.Token);
                if (!Active)
                    return;
                // Turns an unsuccessful result into an exception so the shared catch logs it and
                // sets the status.
                if (!result.Success)
                    throw new InvalidOperationException(result.ErrorMessage ?? "上传失败");
                await LoadAsync();
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                if (Active)
                {
                    DiagnosticLog.Write("files", exception.GetType().Name, status: exception.HResult);
                    Status.Text = "上传未完成，请检查网络、文件大小和登录状态后重试。";
                }
            }
            finally
            {
                // Cleared even after failure or cancellation; the nested LoadAsync has already
                // handled its own spinner.
                Busy = false;
                if (Active)
                    Progress.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Only the primary button proceeds. The file is deleted by its escaped FileId, then the
        /// list reloads. Request errors propagate to AddAction.
        /// </summary>
        private async Task DeleteAsync(JObject file)
        {
            var confirm = new ContentDialog { Title = "删除文件？", Content = $"删除“{file.Value<string>("fileName")}”后，历史对话中的这个附件也将无法下载。", PrimaryButtonText = "删除", SecondaryButtonText = "取消" };
            if (await confirm.ShowAsync() != ContentDialogResult.Primary || !Active)
                return;
            var attachment = FileLibraryService.AsAttachment(file);
            await FileLibraryService.RequestAsync(HttpMethod.Delete,
                "/" + Uri.EscapeDataString(attachment.FileId), Lifetime!.Token);
            await LoadAsync();
        }

        /// <summary>
        /// Opening is limited to the extensions listed below; other types throw before any
        /// download. Saving accepts any type.
        /// </summary>
        private async Task DownloadAsync(JObject file, bool open)
        {
            var attachment = FileLibraryService.AsAttachment(file);
            // Lowercased so ".PDF" matches ".pdf".
            string extension = Path.GetExtension(attachment.FileName ?? "").ToLowerInvariant();
            var safe = new HashSet<string>
            {
                ".png", ".jpg", ".jpeg", ".gif", ".webp", ".pdf", ".txt", ".csv", ".docx", ".xlsx", ".pptx"
            };
            if (open && !safe.Contains(extension))
                throw new InvalidOperationException("该格式不自动打开，请选择另存为后自行检查。");
            Status.Text = "下载中…";
            // The trailing slash is trimmed so it is not doubled when FilePath starts with one.
            var cachedFile = await ChatService.Instance.DownloadFileToCacheAsync(
                ServerConfig.GetServerUrl().TrimEnd('/') + attachment.FilePath,
                attachment.FileName, cancellationToken: Lifetime!.Token);
            if (!Active)
                return;
            if (open)
            {
                await Launcher.LaunchFileAsync(cachedFile);
                Status.Text = "已交给系统打开";
            }
            else
            {
                var picker = new FileSavePicker();
                picker.SuggestedFileName = Path.GetFileNameWithoutExtension(attachment.FileName);
                // The only type choice is the file's own extension, or ".bin" when it has none.
                picker.FileTypeChoices.Add("文件", new List<string> { string.IsNullOrEmpty(extension) ? ".bin" : extension });
                var target = await picker.PickSaveFileAsync();
                if (target == null || !Active)
                    return;
                // Replaces the chosen target if it already exists.
                await cachedFile.CopyAndReplaceAsync(target);
                Status.Text = "已保存";
            }
        }

        /// <summary>
        /// Sizes below 1 MiB show as KB, otherwise MB, with one decimal: 1536 gives "1.5 KB" and
        /// 3145728 gives "3.0 MB". The current culture sets the decimal separator.
        /// </summary>
        private static string Size(long bytes) => bytes < 1024 * 1024
            ? (bytes / 1024.0).ToString("0.0") + " KB" : (bytes / 1048576.0).ToString("0.0") + " MB";
    }
}
