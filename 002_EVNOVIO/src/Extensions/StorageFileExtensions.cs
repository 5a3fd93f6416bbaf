using System;
using System.Threading.Tasks;
using Windows.Storage;

namespace EVNOVIO.Extensions
{
    /// <summary>
    /// Stand-in: the byte read and in-place write that OfficialTools calls are not written yet
    /// (see README).
    /// </summary>
    internal static class StorageFileExtensions
    {
        public static Task<byte[]> ReadBytesAsync(this StorageFile file)
            => throw new NotImplementedException();

        public static Task WriteBytesInPlaceAsync(this StorageFile file, byte[] bytes)
            => throw new NotImplementedException();
    }
}
