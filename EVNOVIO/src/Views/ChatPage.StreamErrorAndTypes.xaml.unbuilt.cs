// Kept out of the build (EVNOVIO.csproj): members of ChatPage.StreamErrorAndTypes.xaml.cs moved here unchanged, because another
// member does their job or their body was written for classes this program lacks. The README
// lists each.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net.Http;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Graphics.Imaging;
using Windows.UI.Xaml.Media.Imaging;
using EVNOVIO.Services;
using System.Linq;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Media;
using Windows.UI;
using Windows.System;
using Windows.ApplicationModel.DataTransfer;
using Windows.Media.Ocr;
using Windows.Globalization;
using Windows.Graphics;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage.Streams;

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : Page
    {
        private void UpdatingStatusToggle_Click(object sender, RoutedEventArgs args)
        {
            _thinkingStatusExpanded = !_thinkingStatusExpanded;
            // MaxLines 0 means no line limit; collapsed text is cut to two lines.
            _thinkingStatusText.MaxLines = _thinkingStatusExpanded ? 0 : 2;
            _thinkingStatusToggle.Content = _thinkingStatusExpanded ? "收起" : "展开";
        }

        private sealed class GeneratedFileContext
        {
            public string Url { get; set; }
            public string FileName { get; set; }
        }
    }
}
