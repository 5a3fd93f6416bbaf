/*
 * Holds one login record as the server sends it, with each property mapped to a camelCase JSON
 * field; there is no logic here.
 */
using Newtonsoft.Json;

namespace EVNOVIO.Models
{
    public class LoginDevice
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("deviceName")]
        public string DeviceName { get; set; }

        [JsonProperty("location")]
        public string Location { get; set; }

        [JsonProperty("browserName")]
        public string BrowserName { get; set; }

        [JsonProperty("browserVersion")]
        public string BrowserVersion { get; set; }

        [JsonProperty("osName")]
        public string OsName { get; set; }

        [JsonProperty("osVersion")]
        public string OsVersion { get; set; }

        [JsonProperty("authMethod")]
        public string AuthMethod { get; set; }

        [JsonProperty("createdAt")]
        public long CreatedAt { get; set; }

        [JsonProperty("lastUsedAt")]
        public long LastUsedAt { get; set; }

        [JsonProperty("expiresAt")]
        public long ExpiresAt { get; set; }

        /// <summary>
        /// Nullable, so an absent or null revokedAt stays null, while the three other timestamps
        /// read 0 when missing.
        /// </summary>
        [JsonProperty("revokedAt")]
        public long? RevokedAt { get; set; }

        [JsonProperty("revokeReason")]
        public string RevokeReason { get; set; }

        /// <summary>
        /// IsActive and IsCurrent read false when the JSON omits them.
        /// </summary>
        [JsonProperty("isActive")]
        public bool IsActive { get; set; }

        [JsonProperty("isCurrent")]
        public bool IsCurrent { get; set; }
    }
}
