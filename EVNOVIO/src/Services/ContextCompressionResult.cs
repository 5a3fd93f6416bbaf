/*
 * Holds the outcome of compressing a chat context: a success flag, error text, the resulting
 * messages, how many were compressed, and whether a fallback was used.
 */
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EVNOVIO.Models;

namespace EVNOVIO.Services
{
    internal sealed class ContextCompressionResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public List<ChatMessage> Messages { get; set; }
        public int CompressedMessageCount { get; set; }
        public bool UsedFallback { get; set; }
    }
}
