using Switchboard.Core;

namespace Switchboard;

/// <summary>What is listening on a favourite's port right now and whether it is the usual owner. State drives the
/// coloured dot (0 nothing, 1 the usual owner, 2 someone else) and Text says why.</summary>
public sealed record FavStatus(int Port, int State, string Owner, string Text)
{
    public static FavStatus Of(Snapshot snap, Favourite f)
    {
        var l = snap?.On(f.Port).OrderByDescending(x => x.Sock.Tcp).FirstOrDefault();  // TCP is what a browser hits first
        // A null snapshot gives "checking…" rather than "nothing listening".
        if (l is null) return new FavStatus(f.Port, 0, "", snap is null ? "checking…" : "nothing listening");
        // An empty UsualIdentity counts as no usual owner yet, so any listener is treated as the
        // usual one and shows state 1.
        var ok = f.UsualIdentity == "" || l.Proc.Identity == f.UsualIdentity;
        return new FavStatus(f.Port, ok ? 1 : 2, l.Proc.Name, ok ? l.Proc.Name : l.Proc.Name + " (usually " + f.Usual + ")");
    }
}
