using EVNOVIO.Models;
using Windows.Storage;

namespace EVNOVIO.Services
{
    /// <summary>
    /// A file shared into the app and waiting to be attached to a chat (ShareTargetService).
    /// Session is set when the share named an existing session.
    /// </summary>
    public sealed class SharedFileChatRequest
    {
        public StorageFile File { get; set; }
        public StorageFolder StagingFolder { get; set; }
        public SessionInfo Session { get; set; }
    }
}
