/*
 * A single worker process polls a directory for "*.req.json" files, each naming an id and a window
 * handle. For each request it queries that window's selected text on its own STA thread, writes
 * "<id>.resp.json" and deletes the request. A session-local named mutex lets only one worker run,
 * so later starts return 0 at once. The loop ends after 3 seconds with no requests or when the
 * parent process id no longer resolves, and the whole process exits with code 3 if a query runs
 * past the timeout.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace BelleNix
{
    internal static class SelectionUiaWorker
    {
        /// <summary>
        /// On timeout the process exits rather than leaving a stuck query thread behind.
        /// </summary>
        private const int QueryTimeoutMs = 4000;

        public static int Run(string[] args)
        {
            if (args.Length < 3)
            {
                return 1;
            }

            string workDir = args[2];
            int parentPid = 0;
            // The parent pid is optional, and an unparsable value leaves 0, which disables the
            // parent check.
            if (args.Length >= 4)
            {
                int.TryParse(args[3], out parentPid);
            }

            try
            {
                Directory.CreateDirectory(workDir);
            }
            catch
            {
                return 1;
            }

            bool createdNew;
            // The mutex is owned for the whole loop and released on dispose when RunLoop returns.
            using (var mutex = new Mutex(true, @"Local\BelleNix_UiaWorker", out createdNew))
            {
                if (!createdNew)
                {
                    return 0;
                }
                return RunLoop(workDir, parentPid);
            }
        }

        private static int RunLoop(string workDir, int parentPid)
        {
            int tick = 0;
            // Refreshed only when request files are found, so a worker that never receives one
            // quits about 3 seconds after starting.
            var lastActivity = DateTime.UtcNow;
            while (true)
            {
                try
                {
                    var reqs = Directory.GetFiles(workDir, "*.req.json");
                    for (int i = 0; i < reqs.Length; i++)
                    {
                        string reqFile = reqs[i];
                        try
                        {
                            lastActivity = DateTime.UtcNow;
                            string reqText = CommandEngine.ReadFileWithRetry(reqFile, 3);
                            if (reqText == null)
                            {
                                continue;
                            }
                            string id = CommandEngine.ReadJsonField(reqText, "id");
                            string hwndText = CommandEngine.ReadJsonField(reqText, "hwnd");
                            long hwndValue;
                            // A failed parse leaves 0, which skips the query and produces an
                            // ok:false reply.
                            long.TryParse(hwndText, out hwndValue);
                            string text = hwndValue != 0 ? QueryOnSta(new IntPtr(hwndValue)) : null;
                            string respJson = string.IsNullOrWhiteSpace(text)
                                ? "{\"ok\":false}"
                                : "{\"ok\":true,\"text\":\"" + CommandEngine.EscapeJson(text) + "\"}";
                            string respPath = Path.Combine(workDir, id + ".resp.json");
                            CommandEngine.WriteFileWithRetry(respPath, respJson, 3);
                        }
                        catch
                        {
                        }
                        finally
                        {
                            // The request is deleted even after a failure or unreadable content,
                            // so a bad request is not retried on every poll.
                            try
                            {
                                if (File.Exists(reqFile))
                                {
                                    File.Delete(reqFile);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch
                {
                }

                if (DateTime.UtcNow - lastActivity > TimeSpan.FromSeconds(3))
                {
                    return 0;
                }
                // The parent is checked every 25th poll, roughly every 3 seconds at 120 ms sleeps.
                // GetProcessById throws when no process has that id, and the loop then breaks and
                // returns 0.
                if (parentPid != 0 && ++tick % 25 == 0)
                {
                    try
                    {
                        using (Process.GetProcessById(parentPid))
                        {
                        }
                    }
                    catch
                    {
                        break;
                    }
                }
                Thread.Sleep(120);
            }
            return 0;
        }

        /// <summary>
        /// The query runs on a dedicated STA background thread and waits at most QueryTimeoutMs.
        /// Exceptions inside the thread leave the result null.
        /// </summary>
        private static string QueryOnSta(IntPtr hwnd)
        {
            string result = null;
            var thread = new Thread(() =>
            {
                try
                {
                    result = SelectionHookService.QuerySelectionFromWindow(hwnd);
                }
                catch
                {
                }
            });
            thread.IsBackground = true;
            thread.Name = "UiaWorker-Query";
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!thread.Join(QueryTimeoutMs))
            {
                Environment.Exit(3);
            }
            return result;
        }
    }
}
