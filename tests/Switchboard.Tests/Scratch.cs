using Microsoft.Data.Sqlite;
using Switchboard.Core;
using Xunit;

// The tests share static state (Paths.Override, environment variables), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Switchboard.Tests;

/// <summary>A fresh, empty data folder for one test, through Paths.Override or, for demo mode, SWITCHBOARD_DATA_DIR.</summary>
public sealed class Scratch : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "switchboard-test-" + Guid.NewGuid().ToString("N"));

    public Scratch(bool demo = false)
    {
        Directory.CreateDirectory(Dir);
        Paths.Override = demo ? null! : Dir;
        Environment.SetEnvironmentVariable("SWITCHBOARD_DATA_DIR", demo ? Dir : null);
        Environment.SetEnvironmentVariable("SWITCHBOARD_DEMO", demo ? "1" : null);
        Environment.SetEnvironmentVariable("SWITCHBOARD_DEV_EXPIRED", null);
    }

    public void Dispose()
    {
        Paths.Override = null!;
        foreach (var name in new[] { "SWITCHBOARD_DATA_DIR", "SWITCHBOARD_DEMO", "SWITCHBOARD_DEV_EXPIRED" })
            Environment.SetEnvironmentVariable(name, null);
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
