// STAND-IN for the maker's licence client (Mint.Client), which no package registry serves.
// It keeps the real 14-day trial in the licence folder it is handed. There is no licence or update
// server here, so it always refuses: no key is ever accepted, a refresh settles nothing,
// deactivation fails and the update calls throw MintUnreachableException.
using System.Globalization;

namespace Mint.Client;

public enum LicenceState { None, Trial, TrialEnded, TrialTampered, Licensed }

public enum CheckOutcome { Checked, Indeterminate, Invalid }

/// <summary>A licence held on this PC: which versions it covers, and until when it works without the server.</summary>
public sealed record Licence(DateTimeOffset UpdatesUntil, DateTimeOffset? OfflineUntil);

/// <summary>What the licence allows right now, and why.</summary>
public sealed record LicenceStatus(LicenceState State, string Message, Licence? Licence = null, bool LicenceFileRejected = false)
{
    public bool CanRun => State is LicenceState.Trial or LicenceState.Licensed;
}

public sealed record ActivationResult(bool Success, string Message, LicenceStatus Status);

public sealed record RefreshResult(CheckOutcome Outcome, LicenceStatus Status);

/// <summary>A newer version on offer: its version, its size in bytes and its release notes.</summary>
public sealed record UpdateInfo(string Version, long Size, string Notes);

public sealed record UpdateCheck(UpdateInfo? Update, bool Entitled, string LatestVersion, string RenewUrl);

public sealed class MintUnreachableException() : Exception("The licence and update server could not be reached.");

public sealed class UpdateVerificationException(string message) : Exception(message);

/// <summary>The licence client over one licence folder.</summary>
public sealed class LicenceClient(string folder)
{
    public const int TrialDays = 14;

    string TrialFile => Path.Combine(folder, "trial");

    /// <summary>The status as the files in the licence folder give it; the first call starts the trial.</summary>
    public LicenceStatus ReadStatus()
    {
        var now = DateTimeOffset.UtcNow;
        DateTimeOffset start;
        try
        {
            Directory.CreateDirectory(folder);
            if (!File.Exists(TrialFile)) File.WriteAllText(TrialFile, now.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture));
            start = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(File.ReadAllText(TrialFile).Trim(), CultureInfo.InvariantCulture));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException or OverflowException or ArgumentOutOfRangeException)
        {
            // A trial record that cannot be read starts no new trial.
            return new(LicenceState.TrialTampered, "The trial's record on this PC could not be read.");
        }
        if (now < start)
            return new(LicenceState.TrialTampered, "This PC's clock is set earlier than the day the trial started. Set the clock right, then start again.");
        int left = TrialDays - (int)(now - start).TotalDays;
        if (left <= 0) return new(LicenceState.TrialEnded, $"The {TrialDays}-day trial has ended.");
        return new(LicenceState.Trial, $"Trial: {left} {(left == 1 ? "day" : "days")} left");
    }

    public Task<ActivationResult> ActivateAsync(string key) =>
        Task.FromResult(new ActivationResult(false, "The key could not be checked: the licence server cannot be reached.", ReadStatus()));

    public Task<RefreshResult> RefreshAsync(bool force) =>
        Task.FromResult(new RefreshResult(CheckOutcome.Indeterminate, ReadStatus()));

    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheck> CheckForUpdateAsync() => throw new MintUnreachableException();

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double> progress) => throw new MintUnreachableException();

    public void LaunchInstaller(string file, UpdateInfo update, string arguments, bool wait) => throw new MintUnreachableException();
}
