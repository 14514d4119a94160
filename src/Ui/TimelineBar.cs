using System.Windows;
using System.Windows.Media;

namespace Switchboard.Ui;

/// <summary>
/// The lifetime story, drawn. A service's whole history in one glance: a coloured
/// bar wherever it ran, laid over the stretches that were watched. Time nobody
/// looked at stays blank.
/// </summary>
public sealed class TimelineBar : FrameworkElement
{
    public long From, To;
    public System.Collections.Generic.List<(long, long, bool)> Spans = new();
    public System.Collections.Generic.List<(long, long)> Watched = new();

    public TimelineBar()
    {
        Height = 16;
        // Only a bar on screen follows the theme, so a discarded one is not kept alive by the event.
        Loaded += (_, _) => Kit.ThemeChanged += InvalidateVisual;
        Unloaded += (_, _) => Kit.ThemeChanged -= InvalidateVisual;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // A zero or reversed window would divide by zero or flip the bar, so nothing is drawn.
        if (w <= 0 || To <= From) return;
        // Times outside the window are pinned to its edges. With From 0, To 100 and width 200, a
        // time of 150 maps to 200.
        double X(long t) => Math.Clamp((double)(t - From) / (To - From), 0, 1) * w;

        dc.DrawRoundedRectangle(Kit.Alpha(Kit.Panel2, 90), null, new Rect(0, 3, w, h - 6), 3, 3);
        foreach (var (a, b) in Watched)
        {
            double x = X(a), e = X(b);
            // Watched stretches narrower than half a pixel are skipped.
            if (e - x > .5) dc.DrawRectangle(Kit.Panel2, null, new Rect(x, 3, e - x, h - 6));
        }
        foreach (var (a, b, still) in Spans)
        {
            // Each span is at least 2 pixels wide so a short run stays visible. Its right edge is
            // then capped at the bar's width.
            double x = X(a), e = Math.Max(X(b), x + 2);
            dc.DrawRoundedRectangle(still ? Kit.Watch : Kit.Accent, null,
                                    new Rect(x, 1, Math.Min(e, w) - x, h - 2), 2, 2);
        }
    }
}
