using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using EVNOVIO.Services;
using EVNOVIO.Views;
using Xunit;

namespace EVNOVIO.Tests
{
    /// <summary>
    /// The rules ChatPage's jobs rest on: ordinals in replies, which history goes to the model,
    /// research progress kept across a reload, the quoted-message preview and attachment naming,
    /// and how an explanation reports failure.
    /// </summary>
    public class ChatPageRulesTests
    {
        /// <summary>
        /// For a static method, UnsafeAccessor needs a first parameter of the owning type. Its
        /// value is ignored, so the tests pass null.
        /// </summary>
        [UnsafeAccessor(UnsafeAccessorKind.StaticMethod, Name = "SanitizeToolHistory")]
        private static extern List<ChatMessage> SanitizeToolHistory(ChatPage page, List<ChatMessage> messages);

        [UnsafeAccessor(UnsafeAccessorKind.StaticMethod, Name = "GetMessagePreview")]
        private static extern string GetMessagePreview(ChatPage page, string content);

        [UnsafeAccessor(UnsafeAccessorKind.StaticMethod, Name = "GetFileSaveExtension")]
        private static extern string GetFileSaveExtension(ChatPage page, string fileName);

        [UnsafeAccessor(UnsafeAccessorKind.StaticMethod, Name = "GetFileBaseName")]
        private static extern string GetFileBaseName(ChatPage page, string fileName);

        [UnsafeAccessor(UnsafeAccessorKind.StaticMethod, Name = "BuildAttachmentMetaText")]
        private static extern string BuildAttachmentMetaText(ChatPage page, ChatAttachment attachment);

        private static ChatMessage Message(string role, string content, string id = null) =>
            new ChatMessage { Role = role, Content = content, Id = id };

        /// <summary>
        /// Circled and keycap digits become numbers, 🔟 gives 10, and bold wraps them in **. Text
        /// inside inline or fenced code is left alone, and so is everything after an unclosed
        /// backtick.
        /// </summary>
        [Theory]
        [InlineData("① 打开\n❷ 保存", true, "**1** 打开\n**2** 保存")]
        [InlineData("③ 与 4\uFE0F\u20E3 与 \uD83D\uDD1F", false, "3 与 4 与 10")]
        [InlineData("`①` 外 ⑤", true, "`①` 外 **5**")]
        [InlineData("```\n①\n```\n②", true, "```\n①\n```\n**2**")]
        [InlineData("`未闭合 ①", true, "`未闭合 ①")]
        public void OrdinalEmojisBecomeNumbersOutsideCode(string content, bool bold, string expected)
        {
            Assert.Equal(expected, ChatPage.NormalizeAiOrdinalEmojis(content, bold));
        }

        [Fact]
        public void ToolHistoryKeepsOnlyCallsWithAllTheirResults()
        {
            // complete has its one result, but incomplete has two calls and only one result.
            // incomplete and result "b" are dropped, as are the orphan result and the null.
            var complete = new ChatMessage { Role = "assistant", ToolCalls = new List<ChatToolCall> { new ChatToolCall() } };
            var incomplete = new ChatMessage { Role = "assistant", ToolCalls = new List<ChatToolCall> { new ChatToolCall(), new ChatToolCall() } };
            var messages = new List<ChatMessage>
            {
                new ChatMessage { Role = "tool", ToolCallId = "orphan" },
                Message("user", "问"),
                complete,
                new ChatMessage { Role = "tool", ToolCallId = "a" },
                incomplete,
                new ChatMessage { Role = "tool", ToolCallId = "b" },
                null,
                Message("assistant", "答")
            };

            var sent = SanitizeToolHistory(null, messages);

            // The kept assistant call and its tool result have no content, hence the two nulls.
            Assert.Equal(new[] { "问", null, null, "答" }, sent.ConvertAll(m => m.Content));
            Assert.Same(complete, sent[1]);
            Assert.Equal("a", sent[2].ToolCallId);
        }

        [Fact]
        public void ReloadedMessagesKeepLocalResearchProgress()
        {
            var progress = new ResearchProgressRecord { Summary = "本地" };
            var serverProgress = new ResearchProgressRecord { Summary = "服务器" };
            var local = new List<ChatMessage>
            {
                new ChatMessage { Role = "user", Content = "研究", ResearchProgress = progress },
                new ChatMessage { Role = "assistant", Content = "旧", Id = "r1", ResearchProgress = progress },
                new ChatMessage { Role = "user", Content = "再问", ResearchProgress = progress }
            };
            var server = new List<ChatMessage>
            {
                Message("user", "研究"),
                Message("assistant", "新", "r1"),
                new ChatMessage { Role = "user", Content = "再问", ResearchProgress = serverProgress },
                Message("user", "研究")
            };

            // The server list decides count and order. Local progress fills in by content and
            // role, or by id ("旧" vs "新", both r1). A server's own progress wins, and the extra
            // "研究" gets none.
            var merged = ChatPage.MergeMessageProgress(local, server);

            Assert.Equal(4, merged.Count);
            Assert.Same(progress, merged[0].ResearchProgress);
            Assert.Same(progress, merged[1].ResearchProgress);
            Assert.Same(serverProgress, merged[2].ResearchProgress);
            Assert.Null(merged[3].ResearchProgress);
        }

        [Fact]
        public void QuotePreviewIsOneLineOfAtMost180Characters()
        {
            // Runs of spaces, newlines and tabs become one space, with the ends trimmed.
            Assert.Equal("第一行 第二行", GetMessagePreview(null, "  第一行\n\n\t第二行 "));
            // 200 characters are cut to 180, and "..." is added.
            Assert.Equal(new string('字', 180) + "...", GetMessagePreview(null, new string('字', 200)));
            Assert.Equal(string.Empty, GetMessagePreview(null, null));
        }

        [Theory]
        [InlineData("报告.PDF", ".pdf", "报告")]
        [InlineData("a.tar.gz", ".gz", "a.tar")]
        [InlineData("x.json~", ".bin", "x")]
        [InlineData(".env", ".env", ".env")]
        [InlineData("README", ".bin", "README")]
        public void SavedFilesGetAShortExtensionAndTheirBaseName(string fileName, string extension, string baseName)
        {
            Assert.Equal(extension, GetFileSaveExtension(null, fileName));
            Assert.Equal(baseName, GetFileBaseName(null, fileName));
        }

        [Fact]
        public void AttachmentCardsShowLocalMarkAndBinarySize()
        {
            // Sizes use 1024 steps: 1536 B is 1.5 KB and 2 × 1048576 B is 2 MB, with no ".0". A
            // file path adds the （本机） mark.
            Assert.Equal("（本机） 1.5 KB", BuildAttachmentMetaText(null, new ChatAttachment { FilePath = "docs/a.txt", Size = 1536 }));
            Assert.Equal("2 MB", BuildAttachmentMetaText(null, new ChatAttachment { Size = 2 * 1048576 }));
            Assert.Equal("512 B", BuildAttachmentMetaText(null, new ChatAttachment { Size = 512 }));
            Assert.Equal(string.Empty, BuildAttachmentMetaText(null, new ChatAttachment()));
        }

        [Fact]
        public async Task ExplainingASelectionReportsAFailureInMessageWhichThePageShows()
        {
            // A selection of only whitespace counts as empty. The failure comes back in the result
            // rather than as an exception.
            var result = await ChatService.Instance.GetSelectionExplanationAsync("  ", "上下文", "session");

            Assert.False(result.Success);
            Assert.Equal("没有可询问的选区内容。", result.Message);
        }
    }
}
