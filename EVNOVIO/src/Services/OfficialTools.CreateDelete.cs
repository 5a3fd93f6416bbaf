/*
 * Implements three file tools for a working folder: creating an artifact file from a format and
 * content, deleting a file by id, and replacing text inside Office zip packages. Creation maps the
 * format to an extension, checks JSON content, picks a file name and then writes. Office formats
 * go through DocumentWriter, and on failure are written to a LocalCacheFolder temp folder and
 * copied with CommandBridgeService elevation. Text formats are written directly and, when that
 * throws, retried through an elevated text write. Results are reported as JSON strings built by
 * Json, carrying a success flag and, on failure, an error code and message.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.FileProperties;
using Windows.Storage.Pickers;

namespace EVNOVIO.Services
{
    // 官方工具集：create_artifact / delete_file / edit_file。
    internal static partial class OfficialTools
    {
        public static async Task<string> CreateArtifactAsync(JObject args, StorageFolder workingFolder,
                                                             CancellationToken cancellationToken)
        {
            // Value is used as returning a non-null string, since format.Length is read without a
            // null check.
            string format = Value(args, "format");
            string content = Value(args, "content");
            string fileName = null;
            // An empty format falls back to plain text, so a call with only content yields a .txt
            // file.
            if (format.Length == 0) format = "text";
            string extension;
            switch (format)
            {
                case "text": extension = ".txt"; break;
                case "markdown": extension = ".md"; break;
                case "json": extension = ".json"; break;
                case "csv": extension = ".csv"; break;
                case "docx": extension = ".docx"; break;
                case "xlsx": extension = ".xlsx"; break;
                case "pptx": extension = ".pptx"; break;
                default:
                    return Json(new { success = false, error = "INVALID_ARGS",
                        message = "format 仅支持 text/markdown/json/csv/docx/xlsx/pptx" });
            }
            // The content is parsed only to check it; the stored file gets the original string
            // unchanged.
            if (format == "json")
            {
                // 尽力校验 JSON，失败直接拒绝。
                try { JToken.Parse(content ?? string.Empty); }
                catch (JsonException)
                {
                    return Json(new { success = false, error = "INVALID_JSON", message = "content 不是有效的 JSON" });
                }
            }
            try
            {
                fileName = Value(args, "file_name");
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    // With no name given, the file becomes "artifact_" plus a fourteen-digit local
                    // timestamp in yyyyMMddHHmmss form plus the extension chosen above.
                    fileName = "artifact_" + DateTime.Now.ToString("yyyyMMddHHmmss") + extension;
                }
                else if (GetExtension(fileName).Length == 0)
                {
                    fileName += extension;
                }
                if (format == "docx" || format == "xlsx" || format == "pptx")
                {
                    // Office 文档必须写真实文件格式
                    string written = null;
                    // Any exception from DocumentWriter is turned into a string with the same
                    // prefix DocumentWriter uses for errors, so one prefix test below covers both
                    // failure kinds.
                    try
                    {
                        written = await DocumentWriter.WriteAsync(workingFolder, fileName,
                                                                  content ?? string.Empty);
                    }
                    catch (Exception ex)
                    {
                        written = "错误：" + ex.Message;
                    }
                    // DocumentWriter signals failure through a returned string starting with "错误";
                    // a null result or any other string counts as success here.
                    if (written == null || !written.StartsWith("错误", StringComparison.Ordinal))
                    {
                        return Json(new { success = true, file_id = fileName, fileName = fileName });
                    }

                    // 写入失败或路径在工作目录外 → 尝试临时目录 + 提权复制
                    try
                    {
                        // This fallback is reached only after the direct write failed: the
                        // document is built in the app's own cache folder, which is always
                        // writable, and then copied elevated to the real target.
                        StorageFolder tempDir = await ApplicationData.Current.LocalCacheFolder.CreateFolderAsync(
                            "ArtifactTemp", CreationCollisionOption.OpenIfExists);

                        string tempFileName = await DocumentWriter.WriteAsync(tempDir, fileName,
                                                                              content ?? string.Empty);
                        if (tempFileName != null && tempFileName.StartsWith("错误", StringComparison.Ordinal))
                        {
                            return Json(new { success = false, error = "WRITE_FAILED", message = tempFileName });
                        }

                        StorageFile tempFile = await tempDir.GetFileAsync(fileName);
                        // The out value from ResolveTargetAbsolutePath is discarded; only the
                        // absolute path matters, and null means it could not be resolved.
                        string target = ResolveTargetAbsolutePath(workingFolder, fileName, out _);
                        if (target == null || !CommandBridgeService.IsSupported)
                        {
                            return Json(new { success = false, error = "WRITE_FAILED",
                                message = "写入失败：路径无效或当前环境不支持提权写入。" });
                        }

                        // CopyFileElevatedAsync returns null on success and an error message
                        // otherwise; the message is extended with a hint to approve the system
                        // prompt.
                        string copyError = await CommandBridgeService.CopyFileElevatedAsync(
                            tempFile.Path, target, cancellationToken);
                        if (copyError == null)
                        {
                            return Json(new { success = true, file_id = fileName, fileName = fileName, elevated = true });
                        }

                        return Json(new { success = false, error = "WRITE_FAILED",
                            message = copyError + "（如需在受保护位置写入，请在系统授权窗口点击\"是\"后重试）" });
                    }
                    catch (Exception ex2)
                    {
                        return Json(new { success = false, error = "WRITE_FAILED", message = ex2.Message });
                    }
                    finally
                    {
                        // 清理临时目录中的临时文件
                        try
                        {
                            // This cleanup runs on every exit from the fallback block, including
                            // the success return, so the temp copy does not pile up; it may not
                            // exist, hence the swallowed exception.
                            StorageFolder tempDir2 = await ApplicationData.Current.LocalCacheFolder.GetFolderAsync("ArtifactTemp");
                            StorageFile tempFile2 = await tempDir2.GetFileAsync(fileName);
                            await tempFile2.DeleteAsync(StorageDeleteOption.PermanentDelete);
                        }
                        catch { }
                    }
                }
                else
                {
                    // 文本格式：先直接写
                    StorageFile file = await CreateFileAsync(workingFolder, fileName);
                    // Text formats get a size in the result from the file's basic properties,
                    // which the Office and elevated paths do not report.
                    await FileIO.WriteTextAsync(file, content ?? string.Empty);
                    var props = await file.GetBasicPropertiesAsync();
                    return Json(new { success = true, file_id = fileName, size = (long)props.Size, fileName = fileName });
                }
            }
            catch (Exception writeError)
            {
                // Only text formats can be retried with an elevated text write, since the content
                // is plain text; Office formats fall through to a failure message with a hint.
                if (format == "text" || format == "markdown" || format == "json" || format == "csv")
                {
                    string target = ResolveTargetAbsolutePath(workingFolder, fileName, out _);
                    if (target != null && CommandBridgeService.IsSupported)
                    {
                        string elevatedError = await CommandBridgeService.WriteTextElevatedAsync(
                            target, content ?? string.Empty, cancellationToken);
                        if (elevatedError == null)
                        {
                            return Json(new { success = true, file_id = fileName, fileName = fileName, elevated = true });
                        }

                        return Json(new { success = false, error = "WRITE_FAILED",
                            message = elevatedError + "（如需在受保护位置写入，请在系统授权窗口点击\"是\"后重试）" });
                    }
                }

                // The hint points Office callers to text formats or run_command, and text callers
                // to run_command with elevation.
                string hint = format == "docx" || format == "xlsx" || format == "pptx"
                    ? "（如需在受保护位置生成 Office 文档，请改用 write_file 或 create_artifact 的 text/markdown 格式，或使用 run_command 工具执行 PowerShell 命令并设置 elevated: true）"
                    : "（如需在工作目录外写入，请使用 run_command 工具执行 PowerShell 命令并设置 elevated: true）";
                return Json(new { success = false, error = "WRITE_FAILED", message = writeError.Message + hint });
            }
        }

        /// <summary>
        /// Deletes a file resolved by ResolveFileAsync from the file_id argument, reporting
        /// INVALID_ARGS for a blank id and NOT_FOUND when resolution yields null.
        /// </summary>
        public static async Task<string> DeleteFileAsync(JObject args, StorageFolder workingFolder, CancellationToken cancellationToken)
        {
            string fileId = Value(args, "file_id");
            if (string.IsNullOrWhiteSpace(fileId))
            {
                return Json(new { success = false, error = "INVALID_ARGS", message = "file_id 不能为空" });
            }

            StorageFile file = await ResolveFileAsync(workingFolder, fileId);
            if (file == null)
            {
                return Json(new { success = false, error = "NOT_FOUND", message = "文件不存在：" + fileId });
            }

            try
            {
                // StorageDeleteOption.Default is used here, unlike the PermanentDelete used for
                // the temp file above.
                await file.DeleteAsync(StorageDeleteOption.Default);
                return Json(new { success = true, path = fileId, fileName = fileId });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, error = "DELETE_FAILED", message = ex.Message });
            }
        }

        // docx 的 word/document.xml、pptx 的 ppt/slides/*.xml、xlsx 的 xl/sharedStrings.xml + xl/worksheets/*.xml
        private static async Task<int> ReplaceOfficeXmlAsync(StorageFile file, string extension, List<KeyValuePair<string, string>> items)
        {
            // 用 Windows Runtime 流读取完整字节，再用 System.IO.MemoryStream
            // 交给 ZipArchive 操作——避免 AsStreamForRead 兼容层对 ZipArchive 的 seek 限制。
            byte[] zipBytes;
            using (Stream rtStream = await file.OpenStreamForReadAsync())
            using (MemoryStream memory = new MemoryStream())
            {
                await rtStream.CopyToAsync(memory);
                // The whole package is held in memory as a byte array, so memory use grows with
                // file size.
                zipBytes = memory.ToArray();
            }

            Dictionary<string, byte[]> entries = ReadZipEntries(zipBytes);

            int replaced;
            if (extension == ".docx")
            {
                replaced = ReplaceInEntries(entries, "word/document.xml", "w", "t", items);
            }
            else if (extension == ".pptx")
            {
                // For pptx and the xlsx worksheets a folder prefix is passed instead of one part
                // name, so every slide or sheet part under it is processed.
                replaced = ReplaceInEntries(entries, "ppt/slides/", "a", "t", items);
            }
            else // xlsx
            {
                // For xlsx, the count is the sum over shared strings and worksheets, because cell
                // text can be stored in either.
                replaced = ReplaceInEntries(entries, "xl/sharedStrings.xml", "x", "t", items) +
                           ReplaceInEntries(entries, "xl/worksheets/", "x", "t", items);
            }

            byte[] newZip = RebuildZip(entries);

            using (Stream writeStream = await file.OpenStreamForWriteAsync())
            {
                // Truncation is required because the rebuilt zip can be shorter than the original;
                // without it, leftover bytes of the old package would remain after the new data
                // and corrupt the file.
                writeStream.SetLength(0);
                await writeStream.WriteAsync(newZip, 0, newZip.Length);
                await writeStream.FlushAsync();
            }

            return replaced;
        }
    }
}
