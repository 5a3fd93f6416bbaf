/*
 * Returns the markdown text of a bundled skill as a compact JSON string, and reads only names from
 * a fixed allow-list out of the app package. Every outcome is a JSON object with a success flag,
 * so callers get no exception.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
namespace EVNOVIO.Services
{
    public static class LocalSkillService
    {
        private static readonly string[] Names =
        {
            "documents", "spreadsheets", "presentations", "lorlevel-product", "cx-lorlevel-ui", "lorlevel-web-ui", "local-tools"
        };
        public static async Task<string> ReadAsync(string name)
        {
            // The match is ordinal, so "Documents" is rejected as unknown_skill.
            if (!Names.Contains(name, StringComparer.Ordinal))
                return new JObject { ["success"] = false, ["error"] = "unknown_skill" }.ToString(Newtonsoft.Json.Formatting.None);
            try
            {
                var file = await StorageFile.GetFileFromApplicationUriAsync(new Uri("ms-appx:///Assets/Skills/" + name + ".md"));
                var content = await FileIO.ReadTextAsync(file);
                // Empty files, or files over 16000 characters, are treated as unavailable by
                // throwing into the catch below.
                if (content.Length == 0 || content.Length > 16000) throw new InvalidOperationException();
                DiagnosticLog.Write("skill", name, content.Length);
                return new JObject { ["success"] = true, ["name"] = name, ["content"] = content }.ToString(Newtonsoft.Json.Formatting.None);
            }
            catch
            {
                DiagnosticLog.Write("skill", "read_failed");
                return new JObject { ["success"] = false, ["error"] = "skill_unavailable" }.ToString(Newtonsoft.Json.Formatting.None);
            }
        }
    }
}
