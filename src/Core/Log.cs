using System.IO;

namespace Switchboard.Core;

/// <summary>Append-only diagnostic log. Write-and-forget; never throws into the caller.</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            // The lock keeps the size check, the delete and the append in order between threads
            // within this process only.
            lock (Gate)
            {
                Paths.EnsureDataDir();
                var file = new FileInfo(Paths.LogFile);
                // Past about 2 MB the whole log is dropped and started again instead of being
                // rotated.
                if (file.Exists && file.Length > 2_000_000)
                    file.Delete();
                File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch { /* logging must never crash the app */ }
    }
}
