using EVNOVIO.Helpers;
using Xunit;

namespace EVNOVIO.Tests
{
    public class MarkdownHelperTests
    {
        [Fact]
        public void CodeSpansCoverInlineCodeAndFencedBlocks()
        {
            var text = "a `b` c\n```js\nx `y`\n```\nz";
            var spans = MarkdownHelper.FindCodeSpans(text);

            Assert.True(MarkdownHelper.IsInsideCodeSpan(spans, text.IndexOf('b')));
            Assert.False(MarkdownHelper.IsInsideCodeSpan(spans, text.IndexOf('c')));
            Assert.True(MarkdownHelper.IsInsideCodeSpan(spans, text.IndexOf('y')));
            Assert.False(MarkdownHelper.IsInsideCodeSpan(spans, text.IndexOf('z')));
        }

        [Fact]
        public void UnclosedBacktickRunReachesTheEnd()
        {
            var text = "a ``b` c";
            var spans = MarkdownHelper.FindCodeSpans(text);

            Assert.Single(spans);
            Assert.Equal(2, spans[0].Key);
            Assert.Equal(text.Length - 2, spans[0].Value);
        }

        [Fact]
        public void FenceNeedsThreeMarksLittleIndentAndNoBacktickInfo()
        {
            Assert.True(MarkdownHelper.TryGetMarkdownFence("   ~~~~ py", 0, out var mark, out var length));
            Assert.Equal('~', mark);
            Assert.Equal(4, length);
            Assert.False(MarkdownHelper.TryGetMarkdownFence("    ```", 0, out _, out _));
            Assert.False(MarkdownHelper.TryGetMarkdownFence("``", 0, out _, out _));
            Assert.False(MarkdownHelper.TryGetMarkdownFence("```a`b", 0, out _, out _));
        }

        [Fact]
        public void FenceClosesOnlyOnALineAtLeastAsLong()
        {
            var text = "````\ncode\n```\n`````  \nafter";
            Assert.Equal(text.IndexOf("after"), MarkdownHelper.FindMarkdownFenceEnd(text, 0, '`', 4));

            var unclosed = "```\ncode\n``";
            Assert.Equal(unclosed.Length, MarkdownHelper.FindMarkdownFenceEnd(unclosed, 0, '`', 3));
        }

        [Fact]
        public void TableCellsSplitAtPipesOutsideMathButNotAtAmounts()
        {
            var cells = typeof(MarkdownHelper).GetMethod("GetTableCells", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            Assert.Equal(new[] { "苹果", "$5", "$6" }, cells.Invoke(null, new object[] { "| 苹果 | $5 | $6 |" }));
            Assert.Equal(new[] { "$a|b$", "c" }, cells.Invoke(null, new object[] { "| $a|b$ | c |" }));
        }
    }
}
