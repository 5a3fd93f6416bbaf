using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using EVNOVIO.Services;
using Xunit;

namespace EVNOVIO.Tests
{
    /// <summary>
    /// The custom API path's stream rules (ToolCallEngine) and the CSV table transform_file shows.
    /// </summary>
    public class ToolStreamParsingTests
    {
        /// <summary>
        /// Unwrapping TargetInvocationException lets tests check the private method's own exception
        /// and message.
        /// </summary>
        private static object Call(Type type, string name, params object[] args)
        {
            try
            {
                return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        [Fact]
        public void StreamChunksBuildContentReasoningAndToolCallsAcrossFragments()
        {
            // The accumulator type is private and nested. The dictionary is therefore built by
            // reflection, keyed by the tool call's index.
            var accumulatorType = typeof(ToolCallEngine).GetNestedType("ToolCallAccumulator", BindingFlags.NonPublic);
            var tools = (IDictionary)Activator.CreateInstance(typeof(SortedDictionary<,>).MakeGenericType(typeof(int), accumulatorType));
            var content = new StringBuilder();
            var reasoning = new StringBuilder();
            var deltas = new List<string>();
            Action<string, string> onDelta = (text, kind) => deltas.Add(kind + ":" + text);
            // One delegate serves both callbacks; its "kind" argument tells reasoning from
            // content.
            void Chunk(string data) => Call(typeof(ToolCallEngine), "ParseChunk", data, content, reasoning, tools, onDelta, onDelta);

            Chunk("{\"choices\":[{\"delta\":{\"reasoning_content\":\"想\"}}]}");
            Chunk("{\"choices\":[{\"delta\":{\"content\":\"你好\",\"tool_calls\":[{\"index\":0,\"id\":\"call_1\",\"function\":{\"name\":\"read_file\",\"arguments\":\"{\\\"file_id\\\":\"}}]}}]}");
            // This fragment carries only index 0 and more argument text. It is appended to the
            // call opened in the previous chunk, which keeps its id and name.
            Chunk("{\"choices\":[{\"delta\":{\"tool_calls\":[{\"index\":0,\"function\":{\"arguments\":\"\\\"a.txt\\\"}\"}}]}}]}");
            // A line that is not JSON is ignored without throwing.
            Chunk("data that is not JSON");

            Assert.Equal("你好", content.ToString());
            Assert.Equal("想", reasoning.ToString());
            Assert.Equal(new[] { "reasoning:想", "content:你好" }, deltas);
            var call = tools[0];
            Assert.Equal("read_file", accumulatorType.GetField("Name").GetValue(call));
            Assert.Equal("{\"file_id\":\"a.txt\"}", accumulatorType.GetField("Arguments").GetValue(call).ToString());

            // An "error" object in a chunk throws with the API's own message.
            var error = Assert.ThrowsAny<Exception>(() => Chunk("{\"error\":{\"message\":\"额度不足\"}}"));
            Assert.Equal("额度不足", error.Message);
        }

        [Fact]
        public void ToolArgumentsAndApiErrorsAreNormalised()
        {
            // A JSON string holding JSON is unwrapped and compacted. Blank input becomes "{}", and
            // text that is not JSON passes through unchanged.
            Assert.Equal("{\"a\":1}", Call(typeof(ToolCallEngine), "NormalizeToolArguments", "\"{\\\"a\\\": 1}\""));
            Assert.Equal("{}", Call(typeof(ToolCallEngine), "NormalizeToolArguments", "  "));
            Assert.Equal("not json", Call(typeof(ToolCallEngine), "NormalizeToolArguments", "not json"));

            Assert.Equal("模型不存在", Call(typeof(ToolCallEngine), "ExtractApiErrorMessage", "{\"error\":{\"message\":\"模型不存在\"}}"));
            // A body without an error object is returned as it stands.
            Assert.Equal("Bad Gateway", Call(typeof(ToolCallEngine), "ExtractApiErrorMessage", "Bad Gateway"));
        }

        [Fact]
        public void ApprovingOneScriptDoesNotApproveAnother()
        {
            // The script text is part of the key, so approval is per script.
            string Key(string script) => (string)Call(typeof(ToolCallEngine), "BuildPermissionKey", "sandbox_exec", new Newtonsoft.Json.Linq.JObject { ["script"] = script });
            Assert.Equal(Key("dir"), Key("dir"));
            Assert.NotEqual(Key("dir"), Key("Get-Date"));
        }

        [Fact]
        public void CsvBecomesAMarkdownTableWithQuotedCellsAndPaddedRows()
        {
            // CRLF and LF both end rows. Quoted commas stay in the cell, and doubled quotes become
            // one. Short rows are padded with empty cells, and "|" is escaped.
            var table = (string)Call(typeof(OfficialTools), "CsvToMarkdown", "名称,说明\r\n\"苹果, 红\",\"说 \"\"甜\"\"\"\n香蕉\nA|B,x");

            Assert.Equal("| 名称 | 说明 |\n| --- | --- |\n| 苹果, 红 | 说 \"甜\" |\n| 香蕉 |  |\n| A\\|B | x |",
                table.Replace("\r\n", "\n"));
        }
    }
}
