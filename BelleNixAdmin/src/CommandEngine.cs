using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BelleNix
{
    /// <summary>
    /// One request file of the command bridge, with the fields CommandBridgeService writes.
    /// </summary>
    internal sealed class CommandRequest
    {
        public string Id;
        public string Action;
        public string Command;
        public string Cwd;
        public int TimeoutMs;
        public bool Elevated;
    }

    /// <summary>
    /// Shared by BelleNix.exe and BelleNixAdmin.exe: the bridge folder, the JSON fields of its
    /// files, whole-file reads and writes, and running a request's command through the Windows
    /// shell. Free of WinForms.
    /// </summary>
    internal static class CommandEngine
    {
        private const int DefaultTimeoutMs = 30000;
        private const int MaxTimeoutMs = 600000;
        private static readonly ConcurrentDictionary<string, Process> _running = new ConcurrentDictionary<string, Process>(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, byte> _cancelled = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        public static string BridgeDirectory { get; set; }

        public static string AdminDirectory
        {
            get { return Path.Combine(BridgeDirectory, "admin"); }
        }

        /// <summary>
        /// Finds the app's LocalCache\CommandBridge under LocalApplicationData\Packages. If several
        /// packages have one, the folder whose app-lifetime.json was written last wins. Null when
        /// there is none.
        /// </summary>
        public static string ProbeBridgeDirectory()
        {
            try
            {
                string packages = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
                if (!Directory.Exists(packages)) return null;
                string best = null;
                DateTime bestWritten = DateTime.MinValue;
                foreach (string package in Directory.GetDirectories(packages))
                {
                    string bridge = Path.Combine(package, "LocalCache", "CommandBridge");
                    if (!Directory.Exists(bridge)) continue;
                    DateTime written = File.GetLastWriteTimeUtc(Path.Combine(bridge, "app-lifetime.json"));
                    if (best == null || written > bestWritten)
                    {
                        best = bridge;
                        bestWritten = written;
                    }
                }
                return best;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a whole file while others may still hold it open. Null when it is missing or
        /// stays unreadable; never throws.
        /// </summary>
        public static string ReadFileWithRetry(string path, int attempts)
        {
            for (int i = 0; i < attempts; i++)
            {
                try
                {
                    if (!File.Exists(path)) return null;
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                        return reader.ReadToEnd();
                }
                catch
                {
                    if (i + 1 < attempts) Thread.Sleep(100);
                }
            }
            return null;
        }

        /// <summary>
        /// Writes a temporary file and renames it over the target, so readers only ever see a
        /// whole document. Returns false when every attempt failed.
        /// </summary>
        public static bool WriteFileWithRetry(string path, string text, int attempts)
        {
            string temp = path + ".tmp";
            for (int i = 0; i < attempts; i++)
            {
                try
                {
                    File.WriteAllText(temp, text, new UTF8Encoding(false));
                    if (File.Exists(path)) File.Replace(temp, path, null);
                    else File.Move(temp, path);
                    return true;
                }
                catch
                {
                    if (i + 1 < attempts) Thread.Sleep(100);
                }
            }
            try { File.Delete(temp); } catch { }
            return false;
        }

        public static CommandRequest ParseRequest(string json)
        {
            return new CommandRequest
            {
                Id = ReadJsonField(json, "id"),
                Action = ReadJsonField(json, "action"),
                Command = ReadJsonField(json, "command"),
                Cwd = ReadJsonField(json, "cwd"),
                TimeoutMs = ReadJsonInt(json, "timeoutMs"),
                Elevated = ReadJsonBool(json, "elevated"),
            };
        }

        /// <summary>
        /// Runs the request's command as "cmd.exe /c" and returns the response JSON that the app's
        /// ParseResponse reads: exitCode, stdout, stderr, and error when it failed, timed out or was
        /// cancelled. The command never goes on to the admin helper from here.
        /// </summary>
        public static string Execute(CommandRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.Command)) return ErrorResponse("命令不能为空。");
            // Same clamp as the app: 1 to 600 seconds, 30 seconds when none is given.
            int timeoutMs = Math.Max(1000, Math.Min(request.TimeoutMs > 0 ? request.TimeoutMs : DefaultTimeoutMs, MaxTimeoutMs));
            var startInfo = new ProcessStartInfo("cmd.exe", "/c " + request.Command)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = request.Cwd ?? string.Empty,
            };
            string id = request.Id ?? string.Empty;
            Process process;
            try
            {
                process = Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                return ErrorResponse("无法启动命令：" + ex.Message);
            }
            using (process)
            {
                _running[id] = process;
                try
                {
                    Task<string> stdout = process.StandardOutput.ReadToEndAsync();
                    Task<string> stderr = process.StandardError.ReadToEndAsync();
                    bool exited = process.WaitForExit(timeoutMs);
                    if (!exited) KillTree(process);
                    // A process that left the tree may still hold the pipes open; its output is not waited for.
                    Task.WaitAll(new Task[] { stdout, stderr }, 5000);
                    string error = _cancelled.ContainsKey(id) ? "命令已取消。"
                        : exited ? null
                        : "命令执行超时（" + (timeoutMs / 1000).ToString(CultureInfo.InvariantCulture) + " 秒），已终止。";
                    return "{\"exitCode\":" + (exited ? process.ExitCode : -1).ToString(CultureInfo.InvariantCulture)
                        + ",\"stdout\":\"" + EscapeJson(stdout.Status == TaskStatus.RanToCompletion ? stdout.Result : string.Empty)
                        + "\",\"stderr\":\"" + EscapeJson(stderr.Status == TaskStatus.RanToCompletion ? stderr.Result : string.Empty)
                        + (error == null ? "\"}" : "\",\"error\":\"" + EscapeJson(error) + "\"}");
                }
                finally
                {
                    _running.TryRemove(id, out _);
                    _cancelled.TryRemove(id, out _);
                }
            }
        }

        /// <summary>
        /// Kills the process tree running the command of that request id. False when none runs.
        /// </summary>
        public static bool TryCancelRunning(string id)
        {
            Process process;
            if (string.IsNullOrEmpty(id) || !_running.TryGetValue(id, out process)) return false;
            _cancelled[id] = 0;
            KillTree(process);
            return true;
        }

        private static void KillTree(Process process)
        {
            try
            {
                // taskkill /T also ends what the shell started, not only cmd.exe itself.
                var startInfo = new ProcessStartInfo("taskkill.exe", "/T /F /PID " + process.Id.ToString(CultureInfo.InvariantCulture))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                using (Process killer = Process.Start(startInfo))
                    killer.WaitForExit(5000);
            }
            catch { }
            try
            {
                if (!process.HasExited) process.Kill();
            }
            catch { }
        }

        public static string ErrorResponse(string error)
        {
            return "{\"error\":\"" + EscapeJson(error) + "\"}";
        }

        private static object ReadJsonValue(string json, string key)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var fields = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json) as Dictionary<string, object>;
                object value;
                return fields != null && fields.TryGetValue(key, out value) ? value : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A top-level field as text: strings unescaped, numbers as written. Null when absent.
        /// </summary>
        public static string ReadJsonField(string json, string key)
        {
            object value = ReadJsonValue(json, key);
            return value == null ? null : value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static int ReadJsonInt(string json, string key)
        {
            int value;
            return int.TryParse(ReadJsonField(json, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        public static long ReadJsonLong(string json, string key)
        {
            long value;
            return long.TryParse(ReadJsonField(json, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        public static bool ReadJsonBool(string json, string key)
        {
            return ReadJsonValue(json, key) is bool value && value;
        }

        /// <summary>
        /// Escapes text for use between the quotes of a JSON string.
        /// </summary>
        public static string EscapeJson(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var builder = new StringBuilder(value.Length + 16);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (c < ' ') builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else builder.Append(c);
                        break;
                }
            }
            return builder.ToString();
        }
    }
}
