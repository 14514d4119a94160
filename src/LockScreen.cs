/*
 * Shows the locked state as a centred card: a heading, an explanation, a key box with its button,
 * a message line, a buy button and a note. Render fills the heading and explanation from
 * Licensing.Status. Activate sends the typed key to Licensing.Client.ActivateAsync, reports
 * progress or failure on the message line through Say, and then passes the returned status to
 * Licensing.Set. A busy flag keeps a second activation from starting while one is still pending.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Switchboard;

/// <summary>
/// The window the app is reduced to when the trial has run out: the licence key field that gets
/// it back, and somewhere to buy one.
/// </summary>
public sealed class LockScreen : Grid
{
    readonly TextBlock _head = Ui.Kit.T("", 26, bold: true);
    readonly TextBlock _text = Ui.Kit.T("", 14, Ui.Kit.Dim, wrap: true);
    readonly TextBlock _note = Ui.Kit.T("", 12.5, Ui.Kit.Bad, wrap: true);
    readonly TextBox _key = new() { Width = 340, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper, FontSize = 14 };
    readonly Button _enter = new() { Content = "Enter licence key", Margin = new Thickness(10, 0, 0, 0) };
    readonly Button _buy = new() { Content = "Buy a licence" };
    /// <summary>
    /// Set for the whole of an activation and cleared in finally, so repeated Enter presses or
    /// clicks are ignored until the request returns.
    /// </summary>
    bool _busy;

    public LockScreen()
    {
        Background = Ui.Kit.Bg;
        _head.TextAlignment = _text.TextAlignment = _note.TextAlignment = TextAlignment.Center;

        var keyRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        keyRow.Children.Add(_key);
        keyRow.Children.Add(_enter);
        _buy.HorizontalAlignment = HorizontalAlignment.Center;

        var logo = MainWindow.Logo(64);
        logo.HorizontalAlignment = HorizontalAlignment.Center;

        var note = Ui.Kit.T("The history Switchboard has already recorded is kept on this PC, untouched. It is there again, and recording carries on, as soon as a key is accepted.",
            12.5, Ui.Kit.Faint, wrap: true);
        note.TextAlignment = TextAlignment.Center;
        var version = Ui.Kit.T("Switchboard " + Licensing.Version, 11.5, Ui.Kit.Faint);
        version.HorizontalAlignment = HorizontalAlignment.Center;

        var card = Ui.Kit.Card(Ui.Kit.Stack(18, new UIElement[] { logo, _head, _text, keyRow, _note, _buy, note, version }),
            36);
        card.MaxWidth = 640;
        card.VerticalAlignment = VerticalAlignment.Center;
        card.Margin = new Thickness(24);
        Children.Add(card);

        _enter.Click += async (_, _) => await Activate();
        _key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };
        _buy.Click += (_, _) => Ui.Kit.Open(Licensing.StoreUrl);
        Render();
    }

    public void Render()
    {
        var status = Licensing.Status;
        // Both trial states get the fixed trial wording; any other state uses ShortLabel and the
        // status message.
        var ended = status.State is Mint.Client.LicenceState.TrialEnded or Mint.Client.LicenceState.TrialTampered;
        _head.Text = ended ? "The trial has ended" : Licensing.ShortLabel(status);
        _text.Text = ended
            ? "Switchboard was free to try for 14 days. It has now stopped: it is not " +
              "recording ports or sending alerts, and the listening ports, connections, port look-up, " +
              "Stop, history and favourites are closed until a licence key is entered." +
              (status.Message.Contains("clock") ? "\n\n" + status.Message : "")
            : status.Message + " Switchboard has stopped until this is sorted out.";
        // Render only hides an empty message line and never clears it, so a message from Say stays
        // visible through a later Render.
        if (_note.Text == "") _note.Visibility = Visibility.Collapsed;
    }

    async System.Threading.Tasks.Task Activate()
    {
        if (_busy) return;
        var key = _key.Text.Trim();
        // An empty or all-space key is reported straight away, without setting _busy or calling
        // the client.
        if (key == "") { Say("Type or paste the licence key from your purchase email first."); return; }
        _busy = true;
        Say("Checking the key…", Ui.Kit.Dim);
        try
        {
            var result = await Licensing.Client.ActivateAsync(key);
            // The key is cleared only on success; after a failure it stays in the box for
            // correction, and on success Say("") hides the message line.
            if (result.Success) _key.Clear();
            Say(result.Success ? "" : result.Message);
            // Set is called with the returned status whether or not the activation succeeded, but
            // not when the call throws.
            Licensing.Set(result.Status);
        }
        catch (Exception e) { Core.Log.Write("Licence action: " + e); Say("Something went wrong: " + e.Message); }
        finally { _busy = false; }
    }

    void Say(string text, System.Windows.Media.Brush color = null)
    {
        _note.Text = text;
        // A null colour falls back to Ui.Kit.Bad, so messages show as errors unless a colour is
        // given, as with the Dim progress text.
        _note.Foreground = color ?? Ui.Kit.Bad;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }
}
