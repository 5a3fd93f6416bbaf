/*
 * Plain data classes for endpoint latency checks: a round record lists each endpoint's measured
 * median latency, the decision taken, and any switch target and whether that switch failed.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;

namespace EVNOVIO.Services {
    public sealed class EndpointRoundRecord {
        public DateTime Timestamp { get; set; }
        public List<EndpointLatency> Latencies { get; set; } = new List<EndpointLatency>();
        public string Decision { get; set; }
        public string SwitchedTo { get; set; }
        public bool SwitchFailed { get; set; }
    }

    public sealed class EndpointLatency {
        public string Name { get; set; }
        public string Base { get; set; }
        /// <summary>
        /// Nullable, so an endpoint can be recorded without a median value.
        /// </summary>
        public double? MedianMs { get; set; }
    }

    /// <summary>
    /// Has the same name, base and median fields as EndpointLatency, kept as a separate type.
    /// </summary>
    public sealed class EndpointCandidate {
        public string Name { get; set; }
        public string Base { get; set; }
        public double? MedianMs { get; set; }
    }
}
