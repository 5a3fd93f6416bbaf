/*
 * Validates file_id and operation from the JSON arguments, finds the file in the working folder,
 * reads its text and converts it according to operation. Outcomes are reported as JSON strings,
 * and each successful result carries the same output under both content and markdown.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Storage;
namespace EVNOVIO.Services;

/// <summary>全部在用户选定的「工作目录」内操作；错误以结构化 JSON 返回（success=false + error_code + message）。
/// </summary>
internal static partial class OfficialTools
{
    /// <summary>按 file_id 读取工作目录中的文件，并按 operation 转换（extract_markdown/csv_to_markdown/json_pretty/text_to_markdown）。</summary>
    private static async Task<string> TransformFileAsync(JObject args, StorageFolder workingFolder)
    {
        var fileId = Value(args, "file_id");
        var operation = Value(args, "operation");
        // A missing or whitespace-only file_id is rejected, but operation is only checked for
        // being empty, so an operation of " " reaches the switch default.
        if (string.IsNullOrWhiteSpace(fileId))
            return Json(new { success = false, error_code = "INVALID_ARGS", message = "file_id 不能为空" });
        if (operation.Length == 0)
            return Json(new { success = false, error_code = "INVALID_ARGS", message = "operation 不能为空" });

        // This lookup runs outside the try block, so its exceptions are not turned into
        // READ_FAILED; only a null result maps to NOT_FOUND.
        var file = await ResolveFileAsync(workingFolder, fileId);
        if (file is null)
            return Json(new { success = false, error_code = "NOT_FOUND", message = "工作目录中找不到文件：" + fileId });

        try
        {
            // Operation names must match exactly, including case; "JSON_pretty" falls to the
            // default branch.
            switch (operation)
            {
                case "extract_markdown":
                {
                    // Only this branch reads through ReadContentAsync; the others read raw text
                    // with FileIO.ReadTextAsync.
                    var text = await ReadContentAsync(file);
                    return Json(new { success = true, file_id = fileId, operation, content = ToMarkdown(text), markdown = ToMarkdown(text) });
                }
                case "csv_to_markdown":
                {
                    var table = CsvToMarkdown(await FileIO.ReadTextAsync(file));
                    return Json(new { success = true, file_id = fileId, operation, content = table, markdown = table });
                }
                case "json_pretty":
                {
                    var raw = await FileIO.ReadTextAsync(file);
                    // Only parse errors become INVALID_JSON here; a failed read above goes to the
                    // outer catch as READ_FAILED.
                    try
                    {
                        var pretty = JToken.Parse(raw).ToString(Formatting.Indented);
                        return Json(new { success = true, file_id = fileId, operation, content = pretty, markdown = pretty });
                    }
                    catch (JsonException)
                    {
                        return Json(new { success = false, error_code = "INVALID_JSON", message = "文件内容不是有效的 JSON" });
                    }
                }
                case "text_to_markdown":
                {
                    var md = ToMarkdown(await FileIO.ReadTextAsync(file));
                    return Json(new { success = true, file_id = fileId, operation, content = md, markdown = md });
                }
                default:
                    return Json(new { success = false, error_code = "INVALID_ARGS", message = "operation 仅支持 extract_markdown/csv_to_markdown/json_pretty/text_to_markdown" });
            }
        }
        catch (Exception ex)
        {
            // Conversion exceptions also end up here.
            return Json(new { success = false, error_code = "READ_FAILED", message = ex.Message });
        }
    }
}
