using System.Windows.Controls;
using Switchboard.Core;

namespace Switchboard.Ui;

/// <summary>A page of the main window.</summary>
public abstract class PageBase : UserControl
{
    public abstract string Title { get; }

    /// <summary>
    /// Called on each refresh with the new snapshot; the default ignores it.
    /// </summary>
    public virtual void Update(LiveData d) { }

    public virtual void Shown() { }

    /// <summary>
    /// True when the page scrolls itself, so the host need not wrap it.
    /// </summary>
    public virtual bool OwnScroll => false;

    public virtual void Reveal(int port) { }
}

/// <summary>What a page is handed on each refresh.</summary>
public sealed class LiveData
{
    public Snapshot Snap = null!;
    /// <summary>
    /// Revision of the snapshot, so a page can tell whether anything is new.
    /// </summary>
    public int Rev;
    public long Now;
}
