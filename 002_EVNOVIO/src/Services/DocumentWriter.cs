using System;
using System.Threading.Tasks;
using Windows.Storage;

namespace EVNOVIO.Services
{
    /// <summary>
    /// Stand-in: writing .docx/.xlsx/.pptx/.md from the tool markup is not written yet (see
    /// README). Until then every write fails, and the callers report the error.
    /// </summary>
    internal static class DocumentWriter
    {
        public static Task<string> WriteAsync(StorageFolder folder, string name, string content)
            => throw new NotImplementedException();
    }
}
