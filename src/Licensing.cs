using System.Reflection;
using System.Windows;
using Mint.Client;
using Switchboard.Core;

namespace Switchboard;

/// <summary>
/// The trial and licence gate: the licence client over this PC's licence folder, the status it gives,
/// and what the background check found.
/// </summary>
public static class Licensing
{
    public static readonly string Version = typeof(Licensing).Assembly.GetName().Version!.ToString(3);
    public const string StoreUrl = "https://switchboard.example/buy";
    public const string ManageUrl = "https://switchboard.example/account";

    public static readonly LicenceClient Client = new(Paths.LicenceDir);

    /// <summary>SWITCHBOARD_DEV_EXPIRED=1 previews the lock screen.</summary>
    static readonly LicenceStatus Expired = new(LicenceState.TrialEnded, $"The {LicenceClient.TrialDays}-day trial has ended.");

    // Static initializers run in the order written: Client and Expired stand above this.
    public static LicenceStatus Status { get; private set; } = Read();

    /// <summary>True while the licence lets Switchboard run.</summary>
    public static bool Full => Status.CanRun;

    /// <summary>Raised by Set; its handlers touch the UI, so Set runs on the UI thread.</summary>
    public static event Action? Changed;

    /// <summary>What the background check found, for the Licence page to offer.</summary>
    public static UpdateInfo? PendingUpdate;

    public static void Set(LicenceStatus status)
    {
        Status = Paths.DevExpired ? Expired : status;
        Changed?.Invoke();
    }

    /// <summary>The status read again from the client.</summary>
    public static void Reload() => Status = Read();

    /// <summary>The status read again, and set when it has changed, so a trial ends while Switchboard runs.</summary>
    public static void Recheck()
    {
        var now = Read();
        if (now != Status) Application.Current?.Dispatcher.Invoke(() => Set(now));
    }

    static LicenceStatus Read() => Paths.DevExpired ? Expired : Client.ReadStatus();

    public static string ShortLabel(this LicenceStatus s) => s.State switch
    {
        LicenceState.Trial => s.Message,
        LicenceState.TrialEnded or LicenceState.TrialTampered => "Trial ended",
        LicenceState.Licensed => "Licensed",
        _ => "No licence",
    };

    /// <summary>Once at start, off the UI thread: a refresh and an update check. An unreachable server changes nothing.</summary>
    public static void CheckInBackground() => Task.Run(async () =>
    {
        try
        {
            var refresh = await Client.RefreshAsync(force: false);
            if (refresh.Outcome != CheckOutcome.Indeterminate)
                Application.Current?.Dispatcher.Invoke(() => Set(refresh.Status));
            PendingUpdate = (await Client.CheckForUpdateAsync()).Update;
        }
        catch (MintUnreachableException) { }
        catch (Exception e) { Log.Write("Licence check: " + e.Message); }
    });
}
