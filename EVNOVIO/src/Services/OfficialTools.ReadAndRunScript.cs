/*
 * Implements two JSON-returning tools that work only inside the working folder: reading a file's
 * metadata or text, and running a PowerShell script through the command bridge. ReadFileAsync and
 * RunScriptAsync check their arguments and resolve relative paths with ResolveFileAsync, which
 * returns null instead of throwing. Failures come back as JSON with success false and an
 * error_code rather than as exceptions. ReadContentAsync enforces the size limit and picks between
 * document extraction and plain-text reading. CreateFileAsync and ResolveParentAndLeafAsync use
 * the same segment validation, but they create missing folders and throw on invalid paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Newtonsoft.Json.Linq;
using EVNOVIO.Models;

namespace EVNOVIO.Services
{
    internal static partial class OfficialTools
    {
        /// <summary>
        /// Throws InvalidDataException when the file is larger than MaximumFileSize, and both
        /// callers catch it. Formats that DocumentTextExtractor supports are extracted, and every
        /// other file is read as text with FileIO.ReadTextAsync.
        /// </summary>
        private static async Task<string> ReadContentAsync(StorageFile file)
        {
            var basic = await file.GetBasicPropertiesAsync();
            // The size is checked before any extraction or read is started.
            if (basic.Size > MaximumFileSize)
            {
                throw new InvalidDataException("文件超过 10MB 限制");
            }

            return DocumentTextExtractor.IsSupportedDocument(file.Name) 
                ? await DocumentTextExtractor.ExtractTextAsync(file) 
                : await FileIO.ReadTextAsync(file);
        }

        private static async Task<string> ReadFileAsync(StorageFolder workingFolder, JObject args)
        {
            string fileId = Value(args, "file_id");
            string mode = Value(args, "mode");
            if (string.IsNullOrWhiteSpace(fileId))
            {
                return Json(new { success = false, error_code = "INVALID_ARGS", message = "file_id 不能为空" });
            }

            // An empty mode falls back to text, so callers may omit the argument.
            if (mode.Length == 0)
            {
                mode = "text";
            }

            if (mode != "metadata" && mode != "text" && mode != "markdown")
            {
                return Json(new { success = false, error_code = "INVALID_ARGS", message = "mode 仅支持 metadata/text/markdown" });
            }

            StorageFile file = await ResolveFileAsync(workingFolder, fileId);
            if (file == null)
            {
                return Json(new { success = false, error_code = "NOT_FOUND", message = "工作目录中找不到文件：" + fileId });
            }

            try
            {
                // Metadata mode never reads the content, so the size limit does not apply to it;
                // the modification time is formatted with the local DateTimeOffset value.
                if (mode == "metadata")
                {
                    var basic = await file.GetBasicPropertiesAsync();
                    return Json(new
                    {
                        success = true,
                        name = file.Name,
                        file_id = fileId,
                        size = (long)basic.Size,
                        modified = basic.DateModified.ToString("yyyy-MM-dd HH:mm:ss")
                    });
                }

                string content = await ReadContentAsync(file);
                // Text and markdown modes return the same string in both content and markdown, so
                // neither mode changes how the file is read.
                return Json(new
                {
                    success = true,
                    file_id = fileId,
                    mode = mode,
                    content = content,
                    markdown = content
                });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, error_code = "READ_FAILED", message = ex.Message });
            }
        }

        private static async Task<string> RunScriptAsync(StorageFolder workingFolder, JObject args, CancellationToken cancellationToken)
        {
            string script = Value(args, "script");
            string outputPath = Value(args, "output_path");

            if (string.IsNullOrWhiteSpace(script))
            {
                return Json(new { success = false, error_code = "INVALID_ARGS", message = "script 不能为空" });
            }

            // A file_id that cannot be resolved does not stop the script from running. It is only
            // reported under warnings when execution succeeds.
            var missingFileIds = new List<string>();
            var fileIdsToken = args?["file_ids"] as JArray;
            if (fileIdsToken != null)
            {
                foreach (JToken item in fileIdsToken)
                {
                    string fileId = item?.Value<string>();
                    if (!string.IsNullOrWhiteSpace(fileId) && await ResolveFileAsync(workingFolder, fileId) == null)
                    {
                        missingFileIds.Add(fileId);
                    }
                }
            }

            // This check runs after the file_ids are resolved, so on unsupported platforms that
            // lookup work is simply discarded.
            if (!CommandBridgeService.IsSupported)
            {
                return Json(new { success = false, error_code = "EXEC_FAILED", message = "当前环境（移动端）不支持执行脚本" });
            }

            int timeoutSeconds = 180;
            string timeoutRaw = Value(args, "timeout_seconds");
            if (!string.IsNullOrWhiteSpace(timeoutRaw) && int.TryParse(timeoutRaw, out int parsed))
            {
                timeoutSeconds = parsed;
            }

            // The timeout is clamped to between 1 and 600 seconds. The default of 180 gives 180000
            // ms, a requested 900 gives 600000, and 0 or any negative value gives 1000. An
            // unparsable value keeps 180.
            int timeoutMs = Math.Max(1000, Math.Min(timeoutSeconds * 1000, 600000));

            bool elevated = false;
            JToken elevToken = args?["elevated"];
            if (elevToken != null)
            {
                if (elevToken.Type == JTokenType.Boolean)
                {
                    elevated = elevToken.Value<bool>();
                }
                else
                {
                    // Non-boolean tokens such as the string "true" are parsed. If parsing fails,
                    // elevated ends up false.
                    bool.TryParse(elevToken.Value<string>(), out elevated);
                }
            }

            try
            {
                // PowerShell's -EncodedCommand expects Base64 of UTF-16LE text, which is what
                // Encoding.Unicode produces. This lets the script pass through without any quoting
                // or escaping.
                string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
                string command = "powershell.exe -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded;
                CommandBridgeService.CommandResult result = await CommandBridgeService.Instance.RunCommandAsync(
                    command,
                    workingFolder.Path,
                    timeoutMs,
                    cancellationToken,
                    elevated
                );

                // Only a false Success from the bridge becomes EXEC_FAILED. A script that ran and
                // exited with a non-zero code is still reported with success true and its
                // exit_code.
                if (!result.Success)
                {
                    string err = result.Error ?? "脚本执行失败";
                    if (result.ElevationRequired)
                    {
                        err += "（需要管理员权限，请在系统授权窗口点击\"是\"后重试）";
                    }
                    return Json(new { success = false, error_code = "EXEC_FAILED", message = err });
                }

                // The output field is stdout followed by a "[stderr]" section, which is added only
                // when stderr has non-whitespace text. The whole string is then trimmed, and a
                // null stdout concatenates as empty.
                JObject jobj = new JObject
                {
                    ["success"] = true,
                    ["exit_code"] = result.ExitCode,
                    ["stdout"] = result.Stdout ?? string.Empty,
                    ["stderr"] = result.Stderr ?? string.Empty,
                    ["output"] = (result.Stdout + (string.IsNullOrWhiteSpace(result.Stderr) ? string.Empty : "\n[stderr]\n" + result.Stderr)).Trim()
                };

                if (missingFileIds.Count > 0)
                {
                    jobj["warnings"] = new JArray(missingFileIds.Select(id => "file_id 不存在：" + id));
                }

                // The output file is read after the script has finished. If it does not exist, no
                // content key is added; if reading it fails (including the size limit), content is
                // set to null.
                if (!string.IsNullOrWhiteSpace(outputPath))
                {
                    StorageFile output = await ResolveFileAsync(workingFolder, outputPath);
                    if (output != null)
                    {
                        try
                        {
                            jobj["content"] = await ReadContentAsync(output);
                        }
                        catch
                        {
                            jobj["content"] = null;
                        }
                    }
                }

                return jobj.ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception ex)
            {
                return Json(new { success = false, error_code = "EXEC_FAILED", message = ex.Message });
            }
        }

        /// <summary>
        /// Returns null for an empty or invalid path, a missing folder or file, or any other
        /// exception. Callers therefore treat null simply as not found.
        /// </summary>
        private static async Task<StorageFile> ResolveFileAsync(StorageFolder root, string fileId)
        {
            if (string.IsNullOrWhiteSpace(fileId))
            {
                return null;
            }

            var segments = LocalComputerService.SafeRelativeSegments(fileId);
            if (segments == null)
            {
                return null;
            }

            try
            {
                // All segments except the last are walked without creating folders. For segments
                // data and a.csv, only data is walked and a.csv is then fetched from it.
                StorageFolder folder = await LocalComputerService.WalkFoldersAsync(root, segments, segments.Count - 1, false);
                return await folder.GetFileAsync(segments[segments.Count - 1]);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Missing intermediate folders are created and an existing file of the same name is
        /// replaced. An invalid path throws ArgumentException instead of returning null.
        /// </summary>
        private static async Task<StorageFile> CreateFileAsync(StorageFolder root, string fileId)
        {
            var segments = LocalComputerService.SafeRelativeSegments(fileId);
            if (segments == null)
            {
                throw new ArgumentException("路径无效（不允许绝对路径、盘符或 .. 穿越）");
            }

            StorageFolder folder = await LocalComputerService.WalkFoldersAsync(root, segments, segments.Count - 1, true);
            return await folder.CreateFileAsync(segments[segments.Count - 1], CreationCollisionOption.ReplaceExisting);
        }

        /// <summary>
        /// Creates any missing parent folders but never touches the leaf itself, leaving the caller
        /// to decide what to do with that name.
        /// </summary>
        private static async Task<Tuple<StorageFolder, string>> ResolveParentAndLeafAsync(StorageFolder root, string path)
        {
            var segments = LocalComputerService.SafeRelativeSegments(path);
            if (segments == null)
            {
                throw new ArgumentException("路径无效（不允许绝对路径、盘符或 .. 穿越）");
            }

            StorageFolder parent = await LocalComputerService.WalkFoldersAsync(root, segments, segments.Count - 1, true);
            return new Tuple<StorageFolder, string>(parent, segments[segments.Count - 1]);
        }
    }
}
