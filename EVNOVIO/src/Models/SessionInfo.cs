/*
 * A chat session summary read from snake_case JSON; the only logic is the derived
 * LocalComputerUsed flag.
 */
using Newtonsoft.Json;

namespace EVNOVIO.Models
{
    public class SessionInfo
    {
            [JsonProperty("id")]
            public string Id { get; set; }
            [JsonProperty("title")]
            public string Title { get; set; }
            [JsonProperty("model")]
            public string Model { get; set; }
            [JsonProperty("session_kind")]
            public string SessionKind { get; set; }
            [JsonProperty("created_at")]
            public string CreatedAt { get; set; }
            [JsonProperty("updated_at")]
            public string UpdatedAt { get; set; }
            [JsonProperty("last_message")]
            public string LastMessage { get; set; }
            [JsonProperty("pinned")]
            public bool IsPinned { get; set; }
            /// <summary>
            /// Sent as an integer, and any non-zero value counts as set.
            /// </summary>
            [JsonProperty("local_computer_used")]
            public int LocalComputerUsedFlag { get; set; }
            [JsonProperty("working_directory")]
            public string WorkingDirectory { get; set; }

            /// <summary>
            /// True when the flag is non-zero or a working directory is given; for example, flag 0
            /// with working directory "C:\work" gives true.
            /// </summary>
            [JsonIgnore]
            public bool LocalComputerUsed => LocalComputerUsedFlag != 0 || !string.IsNullOrWhiteSpace(WorkingDirectory);
    }
}
