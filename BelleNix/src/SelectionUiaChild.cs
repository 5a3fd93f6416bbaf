/*
 * Child-process entry point: takes a window handle from args[2] and an output path from args[3],
 * queries that window's selected text, and writes a JSON result to the file. It returns 1 on
 * missing arguments, an unparsable handle or any exception, and then attempts an ok:false write.
 */
using System;

namespace BelleNix
{
    internal static class SelectionUiaChild
    {
        public static int Run(string[] args)
        {
            if (args.Length < 4) return 1;
            long value;
            if (!long.TryParse(args[2], out value)) return 1;
            var hwnd = new IntPtr(value);
            string outFile = args[3];
            try
            {
                string text = SelectionHookService.QuerySelectionFromWindow(hwnd);
                // Blank or whitespace-only text counts as failure, yet the process still returns 0
                // once the file is written.
                string respJson = string.IsNullOrWhiteSpace(text)
                    ? "{\"ok\":false}"
                    : "{\"ok\":true,\"text\":\"" + CommandEngine.EscapeJson(text) + "\"}";
                CommandEngine.WriteFileWithRetry(outFile, respJson, 3);
                return 0;
            }
            catch
            {
                try
                {
                    CommandEngine.WriteFileWithRetry(outFile, "{\"ok\":false}", 2);
                }
                catch
                {
                }
                return 1;
            }
        }
    }
}
