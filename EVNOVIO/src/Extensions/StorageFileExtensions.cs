using System.IO;
using System.Threading.Tasks;
using Windows.Storage;

namespace EVNOVIO.Extensions
{
    /// <summary>
    /// Whole-file byte read and in-place rewrite for the OOXML edits of OfficialTools (the read
    /// also for the slide images of DocumentWriter).
    /// </summary>
    internal static class StorageFileExtensions
    {
        public static async Task<byte[]> ReadBytesAsync(this StorageFile file)
        {
            using (var stream = await file.OpenStreamForReadAsync())
            using (var memory = new MemoryStream())
            {
                await stream.CopyToAsync(memory);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Overwrites the file's content through its own stream, so the file (and any access
        /// granted to it) stays the same one; the old tail is cut off first.
        /// </summary>
        public static async Task WriteBytesInPlaceAsync(this StorageFile file, byte[] bytes)
        {
            using (var stream = await file.OpenStreamForWriteAsync())
            {
                stream.SetLength(0);
                await stream.WriteAsync(bytes, 0, bytes.Length);
                await stream.FlushAsync();
            }
        }
    }
}
