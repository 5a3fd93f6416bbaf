/*
 * Routes tool calls by name to handlers that work on files in a working folder, and implements the
 * edit tool, which applies literal find-and-replace pairs to a file. ExecuteAsync turns
 * cancellation and any thrown exception into JSON error strings, so failures reach the caller as
 * results rather than exceptions. EditFileAsync checks every argument before it resolves or
 * touches the file. It then checks the file size and picks an editor by extension.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Windows.Storage;

namespace EVNOVIO.Services
{
    internal static partial class OfficialTools
    {
        public static async Task<string> ExecuteAsync(string name, JObject args, StorageFolder workingFolder, CancellationToken cancellationToken)
        {
            try
            {
                // Checks cancellation before any dispatch; the OperationCanceledException catch
                // below reports it as user_cancelled instead of TOOL_FAILED.
                cancellationToken.ThrowIfCancellationRequested();
                // Only this name is matched case-insensitively; the switch below compares exactly,
                // so "Read_File" falls through to UNKNOWN_TOOL.
                if (string.Equals(name, "evnovio_setting", StringComparison.OrdinalIgnoreCase)) return await SettingsToolService.ExecuteAsync(args, cancellationToken);
                switch (name)
                {
                    case "read_file": return await ReadFileAsync(workingFolder, args);
                    case "transform_file": return await TransformFileAsync(args, workingFolder);
                    case "edit_file": return await EditFileAsync(args, workingFolder);
                    case "create_artifact": return await CreateArtifactAsync(args, workingFolder, cancellationToken);
                    case "sandbox_exec": return await RunScriptAsync(workingFolder, args, cancellationToken);
                    case "list_files": return await ListFolderAsync(args, workingFolder);
                    case "write_file": return await WriteTextFileAsync(args, workingFolder, cancellationToken);
                    case "copy_file": return await CopyFileAsync(args, workingFolder);
                    case "move_file": return await MoveFileAsync(args, workingFolder);
                    case "delete_file": return await DeleteFileAsync(args, workingFolder, cancellationToken);
                    case "insert_image": return await InsertImageAsync(args, workingFolder);
                    case "update_sheet": return await UpdateSheetAsync(args, workingFolder);
                    default: return Json(new { success = false, error_code = "UNKNOWN_TOOL" });
                }
            }
            catch (OperationCanceledException) { return Json(new { success = false, error_code = "user_cancelled" }); }
            catch (Exception ex) { return Json(new { success = false, error_code = "TOOL_FAILED", message = ex.Message }); }
        }

        private static async Task<string> EditFileAsync(JObject args, StorageFolder workingFolder)
        {
            string fileId = Value(args, "file_id");
            if (string.IsNullOrWhiteSpace(fileId)) return Json(new { success = false, error_code = "INVALID_ARGS", message = "file_id 不能为空" });
            var repsToken = args?["replacements"] as JArray;
            // A "replacements" value that is not a JSON array counts as missing, and more than 32
            // pairs is rejected outright.
            if (repsToken == null || repsToken.Count == 0 || repsToken.Count > 32) return Json(new { success = false, error_code = "INVALID_ARGS", message = "replacements 需为 1-32 组 {old_text,new_text}" });
            var items = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string,string>>();
            foreach (var item in repsToken)
            {
                var obj = item as JObject;
                if (obj == null) return Json(new { success = false, error_code = "INVALID_ARGS", message = "replacements 每一项需为对象" });
                string oldText = obj.Value<string>("old_text");
                // An empty old_text must be rejected because string.Replace throws on an empty
                // search value. One bad item rejects the whole request, so nothing is written for
                // a partly valid list.
                if (string.IsNullOrEmpty(oldText)) return Json(new { success = false, error_code = "INVALID_ARGS", message = "old_text 不能为空" });
                // A missing new_text becomes empty, which deletes each match.
                items.Add(new System.Collections.Generic.KeyValuePair<string,string>(oldText, obj.Value<string>("new_text") ?? string.Empty));
            }
            // Resolution happens only after every pair has passed validation.
            var file = await ResolveFileAsync(workingFolder, fileId);
            if (file == null) return Json(new { success = false, error_code = "NOT_FOUND", message = "工作目录中找不到文件：" + fileId });
            try
            {
                var props = await file.GetBasicPropertiesAsync();
                // A file of exactly 10 MiB is still accepted.
                if (props.Size > MaximumFileSize) return Json(new { success = false, error_code = "FILE_TOO_LARGE", message = "文件超过 10MB 限制" });
                string ext = GetExtension(file.Name);
                int replaced;
                switch (ext)
                {
                    // These Office formats are handled by EditDocumentAsync; every other extension
                    // not listed on the next line is refused as UNSUPPORTED_FORMAT.
                    case ".docx": case ".pptx": case ".xlsx": replaced = await EditDocumentAsync(file, ext, items); break;
                    case ".txt": case ".md": case ".markdown": case ".json": case ".csv": case ".xml": case ".html": case ".htm": case ".css": case ".js": case ".ts": case ".cs": case ".py": case ".java": case ".c": case ".h": case ".cpp": case ".sh": case ".ps1": case ".bat": case ".yaml": case ".yml": case ".ini": case ".log": replaced = await EditTextFileAsync(file, items); break;
                    default: return Json(new { success = false, error_code = "UNSUPPORTED_FORMAT", message = "不支持编辑该格式：" + ext });
                }
                // The count is the number of pairs that changed the text, not the number of
                // occurrences replaced.
                return Json(new { success = true, file_id = fileId, replacements = replaced, message = "已应用 " + replaced + " 组替换" });
            }
            catch (Exception ex) { return Json(new { success = false, error_code = "EDIT_FAILED", message = ex.Message }); }
        }

        /// <summary>
        /// Replaces every occurrence of each pair in order, ordinally, and writes the result back
        /// even when nothing changed. For "aaa" with pairs (a→b) and (x→y), all three a's change
        /// but the count is 1, since only the first pair altered the text.
        /// </summary>
        private static async Task<int> EditTextFileAsync(StorageFile file, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string,string>> items)
        {
            string text = await FileIO.ReadTextAsync(file);
            int count = 0;
            foreach (var item in items)
            {
                string next = text.Replace(item.Key, item.Value);
                // A pair whose new text equals its old text never counts, because the text is left
                // unchanged.
                if (!string.Equals(next, text, StringComparison.Ordinal)) count++;
                // Each pair runs on the output of the one before, so pairs (a→b) then (b→c) turn
                // "a" into "c".
                text = next;
            }
            await FileIO.WriteTextAsync(file, text);
            return count;
        }
    }
}
