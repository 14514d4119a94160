using System.IO;

namespace Switchboard.Core;

/// <summary>Where Switchboard keeps its files: database, log and licence.
/// Defaults to %LOCALAPPDATA%\Switchboard. The SWITCHBOARD_DATA_DIR environment
/// variable is a dev/test hook that redirects it somewhere scratch so real data
/// is never touched.</summary>
public static class Paths
{
    /// <summary>
    /// When set, this wins over both the environment variable and the default location.
    /// </summary>
    public static string Override = null!;

    public static string DataDir =>
        Override ?? (Environment.GetEnvironmentVariable("SWITCHBOARD_DATA_DIR") is { Length: > 0 } env
            ? env
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Switchboard"));

    /// <summary>True when DataDir is redirected via the dev hook.</summary>
    public static bool Scratch => Environment.GetEnvironmentVariable("SWITCHBOARD_DATA_DIR") is { Length: > 0 };

    public static string DbFile => Path.Combine(DataDir, "switchboard.db");
    public static string LogFile => Path.Combine(DataDir, "switchboard.log");
    public static string LicenceDir => Path.Combine(DataDir, "Licence");

    /// <summary>Dev hook, switched on by SWITCHBOARD_DEV_EXPIRED=1.</summary>
    public static bool DevExpired => Environment.GetEnvironmentVariable("SWITCHBOARD_DEV_EXPIRED") == "1";

    /// <summary>Demo mode: only honoured while DataDir is redirected via the dev hook.</summary>
    public static bool Demo => Scratch && Environment.GetEnvironmentVariable("SWITCHBOARD_DEMO") == "1";

    /// <summary>Creates the data dir if it does not exist yet.</summary>
    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);
}
