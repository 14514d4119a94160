using System;
using Microsoft.Toolkit.Uwp.Notifications;
using Switchboard.Core;

namespace Switchboard;

/// <summary>
/// Windows notifications for alerts.
/// </summary>
public static class Toasts
{
    static bool _hooked;

    /// <summary>Fires with the port a clicked notification was about (0 when it carries none).</summary>
    public static event Action<int> Clicked;

    /// <summary>
    /// Subscribes once to notification clicks and passes the port they carry on to Clicked.
    /// </summary>
    public static void Hook()
    {
        // The click handler is static and global, so hooking twice would raise Clicked twice for
        // each click.
        if (_hooked) return;
        _hooked = true;
        try
        {
            // Registering the handler can throw where notifications are unavailable; the outer
            // catch logs it and the app carries on without click handling.
            ToastNotificationManagerCompat.OnActivated += e =>
            {
                try
                {
                    var args = ToastArguments.Parse(e.Argument);
                    // A missing or non-numeric port argument becomes 0 instead of an exception.
                    args.TryGetValue("port", out var port);
                    Clicked?.Invoke(int.TryParse(port, out var p) ? p : 0);
                }
                catch (Exception ex) { Core.Log.Write("Notification click: " + ex.Message); }
            };
        }
        catch (Exception e) { Core.Log.Write("Notifications: " + e.Message); }
    }

    /// <summary>Shows an alert as a notification with a Review button; false when it could not be shown.</summary>
    public static bool Show(AlertRow alert)
    {
        // Everything is wrapped because showing a notification can throw on a machine with
        // notifications locked down.
        try
        {
            var port = alert.Port.ToString();
            new ToastContentBuilder()
                .AddArgument("port", port)
                .AddText(alert.Title)
                .AddText(alert.Message)
                .AddButton(new ToastButton().SetContent("Review").AddArgument("port", port))
                .Show();
            return true;
        }
        catch (Exception e)
        {
            Core.Log.Write("Notification could not be shown: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Removes this app's notifications and registration; failures are ignored.
    /// </summary>
    public static void Forget()
    {
        try { ToastNotificationManagerCompat.Uninstall(); } catch { }
    }
}
