/*
 * Edits .pptx packages in memory and lists or moves files under a working folder, and each
 * operation returns a string built by Json from an anonymous object with a success flag plus a
 * code and message on failure. To insert an image, the package is unpacked into a name-to-bytes
 * dictionary and the target slide is chosen by presentation order. A p:pic element is then added
 * to that slide, along with a media entry, a slide relationship and, when needed, a content-type
 * default, and the whole package is rebuilt and written over the original file. Folder listing and
 * file moves resolve paths relative to the working folder, and their exceptions become failure
 * JSON.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.Storage;

namespace EVNOVIO.Services
{
    // 办公工具（读目录 / 移动文件 / 向 PPT 插图）的具体实现。
    // 设计原则：
    // 1) 统一输入参数解析、统一 JSON 输出格式，模型能稳定识别成功/失败；
    // 2) PPT 编辑直接实现 Open XML （.pptx 本质是 ZIP）。
    internal static partial class OfficialTools
    {
        // 向指定页插入一张图片，补齐关系与内容类型后写回原文件。
        private static async Task<string> GetInsertImageToPptAsync(byte[] pptxBytes, string slideText, string imageFile, uint pixelWidth, uint pixelHeight, byte[] imageBytes, string mimeType, StorageFile pptxFile, string fileId)
        {
            // Any exception from parsing, unpacking or writing becomes an INSERT_FAILED result
            // instead of propagating.
            try
            {
                // Every later edit replaces or adds values in this dictionary, and RebuildZip
                // writes all of them back, so untouched parts keep their bytes.
                Dictionary<string, byte[]> entries = ReadZipEntries(pptxBytes);
                // Slide parts follow the slide list in presentation.xml (falling back to SlideNumber
                // order), and that order decides which part counts as page N.
                List<string> slides = entries.Keys
                    .Where(key => key.StartsWith("ppt/slides/slide", StringComparison.OrdinalIgnoreCase)
                        && key.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                        && !key.Contains("_rels/"))
                    .OrderBy(part => SlideNumber(part))
                    .ToList();
                // Names from presentation.xml are mapped back to the exact keys found in the
                // package, and targets with no matching part are dropped.
                List<string> presented = PresentationSlideOrder(entries)
                    .Select(part => slides.FirstOrDefault(s => string.Equals(s, part, StringComparison.OrdinalIgnoreCase)))
                    .Where(part => part != null)
                    .ToList();
                // The presentation order replaces the numeric order only when at least one slide
                // resolved; otherwise the SlideNumber ordering stands.
                if (presented.Count > 0)
                {
                    slides = presented;
                }
                if (slides.Count == 0)
                {
                    return Json(new { success = false, code = "INVALID_PPTX", message = "不是有效的 PPT 演示文稿" });
                }

                // A missing, non-numeric, zero or negative page picks the last slide; for example
                // "0" on a 4-slide deck gives 4, while "5" on that deck fails below.
                int slide = int.TryParse(slideText, out int requested) && requested >= 1 ? requested : slides.Count;
                if (slide > slides.Count)
                {
                    return Json(new { success = false, code = "INVALID_SLIDE", message = "页码超出范围：共 " + slides.Count.ToString() + " 页" });
                }

                string slidePart = slides[slide - 1];
                XDocument doc;
                using (var stream = new MemoryStream(entries[slidePart]))
                {
                    doc = XDocument.Load(stream);
                }

                // 新图形的 id 取当前页最大 id + 1。
                int shapeId = 1;
                // Ids are gathered from every cNvPr on the slide, including grouped shapes, and
                // non-numeric ids are skipped; ids 2, 3 and 7 give 8.
                foreach (XElement element in doc.Descendants().Where(e => e.Name.LocalName == "cNvPr"))
                {
                    if (int.TryParse((string)element.Attribute("id"), out int id) && id >= shapeId)
                    {
                        shapeId = id + 1;
                    }
                }

                // The relationships part sits beside the slide, so ppt/slides/slide3.xml maps to
                // ppt/slides/_rels/slide3.xml.rels.
                string relsPart = "ppt/slides/_rels/" + Path.GetFileName(slidePart) + ".rels";
                int relNumber = 1;
                if (entries.TryGetValue(relsPart, out byte[] relsBytes))
                {
                    // The rels text is scanned with a regex rather than parsed, and only ids of
                    // the form rIdN count; rId1 and rId4 give rId5, and no rels part gives rId1.
                    foreach (Match match in Regex.Matches(Encoding.UTF8.GetString(relsBytes), "Id=\"rId(\\d+)\""))
                    {
                        if (int.TryParse(match.Groups[1].Value, out int number) && number >= relNumber)
                        {
                            relNumber = number + 1;
                        }
                    }
                }

                string relId = "rId" + relNumber.ToString();
                // The extension is kept without its dot, e.g. ".png" gives "png"; it names the
                // media part and keys the content-type default.
                string extension = GetExtension(imageFile) == ".jpeg" ? "jpeg" : GetExtension(imageFile).TrimStart('.');
                // The media name reuses the relationship number and gains _1, _2 and so on while
                // taken, so an existing image5.png leads to image5_1.png.
                string mediaName = "image" + relNumber.ToString() + "." + extension;
                int suffix = 1;
                while (entries.ContainsKey("ppt/media/" + mediaName))
                {
                    mediaName = "image" + relNumber.ToString() + "_" + (suffix++).ToString() + "." + extension;
                }

                // 像素换算为 EMU，按 16:9 页面限制最大尺寸，水平居中、贴近底部。
                long width = pixelWidth * 9525L;
                long height = pixelHeight * 9525L;
                // 9525 EMU is one pixel at 96 DPI; a width over 10 inches is capped and the height
                // scaled in proportion, e.g. 1920×1080 px becomes 9144000×5143500 EMU.
                if (width > 9144000L)
                {
                    height = height * 9144000L / width;
                    width = 9144000L;
                }
                // The height is then capped at 6 inches the same way; a zero pixel size skips both
                // caps, so neither division runs with a zero divisor.
                if (height > 5486400L)
                {
                    width = width * 5486400L / height;
                    height = 5486400L;
                }
                // Offsets use a fixed 12192000×6858000 EMU slide rather than the size stored in
                // the package; the 1920×1080 example lands at x 1524000 and y 1314500, 400000 EMU
                // above the bottom.
                long offsetX = (12192000L - width) / 2L;
                long offsetY = 6858000L - height - 400000L;

                XNamespace p = "http://schemas.openxmlformats.org/presentationml/2006/main";
                XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
                XNamespace r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

                // The blip's r:embed must equal the relationship id added to the rels part below,
                // and stretch/fillRect scales the image to the xfrm extent.
                var picture = new XElement(p + "pic",
                    new XElement(p + "nvPicPr",
                        new XElement(p + "cNvPr",
                            new XAttribute("id", shapeId),
                            new XAttribute("name", "Picture " + shapeId.ToString())),
                        new XElement(p + "cNvPicPr",
                            new XElement(a + "picLocks", new XAttribute("noChangeAspect", "1"))),
                        new XElement(p + "nvPr")),
                    new XElement(p + "blipFill",
                        new XElement(a + "blip", new XAttribute(r + "embed", relId)),
                        new XElement(a + "stretch", new XElement(a + "fillRect"))),
                    new XElement(p + "spPr",
                        new XElement(a + "xfrm",
                            new XElement(a + "off",
                                new XAttribute("x", offsetX),
                                new XAttribute("y", offsetY)),
                            new XElement(a + "ext",
                                new XAttribute("cx", width),
                                new XAttribute("cy", height))),
                        new XElement(a + "prstGeom",
                            new XAttribute("prst", "rect"),
                            new XElement(a + "avLst"))));

                // A slide without p:cSld/p:spTree fails here, before any entry has changed, so the
                // file on disk is left as it was.
                XElement shapeTree = doc.Root?.Element(p + "cSld")?.Element(p + "spTree");
                if (shapeTree == null)
                {
                    return Json(new { success = false, code = "INVALID_PPTX", message = "幻灯片缺少图形树" });
                }
                // Appending puts the picture last in the shape tree, which draws it above the
                // existing shapes.
                shapeTree.Add(picture);

                using (var output = new MemoryStream())
                {
                    // The re-serialized slide replaces its original bytes in the dictionary.
                    doc.Save(output);
                    entries[slidePart] = output.ToArray();
                }

                entries["ppt/media/" + mediaName] = imageBytes;

                string rels;
                if (entries.TryGetValue(relsPart, out byte[] existingRels))
                {
                    rels = Encoding.UTF8.GetString(existingRels);
                }
                else
                {
                    // A slide that had no relationships part gets a new, empty Relationships
                    // document.
                    rels = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"></Relationships>";
                }
                // The target is relative to ppt/slides, so ../media/imageN.ext resolves to the
                // media part added above.
                rels = rels.Replace("</Relationships>", "<Relationship Id=\"" + relId + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"../media/" + mediaName + "\"/></Relationships>");
                entries[relsPart] = Encoding.UTF8.GetBytes(rels);

                // A default is added only when no Extension entry for this extension exists,
                // compared case-insensitively; if the package has no [Content_Types].xml, it is
                // left without one.
                if (entries.TryGetValue("[Content_Types].xml", out byte[] typesBytes))
                {
                    string types = Encoding.UTF8.GetString(typesBytes);
                    string defaultType = "<Default Extension=\"" + extension + "\" ContentType=\"" + mimeType + "\"/>";
                    if (types.IndexOf("Extension=\"" + extension + "\"", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        types = types.Replace("</Types>", defaultType + "</Types>");
                        entries["[Content_Types].xml"] = Encoding.UTF8.GetBytes(types);
                    }
                }

                byte[] package = RebuildZip(entries);
                using (Stream stream = await pptxFile.OpenStreamForWriteAsync())
                {
                    // Truncating first keeps the tail of a longer old file from surviving after a
                    // shorter package is written.
                    stream.SetLength(0L);
                    await stream.WriteAsync(package, 0, package.Length);
                    await stream.FlushAsync();
                }

                // The reported page is the resolved one, so a defaulted request shows the actual
                // last page number.
                return Json(new { success = true, fileId, slide, message = "已向 " + fileId + " 第 " + slide.ToString() + " 页插入图片 " + imageFile });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, code = "INSERT_FAILED", message = ex.Message });
            }
        }

        // Returns slide part names in presentation order, read from presentation.xml and its rels.
        private static List<string> PresentationSlideOrder(Dictionary<string, byte[]> entries)
        {
            // An empty list tells the caller to keep the numeric slide order; this happens
            // whenever presentation.xml or its rels part is absent.
            var order = new List<string>();
            if (!entries.TryGetValue("ppt/presentation.xml", out byte[] presBytes)
                || !entries.TryGetValue("ppt/_rels/presentation.xml.rels", out byte[] presRelsBytes))
            {
                return order;
            }
            XDocument pres;
            XDocument presRels;
            using (var stream = new MemoryStream(presBytes))
            {
                pres = XDocument.Load(stream);
            }
            using (var stream = new MemoryStream(presRelsBytes))
            {
                presRels = XDocument.Load(stream);
            }
            XNamespace r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            var targets = new Dictionary<string, string>();
            // Relationship ids map to targets, and a repeated id keeps its last target.
            foreach (XElement rel in presRels.Descendants().Where(e => e.Name.LocalName == "Relationship"))
            {
                string id = (string)rel.Attribute("Id");
                string target = (string)rel.Attribute("Target");
                if (id != null && target != null)
                {
                    targets[id] = target;
                }
            }
            // sldId elements appear in display order, and each refers to its slide through the
            // r:id attribute.
            foreach (XElement sldId in pres.Descendants().Where(e => e.Name.LocalName == "sldId"))
            {
                string rid = (string)sldId.Attribute(r + "id");
                if (rid != null && targets.TryGetValue(rid, out string target))
                {
                    // Absolute targets lose their leading slash, and relative ones are resolved
                    // from the ppt folder, so "slides/slide2.xml" becomes "ppt/slides/slide2.xml".
                    order.Add(target.StartsWith("/") ? target.TrimStart('/') : "ppt/" + target);
                }
            }
            return order;
        }

        // 列出工作文件夹（或其下相对路径）中的子目录与文件。
        private static async Task<string> ListFolderAsync(JObject args, StorageFolder workingFolder)
        {
            string path = Value(args, "path");
            try
            {
                StorageFolder folder = workingFolder;
                // A null or empty segment list leaves the working folder itself as the one listed.
                var segments = LocalComputerService.SafeRelativeSegments(path);
                if (segments != null && segments.Count > 0)
                {
                    folder = await LocalComputerService.WalkFoldersAsync(workingFolder, segments, segments.Count, false);
                }

                IReadOnlyList<StorageFolder> folders = await folder.GetFoldersAsync();
                IReadOnlyList<StorageFile> files = await folder.GetFilesAsync();
                var items = new JArray();

                // Folders come first and files second, each group sorted by name, and the text
                // summary below follows the same order.
                foreach (IStorageItem item in folders.OrderBy(i => i.Name))
                {
                    items.Add(new JObject { ["name"] = item.Name, ["type"] = "folder" });
                }

                foreach (StorageFile file in files.OrderBy(i => i.Name))
                {
                    // A file whose properties cannot be read is still listed, with size 0.
                    long size = 0L;
                    try
                    {
                        size = (long)(await file.GetBasicPropertiesAsync()).Size;
                    }
                    catch
                    {
                        // 读不到大小时按 0 记录。
                    }
                    items.Add(new JObject { ["name"] = file.Name, ["type"] = "file", ["size"] = size });
                }

                var text = new StringBuilder();
                // The header count is the number of folders plus files, matching the items listed
                // below it.
                text.Append("目录: " + folder.Path + "  (" + (folders.Count + files.Count).ToString() + " 项)");
                foreach (JObject entry in items)
                {
                    if (string.Equals(entry.Value<string>("type"), "folder", StringComparison.OrdinalIgnoreCase))
                    {
                        text.Append("\n  [目录] " + entry.Value<string>("name") + "/");
                    }
                    else
                    {
                        text.Append("\n  [文件] " + entry.Value<string>("name"));
                    }
                }

                // Both the structured items and the readable text are returned, together with the
                // resolved folder path.
                return Json(new { success = true, path = folder.Path, items, text = text.ToString() });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, code = "READ_FAILED", message = ex.Message });
            }
        }

        // 在工作文件夹内移动文件，目标已存在时覆盖。
        private static async Task<string> MoveFileAsync(JObject args, StorageFolder workingFolder)
        {
            string from = Value(args, "from");
            string to = Value(args, "to");
            // Blank arguments are rejected before any storage access.
            if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to))
            {
                return Json(new { success = false, code = "INVALID_ARGS", message = "from 与 to 不能为空" });
            }

            try
            {
                // A null result means the source could not be resolved, and it is reported as
                // NOT_FOUND rather than as a move failure.
                StorageFile source = await ResolveFileAsync(workingFolder, from);
                if (source == null)
                {
                    return Json(new { success = false, code = "NOT_FOUND", message = "源文件不存在：" + from });
                }

                // The destination is split into its parent folder and leaf name, which MoveAsync
                // takes separately.
                Tuple<StorageFolder, string> target = await ResolveParentAndLeafAsync(workingFolder, to);
                // ReplaceExisting overwrites a file already at the destination instead of failing
                // or renaming.
                await source.MoveAsync(target.Item1, target.Item2, NameCollisionOption.ReplaceExisting);
                return Json(new { success = true, from, to, message = to });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, code = "MOVE_FAILED", message = ex.Message });
            }
        }
    }
}
