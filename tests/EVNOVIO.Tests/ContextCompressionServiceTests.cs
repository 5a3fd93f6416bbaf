using System.Collections.Generic;
using System.Linq;
using EVNOVIO.Services;
using Xunit;

namespace EVNOVIO.Tests
{
    public class ContextCompressionServiceTests
    {
        private static List<ChatMessage> Messages(int count, int contentLength = 1) =>
            Enumerable.Range(0, count).Select(_ => new ChatMessage { Role = "user", Content = new string('x', contentLength) }).ToList();

        [Fact]
        public void EstimateCountsStructureContentToolCallsAndAttachmentNames()
        {
            var message = new ChatMessage
            {
                Content = new string('x', 100),
                ToolCalls = new List<ChatToolCall> { new ChatToolCall { Name = "read", Arguments = "{\"a\":1}" } },
                Attachments = new List<ChatAttachment> { new ChatAttachment { FileName = "a.txt", OriginalName = "b.txt" } }
            };

            Assert.Equal((20 + 100 + 4 + 7 + 5 + 5) / 2, ContextCompressionService.EstimateTokens(new[] { message }));
        }

        [Fact]
        public void OlderMessagesBeyondTheKeptOnesMustBeEnoughUnlessASummaryExists()
        {
            Assert.False(ContextCompressionService.CanCompress(Messages(ContextCompressionService.KeepRecentMessages + ContextCompressionService.MinimumMessagesToCompress - 1)));
            Assert.True(ContextCompressionService.CanCompress(Messages(ContextCompressionService.KeepRecentMessages + ContextCompressionService.MinimumMessagesToCompress)));

            var withSummary = Messages(ContextCompressionService.KeepRecentMessages + 2);
            withSummary[0].IsContextSummary = true;
            Assert.Equal(0, ContextCompressionService.FindSummaryIndex(withSummary));
            Assert.True(ContextCompressionService.CanCompress(withSummary));
        }

        [Fact]
        public void AutoCompressStartsAtTheTokenThreshold()
        {
            // 18 messages: 18 * (20 + n) characters at 2 characters a token.
            int perMessage = ContextCompressionService.AutoCompressThresholdTokens * 2 / 18 - 20 + 1;
            Assert.True(ContextCompressionService.ShouldAutoCompress(Messages(18, perMessage)));
            Assert.False(ContextCompressionService.ShouldAutoCompress(Messages(18, perMessage - 2)));
        }
    }
}
