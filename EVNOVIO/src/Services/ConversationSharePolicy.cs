/*
 * Decides which session kinds may be shared: null, empty, "chat" or "flow" in any letter case.
 */
using System;
namespace EVNOVIO.Services
{
    public static class ConversationSharePolicy
    {
        public static bool IsShareableKind(string kind)
        {
            return string.IsNullOrEmpty(kind) ||
                string.Equals(kind, "chat", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(kind, "flow", StringComparison.OrdinalIgnoreCase);
        }
    }
}
