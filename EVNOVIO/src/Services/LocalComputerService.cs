/*
 * Lets a chat session bind a folder the user picks and then list, read, write, create, move and
 * delete files inside it, mostly returning Chinese status text instead of throwing. A binding is
 * stored as JSON in local settings under a per-session key and points to a FutureAccessList token,
 * which is what keeps access to the folder across launches. SaveWorkingDirectory must run before
 * TryGetWorkingDirectoryAsync or ResolveWorkingDirectoryFileAsync can find anything for that
 * session. Names and relative paths pass through SafeFileName or SafeRelativeSegments first and
 * are then walked level by level with WalkFoldersAsync. Writes that fail directly fall back to an
 * elevated write through CommandBridgeService.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;

namespace EVNOVIO.Services
{
    public sealed class LocalComputerService
    {
        #region Constants

        /// <summary>
        /// Caps only the names kept in a summary; SubfolderCount still records the full number.
        /// </summary>
        private const int MaximumListedFolders = 50;
        /// <summary>
        /// Caps the file entries in a summary (and so the size lookups); FileCount still records
        /// the full number.
        /// </summary>
        private const int MaximumListedFiles = 200;
        /// <summary>
        /// The session id is appended to this prefix to form the settings key holding that
        /// session's JSON binding.
        /// </summary>
        private const string WorkingDirectorySettingsKeyPrefix = "LORLEVEL_WorkingDirectory_";
        /// <summary>
        /// The session id is appended to this prefix to form the flag key written by
        /// MarkSessionWorkingDirectoryUsed.
        /// </summary>
        private const string WorkingDirectoryUsedPrefix = "LORLEVEL_WDUsed_";
        /// <summary>
        /// A fixed FutureAccessList token that each save overwrites, so it always points at the
        /// most recently saved folder.
        /// </summary>
        private const string LastWorkingDirectoryToken = "EVNOVIO_LastWorkingDirectory";

        #endregion

        #region Singleton

        /// <summary>
        /// Lazy&lt;T&gt; with the default mode builds the single instance once, on first access,
        /// even when several threads call Instance together.
        /// </summary>
        private static readonly Lazy<LocalComputerService> _instance = new Lazy<LocalComputerService>(() => new LocalComputerService());

        public static LocalComputerService Instance => _instance.Value;

        private LocalComputerService() { }

        #endregion

        #region Platform Detection

        /// <summary>
        /// Returns true on every device; the mobile check only changes the picker's start location.
        /// </summary>
        public static bool IsSupported => true;

        private static bool IsMobileDevice => DeviceCompatibilityService.IsWindowsMobile;

        #endregion

        #region Public API — Working Directory

        /// <summary>
        /// Resolves to null when the user cancels the picker; nothing is saved here, so the caller
        /// must pass the result to SaveWorkingDirectory.
        /// </summary>
        public async Task<StorageFolder> PickWorkingDirectoryAsync()
        {
            if (!IsSupported)
            {
                throw new NotSupportedException("移动端不支持访问本地电脑目录。");
            }

            var picker = new FolderPicker
            {
                // 手机上默认从文档库起步，其他设备从 Desktop 起步。
                // 用户仍可在文件选择器里自行切换。
                SuggestedStartLocation = IsMobileDevice
                    ? PickerLocationId.DocumentsLibrary
                    : PickerLocationId.Desktop,
                CommitButtonText = "选择此文件夹作为工作目录"
            };

            // 只保留一个 "*" 过滤器。
            picker.FileTypeFilter.Add("*");
            return await picker.PickSingleFolderAsync();
        }

        /// <summary>
        /// Returns the token now bound to the session. Exceptions from
        /// FutureAccessList.AddOrReplace are not caught and reach the caller, but only after any
        /// old entry has been removed.
        /// </summary>
        public string SaveWorkingDirectory(string sessionId, StorageFolder folder, string reuseToken = null)
        {
            var existing = GetBinding(sessionId);
            // Without a reuse token, a fresh one is "EVNOVIO_WD_" followed by the 32 hex digits of
            // a Guid in "N" format (no dashes). Passing a reuse token lets the caller keep an
            // existing entry.
            string token = string.IsNullOrEmpty(reuseToken) ? "EVNOVIO_WD_" + Guid.NewGuid().ToString("N") : reuseToken;

            // The old entry is dropped only when its token differs; with the same token,
            // AddOrReplace below overwrites it. This keeps stale grants from building up in the
            // size-limited access list.
            if (existing != null && !string.Equals(existing.Token, token, StringComparison.Ordinal))
            {
                try { StorageApplicationPermissions.FutureAccessList.Remove(existing.Token); } catch { }
            }

            // 对文件夹保留跨会话的访问权限（Token）。
            StorageApplicationPermissions.FutureAccessList.AddOrReplace(token, folder, folder.Path);
            // Path and name go into the settings JSON for display; only the token actually grants
            // access.
            PersistBinding(sessionId, token, folder.Path, folder.Name);

            // 记住最近一次选择。
            SaveLastWorkingDirectory(folder);

            // 用户亲手选择了工作目录 → 标记该会话已使用工作目录。
            MarkSessionWorkingDirectoryUsed(sessionId);

            return token;
        }

        /// <summary>
        /// 标记当前会话已经指定或使用过工作目录。
        /// </summary>
        public static void MarkSessionWorkingDirectoryUsed(string sessionId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sessionId)) return;
                // This flag is kept after RemoveWorkingDirectory, which deletes only the binding
                // key.
                ApplicationData.Current.LocalSettings.Values[WorkingDirectoryUsedPrefix + sessionId] = true;
            }
            catch { }
        }

        public static bool HasSessionUsedWorkingDirectory(string sessionId)
        {
            try
            {
                // True when either the used flag or a readable binding exists. A blank id or any
                // settings error gives false.
                return !string.IsNullOrWhiteSpace(sessionId)
                    && (ApplicationData.Current.LocalSettings.Values.ContainsKey(WorkingDirectoryUsedPrefix + sessionId)
                        || GetBinding(sessionId) != null);
            }
            catch { return false; }
        }

        public void SaveLastWorkingDirectory(StorageFolder folder)
        {
            try
            {
                // 使用固定 token 覆盖，保证总能拿到最新目录。
                StorageApplicationPermissions.FutureAccessList.AddOrReplace(LastWorkingDirectoryToken, folder, folder.Path);
            }
            catch { }
        }

        public async Task<StorageFolder> TryGetLastWorkingDirectoryAsync()
        {
            try
            {
                // GetFolderAsync throws when the token is unknown or the folder is gone; both
                // cases return null.
                return await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(LastWorkingDirectoryToken);
            }
            catch { return null; }
        }

        public async Task<StorageFolder> TryGetWorkingDirectoryAsync(string sessionId)
        {
            // The binding is null for a blank id, a missing key or JSON that can't be parsed.
            var binding = GetBinding(sessionId);
            if (binding == null) return null;
            try
            {
                return await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(binding.Token);
            }
            catch { return null; }
        }

        /// <summary>
        /// Example: "case/notes.txt" becomes [case, notes.txt]; one folder level is walked to
        /// "case", then notes.txt is fetched from it. A missing binding, a bad path or a missing
        /// file or folder all give null.
        /// </summary>
        public async Task<StorageFile> ResolveWorkingDirectoryFileAsync(string sessionId, string relativePath)
        {
            var root = await TryGetWorkingDirectoryAsync(sessionId);
            if (root == null || string.IsNullOrWhiteSpace(relativePath)) return null;
            var segments = SafeRelativeSegments(relativePath);
            if (segments == null) return null;
            try
            {
                // Count - 1 walks only the parent folders, leaving the last segment to be the file
                // name.
                var parent = await WalkFoldersAsync(root, segments, segments.Count - 1, create: false);
                return await parent.GetFileAsync(segments[segments.Count - 1]);
            }
            catch { return null; }
        }

        /// <summary>
        /// The token is released before the settings key is removed. The key is removed even when
        /// no binding could be read, so a corrupt entry is cleared too.
        /// </summary>
        public void RemoveWorkingDirectory(string sessionId)
        {
            var binding = GetBinding(sessionId);
            if (binding != null)
            {
                try { StorageApplicationPermissions.FutureAccessList.Remove(binding.Token); } catch { }
            }
            ApplicationData.Current.LocalSettings.Values.Remove(GetSettingsKey(sessionId));
        }

        #endregion

        #region Directory Summary & AI Context

        /// <summary>
        /// Counts come from the full listings, while the name lists are cut to the caps. An error
        /// partway through returns the summary as filled so far instead of throwing, and a file
        /// whose properties fail is listed with size 0. The folder must be non-null, because its
        /// Name and Path are read before the try block.
        /// </summary>
        public async Task<WorkingDirectorySummary> GetWorkingDirectorySummaryAsync(StorageFolder folder)
        {
            var summary = new WorkingDirectorySummary
            {
                Name = folder.Name,
                Path = folder.Path
            };

            try
            {
                var subFolders = await folder.GetFoldersAsync();
                summary.SubfolderCount = subFolders.Count;
                // The cap is applied after mapping to names, so the first 50 names in enumeration
                // order are kept.
                summary.Subfolders = subFolders.Select(item => item.Name).Take(MaximumListedFolders).ToList();

                var files = await folder.GetFilesAsync();
                summary.FileCount = files.Count;

                // Each file needs its own awaited properties call, so the cap also limits how many
                // round trips are made.
                foreach (var file in files.Take(MaximumListedFiles))
                {
                    long size = 0;
                    try
                    {
                        var props = await file.GetBasicPropertiesAsync();
                        size = (long)props.Size;
                    }
                    catch { }

                    summary.Files.Add(new WorkingDirectoryFileEntry
                    {
                        Name = file.Name,
                        Size = size
                    });
                }
            }
            catch { }

            return summary;
        }

        /// <summary>
        /// Lists one level: the header count covers both kinds, then folders, then files, each
        /// sorted by name. A bad path makes the resolve step throw an ArgumentException, which is
        /// returned as a failure message like any other error.
        /// </summary>
        public async Task<string> ListDirectoryAsync(StorageFolder folder, string path)
        {
            try
            {
                var target = await ResolveFolderWithinWorkingDirectoryAsync(folder, path);
                var items = await target.GetItemsAsync();
                var sb = new StringBuilder();
                sb.Append("目录: ").Append(target.Path).Append("  (").Append(items.Count).Append(" 项)");
                sb.AppendLine();

                foreach (var item in items.Where(i => i.IsOfType(StorageItemTypes.Folder)).OrderBy(i => i.Name))
                {
                    sb.AppendLine("  [目录] " + item.Name + "/");
                }

                foreach (var item in items.Where(i => i.IsOfType(StorageItemTypes.File)).OrderBy(i => i.Name))
                {
                    long size = 0;
                    try
                    {
                        var props = await ((StorageFile)item).GetBasicPropertiesAsync();
                        size = (long)props.Size;
                    }
                    catch { }
                    sb.AppendLine("  [文件] " + item.Name + "  (" + FormatFileSize(size) + ")");
                }

                // TrimEnd drops the newline left by the last AppendLine.
                return sb.ToString().TrimEnd();
            }
            catch (Exception ex)
            {
                return "目录列出失败: " + ex.Message;
            }
        }

        #endregion

        #region Public API — File Operations (使用工作目录)

        /// <summary>
        /// SafeFileName keeps only the last path part, so "docs/a.txt" reads "a.txt" from the root.
        /// Supported document types go to the extractor whole; other files are read as text and cut
        /// to 8000 characters.
        /// </summary>
        public async Task<string> ReadFileAsync(StorageFolder folder, string name)
        {
            var safeName = SafeFileName(name, null);
            if (safeName == null) return "错误：文件名无效";
            try
            {
                var file = await folder.GetFileAsync(safeName);

                if (DocumentTextExtractor.IsSupportedDocument(safeName))
                {
                    return await DocumentTextExtractor.ExtractTextAsync(file);
                }

                string text = await Windows.Storage.FileIO.ReadTextAsync(file);
                // Example: a 10000-character file returns its first 8000 characters followed by
                // the truncation note.
                if (text.Length > 8000)
                {
                    text = text.Substring(0, 8000) + "\n\n[内容过长，已截断]";
                }
                return text;
            }
            catch (FileNotFoundException)
            {
                return "工作目录中找不到文件：" + safeName + "。可先用 list_files 查看有哪些文件。";
            }
            catch (Exception ex)
            {
                return "读取失败: " + ex.Message;
            }
        }

        /// <summary>
        /// Unlike ReadFileAsync, this sends every file to the extractor whatever its extension, and
        /// it never truncates.
        /// </summary>
        public async Task<string> ReadDocumentAsync(StorageFolder folder, string name)
        {
            var safeName = SafeFileName(name, null);
            if (safeName == null) return "错误：文件名无效";
            try
            {
                var file = await folder.GetFileAsync(safeName);
                return await DocumentTextExtractor.ExtractTextAsync(file);
            }
            catch (FileNotFoundException)
            {
                return "工作目录中找不到文件：" + safeName + "。可先用 list_files 查看有哪些文件。";
            }
            catch (Exception ex)
            {
                return "读取文档失败: " + ex.Message;
            }
        }

        /// <summary>
        /// A result that starts with "错误", or an exception, triggers the elevated fallback. Any
        /// other result, null included, is returned as it is.
        /// </summary>
        public async Task<string> WriteDocumentAsync(StorageFolder folder, string name, string content)
        {
            var safeName = SafeFileName(name, null);
            if (safeName == null) return "错误：文件名无效";
            try
            {
                var result = await DocumentWriter.WriteAsync(folder, safeName, content ?? string.Empty);
                // Errors are found by an ordinal prefix check, so DocumentWriter must start its
                // error strings with exactly "错误".
                if (result == null || !result.StartsWith("错误", StringComparison.Ordinal))
                    return result;
            }
            catch
            {
                // 直接写入失败 -> 走提权兜底
            }
            return await WriteElevatedFallbackAsync(folder, safeName, content ?? string.Empty, true);
        }

        #endregion

        #region Public API — File Write (create_file / edit_file)

        /// <summary>
        /// Ext is added only if the name doesn't already end with it; "report" with ".md" gives
        /// "report.md". An existing file is overwritten, and the reported count is the content
        /// length, 0 for null.
        /// </summary>
        public async Task<string> WriteFileAsync(StorageFolder folder, string name, string ext, string content)
        {
            var safeName = SafeFileName(name, ext);
            if (safeName == null) return "错误：文件名无效";
            try
            {
                // 直接在工作目录内新建/覆盖文件。
                var file = await folder.CreateFileAsync(safeName, CreationCollisionOption.ReplaceExisting);
                await Windows.Storage.FileIO.WriteTextAsync(file, content ?? string.Empty);
                return "已写入 " + safeName + "（" + (content?.Length ?? 0) + " 字符）到工作目录";
            }
            catch
            {
                // 直接写入失败时改用管理员权限写入。
            }
            return await WriteElevatedFallbackAsync(folder, safeName, content ?? string.Empty, false);
        }

        /// <summary>
        /// Both public write paths end here after a direct write fails. A null error string from
        /// the bridge means success. Documents are built in the app cache and copied over with
        /// elevation; plain text is written to the target path with elevation.
        /// </summary>
        private async Task<string> WriteElevatedFallbackAsync(StorageFolder folder, string safeName, string content, bool isDocument)
        {
            if (!CommandBridgeService.IsSupported || folder == null)
            {
                return "写入失败：当前环境不支持提权写入。请使用官方模型对话（create_artifact / run_command）操作受保护位置。";
            }

            string destPath;
            try
            {
                // SafeFileName has already removed slashes, backslashes and colons, so combining
                // it with the folder path names a file directly inside that folder.
                destPath = Path.GetFullPath(Path.Combine(folder.Path, safeName));
            }
            catch (Exception ex)
            {
                return "写入失败：" + ex.Message;
            }

            try
            {
                if (isDocument)
                {
                    // Step 1: 暂存到独立临时子目录
                    var tempFolder = await ApplicationData.Current.LocalCacheFolder.CreateFolderAsync(
                        "ArtifactTemp", CreationCollisionOption.OpenIfExists);

                    // The document is rendered in app-writable storage first, because the target
                    // location itself has just refused the direct write.
                    string docErr = await DocumentWriter.WriteAsync(tempFolder, safeName, content);
                    if (docErr != null && docErr.StartsWith("错误", StringComparison.Ordinal))
                        return docErr;

                    // The StorageFile is fetched to get the temp path for the copy and to delete
                    // it afterwards.
                    var tempFile = await tempFolder.GetFileAsync(safeName);

                    // Step 2: 以管理员权限复制到目标位置（会弹系统授权窗口）
                    try
                    {
                        string copyErr = await CommandBridgeService.CopyFileElevatedAsync(
                            tempFile.Path, destPath, CancellationToken.None);

                        if (copyErr != null)
                        {
                            return "写入文档失败: " + copyErr
                                + "（如需在受保护位置写入，请在系统授权窗口点击\"是\"后重试）";
                        }
                    }
                    finally
                    {
                        // 清理临时文件
                        try { await tempFile.DeleteAsync(StorageDeleteOption.PermanentDelete); }
                        catch { }
                    }

                    return "已写入 " + safeName + " 到工作目录（以管理员权限完成）";
                }

                // 文本文件：直接以管理员权限写入目标路径（不经过临时目录复制）
                string elevatedError = await CommandBridgeService.WriteTextElevatedAsync(
                    destPath, content, CancellationToken.None);

                if (elevatedError != null)
                {
                    return "写入失败: " + elevatedError + "（如需在受保护位置写入，请在系统授权窗口点击\"是\"后重试）";
                }

                return "已写入 " + safeName + " 到工作目录（以管理员权限完成）";
            }
            catch (Exception ex)
            {
                return "写入失败: " + ex.Message;
            }
        }

        #endregion

        #region Public API — File / Directory Management

        /// <summary>
        /// OpenIfExists reuses any level that already exists, so calling this again on the same
        /// path still succeeds. The message shows the cleaned segments joined with "/".
        /// </summary>
        public async Task<string> CreateFolderAsync(StorageFolder folder, string path)
        {
            var segments = SafeRelativeSegments(path);
            if (segments == null) return "错误：路径无效（不允许绝对路径、盘符或 .. 穿越）";
            try
            {
                await WalkFoldersAsync(folder, segments, segments.Count, create: true);
                return "已创建文件夹：" + string.Join("/", segments);
            }
            catch (Exception ex)
            {
                return "创建文件夹失败: " + ex.Message;
            }
        }

        /// <summary>
        /// Walks to the parent, then deletes the last segment as a file;
        /// StorageDeleteOption.Default moves it to the Recycle Bin where the system allows it. A
        /// missing folder or file on the way is reported as "file not found".
        /// </summary>
        public async Task<string> DeleteFileAsync(StorageFolder folder, string path)
        {
            var segments = SafeRelativeSegments(path);
            if (segments == null) return "错误：路径无效（不允许绝对路径、盘符或 .. 穿越）";
            try
            {
                var parent = await WalkFoldersAsync(folder, segments, segments.Count - 1, create: false);
                var file = await parent.GetFileAsync(segments[segments.Count - 1]);
                await file.DeleteAsync(StorageDeleteOption.Default);
                return "已删除文件：" + string.Join("/", segments);
            }
            catch (FileNotFoundException)
            {
                return "文件不存在：" + string.Join("/", segments);
            }
            catch (Exception ex)
            {
                return "删除失败: " + ex.Message;
            }
        }

        /// <summary>
        /// The walk covers every segment, so the variable named parent is the target folder itself.
        /// </summary>
        public async Task<string> DeleteFolderAsync(StorageFolder folder, string path)
        {
            var segments = SafeRelativeSegments(path);
            if (segments == null) return "错误：路径无效（不允许绝对路径、盘符或 .. 穿越）";
            try
            {
                var parent = await WalkFoldersAsync(folder, segments, segments.Count, create: false);
                // Items are counted before the delete because the folder can't be listed
                // afterwards. The count covers direct children only.
                var items = await parent.GetItemsAsync();
                await parent.DeleteAsync(StorageDeleteOption.Default);
                return "已删除文件夹 " + string.Join("/", segments) + "（含 " + items.Count + " 项）";
            }
            catch (FileNotFoundException)
            {
                return "文件夹不存在：" + string.Join("/", segments);
            }
            catch (Exception ex)
            {
                return "删除文件夹失败: " + ex.Message;
            }
        }

        /// <summary>
        /// Both paths are checked before any file is touched. A FileNotFoundException is reported
        /// as a missing source, since the destination walk creates its folders and does not look
        /// them up.
        /// </summary>
        public async Task<string> MoveFileAsync(StorageFolder folder, string from, string to)
        {
            var fromSegs = SafeRelativeSegments(from);
            var toSegs = SafeRelativeSegments(to);
            if (fromSegs == null) return "错误：源路径无效";
            if (toSegs == null) return "错误：目标路径无效";
            try
            {
                var fromParent = await WalkFoldersAsync(folder, fromSegs, fromSegs.Count - 1, create: false);
                var file = await fromParent.GetFileAsync(fromSegs[fromSegs.Count - 1]);

                // create: true means a target such as "archive/old/a.txt" creates archive and old
                // if they are missing. An existing file with the new name is replaced.
                var toParent = await WalkFoldersAsync(folder, toSegs, toSegs.Count - 1, create: true);
                string newName = toSegs[toSegs.Count - 1];
                await file.MoveAsync(toParent, newName, NameCollisionOption.ReplaceExisting);
                return "已移动：" + string.Join("/", fromSegs) + " → " + string.Join("/", toSegs);
            }
            catch (FileNotFoundException)
            {
                return "源文件不存在：" + string.Join("/", fromSegs);
            }
            catch (Exception ex)
            {
                return "移动失败: " + ex.Message;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// A blank path, "/" or "\" means the root itself; any other invalid path throws instead of
        /// returning a message.
        /// </summary>
        private static async Task<StorageFolder> ResolveFolderWithinWorkingDirectoryAsync(StorageFolder root, string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path == "/" || path == "\\") return root;
            var segments = SafeRelativeSegments(path);
            if (segments == null) throw new ArgumentException("路径无效（不允许绝对路径、盘符或 .. 穿越）");
            return await WalkFoldersAsync(root, segments, segments.Count, create: false);
        }

        /// <summary>
        /// Count sets how many leading segments are walked as folders: Count - 1 reaches a file's
        /// parent, Count reaches the folder itself, and 0 returns root. With create false, a
        /// missing level makes GetFolderAsync throw FileNotFoundException, which callers turn into
        /// their "not found" messages.
        /// </summary>
        internal static async Task<StorageFolder> WalkFoldersAsync(StorageFolder root, List<string> segments, int count, bool create)
        {
            StorageFolder current = root;
            for (int i = 0; i < count; i++)
            {
                current = create
                    ? await current.CreateFolderAsync(segments[i], CreationCollisionOption.OpenIfExists)
                    : await current.GetFolderAsync(segments[i]);
            }
            return current;
        }

        /// <summary>
        /// Example: "..\notes/.hidden?.txt" becomes "../notes/.hidden?.txt", then ".hidden?.txt"
        /// after the last slash, then "hidden?.txt" once leading dots are trimmed, then
        /// "hidden.txt" once "?" is removed. Null means nothing usable was left.
        /// </summary>
        private static string SafeFileName(string name, string ext)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            name = name.Replace('\\', '/');
            int slash = name.LastIndexOf('/');
            if (slash >= 0) name = name.Substring(slash + 1);
            // Trimming leading dots means "." and ".." can never come out as a name.
            name = name.Trim().TrimStart('.');
            foreach (var bad in new[] { "<", ">", ":", "\"", "/", "\\", "|", "?", "*" })
                name = name.Replace(bad, string.Empty);
            name = name.Trim();
            if (string.IsNullOrWhiteSpace(name)) return null;
            if (!string.IsNullOrWhiteSpace(ext))
            {
                ext = ext.Trim().TrimStart('.');
                if (ext.Length > 0 && !name.EndsWith("." + ext, StringComparison.OrdinalIgnoreCase))
                    name = name + "." + ext;
            }
            return name;
        }

        /// <summary>
        /// 解析相对路径为安全片段列表。拒绝绝对路径、盘符与 ".."。可带子目录如 "case/notes.txt"。
        /// 返回 null 表示无效。每段经净化（去掉坏字符）后不能为空。
        /// </summary>
        internal static List<string> SafeRelativeSegments(string path)
        {
            // Examples: "./case//notes.txt" gives [case, notes.txt]; "a/../b", "/x" and "C:/x"
            // give null; ".git" becomes "git"; "..." trims to nothing and so also gives null.
            if (string.IsNullOrWhiteSpace(path)) return null;
            path = path.Replace('\\', '/').Trim();
            if (path.StartsWith("/") || path.Contains(":")) return null;

            var segments = new List<string>();
            foreach (var raw in path.Split('/'))
            {
                var seg = raw.Trim();
                if (seg.Length == 0) continue;
                if (seg == ".") continue;
                if (seg == "..") return null;
                seg = seg.TrimStart('.');
                foreach (var bad in new[] { "<", ">", ":", "\"", "/", "\\", "|", "?", "*" })
                    seg = seg.Replace(bad, string.Empty);
                seg = seg.Trim();
                if (seg.Length == 0) return null;
                segments.Add(seg);
            }
            // An input made only of slashes or "." segments leaves no segments and counts as
            // invalid.
            return segments.Count > 0 ? segments : null;
        }

        /// <summary>
        /// Builds the context text that tells the model which folder is bound and which tools it
        /// has. The path is shown if present, otherwise the name. Each section appears only when
        /// its count is above zero, with an "omitted" note when the list is empty despite a nonzero
        /// count.
        /// </summary>
        public static string BuildWorkingDirectoryContext(WorkingDirectorySummary summary)
        {
            if (summary == null) return null;

            var builder = new StringBuilder();
            builder.AppendLine("当前对话已绑定本地电脑工作目录：" + (string.IsNullOrEmpty(summary.Path) ? summary.Name : summary.Path));
            builder.AppendLine("你可以通过工具（list_files / read_file / write_file / create_folder / delete_file / delete_folder / move_file）在工作目录内读写文件，路径由 App 管理，直接给文件名或相对路径即可：");

            if (summary.SubfolderCount > 0)
            {
                builder.Append("- 子目录（共 ").Append(summary.SubfolderCount).Append(" 个）：");
                builder.AppendLine(summary.Subfolders.Count > 0 ? string.Join("、", summary.Subfolders) : "（已省略部分）");
            }

            if (summary.FileCount > 0)
            {
                builder.Append("- 文件（共 ").Append(summary.FileCount).Append(" 个）：");
                if (summary.Files.Count > 0)
                {
                    builder.AppendLine();
                    foreach (var file in summary.Files)
                    {
                        builder.Append("  - ").Append(file.Name);
                        // Size 0 is shown without a size, and a failed property lookup also leaves
                        // the size at 0.
                        builder.AppendLine(file.Size > 0 ? "（" + FormatFileSize(file.Size) + "）" : string.Empty);
                    }
                }
                else
                {
                    builder.AppendLine("（已省略部分）");
                }
            }

            builder.AppendLine(
                "本机 LORDAVIO LORLEVEL 应用设置类操作（清理缓存、通知开关、开机自启、自定义 API 列表等）由客户端工具 evnovio_setting 在本机直接执行，直接调用该工具即可，不要指导用户手动操作或输出教程。");

            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Uses 1024-based units and up to one decimal in the current culture: 1023 gives "1023 B",
        /// 1536 gives "1.5 KB", 1048576 gives "1 MB".
        /// </summary>
        private static string FormatFileSize(long size)
        {
            if (size >= 1024 * 1024)
                return (size / 1024.0 / 1024.0).ToString("0.#") + " MB";
            if (size >= 1024)
                return (size / 1024.0).ToString("0.#") + " KB";
            return size.ToString() + " B";
        }

        private static string GetSettingsKey(string sessionId)
        {
            return WorkingDirectorySettingsKeyPrefix + sessionId;
        }

        /// <summary>
        /// Lowercase JSON names fix the stored layout, so renaming a property here leaves existing
        /// settings readable.
        /// </summary>
        private sealed class WorkingDirectoryBinding
        {
            [Newtonsoft.Json.JsonProperty("token")]
            public string Token { get; set; }

            [Newtonsoft.Json.JsonProperty("path")]
            public string Path { get; set; }

            [Newtonsoft.Json.JsonProperty("name")]
            public string Name { get; set; }
        }

        private static WorkingDirectoryBinding GetBinding(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId)) return null;
            // Casting with "as" turns a missing key or a non-string value into null instead of an
            // exception.
            var raw = ApplicationData.Current.LocalSettings.Values[GetSettingsKey(sessionId)] as string;
            if (string.IsNullOrWhiteSpace(raw)) return null;
            try
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<WorkingDirectoryBinding>(raw);
            }
            catch { return null; }
        }

        /// <summary>
        /// A blank session id is skipped silently, so SaveWorkingDirectory still adds the token to
        /// the access list but writes no binding.
        /// </summary>
        private static void PersistBinding(string sessionId, string token, string path, string name)
        {
            if (string.IsNullOrWhiteSpace(sessionId)) return;
            var binding = new WorkingDirectoryBinding { Token = token, Path = path, Name = name };
            ApplicationData.Current.LocalSettings.Values[GetSettingsKey(sessionId)] =
                Newtonsoft.Json.JsonConvert.SerializeObject(binding);
        }

        #endregion
    }
}
