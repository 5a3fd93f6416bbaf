using System.Collections.Generic;
using Newtonsoft.Json;

namespace EVNOVIO.Models
{
    /// <summary>
    /// Folder of chat sessions; only Id, Name, sessionCount, version and updatedAt come from JSON.
    /// </summary>
    public class ChatFolder
    {
        public string Id { get; set; }
        public string Name { get; set; }

        [JsonProperty("sessionCount")]
        public int SessionCount { get; set; }

        /// <summary>
        /// The server's sync token for the folder's contents; when it sends none, the normalized
        /// updatedAt stands for it (ChatFolderService.NormalizeSyncToken).
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("updatedAt")]
        public string UpdatedAt { get; set; }

        /// <summary>
        /// The sync token whose session list was last loaded into SessionIds and Sessions.
        /// </summary>
        [JsonIgnore]
        public string LoadedSynchronizedVersion { get; set; }

        /// <summary>
        /// Ids of the sessions in the folder, also those not in the loaded session list.
        /// </summary>
        [JsonIgnore]
        public List<string> SessionIds { get; set; } = new List<string>();

        /// <summary>
        /// Filled and toggled locally for display; never serialized.
        /// </summary>
        [JsonIgnore]
        public List<SessionInfo> Sessions { get; set; } = new List<SessionInfo>();

        [JsonIgnore]
        public bool IsExpanded { get; set; }
    }
}
