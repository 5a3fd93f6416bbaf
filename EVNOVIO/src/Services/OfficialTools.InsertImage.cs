/*
 * Inserts an image file into a Word or PowerPoint document from the working folder by rewriting
 * the document's zip package in memory. InsertImageAsync checks the arguments and resolves both
 * files. It maps the image extension to a MIME type, decodes the image to get its pixel size and
 * buffers the document. It then edits a DOCX itself or hands a PPTX to InsertImageIntoPptxAsync.
 * Both paths unpack the package with ReadZipEntries, add the picture markup to the main XML part,
 * store the image bytes under media, append a relationship and register a Default content type
 * when the extension is missing, then RebuildZip the entries and overwrite the original file. Each
 * outcome is reported as a JSON string built by Json, with an error code for each rejected case.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Storage;
using Windows.Graphics.Imaging;

namespace EVNOVIO.Services
{
    internal static partial class OfficialTools
    {
        // ========== insert_image ==========

        internal static async Task<string> InsertImageAsync(JObject args, StorageFolder workingFolder)
        {
            // slide is read here but used only by the PPTX branch; the DOCX path ignores it.
            var fileId = Value(args, "file_id");
            var imageFile = Value(args, "image_file");
            var slide = Value(args, "slide");  // Optional: for PPTX target slide

            // Both names are required, while a missing slide simply falls back to the first slide
            // later.
            if (string.IsNullOrWhiteSpace(fileId) || string.IsNullOrWhiteSpace(imageFile))
                return Json(new { success = false, error = "INVALID_ARGS", message = "file_id 与 image_file 不能为空" });

            // Both names are resolved against workingFolder, and a null from either lookup
            // produces a single NOT_FOUND result.
            var docFile = await ResolveFileAsync(workingFolder, fileId);
            var imgFile = await ResolveFileAsync(workingFolder, imageFile);
            if (docFile == null || imgFile == null)
                return Json(new { success = false, error = "NOT_FOUND", message = "找不到文档或图片文件" });

            // The image type is judged only from the extension of the name passed in, before any
            // decoding. The MIME type chosen here later feeds the content type entry and, for
            // PPTX, the stored media file extension.
            var imageExt = GetExtension(imageFile);
            string mimeType;
            switch (imageExt)
            {
                case ".png": mimeType = "image/png"; break;
                case ".jpg":
                case ".jpeg": mimeType = "image/jpeg"; break;
                case ".gif": mimeType = "image/gif"; break;
                case ".bmp": mimeType = "image/bmp"; break;
                default:
                    return Json(new { success = false, error = "UNSUPPORTED_FORMAT", message = "仅支持 png/jpg/jpeg/gif/bmp 图片" });
            }

            try
            {
                byte[] imageBytes;
                uint pixelWidth, pixelHeight;

                // The stream is used twice. BitmapDecoder reads the pixel dimensions, then the raw
                // bytes are copied unchanged, so the image is embedded as-is without re-encoding.
                using (var imageStream = await imgFile.OpenAsync(FileAccessMode.Read))
                {
                    var decoder = await BitmapDecoder.CreateAsync(imageStream);
                    pixelWidth = decoder.PixelWidth;
                    pixelHeight = decoder.PixelHeight;

                    // Decoding moves the stream position, so rewinding to 0 makes the copy capture
                    // the whole file rather than only what is left after the decoder.
                    imageStream.Seek(0);
                    using (var ms = new MemoryStream())
                    {
                        await imageStream.AsStreamForRead().CopyToAsync(ms);
                        imageBytes = ms.ToArray();
                    }
                }

                // A zero dimension would give a zero-sized extent, so such images are rejected
                // before any document work.
                if (pixelWidth == 0 || pixelHeight == 0)
                    return Json(new { success = false, error = "INVALID_IMAGE", message = "无法读取图片尺寸" });
                // The size limit is checked against the bytes already read in full, not against
                // the file's reported size.
                if (imageBytes.Length > MaximumFileSize)
                    return Json(new { success = false, error = "FILE_TOO_LARGE", message = "图片超过 10MB 限制" });

                // The document type is checked only after the image has been decoded, so a bad
                // image is reported ahead of an unsupported document.
                var docExt = GetExtension(fileId);
                if (docExt != ".docx" && docExt != ".pptx")
                    return Json(new { success = false, error = "UNSUPPORTED_FORMAT", message = "仅支持 docx / pptx 文档" });

                byte[] docBytes;
                // The whole document is buffered so that either branch can edit the in-memory copy
                // and then overwrite the file in one write.
                using (var docStream = await docFile.OpenStreamForReadAsync())
                using (var ms = new MemoryStream())
                {
                    await docStream.CopyToAsync(ms);
                    docBytes = ms.ToArray();
                }

                // PPTX and DOCX use different image insertion methods
                if (docExt == ".pptx")
                {
                    // From here the PPTX branch owns both the response and the file write.
                    return await InsertImageIntoPptxAsync(fileId, imageFile, slide, mimeType, imageBytes, pixelWidth, pixelHeight, docBytes, docFile);
                }

                // ReadZipEntries yields a map from entry path to bytes; every later edit replaces
                // values in this map before the package is rebuilt.
                var entries = ReadZipEntries(docBytes);
                if (!entries.ContainsKey("word/document.xml"))
                    return Json(new { success = false, error = "INVALID_DOCX", message = "不是有效的 Word 文档" });

                var doc = XDocument.Load(new MemoryStream(entries["word/document.xml"]));
                var docRoot = doc.Root;
                if (docRoot == null)
                    return Json(new { success = false, error = "INVALID_DOCX", message = "Word 文档内容为空" });

                // AddXmlns is called on the root for each prefix and namespace URI that the
                // drawing markup built below uses.
                AddXmlns(docRoot, "wp", "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing");
                AddXmlns(docRoot, "a", "http://schemas.openxmlformats.org/drawingml/2006/main");
                AddXmlns(docRoot, "pic", "http://schemas.openxmlformats.org/drawingml/2006/picture");
                AddXmlns(docRoot, "r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");

                // Determine relationship ID
                var rId = 1;
                // The new id is one past the highest numeric rId found in the rels text, for
                // example rId1, rId7 and rId3 give rId8. Without a rels part it stays rId1, and
                // ids not shaped like rIdN are ignored.
                if (entries.TryGetValue("word/_rels/document.xml.rels", out var relsBytes))
                {
                    var relsXml = Encoding.UTF8.GetString(relsBytes);
                    foreach (Match m in Regex.Matches(relsXml, "Id=\"rId(\\d+)\""))
                    {
                        if (int.TryParse(m.Groups[1].Value, out var id) && id >= rId)
                            rId = id + 1;
                    }
                }
                var rIdAttr = "rId" + rId;

                // Determine existing pic ID
                var picId = 1;
                // Same scheme for docPr ids across the whole document, for example ids 1 and 4
                // give 5. The value is reused for both wp:docPr and pic:cNvPr.
                foreach (var el in doc.Descendants().Where(e => e.Name.LocalName == "docPr"))
                {
                    if (int.TryParse((string)el.Attribute("id"), out var id) && id >= picId)
                        picId = id + 1;
                }

                // Compute EMU dimensions (96 DPI)
                var cx = pixelWidth * 9525L;
                var cy = pixelHeight * 9525L;
                // The caps are 5.5 by 7 inches. Width is clamped first with height scaled in
                // proportion, then height is clamped. For example, 1000x500 px gives
                // 9525000x4762500, which becomes cx 5029200 and cy 2514600; integer division
                // truncates.
                const long maximumCx = 5029200L;
                const long maximumCy = 6400800L;
                if (cx > maximumCx) { cy = cy * maximumCx / cx; cx = maximumCx; }
                if (cy > maximumCy) { cx = cx * maximumCy / cy; cy = maximumCy; }

                XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
                XNamespace wp = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
                XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
                XNamespace pic = "http://schemas.openxmlformats.org/drawingml/2006/picture";
                XNamespace r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

                // The size appears twice, in wp:extent and in a:ext, and both take the same cx and
                // cy. The blip's r:embed must match the relationship id written to the rels part
                // below.
                var drawing = new XElement(w + "drawing",
                    new XElement(wp + "inline",
                        new XAttribute("distT", "0"), new XAttribute("distB", "0"),
                        new XAttribute("distL", "0"), new XAttribute("distR", "0"),
                        new XElement(wp + "extent", new XAttribute("cx", cx), new XAttribute("cy", cy)),
                        new XElement(wp + "effectExtent",
                            new XAttribute("l", "0"), new XAttribute("t", "0"),
                            new XAttribute("r", "0"), new XAttribute("b", "0")),
                        new XElement(wp + "docPr", new XAttribute("id", picId), new XAttribute("name", "Picture " + picId)),
                        new XElement(wp + "cNvGraphicFramePr", new XElement(a + "graphicFrameLocks", new XAttribute("noChangeAspect", "1"))),
                        new XElement(a + "graphic",
                            new XElement(a + "graphicData",
                                new XAttribute("uri", "http://schemas.openxmlformats.org/drawingml/2006/picture"),
                                new XElement(pic + "pic",
                                    new XElement(pic + "nvPicPr",
                                        new XElement(pic + "cNvPr", new XAttribute("id", picId), new XAttribute("name", "Picture " + picId)),
                                        new XElement(pic + "cNvPicPr")),
                                    new XElement(pic + "blipFill",
                                        new XElement(a + "blip", new XAttribute(r + "embed", rIdAttr)),
                                        new XElement(a + "stretch", new XElement(a + "fillRect"))),
                                    new XElement(pic + "spPr",
                                        new XElement(a + "xfrm",
                                            new XElement(a + "off", new XAttribute("x", "0"), new XAttribute("y", "0")),
                                            new XElement(a + "ext", new XAttribute("cx", cx), new XAttribute("cy", cy))),
                                        new XElement(a + "prstGeom", new XAttribute("prst", "rect"), new XElement(a + "avLst"))))))));

                // Wrap in a paragraph and insert before last paragraph (typically empty)
                var pEl = new XElement(w + "p", new XElement(w + "r", drawing));
                // The body check comes after the drawing is built but before anything in the
                // document is modified.
                var body = docRoot.Element(w + "body");
                if (body == null)
                    return Json(new { success = false, error = "INVALID_DOCX", message = "Word 文档缺少正文" });
                // The new paragraph goes before the last p, tbl or sectPr child of body. For body
                // [p, p, sectPr] it lands between the second p and sectPr. It is appended only
                // when none of these exist.
                var lastP = body.Elements().LastOrDefault(e => e.Name == w + "p" || e.Name == w + "tbl" || e.Name == w + "sectPr");
                if (lastP != null)
                    lastP.AddBeforeSelf(pEl);
                else
                    body.Add(pEl);

                // The serialized XML replaces the document.xml entry in the map.
                using (var ms = new MemoryStream())
                {
                    doc.Save(ms);
                    entries["word/document.xml"] = ms.ToArray();
                }

                // Add relationship
                var mediaName = "image" + rId + "." + (imageExt == ".jpeg" ? "jpeg" : imageExt.TrimStart('.'));
                entries["word/media/" + mediaName] = imageBytes;

                // The rels part is edited as text by splicing a Relationship element in before the
                // closing tag. A fresh empty rels document is used when the part is absent, and
                // the target is relative to the word folder.
                string relsXml2;
                if (entries.TryGetValue("word/_rels/document.xml.rels", out var rels2))
                {
                    relsXml2 = Encoding.UTF8.GetString(rels2);
                }
                else
                {
                    relsXml2 = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"></Relationships>";
                }
                relsXml2 = relsXml2.Replace("</Relationships>",
                    "<Relationship Id=\"" + rIdAttr + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"media/" + mediaName + "\"/></Relationships>");
                entries["word/_rels/document.xml.rels"] = Encoding.UTF8.GetBytes(relsXml2);

                // Add content type for image extension if missing
                if (entries.TryGetValue("[Content_Types].xml", out var ctBytes))
                {
                    var ct = Encoding.UTF8.GetString(ctBytes);
                    var ext = imageExt.TrimStart('.').ToLowerInvariant();
                    if (ext == "jpeg") ext = "jpeg";
                    var insertLine = "<Default Extension=\"" + ext + "\" ContentType=\"" + mimeType + "\"/>";
                    if (ct.IndexOf("Extension=\"" + ext + "\"", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        ct = ct.Replace("</Types>", insertLine + "</Types>");
                        entries["[Content_Types].xml"] = Encoding.UTF8.GetBytes(ct);
                    }
                }

                // The file is truncated with SetLength(0) before writing, so no bytes from a
                // longer original package remain after the new one.
                var newZip = RebuildZip(entries);
                using (var outStream = await docFile.OpenStreamForWriteAsync())
                {
                    outStream.SetLength(0);
                    await outStream.WriteAsync(newZip, 0, newZip.Length);
                    await outStream.FlushAsync();
                }

                return Json(new { success = true, file_id = fileId, message = "已向 " + fileId + " 插入图片 " + imageFile });
            }
            catch (Exception ex)
            {
                // Any exception inside the try, from decoding, XML parsing, package rebuilding or
                // writing, is reported as INSERT_FAILED with its message.
                return Json(new { success = false, error = "INSERT_FAILED", message = ex.Message });
            }
        }

        /// <summary>
        /// Insert image into PPTX slide by adding a new shape with the image.
        /// </summary>
        static async Task<string> InsertImageIntoPptxAsync(
            string fileId,
            string imageFile,
            string slideText,
            string mimeType,
            byte[] imageBytes,
            uint pixelWidth,
            uint pixelHeight,
            byte[] pptxBytes,
            StorageFile pptxFile)
        {
            try
            {
                // The package is unpacked again here from the buffered bytes handed over by the
                // caller.
                var entries = ReadZipEntries(pptxBytes);

                // Default to slide1.xml
                var slideKey = "ppt/slides/slide1.xml";
                // Only the first run of digits in the slide text is used, so "Slide 3", "3" and
                // "slide3.xml" all pick ppt/slides/slide3.xml. Text without digits keeps slide1.
                if (!string.IsNullOrWhiteSpace(slideText))
                {
                    // Support "Slide 1" or "1" or "slide1.xml"
                    var slideNum = Regex.Match(slideText, @"\d+").Value;
                    if (!string.IsNullOrWhiteSpace(slideNum))
                        slideKey = "ppt/slides/slide" + slideNum + ".xml";
                }

                // The slide is located by part name, not by its order in the presentation.
                if (!entries.TryGetValue(slideKey, out var slideBytes))
                    return Json(new { success = false, error = "SLIDE_NOT_FOUND", message = "未找到幻灯片 " + slideText });

                var slideDoc = XDocument.Load(new MemoryStream(slideBytes));
                var slideRoot = slideDoc.Root;
                if (slideRoot == null)
                    return Json(new { success = false, error = "INVALID_PPTX", message = "幻灯片 XML 为空" });

                // Get slide size from presentation to calculate max dimensions
                XNamespace p = "http://schemas.openxmlformats.org/presentationml/2006/main";
                // The fallback of 500pt is 6350000 EMU in each direction, used when
                // presentation.xml or its sldSz is absent.
                long maximumWidth = 500L * 12700; // 500pt in EMU
                long maximumHeight = 500L * 12700; // 500pt in EMU

                if (entries.TryGetValue("ppt/presentation.xml", out var presBytes))
                {
                    var presDoc = XDocument.Load(new MemoryStream(presBytes));
                    var sldSz = presDoc.Root?.Element(p + "sldSz");
                    if (sldSz != null)
                    {
                        // A missing attribute reads as 0 and keeps the fallback; non-numeric text
                        // makes the explicit long conversion throw, which the catch below reports.
                        var cx = (long)(sldSz.Attribute("cx") ?? new XAttribute("cx", "0"));
                        var cy = (long)(sldSz.Attribute("cy") ?? new XAttribute("cy", "0"));
                        if (cx > 0) maximumWidth = cx;
                        if (cy > 0) maximumHeight = cy;
                    }
                }

                // Calculate image dimensions (96 DPI)
                const long EMU_PER_PIXEL = 9525L;
                var imgCx = pixelWidth * EMU_PER_PIXEL;
                var imgCy = pixelHeight * EMU_PER_PIXEL;

                // Scale to fit slide
                var scale = Math.Min((double)maximumWidth / imgCx, (double)maximumHeight / imgCy);
                if (scale < 1)
                {
                    imgCx = (long)(imgCx * scale);
                    imgCy = (long)(imgCy * scale);
                }

                // Calculate centered position
                var offX = (maximumWidth - imgCx) / 2;
                var offY = (maximumHeight - imgCy) / 2;

                // Determine relationship ID
                var rIdNum = 1;
                // The rels part is named after the digits in slideKey, so it pairs with the slide
                // that was actually opened.
                var slideNumMatch = Regex.Match(slideKey, @"\d+");
                var relsKey = "ppt/slides/_rels/slide" + (slideNumMatch.Success ? slideNumMatch.Value : "1") + ".xml.rels";

                // The same highest-plus-one scheme as the DOCX path, but scoped to this slide's
                // relationships.
                if (entries.TryGetValue(relsKey, out var relsBytes))
                {
                    var relsXml = Encoding.UTF8.GetString(relsBytes);
                    foreach (Match m in Regex.Matches(relsXml, "Id=\"rId(\\d+)\""))
                    {
                        if (int.TryParse(m.Groups[1].Value, out var id) && id >= rIdNum)
                            rIdNum = id + 1;
                    }
                }

                var rIdAttr = "rId" + rIdNum;
                // The extension comes from the MIME subtype, so image/png gives png and a .jpg
                // input is stored as a .jpeg media file.
                var mediaName = "image" + rIdNum + "." + mimeType.Split('/').Last().Replace("image/", "");

                // Build the picture element
                XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
                XNamespace pr = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

                // The shape id is one past the largest cNvPr id on this slide only.
                var shapeId = 1;
                foreach (var el in slideDoc.Descendants().Where(e => e.Name.LocalName == "cNvPr"))
                {
                    if (int.TryParse((string)el.Attribute("id"), out var existingId) && existingId >= shapeId)
                        shapeId = existingId + 1;
                }

                // The shape name uses the relationship number, while its id uses shapeId; blip's
                // r:embed must match rIdAttr.
                var newPic = new XElement(p + "pic",
                    new XElement(p + "nvPicPr",
                        new XElement(p + "cNvPr", new XAttribute("id", shapeId), new XAttribute("name", "Picture " + rIdNum)),
                        new XElement(p + "cNvPicPr")),
                    new XElement(p + "blipFill",
                        new XElement(a + "blip", new XAttribute(pr + "embed", rIdAttr)),
                        new XElement(a + "stretch", new XElement(a + "fillRect"))),
                    new XElement(p + "spPr",
                        new XElement(a + "xfrm",
                            new XElement(a + "off", new XAttribute("x", offX.ToString()), new XAttribute("y", offY.ToString())),
                            new XElement(a + "ext", new XAttribute("cx", imgCx.ToString()), new XAttribute("cy", imgCy.ToString()))),
                        new XElement(a + "prstGeom", new XAttribute("prst", "rect"), new XElement(a + "avLst"))));

                // Add picture to slide
                var spTree = slideRoot.Element(p + "cSld")?.Element(p + "spTree");
                // The picture is appended at the end of spTree, after the existing shapes; if no
                // cSld/spTree exists, it goes directly under the slide root.
                if (spTree != null)
                    spTree.Add(newPic);
                else
                    slideRoot.Add(newPic);

                // Save slide
                using (var ms = new MemoryStream())
                {
                    // The serialized slide replaces its entry before the media and relationship
                    // entries are added.
                    slideDoc.Save(ms);
                    entries[slideKey] = ms.ToArray();
                }

                // Add image to media directory
                entries["ppt/media/" + mediaName] = imageBytes;

                // Add relationship
                if (!entries.TryGetValue(relsKey, out _))
                {
                    entries[relsKey] = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"></Relationships>");
                }
                var relsXml2 = Encoding.UTF8.GetString(entries[relsKey]);
                relsXml2 = relsXml2.Replace(
                    "</Relationships>",
                    "<Relationship Id=\"" + rIdAttr + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"../media/" + mediaName + "\"/></Relationships>");
                entries[relsKey] = Encoding.UTF8.GetBytes(relsXml2);

                // Add content type for image extension if missing
                if (entries.TryGetValue("[Content_Types].xml", out var ctBytes))
                {
                    var ct = Encoding.UTF8.GetString(ctBytes);
                    // The extension written here is the MIME subtype, so it matches the media file
                    // name chosen above.
                    var ext = mimeType.Split('/').Last().ToLowerInvariant();
                    if (ext == "jpeg") ext = "jpeg";
                    var insertLine = "<Default Extension=\"" + ext + "\" ContentType=\"" + mimeType + "\"/>";
                    // This presence check uses an exact-case comparison, and nothing is added when
                    // the content types part is missing.
                    if (ct.IndexOf("Extension=\"" + ext + "\"", StringComparison.Ordinal) < 0)
                    {
                        ct = ct.Replace("</Types>", insertLine + "</Types>");
                        entries["[Content_Types].xml"] = Encoding.UTF8.GetBytes(ct);
                    }
                }

                // As in the DOCX path, the file is truncated before the rebuilt package is
                // written, so no bytes from a longer original remain.
                var newZip = RebuildZip(entries);
                using (var outStream = await pptxFile.OpenStreamForWriteAsync())
                {
                    outStream.SetLength(0);
                    await outStream.WriteAsync(newZip, 0, newZip.Length);
                    await outStream.FlushAsync();
                }

                // The slide text appears in the message only when it was supplied.
                return Json(new
                {
                    success = true,
                    file_id = fileId,
                    message = "已在 " + fileId + " " + (string.IsNullOrWhiteSpace(slideText) ? "" : "幻灯片 " + slideText + " ") + "插入图片 " + imageFile
                });
            }
            catch (Exception ex)
            {
                // Failures anywhere in the PPTX edit, including XML loading and writing, come back
                // as INSERT_FAILED with the exception message.
                return Json(new { success = false, error = "INSERT_FAILED", message = ex.Message });
            }
        }
    }
}
