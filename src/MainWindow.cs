/*
 * The application's main window: a side menu of pages, a header that answers what is using a port,
 * a row of pinned favourite ports, and a host area that shows one page at a time. Live data
 * arrives through OnData, which keeps the latest LiveData in _last and then refreshes the header,
 * the port answer, the favourites and the current page from it. Licensing gates everything. While
 * the licence is not full, ShowLicence swaps the window content to the lock screen and clears the
 * cached state, and Go, Show and RevealPort hand off to ShowLicence instead. The constructor sets
 * the static hooks on Kit and Act so that code elsewhere can switch pages or reveal a port.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Interop;
using Switchboard.Core;
using Switchboard.Ui;
using Mint.Client;

namespace Switchboard;

public sealed class MainWindow : Window
{
    /// <summary>
    /// Pages keyed by the same keys as _nav; Nav fills both. Show indexes this dictionary directly,
    /// so it must only be given a key that Nav registered.
    /// </summary>
    readonly Dictionary<string, PageBase> _pages = new();
    readonly Dictionary<string, RadioButton> _nav = new();
    /// <summary>
    /// One scroll viewer shared by all pages that lack OwnScroll. Show clears its Content whenever
    /// a page brings its own scrolling.
    /// </summary>
    readonly ScrollViewer _scroll = new ScrollViewer
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Padding = new Thickness(26, 0, 14, 0),
    };
    readonly Border _host = new Border();
    readonly TextBlock _title = Kit.T("", 22, bold: true), _machine = Kit.T("", 12.5, Kit.Dim), _status = Kit.T("Starting…", 12, Kit.Dim, false, true);
    readonly Ellipse _statusDot = Kit.Dot(Kit.Grey, 9);
    readonly Grid _app;
    readonly LockScreen _lock = new LockScreen();
    readonly HistoryPage _history = new HistoryPage();
    PageBase? _current;
    /// <summary>
    /// The page to come back to when a licence becomes valid; ShowLicence reads it, except that
    /// "Licence" and a change from locked to licensed both lead to "Ports".
    /// </summary>
    string _currentKey = "Ports";
    /// <summary>
    /// The latest data. Show uses it to fill a newly shown page at once, Answer uses its snapshot,
    /// and locking the window clears it.
    /// </summary>
    LiveData? _last;
    /// <summary>
    /// True only when both switches are on the command line; it drops the machine name from the
    /// header.
    /// </summary>
    public static readonly bool StoreShots = Environment.GetCommandLineArgs().Contains("--shot") && Environment.GetCommandLineArgs().Contains("--store-shots");

    // The header's port lookup, answered from whatever is running right now.
    readonly TextBox _port = new TextBox { Width = 92, FontSize = 15, MaxLength = 5 };
    readonly TextBlock _answer = Kit.T("Type a port number to see who is using it.", 13, Kit.Dim, false, true);
    readonly Button _stop, _show;
    readonly WrapPanel _favourites = new WrapPanel { Margin = new Thickness(26, 0, 26, 4) };
    readonly TextBlock _licence = Kit.T("", 12, Kit.Dim, bold: true);
    /// <summary>
    /// Starts true, so the first ShowLicence with a full licence restores _currentKey ("Ports")
    /// rather than forcing "Ports" for a lock-to-licensed change; OnData compares it against the
    /// current licence state to notice changes.
    /// </summary>
    bool _wasFull = true;
    /// <summary>
    /// Result of the last lookup, or null when the box is empty or invalid, or when no snapshot
    /// exists yet; the Stop and Show buttons act on it.
    /// </summary>
    LookupAnswer? _lookup;
    /// <summary>
    /// Signature of the favourite chips last drawn; setting it to "" forces Favourites to rebuild.
    /// </summary>
    string _favSig = "";
    /// <summary>
    /// Closing only really closes when this is set; otherwise the window just hides.
    /// </summary>
    public bool Quitting;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    public MainWindow()
    {
        Title = "Switchboard";
        Width = 1280; Height = 840; MinWidth = 1040; MinHeight = 620;
        Background = Kit.Bg;
        FontFamily = new FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        // Each call registers a page and its menu button; the menu is filled from _nav further
        // down, so every Nav call must come first.
        Nav("Ports", "\uE839", new PortsPage());
        Nav("Connections", "\uE8AB", new ConnectionsPage());
        Nav("Apps", "\uE71D", new AppsPage());
        Nav("History", "\uE81C", _history);
        Nav("Settings", "\uE713", new SettingsPage());
        Nav("Licence", "\uE8D7", new LicencePage());

        // Links anywhere can switch pages, reveal a port or open its history.
        Kit.Navigate = key => Go(key);
        Act.ShowPort = port => RevealPort(port);
        Act.ShowHistory = port => { _history.ShowPort(port); Go("History"); };
        // Clearing the signature makes the chips redraw even when their port, state and text have
        // not changed.
        Act.FavouritesChanged += () => { _favSig = ""; if (_last != null) Favourites(_last.Snap); };

        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(22, 22, 0, 22) };
        brand.Children.Add(Logo(26));
        var brandText = Kit.T("Switchboard", 19, bold: true);
        brandText.Margin = new Thickness(11, 0, 0, 0);
        brandText.VerticalAlignment = VerticalAlignment.Center;
        brand.Children.Add(brandText);

        var menu = new StackPanel();
        foreach (var b in _nav.Values) menu.Children.Add(b);

        var footer = new DockPanel { Margin = new Thickness(22, 12, 14, 18) };
        _statusDot.VerticalAlignment = VerticalAlignment.Top;
        _statusDot.Margin = new Thickness(0, 4, 9, 0);
        DockPanel.SetDock(_statusDot, Dock.Left);
        footer.Children.Add(_statusDot);
        footer.Children.Add(_status);
        _licence.Margin = new Thickness(22, 0, 14, 0);
        _licence.Cursor = Cursors.Hand;
        _licence.MouseLeftButtonUp += (_, _) => Go("Licence");
        // In a DockPanel the last child fills the rest, so the menu is added last. The footer,
        // docked to the bottom first, sits at the very bottom, with the licence label above it.
        var side = new DockPanel { Background = Kit.Side };
        DockPanel.SetDock(brand, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        DockPanel.SetDock(_licence, Dock.Bottom);
        side.Children.Add(brand);
        side.Children.Add(footer);
        side.Children.Add(_licence);
        side.Children.Add(menu);

        var header = new DockPanel { Margin = new Thickness(26, 22, 26, 14) };
        _machine.VerticalAlignment = VerticalAlignment.Bottom;
        _machine.Margin = new Thickness(0, 0, 0, 4);
        DockPanel.SetDock(_machine, Dock.Right);
        header.Children.Add(_machine);
        header.Children.Add(_title);

        // Ask what owns a port, and end the owning process from here.
        _stop = Kit.Danger("Stop", () =>
        {
            // Does nothing unless there is both an owner from the lookup and a snapshot; the
            // button is only visible when the lookup found a single owner.
            if (_lookup?.Owner is { } owner && _last?.Snap is { } snap) Act.Stop(this, owner.Proc, owner, snap);
        });
        _show = Kit.Ghost("Show", () => { if (_lookup is { Free: false } l) RevealPort(l.Port); });
        _stop.Margin = new Thickness(12, 0, 0, 0);
        _show.Margin = new Thickness(8, 0, 0, 0);
        _stop.Visibility = _show.Visibility = Visibility.Collapsed;
        // Each edit answers straight away from the cached snapshot and also asks for an immediate
        // refresh when that hook is set.
        _port.TextChanged += (_, _) => { Answer(); Act.RefreshNow?.Invoke(); };
        // Blocks typed input that is not ASCII digits. Answer still checks the range, since five
        // digits allow up to 99999.
        _port.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsAsciiDigit);
        var ask = Kit.T("What is using port", 13.5, bold: true);
        ask.VerticalAlignment = VerticalAlignment.Center;
        ask.Margin = new Thickness(0, 0, 10, 0);
        var ownerRow = new DockPanel();
        // The first element docked right takes the right edge, so Show ends up rightmost with Stop
        // to its left; _answer, added last, fills what remains.
        foreach (var tail in new FrameworkElement[] { _show, _stop })
        {
            tail.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(tail, Dock.Right);
            ownerRow.Children.Add(tail);
        }
        DockPanel.SetDock(ask, Dock.Left);
        DockPanel.SetDock(_port, Dock.Left);
        ownerRow.Children.Add(ask);
        ownerRow.Children.Add(_port);
        _answer.VerticalAlignment = VerticalAlignment.Center;
        _answer.Margin = new Thickness(14, 0, 0, 0);
        ownerRow.Children.Add(_answer);
        var askCard = Kit.Card(ownerRow, 12);
        askCard.Margin = new Thickness(26, 0, 26, 10);
        var top = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(askCard, Dock.Top);
        DockPanel.SetDock(_favourites, Dock.Top);
        top.Children.Add(header);
        top.Children.Add(askCard);
        top.Children.Add(_favourites);
        _host.Margin = new Thickness(0, 6, 0, 0);
        top.Children.Add(_host);

        _app = new Grid { Background = Kit.Bg };
        // A fixed 212-pixel side column and a content column that takes the rest; the one-pixel
        // line sits at the right edge of the side column as a divider.
        _app.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(212) });
        _app.ColumnDefinitions.Add(new ColumnDefinition());
        var line = new Border { Width = 1, Background = Kit.Line, HorizontalAlignment = HorizontalAlignment.Right };
        _app.Children.Add(side);
        _app.Children.Add(line);
        Grid.SetColumn(top, 1);
        _app.Children.Add(top);

        Licensing.Changed += ShowLicence;
        ShowLicence();
        // Only navigates when licensed; otherwise ShowLicence has already put up the lock screen.
        if (Licensing.Full) Go(_currentKey);
        // Draws the favourites before any data arrives, with grey lights or the hint when none are
        // set.
        Favourites(null);

        SourceInitialized += (_, _) => TitleBar();
        Kit.ThemeChanged += TitleBar;
        Kit.ThemeChanged += () => { _favSig = ""; if (_last != null) Favourites(_last.Snap); };
        // Unless Quitting is set, closing is cancelled and the window is hidden instead.
        Closing += (_, e) =>
        {
            if (Quitting) return;
            e.Cancel = true;
            Hide();
        };
        try
        {
            // Takes the window icon from the executable; any failure is ignored and the default
            // icon stays.
            using var ico = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
            if (ico != null)
                Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(ico.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
        catch { }
    }

    // The logo, loaded from the application's assets.
    public static FrameworkElement Logo(double size)
    {
        var img = new Image
        {
            Width = size,
            Height = size,
            Source = new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")),
        };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
        return img;
    }

    // Show either what Switchboard does, or the panel that explains a licence.
    void ShowLicence()
    {
        var s = Licensing.Status;
        bool full = Licensing.Full;
        _licence.Text = Licensing.ShortLabel(s);
        _licence.Foreground = s.State == LicenceState.None ? Kit.Dim : Kit.Accent;
        if (full)
        {
            if (Content != _app)
            {
                Content = _app;
                // A licence that has just become valid starts again from the ports list.
                Go(_currentKey == "Licence" || !_wasFull ? "Ports" : _currentKey);
            }
        }
        else if (Content != _lock)
        {
            // Drops the page, the scroll content and all cached data so that nothing stale shows
            // after unlocking; emptying the port box fires TextChanged, which re-runs Answer.
            _host.Child = null;
            _scroll.Content = null;
            _current = null;
            _last = null;
            _lookup = null;
            _port.Text = "";
            Content = _lock;
        }
        // Runs on every call while locked, including when the lock screen is already up, so it
        // reflects the current status.
        if (!full) _lock.Render();
        _wasFull = full;
    }

    public IEnumerable<string> PageKeys => _pages.Keys;

    public void Go(string key)
    {
        // Checking the radio button programmatically does not raise its Click, so Show is called
        // directly; unknown keys are ignored.
        if (!Licensing.Full) { ShowLicence(); return; }
        if (!_nav.TryGetValue(key, out var b)) return;
        b.IsChecked = true;
        Show(key);
    }

    // Put a port in view, ready to be looked up.
    public void RevealPort(int port)
    {
        if (!Licensing.Full) { ShowLicence(); return; }
        // Non-positive ports are ignored. The text is only set when it differs, so revealing 8080
        // while the box already reads "8080" does not trigger another TextChanged.
        if (port <= 0) return;
        Go("Ports");
        if (_port.Text != port.ToString()) _port.Text = port.ToString();
        _pages["Ports"].Reveal(port);
    }

    void Nav(string key, string glyph, PageBase page)
    {
        _pages[key] = page;
        var b = new RadioButton
        {
            Content = page.Title,
            Tag = glyph,
            Style = (Style)Application.Current.FindResource("Nav"),
            GroupName = "Nav",
        };
        // Clicks go straight to Show, which does its own licence check.
        b.Click += (_, _) => Show(key);
        _nav[key] = b;
    }

    void Show(string key)
    {
        if (!Licensing.Full) { ShowLicence(); return; }
        _currentKey = key;
        var p = _pages[key];
        _current = p;
        _title.Text = p.Title;
        // An element can only have one parent, so the page is detached from the Border it was
        // wrapped in last time (see the wrapper below).
        if (p.Parent is Border nb) nb.Child = null;
        if (p.OwnScroll)
        {
            _scroll.Content = null;
            _host.Child = p;
        }
        else
        {
            _scroll.Content = new Border { Child = p, Padding = new Thickness(0, 0, 12, 26) };
            _host.Child = _scroll;
            _scroll.ScrollToTop();
        }
        // Update with the cached data so that a newly shown page is filled without waiting for the
        // next data.
        p.Shown();
        if (_last != null) p.Update(_last);
    }

    public void OnData(LiveData d)
    {
        bool full = Licensing.Full;

        // The window can be shown before the first licence check has finished.
        if (full != _wasFull || !_licence.Text.StartsWith(Licensing.ShortLabel(Licensing.Status))) ShowLicence();
        // This also runs when the licence is unchanged but the sidebar label no longer matches the
        // current status.
        if (!full) return;

        // An update without a snapshot keeps the previous one, so the lookup and the favourites go
        // on working.
        d.Snap ??= _last?.Snap;
        _last = d;
        _machine.Text = (StoreShots ? "" : Environment.MachineName + "  ·  ") + $"{Fmt.Local(d.Now):ddd d MMM, HH:mm}" + (Environment.IsPrivilegedProcess ? "  ·  administrator" : "");
        var rs = Recorder.Status;
        _statusDot.Fill = rs.Running ? Kit.Good : Kit.Grey;
        _status.Text = rs.Text + (ListPage.Paused ? "\nLive view paused" : "");
        Answer();
        Favourites(d.Snap);
        // Hidden pages are not updated; Show catches them up from _last when they are next
        // displayed.
        if (IsVisible || App.Shooting) _current?.Update(d);
    }

    void Answer()
    {
        // Every branch leaves _lookup null except a real answer. For example, "70000" parses but
        // is out of range, so the user gets the range message and both buttons are hidden.
        _lookup = null;
        string q = _port.Text.Trim();
        if (q == "") Say("Type a port number to see who is using it.", Kit.Dim);
        else if (!int.TryParse(q, out int port) || port is < 1 or > 65535) Say("A port is a whole number from 1 to 65535.", Kit.Watch);
        else if (_last?.Snap is not { } snap) Say("Looking…", Kit.Dim);
        else
        {
            _lookup = Lookup.Answer(snap, port);
            Say(_lookup.Text, _lookup.Free ? Kit.Good : Kit.Fg);
        }
        // Stop needs exactly one owner to end; Show only needs the port to be in use.
        _stop.Visibility = _lookup is { Free: false, SingleOwner: true } ? Visibility.Visible : Visibility.Collapsed;
        _show.Visibility = _lookup is { Free: false } ? Visibility.Visible : Visibility.Collapsed;
    }

    void Say(string text, Brush color)
    {
        if (_answer.Text != text) _answer.Text = text;
        _answer.Foreground = color;
    }

    /// <summary>A favourite's light, here and in the tray: state 1 good, 2 watch and 0 (nothing listening) bad; grey until the first snapshot.</summary>
    internal static SolidColorBrush FavLight(Snapshot? snap, int state) =>
        snap is null ? Kit.Grey : state == 1 ? Kit.Good : state == 2 ? Kit.Watch : Kit.Bad;

    // Pinned ports, each with a light that shows its state and a short note.
    void Favourites(Snapshot? snap)
    {
        // The signature joins port, state and text per favourite, e.g. "80:1:<text>|443:0:<text>",
        // and an identical signature skips the rebuild.
        var rows = App.Settings.Favourites.Select(f => FavStatus.Of(snap, f)).ToList();
        string sig = string.Join("|", rows.Select(s => $"{s.Port}:{s.State}:{s.Text}"));
        // With no favourites the signature is "", equal to the initial _favSig, so the child count
        // check is what makes the hint appear on the first call.
        if (sig == _favSig && _favourites.Children.Count > 0) return;
        _favSig = sig;
        _favourites.Children.Clear();

        if (rows.Count == 0)
        {
            var hint = Kit.Link("☆  Pin the ports you care about here: add favourites in Settings", () => Go("Settings"), 12);
            hint.Margin = new Thickness(2, 0, 0, 6);
            _favourites.Children.Add(hint);
            return;
        }

        foreach (var s in rows)
        {
            var column = new StackPanel { Orientation = Orientation.Horizontal };
            column.Children.Add(Kit.Dot(FavLight(snap, s.State), 9));
            var port = Kit.T(s.Port.ToString(), 12.5, bold: true);
            port.Margin = new Thickness(7, 0, 7, 0);
            column.Children.Add(port);
            column.Children.Add(Kit.T(s.Text, 12, Kit.Dim));
            var chip = new Border
            {
                Child = column,
                Background = Kit.Panel,
                BorderBrush = Kit.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(11, 5, 12, 5),
                Margin = new Thickness(0, 0, 8, 6),
                Cursor = Cursors.Hand,
            };
            string hint = KnownPorts.Hint(s.Port);
            chip.ToolTip = (hint is { Length: > 0 } ? "Usually used for " + hint + ". " : "") + "Click to look it up.";
            // A local copy of the port for the click handler to capture.
            int dest = s.Port;
            // A click always fills the port box, which runs Answer. It only reveals the port in
            // the list when the state is not 0, meaning something is listening.
            chip.MouseLeftButtonUp += (_, _) => { _port.Text = dest.ToString(); if (s.State != 0) RevealPort(dest); };
            _favourites.Children.Add(chip);
        }
    }

    void TitleBar()
    {
        try
        {
            nint h = new WindowInteropHelper(this).Handle;
            // The handle is 0 until the window source exists, for instance if the theme changes
            // before SourceInitialized; SourceInitialized calls this again later.
            if (h == 0) return;
            int dark = Kit.IsDark ? 1 : 0;
            // Passes the dark flag with attribute 20 and falls back to 19 when that call returns
            // nonzero. Exceptions are swallowed so that a theme change never fails because of the
            // title bar.
            if (DwmSetWindowAttribute(h, 20, ref dark, 4) != 0) DwmSetWindowAttribute(h, 19, ref dark, 4);
        }
        catch { }
    }
}
