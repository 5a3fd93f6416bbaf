// Kept out of the build (EVNOVIO.csproj): members of ChatPage.AiMessageContent.xaml.cs moved here unchanged, because another
// member does their job or their body was written for classes this program lacks. The README
// lists each.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EVNOVIO.Services;
using EVNOVIO.Controls;
using EVNOVIO.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Storage.Pickers;
using System.IO;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Automation;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : Page
    {
        private async void GeneratedFileDownloadButton_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            var ctx = btn?.Tag as GeneratedFileContext;
            if (ctx == null || string.IsNullOrEmpty(ctx.Url)) return;
            var ownerSession = _sessionId;
            var ownerAccount = FileLibraryService.AccountContext;

            // Bytes are downloaded before the picker is shown, so a failed download never prompts
            // for a save location.
            var result = await ImageSender.DownloadGeneratedImageBytes(ctx.Url);
            if (!result.Success)
            {
                // Failures are shown only while the page, session and account still match the ones
                // at click time.
                if (_isNavigatedAway || _sessionId != ownerSession || ownerAccount != FileLibraryService.AccountContext) return;
                await FileLibraryService.ShowDownloadPermissionDeniedDialog(result.Error);
                return;
            }

            // Pick save location before side effects that only matter after a local write succeeds.
            var picker = new FileSavePicker();
            picker.SuggestedFileName = GetFileBaseName(ctx.FileName);
            picker.FileTypeChoices.Add("保存文件", new System.Collections.Generic.List<string> { GetFileSaveExtension(ctx.FileName) });
            InitializePickerWithWindow(picker);
            var file = await picker.PickSaveFileAsync();
            if (file == null) return;

            try
            {
                await FileIO.WriteBytesAsync(file, result.Data);
                // The file is already written at this point; only the library record and the
                // notice are skipped if the context changed during the write.
                if (_isNavigatedAway || _sessionId != ownerSession || ownerAccount != FileLibraryService.AccountContext) return;
                // Record in file library
                FileLibraryService.RecordGeneratedFile(file.Name, file.Path, result.Data.Length, ctx.Url,
                    ctx.FileName, sessionId: ownerSession, accountId: ownerAccount);
                ShowInfoBar("文件已下载", "保存文件: " + file.Name, InfoBarSeverity.Success, 3000);
            }
            catch (Exception ex)
            {
                if (_isNavigatedAway || _sessionId != ownerSession || ownerAccount != FileLibraryService.AccountContext) return;
                ShowInfoBar("下载失败", "写入文件失败: " + ex.Message, InfoBarSeverity.Error, 4000);
            }
        }
    }
}
