/*
 * Turns a tool permission decision that did not allow the action into a compact JSON failure
 * payload, and maps working-directory choice strings onto the same payload.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVNOVIO.Services
{
    public static class ToolPermissionResult
    {
        public const int TimeoutSeconds = 60;

        public static bool IsAllowed(ToolPermissionDecision decision)
        {
            // Both allowed variants count as allowed, and every other decision counts as not
            // allowed.
            return decision == ToolPermissionDecision.AllowedOnce || decision == ToolPermissionDecision.AllowedAlways;
        }

        public static string Serialize(ToolPermissionDecision decision, string scope = "tool")
        {
            // Any decision other than TimedOut or Ignored becomes "denied", including the allowed
            // ones.
            var code = decision == ToolPermissionDecision.TimedOut
                ? "timed_out"
                : decision == ToolPermissionDecision.Ignored ? "ignored" : "denied";
            var message = code == "denied"
                ? "用户拒绝了本次授权，操作未执行。"
                : code == "ignored" ? "用户忽略或关闭了本次授权，操作未执行。" : "用户未在规定时间内回应授权，操作未执行。";
            // The error field takes a prefix, so Ignored gives "user_ignored".
            return new JObject
            {
                ["success"] = false, ["error"] = "user_" + code,
                ["permission_decision"] = code, ["executed"] = false,
                ["retryable"] = false, ["message"] = message, ["scope"] = scope
            }.ToString(Formatting.None);
        }

        public static string FromDirectoryChoice(string? choice)
        {
            // A null or unrecognised choice falls through to Denied.
            return Serialize(choice == "permission:timed_out"
                ? ToolPermissionDecision.TimedOut
                : choice == "permission:ignored"
                    ? ToolPermissionDecision.Ignored
                    : ToolPermissionDecision.Denied, "working_directory");
        }
    }
}
