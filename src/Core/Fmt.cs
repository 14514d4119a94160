namespace Switchboard.Core;

/// <summary>Time and label formatting. All timestamps in the DB are unix ms, UTC;
/// everything user-facing is converted to local time right here.</summary>
public static class Fmt
{
    public const long Sec = 1_000, Min = 60_000, Hour = 3_600_000, Day = 86_400_000;

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// The timestamp is UTC in the DB and is turned into machine-local time only here, for display.
    /// </summary>
    public static DateTime Local(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;

    public static long Unix(DateTime local) => new DateTimeOffset(local).ToUnixTimeMilliseconds();

    /// <summary>"2d 3h", "12m 05s", "47s" – coarse units only, for "listening for" columns.</summary>
    public static string Span(long ms)
    {
        // Negative spans, such as from clock skew, show as 0s. Each unit shows two parts, so
        // 90061000 ms becomes "1d 1h".
        var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        if (t.TotalDays >= 1) return $"{(int)t.TotalDays}d {t.Hours}h";
        if (t.TotalHours >= 1) return $"{t.Hours}h {t.Minutes:00}m";
        if (t.TotalMinutes >= 1) return $"{t.Minutes}m {t.Seconds:00}s";
        return $"{t.Seconds}s";
    }

    /// <summary>Absolute local time, e.g. "Tue 21 May 2026, 14:22" – for the alert log.</summary>
    public static string When(long ms) => Local(ms).ToString("ddd d MMM yyyy, HH:mm");

    /// <summary>Absolute local time to the second, e.g. "Tue 21 May, 14:22:07".</summary>
    public static string WhenSec(long ms) => Local(ms).ToString("ddd d MMM, HH:mm:ss");

    /// <summary>Relative: "14:22" today, "Mon 09:10" this week, else date.</summary>
    public static string Since(long ms)
    {
        var dt = Local(ms);
        // This is measured in local wall time. Six days back, a date shows as its weekday, so a
        // weekday can never be confused with today's.
        var ago = DateTime.Now - dt;
        if (dt.Date == DateTime.Today) return dt.ToString("HH:mm");
        if (ago.TotalDays < 6) return dt.ToString("ddd HH:mm");
        return dt.ToString("d MMM yyyy, HH:mm");
    }
}
