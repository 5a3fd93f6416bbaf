// Kept out of the build (EVNOVIO.csproj): members of OfficialTools.cs moved here unchanged but for mended faults, because another
// member does their job or their body was written for classes this program lacks (a stand-in
// in OfficialTools.cs then says so). The README lists each.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZXing;
using ZXing.QrCode;

namespace EVNOVIO.Services
{
    internal static partial class OfficialTools
    {

        /// <summary>
        /// Dispatches a tool call by exact, case-sensitive name, passing the arguments, the working
        /// folder and, where the handler takes it, the cancellation token. An unknown name returns
        /// an error string naming the tool instead of throwing. get_current_datetime returns local
        /// time as year/month/day with 24-hour time in the invariant culture. copy_file answers
        /// with a JSON object, while most other handlers return text opening with a bracketed tag
        /// such as [錯誤] or [完成].
        /// </summary>
        public static async Task<string> ExecuteAsync(string name, JObject? args, StorageFolder? workingFolder, CancellationToken cancellationToken)
        {
            return name switch
            {
                "get_current_datetime" => DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                "list_files" => await ListFilesAsync(args, workingFolder),
                "read_file" => await ReadFileAsync(args, workingFolder),
                "write_file" => await WriteFileAsync(args, workingFolder, cancellationToken),
                "edit_file" => await EditFileAsync(args, workingFolder),
                "transform_file" => await TransformFileAsync(args, workingFolder),
                "insert_image" => await InsertImageAsync(args, workingFolder),
                "update_sheet" => await UpdateSheetAsync(args, workingFolder),
                "create_artifact" => await CreateArtifactAsync(args, workingFolder, cancellationToken),
                "sandbox_exec" => await SandboxExecAsync(args, workingFolder, cancellationToken),
                "copy_file" => await CopyFileAsync(args, workingFolder),
                "move_file" => await MoveFileAsync(args, workingFolder),
                "delete_file" => await DeleteFileAsync(args, workingFolder),
                _ => "[錯誤] 不支援的工具: " + name
            };
        }


        /// <summary>
        /// Moves a file or folder inside the working folder. The checks run in order: a working
        /// folder is set, file_id is present, file_id and any folder_id pass SafeRelativeSegments,
        /// the source exists, and the destination folder exists. The first failure returns its own
        /// message. An empty folder_id moves into the working folder's root, and an empty filename
        /// keeps the source name.
        /// </summary>
        private static async Task<string> MoveFileAsync(JObject? args, StorageFolder? workingFolder)
        {
            if (workingFolder == null)
            {
                return "[錯誤] 請設定工作目錄後再操作檔案。請在設定 → 工作目錄 中設定。";
            }

            var fileId = args?["file_id"]?.ToString()?.Trim();
            var destFolder = args?["folder_id"]?.ToString()?.Trim() ?? "";
            var destName = args?["filename"]?.ToString()?.Trim();

            if (string.IsNullOrWhiteSpace(fileId))
            {
                return "[錯誤] 缺少 file_id。";
            }

            if (LocalComputerService.SafeRelativeSegments(fileId) == null)
            {
                return "[錯誤] 檔案 ID 必須是工作區內的相對路徑。";
            }

            if (!string.IsNullOrWhiteSpace(destFolder) && LocalComputerService.SafeRelativeSegments(destFolder) == null)
            {
                return "[錯誤] 目的資料夾 ID 必須是工作區內的相對路徑。";
            }

            // TryGetItemAsync can return a file or a folder, so both kinds can be moved. Any other
            // item gets the cannot-move message.
            var sourceItem = await workingFolder.TryGetItemAsync(fileId);
            if (sourceItem == null)
            {
                return $"[錯誤] 找不到檔案 {fileId}。";
            }

            StorageFolder targetFolder;
            if (string.IsNullOrWhiteSpace(destFolder))
            {
                targetFolder = workingFolder;
            }
            else
            {
                var targetItem = await workingFolder.TryGetItemAsync(destFolder) as StorageFolder;
                if (targetItem == null)
                    return $"[錯誤] 找不到資料夾 {destFolder}。";
                targetFolder = targetItem;
            }

            var finalName = string.IsNullOrWhiteSpace(destName) ? (sourceItem is StorageFile f ? f.Name : sourceItem.Name) : destName;

            try
            {
                if (sourceItem is StorageFile sourceFile)
                {
                    // ReplaceExisting replaces a same-named item already in the destination
                    // instead of failing. Any exception from the move is returned as text with a
                    // hint to copy and delete.
                    await sourceFile.MoveAsync(targetFolder, finalName, Windows.Storage.NameCollisionOption.ReplaceExisting);
                    return $"[完成] 已移動檔案 {fileId} → {destFolder}，新名稱 {finalName}。";
                }
                else if (sourceItem is StorageFolder sourceFolder)
                {
                    await sourceFolder.MoveAsync(targetFolder, finalName, Windows.Storage.NameCollisionOption.ReplaceExisting);
                    return $"[完成] 已移動資料夾 {sourceFolder.Name} → {destFolder}。";
                }
                return "[錯誤] 無法移動此項目。";
            }
            catch (Exception ex)
            {
                return $"[錯誤] {ex.Message}（提示：移動操作在部分平台可能受限，可改用複製＋刪除舊檔）。";
            }
        }


        /// <summary>
        /// Deletes a file or folder inside the working folder after the same checks as
        /// MoveFileAsync: a working folder, a present file_id and a relative path. A missing item
        /// returns a not-found message, and an exception from DeleteAsync is returned as its
        /// message text.
        /// </summary>
        private static async Task<string> DeleteFileAsync(JObject? args, StorageFolder? workingFolder)
        {
            if (workingFolder == null)
            {
                return "[錯誤] 請設定工作目錄後再操作檔案。請在設定 → 工作目錄 中設定。";
            }

            var fileId = args?["file_id"]?.ToString()?.Trim();

            if (string.IsNullOrWhiteSpace(fileId))
            {
                return "[錯誤] 缺少 file_id。";
            }

            if (LocalComputerService.SafeRelativeSegments(fileId) == null)
            {
                return "[錯誤] 檔案 ID 必須是工作區內的相對路徑。";
            }

            var item = await workingFolder.TryGetItemAsync(fileId);
            if (item == null)
            {
                return $"[錯誤] 找不到檔案 {fileId}。";
            }

            try
            {
                await item.DeleteAsync(Windows.Storage.StorageDeleteOption.Default);
                return $"[完成] 已刪除 {fileId}。無法復原，請確認無誤。";
            }
            catch (Exception ex)
            {
                return $"[錯誤] {ex.Message}";
            }
        }


        /// <summary>
        /// Each early return reports the first check that failed: no working folder, empty file_id,
        /// a path SafeRelativeSegments rejects, or no such file. A found file goes to
        /// ReadContentAsync.
        /// </summary>
        private static async Task<string> ReadFileAsync(JObject? args, StorageFolder? workingFolder)
        {
            if (workingFolder == null)
            {
                return R("請設定工作目錄後再操作檔案。請在設定 → 工作目錄 中設定。", "Please set a working directory before using file operations. Go to Settings > Working Directory.");
            }

            var fileId = args?["file_id"]?.ToString()?.Trim();

            if (string.IsNullOrWhiteSpace(fileId))
            {
                return R("缺少 file_id。", "Missing file_id.");
            }

            if (LocalComputerService.SafeRelativeSegments(fileId) == null)
            {
                return R("檔案 ID 必須是工作區內的相對路徑。", "File ID must be a path relative to the working folder.");
            }

            var file = await workingFolder.TryGetFileAsync(fileId);
            if (file == null)
            {
                return R($"找不到檔案 {fileId}。", $"File not found: {fileId}.");
            }

            return await ReadContentAsync(file);
        }


        /// <summary>
        /// Turns a file into text for the model. Images go to OCR, .csv files become a Markdown
        /// table through CsvToMarkdown, and everything else is read as text and tidied by
        /// ToMarkdown. The extension is lower-cased, so Photo.PNG counts as an image.
        /// </summary>
        private static async Task<string> ReadContentAsync(StorageFile file)
        {
            var extension = file.FileType.ToLowerInvariant();
            var properties = await file.GetBasicPropertiesAsync();
            // Both sides are compared as unsigned values. A file of exactly 10,485,760 bytes
            // passes, and one byte more is refused before any content is read.
            if ((ulong)properties.Size > (ulong)MaximumFileSize)
            {
                return $"[錯誤] {file.DisplayName} 超過 10 MB 上限。";
            }

            // Exceptions from OCR or from reading come back as an [錯誤] text with the message
            // instead of being thrown.
            try
            {
                // OCR for images
                if (extension is ".jpg" or ".jpeg" or ".png" or ".bmp" or ".gif" or ".webp" or ".tif" or ".tiff")
                {
                    return await LocalComputerService.ReadTextFromImageAsync(file);
                }

                var text = await file.ReadTextAsync();
                if (extension is ".csv")
                {
                    return CsvToMarkdown(text);
                }
                return ToMarkdown(text);
            }
            catch (Exception ex)
            {
                return $"[錯誤] {ex.Message}";
            }
        }


        /// <summary>
        /// Runs the same checks as ReadFileAsync and then the same ReadContentAsync, so
        /// transform_file and read_file return identical text for the same file.
        /// </summary>
        private static async Task<string> TransformFileAsync(JObject? args, StorageFolder? workingFolder)
        {
            if (workingFolder == null)
            {
                return R("請設定工作目錄後再操作檔案。請在設定 → 工作目錄 中設定。", "Please set a working directory before using file operations.");
            }

            var fileId = args?["file_id"]?.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(fileId))
            {
                return R("缺少 file_id。", "Missing file_id.");
            }

            if (LocalComputerService.SafeRelativeSegments(fileId) == null)
            {
                return R("檔案 ID 必須是工作區內的相對路徑。", "File ID must be a path relative to the working folder.");
            }

            var file = await workingFolder.TryGetFileAsync(fileId);
            if (file == null)
            {
                return R($"找不到檔案 {fileId}。", $"File not found: {fileId}.");
            }

            return await ReadContentAsync(file);
        }


        // -------------------------------------------------------------------
        // edit_file：把文件中的 original 文字替換為 modified
        // 支援 Word (.docx) → word/document.xml
        //      PowerPoint (.pptx) → ppt/slides/slide*.xml
        //      Excel (.xlsx) → xl/sharedStrings.xml
        // -------------------------------------------------------------------
        private static async Task<string> EditFileAsync(JObject? args, StorageFolder? workingFolder)
        {
            // 取得檔案 ID（相容舊的 uuid 欄位）
            var uuid = args?["file_id"]?.ToString() ?? args?["uuid"]?.ToString();
            // file_id is used, and the older uuid key only when file_id is absent. The value is
            // not trimmed, so surrounding spaces become part of the path.
            if (string.IsNullOrEmpty(uuid))
                return R("缺少 file_id 參數。", "Missing file_id parameter.");

            if (LocalComputerService.SafeRelativeSegments(uuid) == null)
                return R("[錯誤] 檔案 ID 必須是工作區內的相對路徑。", "[Error] File ID must be a path relative to the working folder.");

            // items 陣列：每筆含 id 與 original / modified
            if (args?["items"] is not JArray items || items.Count == 0)
                return R("至少需要一筆替換項目（items）。", "At least one replacement item is required.");

            var replacements = new List<KeyValuePair<string, string>>();
            // Only JSON objects with a non-empty id become replacements. The id decides inclusion
            // and plays no part in matching: original is the search text and modified its
            // replacement, and a missing modified deletes the match. Example: {id:"1",
            // original:"Q1", modified:"Q2"} turns every Q1 into Q2, while an item with no id is
            // skipped.
            foreach (var item in items.OfType<JObject>())
            {
                var id = item["id"]?.ToString();
                if (string.IsNullOrEmpty(id)) continue;
                replacements.Add(new KeyValuePair<string, string>(
                    item["original"]?.ToString() ?? "",
                    item["modified"]?.ToString() ?? ""));
            }
            if (replacements.Count == 0)
                return R("至少需要一筆替換項目（items）。", "At least one replacement item is required.");

            // 解析檔案位置（沙箱相對路徑）
            var file = workingFolder == null ? null : await workingFolder.TryGetFileAsync(uuid);
            // Without a working folder the file is reported as not found, after the arguments have
            // been checked.
            if (file == null)
                return R($"找不到檔案 {uuid}。", $"File not found: {uuid}.");

            try
            {
                // Text extensions are edited as strings, and their count is of occurrences. .docx,
                // .pptx and .xlsx go through EditDocumentAsync, whose count is of changed XML text
                // elements, so the two success messages count different things.
                var ext = file.FileType.ToLowerInvariant();

                // 文字類檔案：直接以字串取代
                if (ext == ".txt" || ext == ".md" || ext == ".csv" || ext == ".json"
                    || ext == ".xml" || ext == ".html" || ext == ".htm")
                {
                    int totalChanged = await EditTextFileAsync(file, replacements);
                    return totalChanged > 0
                        ? $"[完成] 已更新「{file.Name}」。替換 {totalChanged} 處。"
                        : $"[提示] 檔案「{file.Name}」中找不到指定的元素 ID。";
                }

                // OpenXML 文件：替換指定 XML 部件內的文字
                if (ext == ".docx" || ext == ".pptx" || ext == ".xlsx")
                {
                    int totalChanged = await EditDocumentAsync(file, ext, replacements);
                    if (totalChanged == 0)
                        return $"[提示] 檔案「{file.Name}」中找不到指定的元素 ID。";
                    return $"[完成] 已更新「{file.Name}」。替換 {totalChanged} 個元素。";
                }

                return $"[錯誤] edit_file 僅支援 .txt/.md/.csv/.json/.xml/.html/.docx/.pptx/.xlsx，無法處理 {ext}。";
            }
            catch (Exception ex)
            {
                // Any exception, such as a malformed package or an empty original in the OpenXML
                // path, becomes an error string instead of propagating.
                return R($"[錯誤] {ex.Message}", $"[Error] {ex.Message}");
            }
        }


        // 文字類檔案編輯（直接以字串取代）
        private static async Task<int> EditTextFileAsync(StorageFile file, List<KeyValuePair<string, string>> items)
        {
            // Items run in order over the whole text. Each counts its non-overlapping matches in
            // the text left by earlier items, then replaces them all. Example: in "aaa" the key
            // "aa" is found at 0 and the next search starts at 2 and finds nothing, so it counts
            // 1, and replacing with "b" gives "ba". Empty keys are skipped, and with no match the
            // file is not rewritten.
            var content = await file.ReadTextAsync();
            int changed = 0;

            foreach (var item in items)
            {
                if (string.IsNullOrEmpty(item.Key)) continue;
                int index = content.IndexOf(item.Key, StringComparison.Ordinal);
                while (index >= 0)
                {
                    changed++;
                    index = content.IndexOf(item.Key, index + item.Key.Length, StringComparison.Ordinal);
                }
                content = content.Replace(item.Key, item.Value);
            }
            if (changed == 0) return 0;
            await file.WriteTextAsync(content);
            return changed;
        }


        /// <summary>
        /// Writes a base64 payload as a file in the working folder and builds the report for the
        /// model. The steps run in order: the arguments, the extension from file_id, creating the
        /// parent folder, base64 decoding, the 10 MB limit, the extension and MIME checks against
        /// SupportedFileTypeCatalog, creating the file (replacing any existing one), writing it,
        /// and a Markdown conversion for the preview. A failing step returns its own message and
        /// stops.
        /// </summary>
        private static async Task<string> CreateArtifactAsync(JObject? args, StorageFolder? workingFolder, CancellationToken cancellationToken)
        {
            if (workingFolder == null)
            {
                return R("請設定工作目錄後再操作檔案。請在設定 → 工作目錄 中設定。", "Please set a working directory before using file operations.");
            }

            var fileId = args?["file_id"]?.ToString()?.Trim();
            var mimeType = args?["mime_type"]?.ToString()?.Trim() ?? string.Empty;
            var dataBase64 = (args?["data_base64"]?.ToString() ?? string.Empty).Trim();
            var note = args?["note"]?.ToString() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(fileId)) return R("缺少 file_id。", "Missing file_id.");
            if (string.IsNullOrWhiteSpace(dataBase64)) return R("缺少 data_base64。", "Missing data_base64.");

            // The extension is everything from the last dot, so out/chart.png gives .png. A name
            // with no dot, a dot as its first character such as .env, or a trailing dot is
            // refused.
            var dotIdx = fileId.LastIndexOf('.');
            if (dotIdx <= 0 || dotIdx >= fileId.Length - 1)
                return R("無法從 file_id 推斷檔案類型，請含副檔名。", "Cannot determine file type from file_id; please include an extension.");
            var extension = fileId.Substring(dotIdx).ToLowerInvariant();

            // The result pairs the folder that will hold the file with the bare file name. A null
            // folder is reported as a path outside the working folder.
            var (folder, name) = await workingFolder.TryGetOrCreateParentFolderAsync(fileId);
            if (folder == null) return R("檔案 ID 必須是工作區內的相對路徑。", "File ID must be a path relative to the working folder.");

            byte[] bytes;
            // Convert.FromBase64String throws FormatException on invalid input, and that message
            // is returned. Surrounding whitespace was trimmed when the argument was read.
            try { bytes = Convert.FromBase64String(dataBase64); }
            catch (Exception ex) { return R($"[錯誤] data_base64 解碼失敗：{ex.Message}", $"[Error] data_base64 decode failed: {ex.Message}"); }

            // 檔案大小檢查
            if (bytes.LongLength > MaximumFileSize)
                return R("[錯誤] 檔案大小超過 10 MB 上限。", "[Error] File size exceeds the 10 MB limit.");

            // 驗證 MIME 與副檔名
            bool catByExt = false;
            // A MIME type passes when it is empty or matches the entry's allowed list. An empty or
            // generic binary MIME (application/octet-stream, binary/octet-stream or
            // application/binary) is also accepted when the entry itself lists one of those
            // generic types. Because && binds tighter than ||, the three equality tests are
            // grouped before being combined with acceptsGeneralBinary.
            if (SupportedFileTypeCatalog.TryGetEntry(extension, out var cfgEntry))
            {
                bool mimeOk = string.IsNullOrWhiteSpace(mimeType) ||
                    SupportedFileTypeCatalog.MimeMatchesAny(mimeType, cfgEntry.allowedMimes);
                // 產出檔案允許 octet-stream/binary 等通用二進位 MIME
                bool acceptsGeneralBinary = cfgEntry.allowedMimes?.Any(m =>
                    m.Equals("application/octet-stream", StringComparison.OrdinalIgnoreCase) ||
                    m.Equals("binary/octet-stream", StringComparison.OrdinalIgnoreCase) ||
                    m.Equals("application/binary", StringComparison.OrdinalIgnoreCase)) == true;
                bool genericForArtifact = (string.IsNullOrWhiteSpace(mimeType) && acceptsGeneralBinary)
                    || (string.Equals(mimeType, "application/octet-stream", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(mimeType, "binary/octet-stream", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(mimeType, "application/binary", StringComparison.OrdinalIgnoreCase)) && acceptsGeneralBinary;
                if (!mimeOk && !genericForArtifact)
                {
                    return R(
                        $"[錯誤] MIME 與副檔名不相符。副檔名屬於「{cfgEntry.label}」，請提供該類型對應的 MIME（例如圖片用 image/*，音訊用 audio/*）。",
                        $"[Error] MIME and extension do not match. Extension is [{cfgEntry.label}]; supply the corresponding MIME type (e.g. image/* for pictures, audio/* for audio).");
                }
                // Reaching this line means the extension has a catalog entry, and its label is
                // used in the report below.
                catByExt = true;
            }
            else
            {
                // 未支援的副檔名：直接告知可用的產出格式
                return R(
                    $"[錯誤] 不支援的副檔名「{extension}」，create_artifact 無法處理。請改用下列支援的產出格式：" +
                    "圖片（.jpg .jpeg .png .gif .webp）、音訊（.mp3 .wav .m4a .ogg .flac）、影片（.mp4 .mov .webm）、文件（.pdf .doc .docx .xls .xlsx .ppt .pptx .epub）、純文字/程式碼（.txt .md .json .html .css .js .ts .py .c .cpp .java .cs 等）。",
                    $"[Error] Unsupported extension '{extension}'. Use a supported format: images (.jpg .jpeg .png .gif .webp), audio (.mp3 .wav .m4a .ogg .flac), video (.mp4 .mov .webm), documents (.pdf .doc .docx .xls .xlsx .ppt .pptx .epub), or text/code (.txt .md .json .html .css .js .ts .py .c .cpp .java .cs, etc.).");
            }

            string[] allExts = FileManager.SupportedExtensions;

            StorageFile file;
            try
            {
                // ReplaceExisting overwrites a same-named file without asking, unlike write_file,
                // which needs allow_overwrite.
                file = await folder.CreateFileAsync(name, CreationCollisionOption.ReplaceExisting);
            }
            catch (Exception ex)
            {
                return R($"[錯誤] 無法建立檔案：{ex.Message}", $"[Error] Cannot create file: {ex.Message}");
            }

            try
            {
                await file.WriteBytesInPlaceAsync(bytes);
            }
            catch (Exception ex)
            {
                return R($"[錯誤] 寫入失敗：{ex.Message}", $"[Error] Write failed: {ex.Message}");
            }

            // 轉成 Markdown 供預覽
            string? md = null;
            // Conversion through FileManager.ProcessFileAsync is best effort. An exception or an
            // empty result leaves md null, and then no text preview is written.
            if (catByExt || allExts.Contains(extension))
            {
                try
                {
                    var converted = await FileManager.ProcessFileAsync(file);
                    if (!string.IsNullOrWhiteSpace(converted)) md = converted;
                }
                catch { }
            }

            // The label comes from the catalog entry when one exists, then from
            // FileValidationService, and the bare extension is the last fallback.
            var catLabel = catByExt ? SupportedFileTypeCatalog.GetEntry(extension)!.label : (FileValidationService.GetExtensionLabel(extension) ?? extension);
            // A kind other than None gets a preview-card line whose type is image, audio, or
            // otherwise video. None gets the MIME type in the first line and, when md exists, a
            // text preview.
            var kind = VisualizableArtifactService.ClassifyFile(name);

            var sb = new StringBuilder();
            sb.Append($"[產出檔案完成] {name} 已寫入工作區（類型「{catLabel}」，{bytes.LongLength} bytes）。");
            if (kind == VisualizableArtifactKind.None)
                sb.Append($" MIME：{mimeType}。");
            sb.Append("\n");

            if (kind != VisualizableArtifactKind.None)
            {
                sb.Append($"[生成預覽卡片] file_id=\"{name}\" type=\"{(kind == VisualizableArtifactKind.Image ? "image" : kind == VisualizableArtifactKind.Audio ? "audio" : "video")}\"\n");
                sb.Append("回覆本段請段末附 `generated_file_detected` 區塊，`files[0].file_id_hint` 填上面的檔名，讓製作卡片可永久顯示。\n");
            }

            string? textPreview = null;
            if (kind == VisualizableArtifactKind.None)
            {
                if (!string.IsNullOrWhiteSpace(md))
                {
                    // A preview stays within 24,000 characters. A longer text keeps its first and
                    // last 12,000 characters with a note of how many were left out. Example:
                    // 30,000 characters keep 0–11,999 and 18,000–29,999 and report 6,000 omitted.
                    var total = md!.Length;
                    const int CharBudget = 24000;
                    const int HeadChars = 12000;
                    const int TailChars = 12000;
                    var preview = total <= CharBudget
                        ? md
                        : md.Substring(0, HeadChars) + "\n\n…（中間省略 " + (total - HeadChars - TailChars) + " 字元）…\n\n" + md.Substring(total - TailChars);
                    sb.Append($"[檔案內容預覽] 共 {total} 字元，以下為內容：\n");
                    sb.Append("<<<FILE_PREVIEW_BEGIN>>>\n");
                    sb.Append(preview);
                    sb.Append("\n<<<FILE_PREVIEW_END>>>\n");
                    sb.Append("回覆本段時，請在段末附一份 fenced `generated_file_detected` 區塊，`files[0].file_id_hint` 填上面的檔名。\n");
                    // 短的文字/程式碼內容額外提供預覽卡片
                    if (total <= 12000 && FileValidationService.GetExtensionLabel(extension) == "文字/程式碼")
                    {
                        // A separate card is built only for texts of at most 12,000 characters
                        // whose extension FileValidationService labels as text/code, with
                        // text/plain when no MIME was given. A failure to build or serialize it
                        // just skips the card.
                        try
                        {
                            var textPreviewCard = new FilePreviewCard
                            {
                                FileName = name,
                                MimeType = string.IsNullOrWhiteSpace(mimeType) ? "text/plain" : mimeType,
                            };
                            textPreview = textPreviewCard.Serialize();
                        }
                        catch { }
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(note))
            {
                sb.Append($"[模型備註] {note}\n");
            }

            // The card comes last, after any note, between its own markers.
            if (!string.IsNullOrWhiteSpace(textPreview))
                sb.Append($"\n<<<TEXT_PREVIEW_BEGIN>>>\n{textPreview}\n<<<TEXT_PREVIEW_END>>>");

            return sb.ToString().TrimEnd();
        }


        // -------------------------------------------------------------------
        // insert_image：把圖片插入 Office 文件/簡報/試算表或 HTML
        // -------------------------------------------------------------------
        private static async Task<string> InsertImageAsync(JObject? args, StorageFolder? workingFolder)
        {
            // Argument names are matched ignoring case here, so File_ID works, unlike the other
            // handlers, which use the case-sensitive JObject indexer.
            JToken? fileIdToken = null, imageFileToken = null, slideTextToken = null;
            if (args != null)
            {
                args.TryGetValue("file_id", StringComparison.OrdinalIgnoreCase, out fileIdToken);
                args.TryGetValue("image_file", StringComparison.OrdinalIgnoreCase, out imageFileToken);
                args.TryGetValue("slide_text", StringComparison.OrdinalIgnoreCase, out slideTextToken);
            }

            var fileId = fileIdToken?.ToString();
            var imageFile = imageFileToken?.ToString();
            var slideText = slideTextToken?.ToString();

            if (string.IsNullOrWhiteSpace(fileId))
                return R("缺少 file_id 參數。", "Missing file_id parameter.");
            if (string.IsNullOrWhiteSpace(imageFile))
                return R("缺少 image_file 參數。", "Missing image_file parameter.");

            // Both the target document and the image must pass SafeRelativeSegments before
            // anything is read.
            if (LocalComputerService.SafeRelativeSegments(fileId) == null || LocalComputerService.SafeRelativeSegments(imageFile) == null)
                return R("[錯誤] 檔案 ID 必須是工作區內的相對路徑。", "[Error] File IDs must be paths relative to the working folder.");

            // 讀取圖片
            StorageFile? imgFile = null;
            if (workingFolder != null)
                imgFile = await workingFolder.TryGetFileAsync(imageFile);

            // A null working folder leaves imgFile null and returns here, which is why
            // workingFolder is dereferenced with ! further down.
            if (imgFile == null)
                return R($"找不到圖片 {imageFile}。", $"Image not found: {imageFile}.");

            var imageBytes = await imgFile.ReadBytesAsync();
            uint imgWidth = 0, imgHeight = 0;
            BitmapDecoder? decoder = null;

            // The pixel size comes from the bitmap decoder. When the image cannot be decoded,
            // 640×480 is assumed, so the inserted picture gets a 4:3 shape.
            try
            {
                using var stream = (await imgFile.OpenReadAsync());
                decoder = await BitmapDecoder.CreateAsync(stream);
                imgWidth = (uint)decoder.PixelWidth;
                imgHeight = (uint)decoder.PixelHeight;
            }
            catch
            {
                imgWidth = 640; imgHeight = 480;
            }

            // The MIME type is built from the image's extension: .png gives image/png, and .jpg is
            // mapped to image/jpeg. This is the content type later registered in the package for
            // that extension.
            var extension = imgFile.FileType.ToLowerInvariant();
            string mimeType = "image/" + extension.TrimStart('.');

            if (string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase))
                mimeType = "image/jpeg";

            // The target's parent folder is resolved and created if missing; a target that is then
            // not an existing file is refused as not found.
            var (folder, targetName) = await workingFolder!.TryGetOrCreateParentFolderAsync(fileId);
            if (folder == null)
                return R("檔案 ID 必須是工作區內的相對路徑。", "File ID must be a path relative to the working folder.");

            var targetItem = await folder.TryGetItemAsync(targetName);
            if (targetItem is not StorageFile targetFile)
                return R($"找不到檔案 {fileId}。", $"File not found: {fileId}.");

            var ext = targetFile.FileType.ToLowerInvariant();

            // Only .docx, .pptx, .xlsx, .html and .htm are handled. Other extensions are refused
            // before the target is read.
            switch (ext)
            {
                case ".docx":
                case ".pptx":
                case ".xlsx":
                case ".html":
                case ".htm":
                    break;
                default:
                    return R($"[錯誤] 檔案格式不支援：{ext}。", $"[Error] Unsupported format: {ext}.");
            }

            // The target's bytes are read for every handled format and passed to each insert
            // method; HTML is also read as text.
            var pptxBytes = await targetFile.ReadBytesAsync();
            var isDocx = ext == ".docx";
            var isPptx = ext == ".pptx";
            var isXlsx = ext == ".xlsx";
            string? htmlContent = null;
            if (ext == ".html" || ext == ".htm")
                htmlContent = await targetFile.ReadTextAsync();

            // GenericPackageHandler.ValidatePackageArchive checks Office packages first. Any
            // exception it throws is returned as an open failure before an insert method runs.
            if (isDocx || isPptx || isXlsx)
            {
                try
                {
                    GenericPackageHandler.ValidatePackageArchive(targetFile.Name, pptxBytes, out _);
                }
                catch (Exception ex)
                {
                    return R($"[錯誤] Office 檔案開啟失敗：{ex.Message}", $"[Error] Failed to open Office file: {ex.Message}");
                }
            }

            switch (ext)
            {
                case ".docx":
                    return await InsertImageIntoDocxAsync(fileId, imageFile, slideText, mimeType, imageBytes, imgWidth, imgHeight, pptxBytes, targetFile);
                case ".pptx":
                    return await InsertImageIntoPptxAsync(fileId, imageFile, slideText, mimeType, imageBytes, imgWidth, imgHeight, pptxBytes, targetFile);
                case ".xlsx":
                    return await InsertImageIntoXlsxAsync(fileId, imageFile, slideText, mimeType, imageBytes, imgWidth, imgHeight, pptxBytes, targetFile);
                case ".html":
                case ".htm":
                    return await InsertImageIntoHtmlAsync(fileId, imageFile, slideText, mimeType, imageBytes, pptxBytes, targetFile);
                default:
                    return R($"[錯誤] 檔案格式不支援：{ext}。", $"[Error] Unsupported format: {ext}.");
            }
        }


        /// <summary>
        /// Adds the image as a picture on the lowest-numbered slide. The slide XML gains a p:pic
        /// and, when slideText is given, a text box to its right. The slide's relationship part
        /// gains an image relationship. [Content_Types].xml gains a Default for the image
        /// extension, plus the presentation override if missing. The image bytes are stored under
        /// ppt/media, and all parts are changed in the map and written back by one RebuildZip.
        /// </summary>
        private static async Task<string> InsertImageIntoPptxAsync(
            string fileId, string imageFile, string slideText,
            string mimeType, byte[] imageBytes, uint pixelWidth, uint pixelHeight,
            byte[] pptxBytes, StorageFile pptxFile)
        {
            XNamespace ns = "http://schemas.openxmlformats.org/presentationml/2006/main";
            XNamespace nsA = "http://schemas.openxmlformats.org/drawingml/2006/main";
            XNamespace nsR = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            XNamespace nsRel = "http://schemas.openxmlformats.org/package/2006/relationships";
            XNamespace nsCT = "http://schemas.openxmlformats.org/package/2006/content-types";

            double slideWidth = 12192000L;
            double slideHeight = 6858000L;

            var entries = ReadZipEntries(pptxBytes);
            // Slide numbers come from part names, not from the order in presentation.xml:
            // slide2.xml and slide10.xml give 2 and 10, so slide2 is used. With none found,
            // slide1.xml is tried, and its absence returns an error.
            var slideNumbers = entries.Keys
                .Where(k => k.StartsWith("ppt/slides/slide", StringComparison.OrdinalIgnoreCase) &&
                            k.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                .Select(SlideNumber)
                .Where(n => n > 0)
                .Distinct()
                .OrderBy(n => n)
                .ToList();

            var slidePath = $"ppt/slides/slide{(slideNumbers.Count == 0 ? 1 : slideNumbers[0])}.xml";
            if (!entries.TryGetValue(slidePath, out var slideBytes))
                return R("[錯誤] 簡報中找不到投影片，無法插入圖片。", "[Error] No slide found in the presentation; cannot insert image.");

            XDocument slideDoc;
            using (var input = new MemoryStream(slideBytes))
                slideDoc = XDocument.Load(input);

            // The picture is appended to p:cSld/p:spTree, and a slide without that tree is
            // refused.
            var spTree = slideDoc.Root?.Element(ns + "cSld")?.Element(ns + "spTree");
            if (spTree == null)
                return R($"[錯誤] 簡報版面格式不明，無法插入圖片。", "[Error] Presentation slide layout format unknown; cannot insert image.");

            var relationshipId = "rIdImageToolInsert";
            var imageExtension = Path.GetExtension(imageFile).TrimStart('.').ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(imageExtension)) imageExtension = "png";
            // The media part is named after the image file alone, so inserting another image with
            // the same file name replaces the stored bytes that both pictures refer to.
            var relationshipTarget = "../media/" + Path.GetFileName(imageFile);

            // Shape ids are unsigned numbers, unique on the slide; the picture takes the first free
            // one, and its relationship id carries the same number so each picture has its own.
            int seq = 1;
            // Example: with ids 1, 2 and 4 in use, seq stops at 3, so the picture gets id 3 and
            // relationship rIdImageToolInsert3.
            while (spTree.Descendants(ns + "cNvPr").Any(e => e.Attribute("id")?.Value == seq.ToString(System.Globalization.CultureInfo.InvariantCulture)))
                seq++;
            var pictureId = seq.ToString(System.Globalization.CultureInfo.InvariantCulture);
            relationshipId += pictureId;

            // Sizes are in EMUs, 914,400 per inch. The picture is 2,200,000 wide, and its height
            // keeps the pixel aspect ratio, so 640×480 gives 1,650,000. It sits 685,800 from the
            // top and 914,400 from the left, or 457,200 from the left when a text box follows.
            double width = Math.Min(2200000, 3600000);
            double height = Math.Round(width * pixelHeight / pixelWidth);
            double left = string.IsNullOrWhiteSpace(slideText) ? 914400 : 457200;
            double top = 685800;

            var pic = new XElement(ns + "pic",
                new XElement(ns + "nvPicPr",
                    new XElement(ns + "cNvPr", new XAttribute("id", pictureId), new XAttribute("name", $"img_{seq}")),
                    new XElement(ns + "cNvPicPr")),
                new XElement(ns + "blipFill",
                    new XElement(nsA + "blip",
                        new XAttribute(nsR + "embed", relationshipId),
                        new XAttribute("cstate", "print")),
                    new XElement(nsA + "stretch",
                        new XElement(nsA + "fillRect"))),
                new XElement(ns + "spPr",
                    new XElement(nsA + "xfrm",
                        new XElement(nsA + "off",
                            new XAttribute("x", ((long)Math.Round(left)).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                            new XAttribute("y", ((long)Math.Round(top)).ToString(System.Globalization.CultureInfo.InvariantCulture))),
                        new XElement(nsA + "ext",
                            new XAttribute("cx", ((long)Math.Round(width)).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                            new XAttribute("cy", ((long)Math.Round(height)).ToString(System.Globalization.CultureInfo.InvariantCulture)))),
                    new XElement(nsA + "prstGeom",
                        new XAttribute("prst", "rect"))));

            SetPresentationPlaceholder(pic, 5, "pic");
            spTree.Add(pic);

            if (!string.IsNullOrWhiteSpace(slideText))
            {
                // The text box's id is searched after the picture was added, so it never repeats
                // the picture's id: with ids 1 and 2 in use, the picture takes 3 and the box takes
                // 4. The box starts at 457,200 + 2,200,000 + 457,200 = 3,114,400, is 2,500,000
                // wide and is as tall as the picture.
                int textSeq = 1;
                while (spTree.Descendants(ns + "cNvPr").Any(e => e.Attribute("id")?.Value == textSeq.ToString(System.Globalization.CultureInfo.InvariantCulture)))
                    textSeq++;

                var txBox = new XElement(ns + "sp",
                    new XElement(ns + "nvSpPr",
                        new XElement(ns + "cNvPr", new XAttribute("id", textSeq), new XAttribute("name", $"txt_img_{textSeq}")),
                        new XElement(ns + "cNvSpPr", new XAttribute("txBox", "1"))),
                    new XElement(ns + "spPr",
                        new XElement(nsA + "xfrm",
                            new XElement(nsA + "off",
                                new XAttribute("x", ((long)Math.Round(left + width + 457200L)).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                                new XAttribute("y", ((long)Math.Round(top)).ToString(System.Globalization.CultureInfo.InvariantCulture))),
                            new XElement(nsA + "ext",
                                new XAttribute("cx", "2500000"),
                                new XAttribute("cy", ((long)Math.Round(height)).ToString(System.Globalization.CultureInfo.InvariantCulture)))),
                        new XElement(nsA + "prstGeom", new XAttribute("prst", "rect")),
                        new XElement(nsA + "noFill")),
                    new XElement(ns + "txBody",
                        new XElement(nsA + "bodyPr",
                            new XAttribute("wrap", "square")),
                        new XElement(nsA + "lstStyle"),
                        new XElement(nsA + "p",
                            new XElement(nsA + "r",
                                new XElement(nsA + "rPr", new XAttribute("dirty", "1")),
                                new XElement(nsA + "t", slideText)))));
                spTree.Add(txBox);
            }

            // When the slide has no relationship part, a new one is started that holds only a link
            // to slideLayout1.xml, and it is saved under the same path.
            var slideRelPath = $"ppt/slides/_rels/slide{(slideNumbers.Count == 0 ? 1 : slideNumbers[0])}.xml.rels";
            XDocument relsDoc;
            if (!entries.TryGetValue(slideRelPath, out var relsBytes))
            {
                relsDoc = new XDocument(
                    new XElement(nsRel + "Relationships",
                        new XElement(nsRel + "Relationship",
                            new XAttribute("Id", "rId1"),
                            new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/slideLayout"),
                            new XAttribute("Target", "../slideLayouts/slideLayout1.xml"))));
                slideRelPath = $"ppt/slides/_rels/slide{(slideNumbers.Count == 0 ? 1 : slideNumbers[0])}.xml.rels";
            }
            else
            {
                using (var input = new MemoryStream(relsBytes))
                    relsDoc = XDocument.Load(input);
            }

            // The Relationships element is normally the root itself, so this child lookup falls
            // back to the root. The image relationship is added only if its Id is not present yet.
            var relationships = relsDoc.Root?.Element(nsRel + "Relationships") ?? relsDoc.Root;
            if (relationships != null && !relationships.Elements(nsRel + "Relationship").Any(e => e.Attribute("Id")?.Value == relationshipId))
            {
                relationships.Add(new XElement(nsRel + "Relationship",
                    new XAttribute("Id", relationshipId),
                    new XAttribute("Type", nsR.NamespaceName + "/image"),
                    new XAttribute("Target", relationshipTarget)));
            }

            // 更新 [Content_Types].xml
            var contentTypePath = "[Content_Types].xml";
            XDocument contentTypes;
            // A package without [Content_Types].xml gets a minimal one with the xml and rels
            // defaults before the image type is added.
            if (entries.TryGetValue(contentTypePath, out var contentBytes))
            {
                using (var input = new MemoryStream(contentBytes))
                    contentTypes = XDocument.Load(input);
            }
            else
            {
                contentTypes = new XDocument(
                    new XElement(nsCT + "Types",
                        new XElement(nsCT + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                        new XElement(nsCT + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml"))));
            }

            var contentType = mimeType;
            var contentTypes_root = contentTypes.Root;
            if (contentTypes_root != null)
            {
                // The image type is registered once per extension; an existing Default for that
                // extension keeps its content type.
                var defaults = contentTypes_root.Elements(nsCT + "Default").ToList();
                if (!defaults.Any(e => string.Equals(e.Attribute("Extension")?.Value, imageExtension, StringComparison.OrdinalIgnoreCase)))
                {
                    contentTypes_root.Add(new XElement(nsCT + "Default",
                        new XAttribute("Extension", imageExtension),
                        new XAttribute("ContentType", contentType)));
                }
                var presentationOverride = contentTypes_root.Elements(nsCT + "Override")
                    .FirstOrDefault(e => string.Equals((string)e.Attribute("PartName")!, "/ppt/presentation.xml", StringComparison.OrdinalIgnoreCase));
                if (presentationOverride == null)
                {
                    contentTypes_root.Add(new XElement(nsCT + "Override",
                        new XAttribute("PartName", "/ppt/presentation.xml"),
                        new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.presentationml.presentation.main+xml")));
                }
            }

            // All four changed parts go back into the map before the single rebuild, so the
            // picture, its relationship and the media part are written together.
            entries[contentTypePath] = ContentTypesSerializer.Serialize(contentTypes);
            entries[slidePath] = SerializeXml(slideDoc);
            entries[slideRelPath] = SerializeXml(relsDoc);
            entries[$"ppt/media/{Path.GetFileName(imageFile)}"] = imageBytes;
            var rebuilt = RebuildZip(entries);
            await pptxFile.WriteBytesInPlaceAsync(rebuilt);
            // The message reports the picture id and the source image width in pixels.
            return $"[完成] 已將「{Path.GetFileName(imageFile)}」插入簡報投影片中（{pictureId}），寬度 {pixelWidth}px。";
        }


        // -------------------------------------------------------------------
        // update_sheet：更新試算表內的儲存格值
        // -------------------------------------------------------------------
        private static async Task<string> UpdateSheetAsync(JObject? args, StorageFolder? workingFolder)
        {
            // Checks file_id and the relative path, then finds the file. An .xlsx file goes to
            // UpdateXlsxSheetAsync with the raw sheet argument, which may be null, and other
            // extensions are refused.
            var fileId = args?["file_id"]?.ToString();
            if (string.IsNullOrWhiteSpace(fileId))
                return R("缺少 file_id 參數。", "Missing file_id parameter.");

            var sheetParam = args?["sheet"]?.ToString();

            if (LocalComputerService.SafeRelativeSegments(fileId) == null)
                return R("[錯誤] 檔案 ID 必須是工作區內的相對路徑。", "[Error] File ID must be a path relative to the working folder.");

            var fileFound = workingFolder == null ? null : await workingFolder.TryGetFileAsync(fileId);
            if (fileFound == null)
                return R($"找不到檔案 {fileId}。", $"File not found: {fileId}.");

            var ext = fileFound.FileType.ToLowerInvariant();
            switch (ext)
            {
                case ".xlsx":
                    return await UpdateXlsxSheetAsync(fileFound, sheetParam);
                default:
                    return R($"[錯誤] update_sheet 僅支援 .xlsx，無法處理 {ext}。", $"[Error] update_sheet only supports .xlsx files, not {ext}.");
            }
        }


        /// <summary>
        /// Lists the top-level files of the working folder or one of its subfolders. An empty path
        /// means the working folder, or the application's base directory when none is set. A
        /// non-empty path needs a working folder, and its normalized full path must start with the
        /// working folder's full path. pattern is a Directory.GetFiles wildcard, * by default.
        /// </summary>
        private static async Task<string> ListFilesAsync(JObject? args, StorageFolder? workingFolder)
        {
            var path = args?["path"]?.ToString() ?? "";
            var supportOnly = args?["supported_only"]?.ToObject<bool?>() ?? false;
            var pattern = args?["pattern"]?.ToString() ?? "*";
            
            string targetPath;
            if (string.IsNullOrEmpty(path))
            {
                targetPath = workingFolder?.Path ?? AppContext.BaseDirectory;
            }
            else if (workingFolder != null)
            {
                targetPath = LocalComputerService.CombinePaths(workingFolder.Path, path);
                var fullTarget = Path.GetFullPath(targetPath);
                var fullWorking = Path.GetFullPath(workingFolder.Path);
                if (!fullTarget.StartsWith(fullWorking, StringComparison.OrdinalIgnoreCase))
                    return "[錯誤] 路徑越界，只能操作工作區目錄。";
            }
            else
            {
                return "[錯誤] 請設定工作目錄後再操作檔案。請在設定 → 工作目錄 中設定。";
            }
            
            // A missing directory is reported with the path as given, which is empty when the
            // default folder was used.
            if (!Directory.Exists(targetPath))
                return $"[找不到目錄] {path}";
            
            try
            {
                var allFiles = Directory.GetFiles(targetPath, pattern, SearchOption.TopDirectoryOnly);
                var sb = new StringBuilder();
                // The header counts every file matching the pattern, so with supported_only the
                // list can be shorter than that number.
                sb.AppendLine($"[檔案列表] 在 {path} 中找到 {allFiles.Length} 個檔案:\n");
                
                int matched = 0;
                foreach (var file in allFiles)
                {
                    var name = Path.GetFileName(file);
                    var ext = Path.GetExtension(name).ToLowerInvariant();
                    
                    // A file counts as supported when the catalog recognizes its name or its
                    // lower-cased extension is in this fixed list. Only supported_only makes use
                    // of the result.
                    var supported = SupportedFileTypeCatalog.IsSupportedByName(name) || 
                                    new[] { ".txt", ".md", ".json", ".csv", ".xml", ".mp3", ".wav", 
                                    ".m4a", ".aac", ".wma", ".ogg", ".flac", ".mp4", ".avi", ".mkv", 
                                    ".wmv", ".mov", ".mpg", ".mpeg", ".webm", ".jpg", ".jpeg", ".png", 
                                    ".bmp", ".gif", ".webp", ".tif", ".tiff", ".html", ".htm", ".css", 
                                    ".js", ".sql", ".py", ".java", ".c", ".cpp", ".ini", ".yaml", ".yml",
                                    ".toml", ".log", ".env", ".sh", ".ps1", ".bat", ".cs" }.Contains(ext);
                    
                    if (supportOnly && !supported) continue;
                    
                    sb.AppendLine($"* {name}");
                    matched++;
                }
                
                // When no file is left after filtering, a single no-match line replaces the whole
                // list.
                if (matched == 0)
                    return $"[檔案列表] 在 {path} 中沒有符合條件的檔案。";
                
                return sb.ToString().TrimEnd();
            }
            catch (Exception ex)
            {
                return $"[錯誤] {ex.Message}";
            }
        }


        /// <summary>
        /// Writes text content to a path inside the working folder. Content over 20,000 characters
        /// is refused, so long texts must come in several calls. Parent folders are created as
        /// needed, and a folder at the target name is refused. An existing file is replaced only
        /// when allow_overwrite is true, and a new file needs a text-type extension.
        /// </summary>
        private static async Task<string> WriteFileAsync(JObject? args, StorageFolder? workingFolder, CancellationToken cancellationToken)
        {
            if (workingFolder == null)
            {
                return "[錯誤] 請設定工作目錄後再操作檔案。請在設定 → 工作目錄 中設定。";
            }

            var fileId = args?["file_id"]?.ToString()?.Trim();
            var content = args?["content"]?.ToString() ?? "";
            var allowOverwrite = args?["allow_overwrite"]?.ToObject<bool?>() ?? false;

            if (string.IsNullOrWhiteSpace(fileId))
            {
                return "[錯誤] 缺少 file_id。";
            }

            if (LocalComputerService.SafeRelativeSegments(fileId) == null)
            {
                return "[錯誤] 檔案 ID 必須是工作區內的相對路徑。";
            }

            // Length counts UTF-16 chars, so text with surrogate pairs reaches the limit with
            // fewer visible characters.
            if (content.Length > 20000)
            {
                return "[錯誤] 內容過大，請分段寫入不超過 20000 字元。";
            }

            var (folder, name) = await workingFolder.TryGetOrCreateParentFolderAsync(fileId);

            if (folder == null)
            {
                return "[錯誤] 檔案 ID 必須是工作區內的相對路徑。";
            }

            var item = await folder.TryGetItemAsync(name);
            if (item is StorageFolder)
            {
                return $"[錯誤] {name} 是資料夾。";
            }

            // The extension check below applies only to new files. An existing file of any type
            // can be overwritten with text once allow_overwrite is set.
            bool exists = item is StorageFile;
            if (exists)
            {
                if (!allowOverwrite)
                {
                    return $"[錯誤] {name} 已存在。如要覆蓋請把 allow_overwrite 設為 true。";
                }
            }
            else
            {
                var ext = Path.GetExtension(name).ToLowerInvariant();
                // A new name passes when the catalog calls it creatable text or its extension is
                // in this extra list. app.scss and settings.toml pass through the list whatever
                // the catalog says. A name failing both gets a message pointing to insert_image
                // and create_artifact.
                bool isCreatableText = SupportedFileTypeCatalog.IsCreatableText(name) ||
                    ext is ".javascript" or ".css" or ".cjs" or ".mjs" or ".sass" or ".scss" or ".less" or ".xhtml" or ".htm" or ".yml" or ".toml" or ".ini" or ".cfg" or ".conf" or ".properties" or ".makefile" or ".dockerfile" or ".csv" or ".tsv" or ".log";
                if (!isCreatableText)
                {
                    return $"[錯誤] 批次檔模式只建立文字類檔案（.txt .md .json .html .htm .js .jsx .ts .tsx .tex .latex .csv .tsv .yaml .yml .css .xml .sql .py .c .cpp .java .cs .log 等）。PowerShell 沙箱也接受常見 JS/TS/Web 副檔名。二進位檔（圖片/音訊/影片/文件）請改用 insert_image（圖片）或 create_artifact（其他產出檔）。";
                }
            }

            try
            {
                // Only files that passed the overwrite check above reach this ReplaceExisting.
                var file = await folder.CreateFileAsync(name, Windows.Storage.CreationCollisionOption.ReplaceExisting);
                await file.WriteTextAsync(content);
                // The reported size is content.Length in chars, not bytes written.
                return $"[完成] 已{(exists ? "覆蓋" : "建立")} {name}（{content.Length} 字元）。需要預覽時請用 read_file 讀回來。";
            }
            catch (Exception ex)
            {
                return $"[錯誤] {ex.Message}";
            }
        }


        // -------------------------------------------------------------------
        // sandbox_exec：在指定目錄執行 PowerShell 指令（Windows 限定）
        // -------------------------------------------------------------------
        private static async Task<string> SandboxExecAsync(JObject? args, StorageFolder? workingFolder, CancellationToken cancellationToken)
        {
            // Runs PowerShell commands, one per line, in a directory inside the working folder and
            // gathers their output into one report. A directory argument goes through
            // LocalComputerService.ResolveFullPath and is refused when no segment comes back.
            // Without one, the working folder's own path is used, which requires a working folder.
            var commands = args?["command"]?.ToString();
            if (string.IsNullOrWhiteSpace(commands))
                return R("缺少 command 參數。", "Missing 'command' parameter.");

            // 解析 PowerShell 工作目錄
            string psWorkingDir;
            if (args?["directory"]?.ToString() is { } dir && !string.IsNullOrWhiteSpace(dir))
            {
                var (seg, rel) = LocalComputerService.ResolveFullPath(workingFolder, dir);
                if (seg == null)
                    return R("[錯誤] 安全檢查：目錄無效或越界。路徑必須在工作區內。", "[Error] Security check: directory invalid or out of bounds. Path must be within the working folder.");
                psWorkingDir = seg.AbsolutePath;
            }
            else
            {
                // 使用工作區的實體路徑作為 PowerShell 工作目錄
                if (workingFolder == null)
                    return R("[錯誤] 請設定工作目錄後再操作檔案。請在設定 → 工作目錄 中設定。", "[Error] Please set a working directory before using file operations.");
                psWorkingDir = workingFolder.Path;
            }

            // timeout_seconds defaults to 60 and is clamped to 1–300, so 0 becomes 1 and 900
            // becomes 300. The same value is passed with every command.
            int timeout = args?["timeout_seconds"]?.ToObject<int>() ?? 60;
            if (timeout < 1) timeout = 1;
            if (timeout > 300) timeout = 300;

            // Commands are split on any line break, blank lines are dropped, and only the first 20
            // are kept; extra lines are ignored without notice. Example: 25 non-blank lines run
            // the first 20, headed 1/20 to 20/20.
            var commandList = commands.Split(
                new[] { "\r\n", "\n", "\r" },
                StringSplitOptions.RemoveEmptyEntries)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Take(20)
                .ToList();

            if (!commandList.Any())
                return R("[錯誤] command 為空。", "[Error] command is empty.");

            var sb = new StringBuilder();
            for (int i = 0; i < commandList.Count; i++)
            {
                var cmd = commandList[i].Trim();
                if (string.IsNullOrWhiteSpace(cmd)) continue;

                sb.AppendLine($"--- [{i + 1}/{commandList.Count}] ---");
                sb.AppendLine($"$ {cmd}");

                // Each command gets its own call with the same directory and timeout. A null
                // result stops the loop, while a failed command records its exit code and error
                // output and the next command still runs.
                var result = await ExecuteSandboxCommandAsync(cmd, psWorkingDir, timeout, cancellationToken);
                if (result == null)
                {
                    sb.AppendLine("[錯誤] 命令執行失敗：PowerShell 沙箱目前只支援 Windows 桌面版。Android/iOS 不會執行電腦命令。");
                    break;
                }

                if (result.Success)
                    sb.AppendLine(result.Output?.TrimEnd() ?? "(無輸出)");
                else
                    sb.AppendLine($"[錯誤] exit_code={result.ExitCode}\n{result.Error?.TrimEnd() ?? "(無錯誤輸出)"}");
            }

            return sb.ToString().TrimEnd();
        }

    }
}
