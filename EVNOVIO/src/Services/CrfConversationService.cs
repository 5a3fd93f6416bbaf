/*
 * Converts chat conversations to and from a Markdown text format and reads and writes it through
 * Windows storage files. On export, BuildMarkdownAsync writes metadata as comment lines, then one
 * marker-delimited block per user or assistant message, replacing each resolvable image reference
 * and image attachment with a hex token. ExportAsync then asks CrfSignatureService for a
 * signature, inserts it above the verify line and writes UTF-8 without a byte-order mark. On
 * import, ImportAsync caps the file size and verifies the signature over the raw text, and
 * ParseMarkdown rebuilds the messages, turning hex tokens back into base64 data URIs. One
 * dictionary per export is shared across messages, so each image URL is resolved only once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EVNOVIO.Helpers;
using EVNOVIO.Models;
using Windows.Storage;

namespace EVNOVIO.Services
{
    /// <summary>
    /// CRF import/export functionality. Messages are stored as readable Markdown
    /// with per-message markers. Images are stored as hex <c>crf-image://</c>
    /// tokens, which <see cref="ParseMarkdown"/> turns back into base64
    /// <c>data:</c> URIs before building <see cref="CrfConversation"/>. Exported
    /// files carry a signature when one can be produced (see
    /// <see cref="CrfSignatureService"/>), and the signature is verified on import.
    /// </summary>
    public static class CrfConversationService
    {
        /// <summary>
        /// Import only accepts text with a line equal to this string after trimming, and that line
        /// may appear anywhere, not only first.
        /// </summary>
        private const string Header = "<!-- LORDAVIO LORLEVEL CRF v1 -->";
        /// <summary>
        /// Each metadata prefix is closed by " --&gt;" on the same line; ReadMetadata strips both
        /// and uses the first matching line.
        /// </summary>
        private const string TitlePrefix = "<!-- title: ";
        private const string ModelPrefix = "<!-- model: ";
        private const string SourcePrefix = "<!-- source: ";
        private const string WorkDirectoryPrefix = "<!-- workdir: ";
        /// <summary>
        /// Role headings are written after each message marker and are dropped again on import when
        /// they are the first line of a block.
        /// </summary>
        private const string UserHeading = "## 用户";
        private const string AssistantHeading = "## AI 回复";
        /// <summary>
        /// A block runs from a line of the form "&lt;!-- message: role --&gt;" to a line equal to
        /// MessageEnd; on import the role in the marker, not the heading, decides user or
        /// assistant.
        /// </summary>
        private const string MessagePrefix = "<!-- message: ";
        private const string MessageEnd = "<!-- end message -->";
        private const string ImageTokenPrefix = "crf-image://";
        /// <summary>
        /// Checked against the file size before import, and in RestoreImages against the length of
        /// each hex payload.
        /// </summary>
        private const ulong MaximumCrfFileSize = 16UL * 1024 * 1024;
        /// <summary>
        /// Export limit on raw image bytes, applied to data URIs and to files read by
        /// ReadBytesAsync; the hex token for an image is twice this long.
        /// </summary>
        private const int MaximumEmbeddedImageBytes = 8 * 1024 * 1024;

        /// <summary>
        /// Group 1 captures the alt text and group 2 a URL with no whitespace or closing
        /// parenthesis; an optional quoted title without spaces is matched but not written back by
        /// EncodeImagesAsync.
        /// </summary>
        private static readonly Regex MarkdownImageRegex = new(@"!\[([^\]]*)\]\(([^\s\)]+)(?:\s+""[^"" ]*"")?\)", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 runs until whitespace or a closing parenthesis, so it holds the content type,
        /// the slash and the hex digits of one token.
        /// </summary>
        private static readonly Regex ImageTokenRegex = new(@"crf-image://([^\s\)]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static async Task<CrfExportResult> ExportAsync(StorageFile file, string title, string model, IList<ChatMessage> messages, string source = "custom", string workDirectory = null)
        {
            if (file == null) throw new ArgumentNullException(nameof(file));
            var content = await BuildMarkdownAsync(title, model, messages, source, workDirectory);
            // Sign before writing so the signature covers the content that is saved.
            var signature = await CrfSignatureService.TrySignAsync(content);
            if (signature != null)
                content = InsertSignature(content, signature);
            using Stream stream = await file.OpenStreamForWriteAsync();
            // Truncate the stream so a previously longer file leaves no trailing bytes after the
            // new text.
            stream.SetLength(0);
            // UTF-8 without a byte-order mark; the reader in ImportAsync detects a mark if one is
            // present.
            using var writer = new StreamWriter(stream, new UTF8Encoding(false));
            await writer.WriteAsync(content);
            await writer.FlushAsync();
            // IsSigned reflects whether TrySignAsync returned a signature.
            return new CrfExportResult { IsSigned = signature != null };
        }

        public static async Task<CrfConversation> ImportAsync(StorageFile file)
        {
            if (file == null) throw new ArgumentNullException(nameof(file));
            var properties = await file.GetBasicPropertiesAsync();
            // The size is checked before reading, so an oversized file is rejected without being
            // loaded.
            if (properties.Size > MaximumCrfFileSize)
                throw new InvalidDataException("CRF 文件超过 16 MB，无法在此设备上导入。");
            using Stream stream = await file.OpenStreamForReadAsync();
            using var reader = new StreamReader(stream, Encoding.UTF8, true);
            var content = await reader.ReadToEndAsync();
            // Verification runs on the raw text, and its status and timestamp are copied onto the
            // parsed result; a parse failure still throws whatever the status is.
            var verification = await CrfSignatureService.VerifyAsync(content);
            var conversation = ParseMarkdown(content);
            conversation.SignatureStatus = verification.Status;
            conversation.SignatureTimestamp = verification.Timestamp;
            return conversation;
        }

        public static string BuildMarkdown(string title, string model, IList<ChatMessage> messages)
        {
            // Blocks on the async builder and always uses the custom source with no work
            // directory.
            return BuildMarkdownAsync(title, model, messages, "custom", null).GetAwaiter().GetResult();
        }

        public static async Task<string> BuildMarkdownAsync(string title, string model, IList<ChatMessage> messages, string source = "custom", string workDirectory = null)
        {
            var builder = new StringBuilder();
            // Shared by all messages of one export, so a URL used several times is fetched and
            // hex-encoded once; keys compare case-insensitively.
            var imageTokenCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            builder.AppendLine(Header);
            builder.AppendLine(TitlePrefix + EscapeMetadata(title, "新对话") + " -->");
            builder.AppendLine(ModelPrefix + EscapeMetadata(model, "auto") + " -->");
            builder.AppendLine(SourcePrefix + NormalizeSource(source) + " -->");
            if (!string.IsNullOrWhiteSpace(workDirectory))
                builder.AppendLine(WorkDirectoryPrefix + EscapeMetadata(workDirectory, string.Empty) + " -->");
            // Record the service verification URL so a handed-off .crf also carries it.
            builder.AppendLine("<!-- crf-verify: " + ServerConfig.GetCrfVerifyUrl() + " -->");
            builder.AppendLine();

            var exported = false;
            // A null list exports only the metadata lines and the empty-conversation note.
            foreach (var message in messages ?? new List<ChatMessage>())
            {
                // Skips null messages and messages with blank text and no attachments; a message
                // whose attachments are all non-image is still written, with empty content.
                if (message == null || string.IsNullOrWhiteSpace(message.Content) && (message.Attachments == null || message.Attachments.Count == 0)) continue;
                var isUser = string.Equals(message.Role, "user", StringComparison.OrdinalIgnoreCase);
                var isAssistant = string.Equals(message.Role, "assistant", StringComparison.OrdinalIgnoreCase);
                // Roles other than user and assistant, such as system, are left out.
                if (!isUser && !isAssistant) continue;
                builder.AppendLine(MessagePrefix + (isUser ? "user" : "assistant") + " -->");
                builder.AppendLine(isUser ? UserHeading : AssistantHeading);
                builder.AppendLine();
                // Inline images and image attachments are embedded as image tokens.
                var content = await EncodeImagesAsync((message.Content ?? string.Empty).Replace("\r\n", "\n").Replace("\r", "\n"), imageTokenCache);
                // Attachment images are appended after the text, each on its own line.
                content = await AppendImageAttachmentsAsync(content, message.Attachments, imageTokenCache);
                builder.AppendLine(content);
                // Reasoning is exported only for assistant messages: a marker line follows the
                // reply, then each reasoning line prefixed with "> ", so ParseMarkdown can split
                // it off again.
                if (isAssistant && !string.IsNullOrWhiteSpace(message.ReasoningContent))
                {
                    builder.AppendLine();
                    builder.AppendLine("> [推理过程]");
                    foreach (var reasoningLine in message.ReasoningContent.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'))
                        builder.AppendLine("> " + reasoningLine);
                }
                builder.AppendLine(MessageEnd);
                builder.AppendLine();
                exported = true;
            }
            // With nothing exported, the file holds only metadata and a note, which ParseMarkdown
            // rejects because it finds no messages.
            if (!exported)
                builder.AppendLine("<!-- 此对话暂无消息 -->");
            return builder.ToString();
        }

        private static CrfConversation ParseMarkdown(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
                throw new InvalidDataException("CRF 文件为空。");
            // Line endings are normalised to LF first, so trimming and marker comparisons work on
            // CRLF and CR files as well.
            var lines = (content.IndexOf('\r') >= 0 ? content.Replace("\r\n", "\n").Replace("\r", "\n") : content).Split('\n');
            if (!lines.Any(line => string.Equals(line.Trim(), Header, StringComparison.Ordinal)))
                throw new InvalidDataException("这不是有效的 LORDAVIO LORLEVEL CRF 文件。");
            // Each metadata value comes from the first matching line anywhere in the file and
            // falls back to a default when it is missing or blank.
            var conversation = new CrfConversation
            {
                Title = ReadMetadata(lines, TitlePrefix, "新对话"),
                Model = ReadMetadata(lines, ModelPrefix, "auto"),
                Source = NormalizeSource(ReadMetadata(lines, SourcePrefix, "custom")),
                WorkDirectory = ReadMetadata(lines, WorkDirectoryPrefix, null)
            };
            var index = 0;
            while (index < lines.Length)
            {
                var line = lines[index].Trim();
                // Lines outside message blocks are skipped one at a time, including metadata, the
                // signature and the empty-conversation note.
                if (!line.StartsWith(MessagePrefix, StringComparison.Ordinal) || !line.EndsWith(" -->", StringComparison.Ordinal))
                {
                    index++;
                    continue;
                }
                // Strips the prefix and the trailing " -->". For "<!-- message: user -->" that is
                // length 22 minus 14 minus 4, leaving "user".
                var role = line.Substring(MessagePrefix.Length, line.Length - MessagePrefix.Length - 4).Trim();
                var isUser = string.Equals(role, "user", StringComparison.OrdinalIgnoreCase);
                var isAssistant = string.Equals(role, "assistant", StringComparison.OrdinalIgnoreCase);
                // A marker with an unknown role is skipped, and its body lines are then scanned as
                // ordinary lines.
                if (!isUser && !isAssistant)
                {
                    index++;
                    continue;
                }
                index++;
                var block = new List<string>();
                // Collects lines up to the end marker. Without an end marker the block runs to the
                // end of the text, and any content line that trims to the marker closes the block
                // at that point.
                while (index < lines.Length && !string.Equals(lines[index].Trim(), MessageEnd, StringComparison.Ordinal))
                {
                    block.Add(lines[index]);
                    index++;
                }
                // Step past the end marker so the outer loop resumes on the next line.
                if (index < lines.Length) index++;
                // Only a heading on the first line is removed, whichever role it names; the
                // surrounding blank lines are then trimmed.
                if (block.Count > 0 && (string.Equals(block[0].Trim(), UserHeading, StringComparison.Ordinal) || string.Equals(block[0].Trim(), AssistantHeading, StringComparison.Ordinal))) block.RemoveAt(0);
                while (block.Count > 0 && string.IsNullOrWhiteSpace(block[0])) block.RemoveAt(0);
                while (block.Count > 0 && string.IsNullOrWhiteSpace(block[^1])) block.RemoveAt(block.Count - 1);
                string reasoning = null;
                if (isAssistant)
                {
                    // Everything from the first line that trims to the reasoning marker through
                    // the end of the block becomes reasoning and is removed from the reply.
                    var reasoningStart = block.FindIndex(line => string.Equals(line.Trim(), "> [推理过程]", StringComparison.Ordinal));
                    if (reasoningStart >= 0)
                    {
                        // Lines written as "> text" drop exactly two characters, which keeps any
                        // further indentation; other lines lose all leading '>' characters and
                        // whitespace.
                        var reasoningLines = block.Skip(reasoningStart + 1).Select(line => line.StartsWith("> ", StringComparison.Ordinal) ? line.Substring(2) : line.TrimStart('>').TrimStart()).ToList();
                        reasoning = string.Join("\n", reasoningLines).Trim();
                        block.RemoveRange(reasoningStart, block.Count - reasoningStart);
                        while (block.Count > 0 && string.IsNullOrWhiteSpace(block[^1])) block.RemoveAt(block.Count - 1);
                    }
                }
                // Image tokens become data URIs here. A block whose restored content is blank,
                // such as a reply with only reasoning, is not added.
                var messageContent = RestoreImages(string.Join("\n", block).Trim());
                if (!string.IsNullOrWhiteSpace(messageContent))
                    conversation.Messages.Add(new ChatMessage { Role = isUser ? "user" : "assistant", Content = messageContent, ReasoningContent = reasoning });
            }
            // Header and metadata alone are rejected; at least one message is required.
            if (conversation.Messages.Count == 0)
                throw new InvalidDataException("CRF 文件中没有可导入的用户问题或 AI 回复。");
            return conversation;
        }

        /// <summary>
        /// When a prefix repeats, the first line wins; a blank value yields the fallback.
        /// </summary>
        private static string ReadMetadata(string[] lines, string prefix, string fallback)
        {
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (trimmed.StartsWith(prefix, StringComparison.Ordinal) && trimmed.EndsWith(" -->", StringComparison.Ordinal))
                {
                    var value = trimmed.Substring(prefix.Length, trimmed.Length - prefix.Length - 4).Trim();
                    return string.IsNullOrWhiteSpace(value) ? fallback : value;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Keeps a value on one comment line: newlines become spaces and "--&gt;" is removed so the
        /// value cannot close the comment. For example, "a--&gt;b\nc" becomes "ab c". Blank results
        /// give the fallback.
        /// </summary>
        private static string EscapeMetadata(string value, string fallback)
        {
            var safe = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Replace("-->", "");
            return string.IsNullOrWhiteSpace(safe) ? fallback : safe.Trim();
        }

        /// <summary>
        /// Maps official in any casing to official, and "thirdparty:X" to "thirdparty:" plus X
        /// escaped, with an empty X becoming API. Everything else, null included, becomes custom.
        /// </summary>
        private static string NormalizeSource(string source)
        {
            if (string.Equals(source, "official", StringComparison.OrdinalIgnoreCase)) return "official";
            // Third-party source carries the provider identifier.
            // Format: "thirdparty:ProviderId" or "thirdparty:API"
            if (!string.IsNullOrWhiteSpace(source) && source.StartsWith("thirdparty:", StringComparison.OrdinalIgnoreCase))
            {
                var apiPart = source.Substring("thirdparty:".Length);
                return "thirdparty:" + EscapeMetadata(apiPart, "API");
            }
            return "custom";
        }

        public static string GetThirdPartySource(string apiName) => "thirdparty:" + EscapeMetadata(apiName, "API");
        /// <summary>
        /// Returns true for every value other than official, including custom and null.
        /// </summary>
        public static bool IsThirdPartySource(string source) => !string.Equals(source, "official", StringComparison.OrdinalIgnoreCase);

        private static string InsertSignature(string content, CrfSignatureData signature)
        {
            // The marker is inserted into the text returned by CrfSignatureService.Normalize, so
            // the file is written in that normalised form.
            var normalized = CrfSignatureService.Normalize(content);
            // The marker fields are joined with dots after a v1 tag; the timestamp uses invariant
            // culture so it is written the same way on any locale.
            var marker = "<!-- crf-signature: v1." + signature.KeyId + "." + signature.Signature + "."
                + signature.Timestamp.ToString(CultureInfo.InvariantCulture) + " -->";
            // Insert just above the verify URL marker.
            var verifyIndex = normalized.IndexOf("<!-- crf-verify: ", StringComparison.Ordinal);
            // Without a verify line the text is returned with no marker; BuildMarkdownAsync always
            // writes one, so exported files carry the signature just before it.
            return verifyIndex >= 0 ? normalized.Insert(verifyIndex, marker + "\n") : normalized;
        }

        private static async Task<string> EncodeImagesAsync(string content, IDictionary<string, string> imageTokenCache)
        {
            if (string.IsNullOrEmpty(content)) return content;
            var matches = MarkdownImageRegex.Matches(content);
            if (matches.Count == 0) return content;
            // Images inside code spans stay as written. The matches are walked
            // by hand so that image resolution can be awaited.
            var codeSpans = MarkdownHelper.FindCodeSpans(content);
            var builder = new StringBuilder(content.Length);
            var previousEnd = 0;
            foreach (Match match in matches)
            {
                // A match inside a code span is skipped without moving previousEnd, so its
                // original text is copied with the next append.
                if (MarkdownHelper.IsInsideCodeSpan(codeSpans, match.Index))
                    continue;
                // Copy the text between the previous image and this one unchanged.
                builder.Append(content, previousEnd, match.Index - previousEnd);
                var url = match.Groups[2].Value;
                // Keep the original URL when the image cannot be embedded.
                var resolved = await TryBuildImageTokenAsync(url, imageTokenCache);
                builder.Append("![");
                builder.Append(match.Groups[1].Value);
                builder.Append("](");
                builder.Append(resolved ?? url);
                builder.Append(")");
                previousEnd = match.Index + match.Length;
            }
            // Append the remaining text after the last image.
            builder.Append(content, previousEnd, content.Length - previousEnd);
            return builder.ToString();
        }

        private static async Task<string> TryBuildImageTokenAsync(string imageUrl, IDictionary<string, string> imageTokenCache = null)
        {
            try
            {
                // Reuse tokens already built for the same URL or path during this export.
                if (imageTokenCache != null && imageTokenCache.TryGetValue(imageUrl, out var cachedToken))
                    return cachedToken;
                // Resolution order: cached token, base64 data URI, local file URI, then an
                // absolute or server-relative URL fetched through ChatService.
                if (!TryDecodeDataImageUri(imageUrl, out var dataContentType, out var dataBytes))
                {
                    if (imageUrl.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                    {
                        // Local files take their content type from the storage file and are
                        // size-checked in ReadBytesAsync.
                        var file = await StorageFile.GetFileFromPathAsync(new Uri(imageUrl).LocalPath);
                        dataContentType = file.ContentType;
                        dataBytes = await ReadBytesAsync(file);
                    }
                    else
                    {
                        // Server-relative URLs are resolved against the configured server.
                        var resolved = imageUrl;
                        // A value that is not an absolute URI is joined to the configured server
                        // URL with exactly one slash between them; an unusable server URL gives
                        // null.
                        if (!Uri.TryCreate(resolved, UriKind.Absolute, out var uri))
                        {
                            if (!Uri.TryCreate(ServerConfig.GetServerUrl().TrimEnd('/') + "/", UriKind.Absolute, out var serverBase))
                                return null;
                            uri = new Uri(serverBase, resolved.TrimStart('/'));
                            resolved = uri.AbsoluteUri;
                        }
                        var result = await ChatService.Instance.GetGeneratedImageAsync(resolved, null, true);
                        // A failed download yields null, and the caller then keeps the original
                        // URL.
                        if (result?.File == null) return null;
                        dataContentType = result.ContentType;
                        dataBytes = await ReadBytesAsync(result.File);
                    }
                }
                if (dataBytes == null || dataBytes.Length == 0 || string.IsNullOrWhiteSpace(dataContentType)) return null;
                var token = ImageTokenPrefix + dataContentType + "/" + BytesToHex(dataBytes);
                // Only successful tokens are cached, so a URL that failed is tried again if it
                // appears again.
                imageTokenCache?.Add(imageUrl, token);
                return token;
            }
            catch (InvalidDataException)
            {
                // Size-limit errors propagate and abort the export; any other failure returns
                // null.
                throw;
            }
            catch
            {
                return null;
            }
        }

        private static async Task<string> AppendImageAttachmentsAsync(string content, IList<ChatAttachment> attachments, IDictionary<string, string> imageTokenCache)
        {
            var builder = new StringBuilder(content ?? string.Empty);
            foreach (var attachment in attachments ?? new List<ChatAttachment>())
            {
                // Only image attachments with a file path are embedded; other attachments, and
                // images whose token fails, add nothing.
                if (attachment == null || !string.Equals(attachment.Type, "image", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(attachment.FilePath)) continue;
                var token = await TryBuildImageTokenAsync(attachment.FilePath, imageTokenCache);
                if (string.IsNullOrWhiteSpace(token)) continue;
                // Starts a new line when the text does not already end in whitespace, so each
                // image sits on its own line.
                if (builder.Length > 0 && !char.IsWhiteSpace(builder[^1])) builder.AppendLine();
                builder.Append("![");
                // The alt text uses the original name when present and the stored file name
                // otherwise.
                builder.Append(string.IsNullOrWhiteSpace(attachment.OriginalName) ? attachment.FileName : attachment.OriginalName);
                builder.Append("](");
                builder.Append(token);
                builder.AppendLine(")");
            }
            return builder.ToString();
        }

        private static string RestoreImages(string content)
        {
            return ImageTokenRegex.Replace(content ?? string.Empty, match =>
            {
                var payload = match.Groups[1].Value;
                // Finds the second slash, because the content type contains one itself:
                // image/png/8950 splits after png. With fewer than two slashes IndexOf returns -1,
                // and the token stays as text.
                var slash = payload.IndexOf('/', payload.IndexOf('/') + 1);
                // A trailing slash with no hex after it also leaves the token unchanged.
                if (slash <= 0 || slash == payload.Length - 1) return match.Value;
                var contentType = payload.Substring(0, slash);
                var hex = payload.Substring(slash + 1);
                if (hex.Length > (int)MaximumCrfFileSize)
                    throw new InvalidDataException("CRF 文件中的图片超过 8 MB，无法在此设备上导入。");
                // Invalid hex gives null, and the token text is kept instead of failing the
                // import.
                var bytes = HexToBytes(hex);
                return bytes == null || bytes.Length == 0 ? match.Value : "data:" + contentType + ";base64," + Convert.ToBase64String(bytes);
            });
        }

        private static bool TryDecodeDataImageUri(string value, out string contentType, out byte[] bytes)
        {
            contentType = null;
            bytes = null;
            // Only base64 data URIs of an image type are decoded here; any other value falls
            // through to file or URL handling.
            if (string.IsNullOrWhiteSpace(value) || !value.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)) return false;
            var comma = value.IndexOf(',');
            if (comma < 0) return false;
            // Skips "data:" and reads up to the comma. For data:image/png;base64,AAAA the header
            // is image/png;base64 and the type is image/png.
            var header = value.Substring(5, comma - 5);
            if (!header.EndsWith(";base64", StringComparison.OrdinalIgnoreCase)) return false;
            contentType = header.Substring(0, header.Length - ";base64".Length);
            try
            {
                // Rejects by length before decoding: 8 MiB needs at most (8388608 + 2) / 3 * 4 =
                // 11184812 base64 characters.
                if (value.Length - comma - 1 > (MaximumEmbeddedImageBytes + 2) / 3 * 4)
                    throw new InvalidDataException("图片超过 8 MB，无法导出到 CRF。");
                bytes = Convert.FromBase64String(value.Substring(comma + 1));
                // 11184812 characters can still decode to 8388609 bytes, one over the limit, so
                // the decoded length is checked again.
                if (bytes.Length > MaximumEmbeddedImageBytes)
                    throw new InvalidDataException("图片超过 8 MB，无法导出到 CRF。");
                return bytes.Length > 0;
            }
            catch (InvalidDataException)
            {
                throw;
            }
            catch
            {
                // Malformed base64 means the value is not treated as a data URI.
                contentType = null;
                return false;
            }
        }

        private static async Task<byte[]> ReadBytesAsync(StorageFile file)
        {
            // The size comes from file properties and is checked before any bytes are read.
            var properties = await file.GetBasicPropertiesAsync();
            if (properties.Size > MaximumEmbeddedImageBytes)
                throw new InvalidDataException("图片超过 8 MB，无法在此设备上导出到 CRF。");
            using Stream stream = await file.OpenStreamForReadAsync();
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            return memory.ToArray();
        }

        private static string BytesToHex(byte[] bytes)
        {
            // Two uppercase hex digits per byte, so a token is twice the image size.
            var builder = new StringBuilder(bytes.Length * 2);
            foreach (var item in bytes)
                builder.Append(item.ToString("X2"));
            return builder.ToString();
        }

        private static byte[] HexToBytes(string value)
        {
            // Blank input or an odd length returns null instead of throwing.
            if (string.IsNullOrWhiteSpace(value) || value.Length % 2 != 0) return null;
            var bytes = new byte[value.Length / 2];
            for (var index = 0; index < bytes.Length; index++)
            {
                var high = HexValue(value[index * 2]);
                var low = HexValue(value[index * 2 + 1]);
                if (high < 0 || low < 0) return null;
                // High nibble first: "0A" gives 0 << 4 | 10 = 10.
                bytes[index] = (byte)((high << 4) | low);
            }
            return bytes;
        }

        /// <summary>
        /// Accepts either letter case; -1 marks any other character, so HexToBytes can reject the
        /// whole payload.
        /// </summary>
        private static int HexValue(char value)
        {
            if (value >= '0' && value <= '9') return value - '0';
            if (value >= 'A' && value <= 'F') return value - 'A' + 10;
            if (value >= 'a' && value <= 'f') return value - 'a' + 10;
            return -1;
        }
    }
}
