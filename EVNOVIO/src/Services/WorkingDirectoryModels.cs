/*
 * Plain data holders for a directory snapshot: name, path, subfolder names, and file entries with
 * sizes.
 */
using System.Collections.Generic;

namespace EVNOVIO.Services
{
    public sealed class WorkingDirectorySummary
    {
        public string? Name { get; set; }
        public string? Path { get; set; }
        public List<string> Subfolders { get; set; } = new();
        /// <summary>
        /// Set separately from Subfolders; nothing here keeps the two in step, and the same holds
        /// for FileCount.
        /// </summary>
        public int SubfolderCount { get; set; }
        public List<WorkingDirectoryFileEntry> Files { get; set; } = new();
        public int FileCount { get; set; }
    }

    public sealed class WorkingDirectoryFileEntry
    {
        public string? Name { get; set; }
        public long Size { get; set; }
    }
}
