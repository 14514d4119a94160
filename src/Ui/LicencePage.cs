/*
 * Shows the licence state and lets the user activate a key, re-check it, deactivate this PC, open
 * the store or management links, and check for and install updates. Render rebuilds the status
 * texts and chooses which panel shows from Licensing.Status. It runs at construction, on every
 * Licensing.Changed and each time the page is shown. Every button action goes through Busy, which
 * runs one action at a time and shows unexpected failures in the note line. An update found by
 * CheckUpdate is kept in Licensing.PendingUpdate, shown by ShowPendingUpdate and downloaded by
 * Install.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Mint.Client;
using Switchboard.Core;

namespace Switchboard.Ui;

/// <summary>
/// Where you buy or enter a licence key, and what it covers.
/// </summary>
public sealed class LicencePage : PageBase
{
    public override string Title => "Licence";

    /// <summary>
    /// _note holds the result of the last button action; Render never sets its text, only hides it
    /// when empty.
    /// </summary>
    private readonly TextBlock _state, _message, _detail, _note;
    private readonly TextBox _key;
    private readonly Button _activate, _buy, _check, _deactivate, _manage;
    private readonly StackPanel _keyPanel, _ownerPanel;
    private readonly TextBlock _updateText;
    private readonly Button _updateCheck, _install;
    /// <summary>
    /// Shared by all actions through Busy, so a click while any action is running is dropped
    /// without a message.
    /// </summary>
    private bool _busy;

    private static Button Btn(string text)
    {
        return new Button { Content = text, Margin = new Thickness(0, 0, 10, 0) };
    }

    /// <summary>
    /// Only FrameworkElements get centred vertically; any other UIElement is added unchanged.
    /// </summary>
    private static StackPanel Line(params UIElement[] kids)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var k in kids)
        {
            if (k is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(k);
        }
        return row;
    }

    public LicencePage()
    {
        _state = Kit.T("", 24, semibold: true);
        _message = Kit.T("", 13.5, wrap: true);
        _detail = Kit.T("", 12.5, Kit.Dim, wrap: true);
        _note = Kit.T("", 12.5, Kit.Dim, wrap: true);

        // Upper casing means a key typed in lower case is shown and sent in capitals.
        _key = new TextBox { Width = 330, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper };

        _activate = Btn("Activate");
        _buy = Btn("Buy a licence");
        _check = Btn("Check licence now");
        _deactivate = Btn("Deactivate this PC");
        _manage = Btn("Manage licence online");
        _updateText = Kit.T("", 13, wrap: true);
        _updateCheck = Btn("Check for updates");
        _install = Btn("Download and install");

        _key.Margin = new Thickness(0, 0, 10, 0);

        _keyPanel = Kit.Stack(12,
            Kit.T("Enter the licence key from your purchase email to unlock everything on this PC.", 13, Kit.Dim, wrap: true),
            Line(_key, _activate, _buy));

        _ownerPanel = Kit.Stack(0,
            Line(_check, _deactivate, _manage));

        _activate.Click += async (_, _) => await Activate();
        // Enter in the key box and the Activate button both end in Busy, so pressing both at once
        // activates only once.
        _key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };
        _buy.Click += (_, _) => Open(Licensing.StoreUrl);
        _manage.Click += (_, _) => Open(Licensing.ManageUrl);
        _check.Click += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();

        // One column with no header; every cell uses Kit.Fg.
        var limits = new Table(new[] { ("", 1.0, false) });
        limits.SetRows(new[]
        {
            new[] { "Switchboard keeps running after the 14-day trial: listening ports, connections, port look-up, Stop, history, favourites, alerts and export" },
            new[] { "One PC, one payment, no subscription" },
            new[] { "Every version released in the following 12 months; the version you have keeps working after that" },
            new[] { "The history recorded during the trial, carried straight on" },
        }, (_, _) => Kit.Fg, "Nothing to show yet.");

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, _state, _message, _detail)),
            Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note)),
            Kit.Titled("What a licence includes", Kit.Stack(12,
                limits,
                Kit.T("Switchboard is free to try for 14 days with every feature. After that it needs a licence: without " +
                      "one it stops recording and alerting and shows only a trial-ended screen. What it has already recorded " +
                      "stays on this PC and is there again once a key is entered.",
                    12, Kit.Faint, wrap: true))),
            Kit.Titled("Updates", Kit.Stack(12,
                _updateText,
                Line(_updateCheck, _install))));

        _updateText.Text = $"You have version {Licensing.Version}.";

        // Stays hidden until ShowPendingUpdate has an update to offer.
        _install.Visibility = Visibility.Collapsed;

        // Render runs whenever Licensing raises Changed, so a status change made elsewhere also
        // shows here.
        Licensing.Changed += Render;
        Render();
    }

    public override void Shown()
    {
        // Clears the result of an earlier action so it is not shown again on return; Render then
        // hides the empty note.
        _note.Text = "";
        Render();
        ShowPendingUpdate();
    }

    private void Render()
    {
        var s = Licensing.Status;
        _state.Text = Licensing.ShortLabel(s);
        // Licensed is shown in Kit.Good, any other state that can still run in Kit.Accent, and a
        // stopped state in Kit.Watch.
        _state.Foreground = s.State == LicenceState.Licensed ? Kit.Good
                          : s.CanRun ? Kit.Accent : Kit.Watch;

        // Any state not named here gets its own message with the stop notice appended.
        _message.Text = s.State switch
        {
            LicenceState.Trial => "Everything works during the trial. When it ends, Switchboard stops until a licence key is entered.",
            LicenceState.TrialEnded => "The trial has ended, so Switchboard has stopped: it is not recording ports or sending alerts. Enter a licence key to start it again. Everything recorded so far is kept.",
            LicenceState.Licensed => s.Message,
            _ => s.Message + " Switchboard has stopped until this is sorted out; everything recorded so far is kept.",
        };

        // The detail line joins up to three sentences and is hidden when there are none. For
        // example, a licence without OfflineUntil and an accepted licence file give two sentences,
        // the second ending in "indefinitely".
        var bits = new List<string>();
        if (s.Licence is { } lic)
        {
            bits.Add($"Covers versions released until {lic.UpdatesUntil:d MMM yyyy}.");
            bits.Add(lic.OfflineUntil is { } off
                ? $"Works without reaching the licence server until {off.LocalDateTime:d MMM yyyy}; it re-checks by itself when it can."
                : "Works without reaching the licence server indefinitely.");
        }
        if (s.LicenceFileRejected) bits.Add("A licence file on this PC was not genuine and was ignored.");
        _detail.Text = string.Join(" ", bits);
        _detail.Visibility = bits.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Panels follow whether a licence object exists, not the State value. Any status that
        // carries a licence therefore shows the owner buttons.
        bool licensed = s.Licence != null;
        _keyPanel.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        _ownerPanel.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Empty text hides the note; problem picks Kit.Bad over Kit.Good.
    /// </summary>
    private void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    private static void Open(string url)
    {
        // UseShellExecute lets the shell open the link in the default handler. Process.Start can
        // return null, so Dispose is called conditionally. A failure is only logged.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { Log.Write("Open link: " + ex.Message); }
    }

    /// <summary>
    /// Exceptions from the action are logged and shown as a problem. The finally block releases the
    /// flag even after a failure.
    /// </summary>
    private async Task Busy(Func<Task> action)
    {
        if (_busy) return;
        _busy = true;
        try { await action(); }
        catch (Exception ex) { Log.Write("Licence action: " + ex); Say("Something went wrong: " + ex.Message, true); }
        finally { _busy = false; }
    }

    private Task Activate() => Busy(async () =>
    {
        var key = _key.Text.Trim();
        // A blank or whitespace-only key is refused before any server call.
        if (key == "") { Say("Enter your licence key first.", true); return; }
        Say("");
        var result = await Licensing.Client.ActivateAsync(key);
        // The key box is cleared only on success, so a rejected key stays there to be corrected.
        if (result.Success) _key.Clear();
        // The returned status is applied whether or not activation succeeded.
        Licensing.Set(result.Status);
        Say(result.Success ? "Activated. Thank you." : result.Message, problem: !result.Success);
    });

    private Task Check() => Busy(async () =>
    {
        var result = await Licensing.Client.RefreshAsync(force: true);
        Licensing.Set(result.Status);
        // Any other outcome leaves the note as it was.
        switch (result.Outcome)
        {
            case CheckOutcome.Checked:
                Say("Confirmed with the licence server just now.");
                break;
            case CheckOutcome.Indeterminate:
                Say("The licence server could not be reached, so nothing changed.", problem: true);
                break;
            case CheckOutcome.Invalid:
                Say(result.Status.Message, problem: true);
                break;
        }
    });

    private Task Deactivate() => Busy(async () =>
    {
        // The confirmation is inside Busy, so other actions are ignored while the dialog is open.
        var ok = MessageBox.Show(Window.GetWindow(this),
                    "Deactivate this PC so the licence can be used on another one?",
                    "Switchboard", MessageBoxButton.OKCancel) == MessageBoxResult.OK;
        if (!ok) return;
        var removed = await Licensing.Client.DeactivateAsync();
        // Status is read after Reload, so Set receives what Reload produced.
        Licensing.Reload();
        Licensing.Set(Licensing.Status);
        Say(removed ? "This PC is deactivated. The licence can now be used on another PC."
                    : "The licence server could not be reached, so this PC is still activated.",
            problem: !removed);
    });

    /// <summary>
    /// Puts a found update where you can see and install it. Used when the background check finds one,
    /// so you do not have to press anything to hear about it.
    /// </summary>
    private void ShowPendingUpdate()
    {
        if (Licensing.PendingUpdate is not { } update) return;
        // Size is divided by 1,048,576 bytes: 52,428,800 gives 50.0 MB. TrimEnd drops the trailing
        // line break when the notes are empty.
        _updateText.Text = $"Version {update.Version} is available ({update.Size / 1.048576e6:0.0} MB). You have {Licensing.Version}.\n{update.Notes}".TrimEnd();
        _install.Visibility = Visibility.Visible;
    }

    private Task CheckUpdate() => Busy(async () =>
    {
        // The previous offer is withdrawn first, so a failed check leaves no stale update to
        // install.
        _install.Visibility = Visibility.Collapsed;
        Licensing.PendingUpdate = null;
        try
        {
            // Verification and unreachable-server failures go to the update text. Any other
            // exception reaches Busy and shows in the note.
            var result = await Licensing.Client.CheckForUpdateAsync();
            Licensing.PendingUpdate = result.Update;
            if (result.Update is not null) { ShowPendingUpdate(); return; }
            // An update that exists but is outside the licence's update period is named with the
            // renew link, not offered for install.
            if (!result.Entitled)
                _updateText.Text = $"Version {result.LatestVersion} is out, but your licence's update period has ended. " +
                                   $"Renew at {result.RenewUrl} to get it. Version {Licensing.Version} keeps working.";
            else _updateText.Text = $"You have the latest version ({Licensing.Version}).";
        }
        catch (UpdateVerificationException ex) { _updateText.Text = ex.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update server could not be reached."; }
    });

    private Task Install() => Busy(async () =>
    {
        // Without a pending update the button does nothing.
        if (Licensing.PendingUpdate is not { } update) return;
        try
        {
            // Progress is created on the UI thread, so reports update the text safely. A fraction
            // of 0.42 shows as 42%.
            var progress = new Progress<double>(p => _updateText.Text = $"Downloading version {update.Version}… {p * 100:0}%");
            var file = await Licensing.Client.DownloadUpdateAsync(update, progress);
            _updateText.Text = "Verified. Installing…";
            // The installer runs silently without a restart, then the app quits so its files can
            // be replaced. A Win32Exception here means the installer could not start.
            Licensing.Client.LaunchInstaller(file, update, "/SILENT /SUPPRESSMSGBOXES /NORESTART", false);
            App.QuitForUpdate();
        }
        catch (UpdateVerificationException ex) { _updateText.Text = ex.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update could not be downloaded. Nothing was installed."; }
        catch (System.ComponentModel.Win32Exception) { _updateText.Text = "The installer could not be started. Nothing was installed."; }
    });
}
