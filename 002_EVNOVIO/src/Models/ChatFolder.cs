using System.Collections.Generic;
using Newtonsoft.Json;

namespace EVNOVIO.Models
{
    /// <summary>
    /// Folder of chat sessions; only Id, Name and sessionCount come from JSON.
    /// </summary>
    public class ChatFolder
    {
        public string Id { get; set; }
        public string Name { get; set; }

        [JsonProperty("sessionCount")]
        public int SessionCount { get; set; }

        /// <summary>
        /// Filled and toggled locally for display; never serialized.
        /// </summary>
        [JsonIgnore]
        public List<SessionInfo> Sessions { get; set; } = new List<SessionInfo>();

        [JsonIgnore]
        public bool IsExpanded { get; set; }
    }
}
