using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Switchboard.Core;

namespace Switchboard.Ui;

/// <summary>
/// Actions shared by the screens: stopping a process, opening its location or properties,
/// favourites and the row menu.
/// </summary>
public static class Act
{
    public static Action RefreshNow;
    public static Action<int> ShowPort;       // Ports screen → port detail
    public static Action<int> ShowHistory;    // → History, filtered to that port
    public static event Action FavouritesChanged;

    /// <summary>
    /// Opens the stop dialog for a process, then refreshes.
    /// </summary>
    public static void Stop(DependencyObject from, Proc p, Listener via, Snapshot snap)
    {
        new StopDialog(p, via, snap) { Owner = Window.GetWindow(from) }.ShowDialog();
        // ShowDialog blocks until the dialog closes, so the refresh runs after any stop has been
        // attempted.
        RefreshNow?.Invoke();
    }

    public static void OpenLocation(string path)
    {
        // Only files that exist are shown; Explorer would otherwise open in an unrelated folder.
        if (path == null || !File.Exists(path)) return;
        try
        {
            // One argument string with the path quoted.
            var info = new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true };
            Process.Start(info)?.Dispose();
        }
        catch (Exception e) { Core.Log.Write("Open file location: " + e.Message); }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool ShellExecuteExW(ref ShellExecuteInfo info);

    /// <summary>
    /// Fields must stay in this order and these types, because the struct is passed by reference to
    /// ShellExecuteExW and Size is measured from it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ShellExecuteInfo
    {
        public int Size;
        public int Mask;
        public nint Hwnd;
        public string Verb;
        public string File;
        public string Parameters;
        public string Directory;
        public int Show;
        public nint InstApp;
        public nint IdList;
        public string Class;
        public nint KeyClass;
        public int HotKey;
        public nint Icon;
        public nint Process;
    }

    public static void Properties(string path)
    {
        if (path == null) return;
        var info = new ShellExecuteInfo
        {
            Size = Marshal.SizeOf<ShellExecuteInfo>(),
            Mask = 0x0000000C, // SEE_MASK_INVOKEIDLIST: the Explorer dialog
            Verb = "properties",
            File = path,
            Show = 5, // SW_SHOW
        };
        // SetLastError on the import makes GetLastWin32Error return the failure from this call.
        if (!ShellExecuteExW(ref info))
            Core.Log.Write("Properties: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
    }

    // ----- favourites ---------------------------------------------------

    public static bool IsFavourite(int port) => App.Settings.Favourites.Any(f => f.Port == port);

    public static void ToggleFavourite(int port)
    {
        // Save through a fresh read of the settings, not App.Settings.
        var s = App.Data.LoadSettings();
        // RemoveAll returning 0 means the port was not a favourite, so the toggle adds it;
        // otherwise every entry for the port is removed.
        if (s.Favourites.RemoveAll(f => f.Port == port) == 0)
            s.Favourites.Add(new Favourite { Port = port });
        // Favourites are stored sorted by port.
        s.Favourites = [.. s.Favourites.OrderBy(f => f.Port)];
        SaveSettings(s);
    }

    public static void SaveSettings(Settings s)
    {
        App.Data.SaveSettings(s);
        // Saving comes first, and App.Settings only changes after it, so a failed save leaves the
        // in-memory settings as they were.
        App.Settings = s;
        Rdns.Enabled = s.ReverseLookup;
        FavouritesChanged?.Invoke();
    }

    /// <summary>
    /// Starts an elevated copy that takes over, then quits this one. A cancelled UAC prompt
    /// leaves this copy exactly as it was.
    /// </summary>
    public static void RestartAsAdministrator()
    {
        try
        {
            var info = new ProcessStartInfo(Environment.ProcessPath, "--takeover") { UseShellExecute = true, Verb = "runas" };
            Process.Start(info)?.Dispose();
            // Reached only when Process.Start returns; a cancelled UAC prompt throws
            // Win32Exception, which skips the quit.
            App.QuitForUpdate();
        }
        catch (Win32Exception) { }
    }

    static MenuItem Item(string text, Action click, bool enabled = true)
    {
        var m = new MenuItem { Header = text, IsEnabled = enabled };
        m.Click += (_, _) => click();
        return m;
    }

    /// <summary>
    /// The shared copy/open menu for any row that refers to a process.
    /// </summary>
    public static ContextMenu Menu(DependencyObject from, Proc p, Listener l, Snapshot snap,
        string rowText, string extraCopy = null)
    {
        var m = new ContextMenu();
        // A critical process still gets the item, labelled as not allowed; Stop is still what the
        // click calls.
        m.Items.Add(Item(Stopper.Critical(p) == null ? $"Stop {p.Name}…" : $"Stop {p.Name}… (not allowed)",
            () => Stop(from, p, l, snap)));
        m.Items.Add(new Separator());
        // Both file actions are disabled when the process has no known path.
        m.Items.Add(Item("Open file location", () => OpenLocation(p.Path), p.Path != null));
        m.Items.Add(Item("Properties", () => Properties(p.Path), p.Path != null));
        if (l != null && KnownPorts.LooksLikeWeb(l))
            m.Items.Add(Item("Open in browser (" + KnownPorts.BrowserUrl(l) + ")",
                () => Kit.Open(KnownPorts.BrowserUrl(l))));
        m.Items.Add(new Separator());
        m.Items.Add(Item("Copy row", () => Kit.Copy(rowText)));
        if (l != null) m.Items.Add(Item("Copy details", () => Kit.Copy(Export.Details(l, snap))));
        if (extraCopy != null) m.Items.Add(Item("Copy remote address", () => Kit.Copy(extraCopy)));

        // Favourites and history need the listener's port, so rows without one skip this block.
        if (l is { } lp)
        {
            int port = lp.Sock.LocalPort;
            m.Items.Add(new Separator());
            m.Items.Add(Item(IsFavourite(port) ? $"Remove port {port} from favourites" : $"Add port {port} to favourites",
                () => ToggleFavourite(port)));
            m.Items.Add(Item($"History of port {port}", () => ShowHistory?.Invoke(port)));
        }
        return m;
    }
}
