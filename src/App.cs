using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Switchboard.Core;
using Switchboard.Ui;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace Switchboard;

/// <summary>
/// The window app: one copy at a time, the store and settings, the main window and the
/// notification-area icon, the once-a-minute recorder while the licence runs, and the live data
/// once a second.
/// </summary>
public sealed class App : Application
{
    public static Settings Settings = null!;
    /// <summary>The one store.</summary>
    public static Db Data = null!;
    /// <summary>"--shot DIR": each page is saved as a picture, then the app quits.</summary>
    public static readonly bool Shooting = ShotDir is not null;

    static string? ShotDir => Program.Arg(Environment.GetCommandLineArgs(), "--shot");

    static MainWindow _window = null!;
    static Forms.NotifyIcon? _icon;
    static string _traySig = "";
    static Mutex? _one;
    static EventWaitHandle? _bringForward;
    static readonly Recorder _history = new();
    static CancellationTokenSource? _recording;
    static Thread? _recorder;
    static readonly AutoResetEvent Refresh = new(false);

    public static void WakeRecorder() => _history.Wake();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (!OneCopy(e.Args.Contains("--takeover"))) { Shutdown(); return; }
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        Data = new Db();
        if (Paths.Demo && Data.SpanCount() == 0) Demo.Seed(Data);
        Settings = Data.LoadSettings();
        Rdns.Enabled = Settings.ReverseLookup;

        Kit.Register(Resources);
        Kit.ApplyTheme(Settings.Theme);
        Licensing.CheckInBackground();
        SettingsPage.AutostartFirstRun();
        Toasts.Hook();
        Toasts.Clicked += port => Dispatcher.BeginInvoke(() => Reveal(port));

        _window = new MainWindow();
        MainWindow = _window;
        if (!e.Args.Contains("--tray")) _window.Show();
        Tray();

        Licensing.Changed += Record;
        Record();
        Act.RefreshNow = () => Refresh.Set();
        new Thread(Live) { IsBackground = true, Name = "Switchboard live data" }.Start();
    }

    /// <summary>
    /// A second start asks the running copy to bring its window forward, and exits; "--takeover"
    /// waits for the running copy to quit first.
    /// </summary>
    bool OneCopy(bool takeover)
    {
        _one = new Mutex(true, @"Local\Switchboard.One", out bool first);
        _bringForward = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\Switchboard.Show");
        if (!first)
        {
            if (!takeover) { _bringForward.Set(); return false; }
            try { _one.WaitOne(TimeSpan.FromMinutes(1)); }
            catch (AbandonedMutexException) { }      // the running copy quit without letting go
        }
        ThreadPool.RegisterWaitForSingleObject(_bringForward, (_, _) => Dispatcher.BeginInvoke(ShowWindow), null, -1, false);
        return true;
    }

    static void ShowWindow()
    {
        _window.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    static void Reveal(int port)
    {
        ShowWindow();
        _window.RevealPort(port);
    }

    // ---- the recorder ----------------------------------------------------------------------------

    /// <summary>The recorder runs while the licence does: an ended trial records and alerts nothing.</summary>
    static void Record()
    {
        if (Licensing.Full && _recording is null)
        {
            var stop = (_recording = new CancellationTokenSource()).Token;
            _recorder = new Thread(() => _history.Run(Data, stop)) { IsBackground = true, Name = "Switchboard recorder" };
            _recorder.Start();
        }
        else if (!Licensing.Full && _recording is not null) StopRecorder();
    }

    static void StopRecorder()
    {
        _recording?.Cancel();
        // Waited for, so open spans get their last-seen time.
        _recorder?.Join(TimeSpan.FromSeconds(20));
        _recording = null;
    }

    // ---- live data -------------------------------------------------------------------------------

    /// <summary>Once a second, and at once when asked: a snapshot for the window and the icon, and a notification for each new alert.</summary>
    void Live()
    {
        int revision = Recorder.Revision;
        bool shot = false;
        long licenceRead = Environment.TickCount64;
        while (true)
        {
            try
            {
                if (Environment.TickCount64 - licenceRead >= 60_000)
                {
                    licenceRead = Environment.TickCount64;
                    Licensing.Recheck();
                }
                bool full = Licensing.Full;
                bool visible = Dispatcher.Invoke(() => _window.IsVisible);
                var data = new LiveData { Snap = full ? Scanner.Take(visible) : null!, Rev = Recorder.Revision, Now = Fmt.Now };
                Dispatcher.Invoke(() =>
                {
                    _window.OnData(data);
                    Favourites(data.Snap);
                });
                if (data.Rev != revision)
                {
                    revision = data.Rev;
                    foreach (var alert in Data.TakeUnshownAlerts()) Toasts.Show(alert);
                }
                if (Shooting && !shot)
                {
                    shot = true;
                    Dispatcher.BeginInvoke(Shoot);
                }
            }
            catch (Exception e) { Log.Write("Live data: " + e); }
            Refresh.WaitOne(1000);
        }
    }

    /// <summary>Each page saved as DIR/&lt;key&gt;.png, then the app quits.</summary>
    async void Shoot()
    {
        var dir = ShotDir!;
        Directory.CreateDirectory(dir);
        ShowWindow();
        foreach (var key in _window.PageKeys.ToList())
        {
            _window.Go(key);
            await Task.Delay(800);
            if (_window.Content is not FrameworkElement root) continue;
            var dpi = VisualTreeHelper.GetDpi(root);
            var bitmap = new RenderTargetBitmap((int)(root.ActualWidth * dpi.DpiScaleX), (int)(root.ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bitmap.Render(root);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bitmap));
            using var file = File.Create(Path.Combine(dir, key + ".png"));
            png.Save(file);
        }
        QuitForUpdate();
    }

    // ---- the notification-area icon --------------------------------------------------------------

    void Tray()
    {
        _icon = new Forms.NotifyIcon
        {
            Text = "Switchboard",
            Icon = Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
            ContextMenuStrip = new Forms.ContextMenuStrip(),
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => ShowWindow();
        Favourites(null);
    }

    /// <summary>The icon's menu: Open, each favourite with its coloured dot and note, Exit. Rebuilt only when something in it changed.</summary>
    static void Favourites(Snapshot? snap)
    {
        if (_icon?.ContextMenuStrip is not { } menu) return;
        var rows = Settings.Favourites.Select(f => FavStatus.Of(snap, f)).ToList();
        var sig = string.Join("|", rows.Select(s => $"{s.Port}:{s.State}:{s.Text}"));
        if (sig == _traySig && menu.Items.Count > 0) return;
        _traySig = sig;

        menu.Items.Clear();
        menu.Items.Add("Open Switchboard", null, (_, _) => ShowWindow());
        if (rows.Count > 0) menu.Items.Add(new Forms.ToolStripSeparator());
        foreach (var s in rows)
        {
            int port = s.Port;
            var colour = Switchboard.MainWindow.FavLight(snap, s.State).Color;
            menu.Items.Add($"{port}   {s.Text}", Dot(Drawing.Color.FromArgb(colour.R, colour.G, colour.B)), (_, _) => Reveal(port));
        }
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => QuitForUpdate());
    }

    static Drawing.Bitmap Dot(Drawing.Color colour)
    {
        var bitmap = new Drawing.Bitmap(12, 12);
        using var g = Drawing.Graphics.FromImage(bitmap);
        g.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var brush = new Drawing.SolidBrush(colour);
        g.FillEllipse(brush, 1, 1, 10, 10);
        return bitmap;
    }

    // ---- quitting --------------------------------------------------------------------------------

    /// <summary>Quits for good: the window stops hiding itself, the recorder stops, the icon goes.</summary>
    public static void QuitForUpdate()
    {
        if (_window is not null) _window.Quitting = true;
        StopRecorder();
        if (_icon is not null) { _icon.Visible = false; _icon.Dispose(); _icon = null; }
        Current.Shutdown();
    }
}
