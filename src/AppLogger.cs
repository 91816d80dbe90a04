/*
 * Appends one-line, timestamped error and warning entries to a log under the user's local
 * application data folder, with writes serialized by a single lock. Before each append, a file at
 * or over the size cap is renamed to a .previous.log sibling, replacing any older one. Every
 * failure while logging is swallowed.
 */
using System;
using System.IO;
using System.Text;

namespace RigCheck;

internal static class AppLogger
{
    private const long MaxLogBytes = 1_000_000;
    private static readonly object Sync = new();

    public static void Error(string operation, Exception exception)
    {
        Write("ERROR", operation, exception.GetType().Name + ": " + exception.Message);
    }

    public static void Warning(string operation, string message)
    {
        Write("WARN", operation, message);
    }

    private static void Write(string level, string operation, string message)
    {
        try
        {
            lock (Sync)
            {
                var directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "RigCheck",
                    "Logs");
                Directory.CreateDirectory(directory);

                var logPath = Path.Combine(directory, "rigcheck.log");
                RotateIfNeeded(logPath);
                // Turns line breaks into spaces so each entry stays on exactly one line.
                var safeMessage = message.Replace('\r', ' ').Replace('\n', ' ').Trim();
                var line = $"{DateTimeOffset.Now:O} [{level}] {operation}: {safeMessage}{Environment.NewLine}";
                File.AppendAllText(logPath, line, Encoding.UTF8);
            }
        }
        catch
        {
            // Logging must never interrupt diagnostics or GUI cleanup.
        }
    }

    private static void RotateIfNeeded(string logPath)
    {
        // The size is checked before appending, so a 999,999-byte file still takes the next entry
        // and rotates on the write after it.
        if (!File.Exists(logPath) || new FileInfo(logPath).Length < MaxLogBytes)
        {
            return;
        }

        var previous = Path.ChangeExtension(logPath, ".previous.log");
        File.Move(logPath, previous, overwrite: true);
    }
}
