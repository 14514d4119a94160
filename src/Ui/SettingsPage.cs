/*
 * Builds the settings page, which holds a favourite-ports editor with a table of each port's usual
 * owner, alert and reverse-lookup switches, a theme picker, an administrator note, a
 * start-with-Windows box and an about table. Each change reloads settings from App.Data, edits
 * only the fields it owns and saves through Act.SaveSettings, so values changed elsewhere since
 * the page was shown survive. Shown refills every control with _loading raised, which makes
 * PickTheme and SaveSwitches return early while values are set. Update redraws the about table
 * only when the live data revision moves.
 */
using Microsoft.Win32;
using Switchboard.Core;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Switchboard.Ui;

public sealed class SettingsPage : PageBase
{
    /// <summary>
    /// Under the current user's hive, so the start-up entry affects only this account and needs no
    /// elevation.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public override string Title => "Settings";

    /// <summary>
    /// Indexed by the pill values 0, 1 and 2 given in the constructor, so this order must match
    /// that list.
    /// </summary>
    private static readonly string[] ThemeNames = { "system", "light", "dark" };
    private readonly System.Windows.Controls.TextBox _favourites = new() { Width = 320, TextAlignment = System.Windows.TextAlignment.Left };
    private readonly System.Windows.Controls.TextBlock _favNote = Kit.T("", 12.5, Kit.Dim);
    private readonly System.Windows.Controls.TextBlock _adminNote = Kit.T("", 12.5, Kit.Dim);
    /// <summary>
    /// The fourth column carries the forget action text, and its row click clears the learned
    /// owner.
    /// </summary>
    private readonly Table _favTable = new(("Port", 0.6, false), ("Usually used for", 1.6, false), ("Usual owner", 1.6, false), ("", 1.0, false));
    private readonly System.Windows.Controls.CheckBox _exposed = new() { Content = "A program starts listening on a port reachable from the network for the first time" };
    private readonly System.Windows.Controls.CheckBox _favourite = new() { Content = "A favourite port's owner goes away, or the port is taken by a different program than usual" };
    private readonly System.Windows.Controls.CheckBox _unsigned = new() { Content = "An unsigned program starts listening" };
    private readonly System.Windows.Controls.CheckBox _names = new() { Content = "Look up the host names of the addresses this PC is connected to" };
    private readonly System.Windows.Controls.CheckBox _autostart = new() { Content = "Start Switchboard in the notification area when I sign in" };
    private readonly System.Windows.Controls.StackPanel _themes;
    private readonly Table _about = new(("", 1.0, false), ("", 2.7, false));
    private readonly System.Windows.Controls.Button _admin;
    /// <summary>
    /// True only inside Shown, so handlers that fire while controls are filled do not write
    /// settings back.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// A value of -1 matches no real revision, so the next Update always rebuilds the about table.
    /// </summary>
    private int _rev = -1;

    public SettingsPage()
    {
        var save = new System.Windows.Controls.Button
        {
            Content = "Save favourites",
            Margin = new Thickness(10, 0, 0, 0),
        };
        save.Click += (_, _) => SaveFavourites();
        _favourites.KeyDown += (_, e) => { if (e.Key == Key.Enter) SaveFavourites(); };
        var favLine = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        favLine.Children.Add(_favourites);
        favLine.Children.Add(save);

        // Autostart is left out of this loop because it writes the registry, not the settings
        // store.
        foreach (var box in new System.Windows.Controls.CheckBox[] { _exposed, _favourite, _unsigned, _names })
        {
            box.Margin = new Thickness(0, 0, 0, 8);
            box.Click += (_, _) => SaveSwitches();
        }
        _autostart.Click += (_, _) => SetAutostart(_autostart.IsChecked == true);

        // Starts on pill 0 ("Match Windows"), and Shown then selects the stored theme.
        _themes = Kit.Pills(new[] { ("Match Windows", 0), ("Light", 1), ("Dark", 2) }, 0, PickTheme);
        _admin = Kit.Ghost("Restart Switchboard as administrator", Act.RestartAsAdministrator);
        _admin.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

        // A change made elsewhere refills the whole page only while the page is loaded.
        Act.FavouritesChanged += () => { if (IsLoaded) Shown(); };

        Content = Kit.Stack(14,
            Kit.Titled("Favourite ports",
                Kit.Stack(10,
                    Kit.T("The ports you care about, such as 80, 443, 3306 and 3307. They are pinned at the top of the window and in the notification-area menu, each with a status dot.", 12.5, Kit.Dim),
                    favLine,
                    _favNote,
                    _favTable)),
            Kit.Titled("Alerts",
                Kit.Stack(0,
                    _exposed, _favourite, _unsigned,
                    Kit.T("Each alert is a Windows notification and can be switched off by itself. They are raised by the once-a-minute record, so one can be up to a minute late. The first time Switchboard runs it takes what is already open as normal and stays quiet about it.", 12, Kit.Faint))),
            Kit.Titled("Network",
                Kit.Stack(0,
                    _names,
                    Kit.T("Switchboard only ever looks at this PC: it never scans other machines. The one thing it sends out, besides licence and update checks, is this reverse look-up, and only for addresses this PC is already connected to, when the Connections page asks for them.", 12, Kit.Faint))),
            Kit.Titled("Administrator",
                Kit.Stack(10, _adminNote, _admin)),
            Kit.Titled("Appearance", _themes),
            Kit.Titled("Start-up",
                Kit.Stack(8, _autostart,
                    Kit.T("The history and the alerts only work while Switchboard sits in the notification area. Closing the window leaves it there; Exit in its menu stops it.", 12, Kit.Faint))),
            Kit.Titled("About this installation", _about));
    }

    private void PickTheme(int choice)
    {
        if (_loading) return;
        // Fresh settings are read rather than App.Settings, so only the theme field is replaced.
        var s = App.Data.LoadSettings();
        s.Theme = ThemeNames[choice];
        Act.SaveSettings(s);
        Kit.ApplyTheme(s.Theme);
    }

    public override void Shown()
    {
        _loading = true;
        var s = App.Data.LoadSettings();
        App.Settings = s;
        _favourites.Text = string.Join(", ", s.Favourites.Select(f => f.Port));
        _exposed.IsChecked = s.AlertNewExposed;
        _favourite.IsChecked = s.AlertFavourite;
        _unsigned.IsChecked = s.AlertUnsigned;
        _names.IsChecked = s.ReverseLookup;
        _autostart.IsChecked = AutostartOn();
        // An unknown or empty stored theme gives IndexOf -1, which is clamped to 0 ("Match
        // Windows").
        int sel = Math.Max(0, Array.IndexOf(ThemeNames, s.Theme));
        ((System.Windows.Controls.RadioButton)_themes.Children[sel]).IsChecked = true;
        _favNote.Text = "";
        _favNote.Visibility = Visibility.Collapsed;
        FavTable(s);

        bool admin = Environment.IsPrivilegedProcess;
        _adminNote.Text = admin
            ? "Switchboard is running as administrator, so it can read every program's file, command line and user, and can stop programs that belong to other accounts without asking again."
            : "Switchboard runs as you. That is enough for everything except a few details Windows keeps from ordinary accounts (other accounts' command lines and users, and which service inside a shared host owns a port). Those are marked \"run as administrator to see\". Stopping a program you do not own asks for approval at that moment.";
        _admin.Visibility = admin ? Visibility.Collapsed : Visibility.Visible;
        _loading = false;
        // Resetting the revision makes the next Update redraw the about table after the page is
        // reopened.
        _rev = -1;
    }

    private void FavTable(Settings s)
    {
        var favs = s.Favourites;
        // An empty Usual shows "not seen in use yet" and leaves the action cell blank, so there is
        // nothing to forget.
        _favTable.SetRows(favs.Select(f => new[]
        {
            f.Port.ToString(), KnownPorts.Hint(f.Port),
            f.Usual == "" ? "not seen in use yet" : f.Usual,
            f.Usual == "" ? "" : "Forget the usual owner",
        }).ToList(), (_, c) => c switch { 3 => Kit.Accent, 0 => Kit.Fg, _ => Kit.Dim }, "No favourite ports yet.", r =>
        {
            // The captured favs list may be stale, so the port is looked up in freshly loaded
            // settings by number, not by row index. If that port is gone, the settings are saved
            // unchanged.
            var live = App.Data.LoadSettings();
            var fav = live.Favourites.FirstOrDefault(x => x.Port == favs[r].Port);
            if (fav != null)
            {
                fav.Usual = "";
                fav.UsualIdentity = "";
            }
            Act.SaveSettings(live);
        }, false);
        _favTable.Visibility = favs.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SaveFavourites()
    {
        var ports = new List<int>();
        // Commas, spaces and semicolons all separate, and empty pieces are dropped, so "80,
        // 443;;3306" gives 80, 443 and 3306.
        foreach (string piece in _favourites.Text.Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries))
        {
            // NumberStyles.None rejects signs, decimals and other symbols, so "-5" or "80.0"
            // fails. The first bad piece stops the whole save, and nothing is stored.
            if (!int.TryParse(piece, NumberStyles.None, CultureInfo.InvariantCulture, out int n) || n is < 1 or > 65535)
            {
                _favNote.Foreground = Kit.Bad;
                _favNote.Text = "\"" + piece + "\" is not a port number. Enter whole numbers from 1 to 65535, separated by commas.";
                _favNote.Visibility = Visibility.Visible;
                return;
            }
            // Duplicates are dropped while the first-seen order is kept until the sort below.
            if (!ports.Contains(n)) ports.Add(n);
        }
        var s = App.Data.LoadSettings();
        // Ports are sorted ascending, and an existing Favourite entry is reused so its learned
        // usual owner survives. For example, "443, 80, 443" saves 80 then 443, and ports no longer
        // typed are removed.
        s.Favourites = ports.Order().Select(port =>
            s.Favourites.FirstOrDefault(f => f.Port == port) ?? new Favourite { Port = port }).ToList();
        Act.SaveSettings(s);
        _favNote.Foreground = Kit.Good;
        _favNote.Text = ports.Count == 0 ? "Saved: no favourite ports." : $"Saved {ports.Count} favourite {(ports.Count == 1 ? "port" : "ports")}.";
        _favNote.Visibility = Visibility.Visible;
        App.WakeRecorder();
    }

    private void SaveSwitches()
    {
        // Skips saving while Shown sets the boxes. All four switches are then written from the
        // boxes' current state.
        if (_loading) return;
        var s = App.Data.LoadSettings();
        s.AlertNewExposed = _exposed.IsChecked == true;
        s.AlertFavourite = _favourite.IsChecked == true;
        s.AlertUnsigned = _unsigned.IsChecked == true;
        s.ReverseLookup = _names.IsChecked == true;
        Act.SaveSettings(s);
    }

    public override void Update(LiveData d)
    {
        // The revision check keeps the file read, the run query and the record count from
        // repeating on every tick.
        if (d.Rev == _rev) return;
        _rev = d.Rev;
        var file = new FileInfo(Paths.DbFile);
        // With no runs, the default tuple makes first 0, and the "since" part is left out.
        var (first, _) = App.Data.Runs().FirstOrDefault();
        // The database size is bytes / 1024 with no decimals, so 2,560,000 bytes shows as "2,500
        // KB". A firewall note takes precedence, then the active profiles, and otherwise "Read".
        _about.SetRows(new[]
        {
            new[] { "Version", Licensing.Version },
            new[] { "Licence", Licensing.Status.ShortLabel() },
            new[] { "Recording", Recorder.Status.Text + (Recorder.Status.LastRecord > 0 ? $"  ·  last record {Fmt.Local(Recorder.Status.LastRecord):HH:mm:ss}" : "") },
            new[] { "History", $"{App.Data.SpanCount():N0} records" + (first > 0 ? " since " + Fmt.When(first) : "") + (file.Exists ? $"  ·  {file.Length / 1024.0:N0} KB" : "") },
            new[] { "Firewall", d.Snap?.FirewallNote ?? (d.Snap is { ActiveProfiles: > 0 } s ? "Read; network in use now: " + FwVerdict.Profiles(s.ActiveProfiles) : "Read") },
            new[] { "Running as", Environment.UserName + (Environment.IsPrivilegedProcess ? " (administrator)" : "") },
            new[] { "Data folder", Paths.DataDir },
        }, (_, c) => c == 0 ? Kit.Dim : Kit.Fg, "Nothing to show yet.", null, true);
    }

    // ------------------------------------------------------ start with Windows

    public static bool AutostartOn()
    {
        // OpenSubKey returns null when the key is absent, which reads as off. Any value named
        // Switchboard counts as on, whatever path it holds.
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue("Switchboard") is not null;
    }

    public static void SetAutostart(bool on)
    {
        // Registry failures are logged and swallowed, so the checkbox can show a state that was
        // not stored until Shown refreshes it.
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted so spaces in it survive, and --tray is passed at sign-in.
            // DeleteValue with false does not throw when the value is already absent.
            if (on) key.SetValue("Switchboard", "\"" + Environment.ProcessPath + "\" --tray");
            else key.DeleteValue("Switchboard", false);
        }
        catch (Exception e) { Log.Write("Autostart: " + e.Message); }
    }

    /// <summary>Installed builds turn on start with Windows once; after that the user's choice is left alone.</summary>
    public static void AutostartFirstRun()
    {
        try
        {
            // Runs only when unins000.exe sits beside the executable.
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe"))) return;
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Switchboard");
            if (key.GetValue("AutostartSet") is not null) return;
            // The marker is written before autostart is enabled, so a failed attempt is not
            // retried on later runs.
            key.SetValue("AutostartSet", 1);
            SetAutostart(true);
        }
        catch { }
    }
}
