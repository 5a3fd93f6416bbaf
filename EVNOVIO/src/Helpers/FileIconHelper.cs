/*
 * Picks a bundled icon file for a file name from its lowercased extension, builds an app-package
 * URI to that icon, and separately tells whether a name looks like an image. Every public method
 * goes through GetExtension, so matching ignores case, and a blank name falls to other.png or to
 * false.
 */
using System;
using System.IO;

namespace EVNOVIO.Helpers
{
    /// <summary>
    /// Maps local file extensions to the bundled file icons.
    /// </summary>
    public static class FileIconHelper
    {
        public static string GetIconFileName(string fileName)
        {
            // Unlisted extensions and names without one get other.png; for example "Report.PDF"
            // lowercases to ".pdf" and yields pdf.png.
            return GetExtension(fileName) switch
            {
                ".docx" => "docx.png",
                ".doc" => "word.png",
                ".dotx" or ".dot" => "dotx.png",
                ".exe" or ".msi" or ".bat" or ".cmd" or ".com" => "exe.png",
                ".ttf" or ".otf" or ".woff" or ".woff2" or ".eot" or ".fon" => "font.png",
                ".html" or ".htm" => "html.png",
                ".wmv" or ".wm" or ".asf" => "MediaPlayerFileExtension.png",
                ".mp3" or ".wav" or ".m4a" or ".ogg" or ".flac" or ".aac" or ".wma" or ".mid" or ".midi" or ".opus" => "music.png",
                ".odp" => "odp.png",
                ".ods" => "ods.png",
                ".odt" => "odt.png",
                ".pdf" => "pdf.png",
                ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp" or ".ico" or ".tiff" or ".tif" or ".heic" or ".heif" => "png.png",
                ".potx" or ".pot" => "potx.png",
                ".ppt" => "ppt.png",
                ".pptx" => "pptx.png",
                ".rar" => "RAR.png",
                ".md" or ".markdown" or ".rtf" => "rtf.png",
                ".txt" or ".log" or ".ini" or ".conf" or ".yaml" or ".yml" or ".json" or ".csv" or ".xml" => "txt.png",
                ".mp4" or ".mkv" or ".avi" or ".mov" or ".webm" or ".flv" or ".m4v" or ".ts" or ".mpg" or ".mpeg" or ".3gp" => "video.png",
                ".xls" or ".xlsx" or ".xlsm" or ".xltx" => "xlsx.png",
                ".zip" or ".7z" or ".tar" or ".gz" or ".bz2" or ".xz" => "zip.png",
                _ => "other.png"
            };
        }

        public static Uri GetIconUri(string fileName)
        {
            // The %20 stands for the space in the Assets folder name "File icon".
            return new Uri($"ms-appx:///Assets/File%20icon/{GetIconFileName(fileName)}", UriKind.Absolute);
        }

        public static bool IsImageFileName(string fileName)
        {
            // Holds the same eleven extensions that map to png.png above, so a name counted as an
            // image also gets the image icon.
            return GetExtension(fileName) is ".png" or ".jpg" or ".gif" or ".bmp" or ".ico" or ".tif" or ".jpeg" or ".webp" or ".tiff" or ".heic" or ".heif";
        }

        private static string GetExtension(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return string.Empty;
            }

            // Path.GetExtension keeps the leading dot and takes only the last segment, so
            // "a.tar.gz" yields ".gz" and the zip icon.
            return Path.GetExtension(fileName).ToLowerInvariant();
        }
    }
}
