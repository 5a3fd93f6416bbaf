/*
 * Writes a text file for a tool call and returns a JSON result string. It first tries a normal
 * write through the working folder when the resolved target is marked directly writable. If that
 * is not possible, or the write throws, it falls back to an elevated write through
 * CommandBridgeService; only the direct path reports a byte count.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Pickers;
using Windows.UI;

namespace EVNOVIO.Services
{
    internal static partial class OfficialTools
    {
        /// <summary>
        /// 写入文本文件的公共实现。
        /// 目标在工作文件夹内时先走无提权路径；否则或写入失败时，再走 UAC 提权。
        /// </summary>
        private static async Task<string> WriteTextFileAsync(
            JObject args, StorageFolder workingFolder, CancellationToken cancellationToken)
        {
            string filePath = Value(args, "file_id");
            string content = Value(args, "content");
            // A blank or whitespace file_id is rejected before any path resolution.
            if (string.IsNullOrWhiteSpace(filePath))
                return Json(new { success = false, error = "INVALID_ARGS", message = "file_id 不能为空" });

            bool directWritable;
            // targetRealPath may be null; that case is only rejected at the elevated step.
            string targetRealPath = ResolveTargetAbsolutePath(workingFolder, filePath, out directWritable);

            // 1. 先尝试无提权写入（目标在沙盒内或可直接写入时成功）
            if (directWritable)
            {
                // Every exception is swallowed here, so a failed direct write falls through to the
                // elevated attempt instead of returning an error.
                try
                {
                    StorageFile file = await CreateFileAsync(workingFolder, filePath);
                    // Null content becomes an empty file rather than a failure.
                    await FileIO.WriteTextAsync(file, content ?? string.Empty);
                    BasicProperties props = await file.GetBasicPropertiesAsync();
                    return Json(new { success = true, path = filePath, bytes = (long)props.Size, visible_path = filePath });
                }
                catch
                {
                    // 回退到提权写入（目标在沙盒外，被 AppX 虚拟化或受 UAC 保护）
                }
            }

            // 2. 提权写入
            if (targetRealPath == null || !CommandBridgeService.IsSupported)
                return Json(new { success = false, error = "WRITE_FAILED", message = "写入失败：路径无效或当前环境不支持提权写入。如需在工作目录外写入，请使用 run_command 工具执行 PowerShell 命令并设置 elevated: true。" });

            string? elevError = await CommandBridgeService.WriteTextElevatedAsync(
                targetRealPath, content ?? string.Empty, cancellationToken);
            // A null error string means the elevated write succeeded.
            if (elevError == null)
            {
                return Json(new { success = true, path = filePath,
                    visible_path = filePath, elevated = true });
            }

            // The bridge's error text is kept and a retry hint is appended to it.
            return Json(new { success = false, error = "WRITE_FAILED",
                message = elevError + "（如需在受保护位置写入，请在系统授权窗口点击\"是\"后重试）" });
        }

    }
}
