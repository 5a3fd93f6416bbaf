using System.Collections.Generic;
using EVNOVIO.Services;
using Xunit;

namespace EVNOVIO.Tests
{
    public class ServicesTests
    {
        [Fact]
        public void WorkingDirectoryPathsStayInsideTheFolder()
        {
            // "." segments drop out, and backslashes and forward slashes both split.
            Assert.Equal(new[] { "case", "notes.txt" }, LocalComputerService.SafeRelativeSegments(@"case\.\/notes.txt"));
            // The leading dot is stripped and <, > and | are removed from inside a segment.
            Assert.Equal(new[] { "hidden", "a b" }, LocalComputerService.SafeRelativeSegments(".hidden/a<>| b"));
            // Null means refused: a rooted path, a drive path, a path climbing above the folder,
            // or one with nothing left after cleanup.
            Assert.Null(LocalComputerService.SafeRelativeSegments("/etc/passwd"));
            Assert.Null(LocalComputerService.SafeRelativeSegments("C:/Windows"));
            Assert.Null(LocalComputerService.SafeRelativeSegments("a/../../b"));
            Assert.Null(LocalComputerService.SafeRelativeSegments("./"));
        }

        [Fact]
        public void SettingIntentsReadOnAndOffAsWords()
        {
            // ExtractOnOff is private static, so it is reached by reflection. It yields null when
            // the text holds neither an on word nor an off word.
            var onOff = typeof(SettingsToolService).GetMethod("ExtractOnOff", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            Assert.Equal(true, onOff.Invoke(null, new object[] { "turn notifications on" }));
            Assert.Equal(false, onOff.Invoke(null, new object[] { "no notifications" }));
            // 关闭 reads as off and 打开 as on, while a status question with neither stays null.
            Assert.Equal(false, onOff.Invoke(null, new object[] { "关闭开机自启" }));
            Assert.Null(onOff.Invoke(null, new object[] { "开机自启状态" }));
            Assert.Equal(true, onOff.Invoke(null, new object[] { "打开开机自启" }));
        }

        [Fact]
        public void CachedResearchProgressReturnsOnlyToTheSameUserMessage()
        {
            // Both cached messages carry progress. Only the one whose id and content still match
            // the incoming message gets it back.
            var progress = new ResearchProgressRecord { Summary = "found", Steps = new ResearchProgressStep[0] };
            var cached = new List<ChatMessage>
            {
                new ChatMessage { Id = "1", Role = "user", Content = "q1", ResearchProgress = progress },
                new ChatMessage { Id = "2", Role = "user", Content = "q2", ResearchProgress = progress }
            };
            var incoming = new List<ChatMessage>
            {
                new ChatMessage { Id = "1", Role = "user", Content = "q1" },
                new ChatMessage { Id = "2", Role = "user", Content = "q2 edited" }
            };

            ResearchHistoryPolicy.MergeHistory(incoming, cached);

            Assert.Equal("found", incoming[0].ResearchProgress.Summary);
            Assert.Null(incoming[1].ResearchProgress);
        }
    }
}
