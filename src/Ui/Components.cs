using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Switchboard.Core;

namespace Switchboard.Ui;

/// <summary>
/// Sortable, filterable grid with virtualization (rows are recycled as you scroll). UI thread only.
/// Clicking a header sorts; right-pressing a row selects it and opens <see cref="MenuFor"/>.
/// </summary>
public sealed class LiveGrid : DockPanel
{
    /// <summary>How long a row that left stays on screen before it is dropped.</summary>
    public const int LingerMs = 3500;

    /// <summary>False until the first snapshot: rows in it appear without fading in.</summary>
    private bool _loaded;
    private bool _syncing;
    private readonly ObservableCollection<GridRow> _items = new();
    private readonly Dictionary<string, GridRow> _rows = new();
    private readonly Dictionary<string, GridRow> _headers = new();
    private readonly Grid _header = new();
    private readonly TextBlock[] _heads;
    private readonly ListBox _list;
    private readonly TextBlock _empty = Kit.T("", 12.5, Kit.Faint, italic: true);
    private int _sortCol;
    private bool _sortDown;
    private bool _grouped;
    private string _filter = "";
    public string EmptyText = "Nothing to show.";
    public Col[] Cols { get; }
    /// <summary>Given the row to act on (selected first), builds its context menu.</summary>
    public Func<GridRow, ContextMenu?>? MenuFor;

    public event Action<GridRow?>? Selected;
    public event Action<GridRow>? Activated;

    public LiveGrid(int sortCol, bool descending, params Col[] cols)
    {
        Cols = cols;
        _sortCol = sortCol;
        _sortDown = descending;
        _heads = new TextBlock[cols.Length];

        for (var i = 0; i < cols.Length; i++)
        {
            _header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(cols[i].Weight, GridUnitType.Star) });
            var index = i;
            var head = Kit.T(cols[i].Header, 11.5, Kit.Dim, bold: true);
            head.Margin = new Thickness(i == 0 ? 0 : 8, 0, 0, 8);
            head.HorizontalAlignment = cols[i].Right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            head.Cursor = Cursors.Hand;
            head.ToolTip = "Sort by this column";
            head.MouseLeftButtonUp += (_, _) => SortBy(index);
            Grid.SetColumn(head, i);
            _header.Children.Add(head);
            _heads[i] = head;
        }
        // Line the headers up with the scrollbar + row padding inside the list.
        _header.Margin = new Thickness(8, 0, 20, 0);
        var rule = new Border { Height = 1, Background = Kit.Line };
        DockPanel.SetDock(_header, Dock.Top);
        DockPanel.SetDock(rule, Dock.Top);
        Children.Add(_header);
        Children.Add(rule);

        var template = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(RowView)) };
        _list = new ListBox
        {
            ItemsSource = _items,
            ItemTemplate = template,
            Style = (Style)Application.Current.FindResource("RowList"),
            ItemContainerStyle = (Style)Application.Current.FindResource("RowItem"),
            SelectionMode = SelectionMode.Single,
        };
        _list.SelectionChanged += (_, _) =>
        {
            if (_syncing) return;
            // Headers are not selectable. Clearing the selection re-enters this handler with null,
            // which reports Selected(null).
            if (_list.SelectedItem is GridRow { Header: true }) { _list.SelectedItem = null; return; }
            Selected?.Invoke(_list.SelectedItem as GridRow);
        };
        _list.MouseDoubleClick += (_, _) => { if (_list.SelectedItem is GridRow r && !r.Header) Activated?.Invoke(r); };
        // Right-click picks the row first (a menu acts on it); opening on PreviewMouse lets us pass
        // the mouse position so the menu appears there. We wire MenuFor ourselves and leave the list
        // without a native context menu, so this is the only menu that can open.
        _list.PreviewMouseRightButtonDown += (_, e) =>
        {
            var clicked = RowAt(e.OriginalSource as DependencyObject);
            // Returning without setting Handled leaves right-clicks on headers or empty space to
            // the list's default handling.
            if (clicked is null || clicked.Header) return;
            _list.SelectedItem = clicked;
            var m = MenuFor?.Invoke(clicked);
            if (m is not null) { m.PlacementTarget = _list; m.IsOpen = true; }
            e.Handled = true;
        };

        _empty.Margin = new Thickness(8, 14, 8, 0);
        _empty.Text = "Looking at this PC…";
        DockPanel.SetDock(_empty, Dock.Top);
        Children.Add(_empty);
        // Last child fills what's left: the headers stay put and the rows scroll below them.
        Children.Add(_list);
        Heads();
    }

    /// <summary>The row under the mouse, whether that's the row itself or something inside it.</summary>
    private static GridRow? RowAt(DependencyObject? d)
    {
        while (d is not null and not ListBoxItem)
        {
            // ContentElements such as Run are not Visuals, so the walk switches to the logical
            // parent for them. Otherwise GetParent would throw.
            d = d is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);
        }
        return (d as ListBoxItem)?.DataContext as GridRow;
    }

    /// <summary>Writes the current sort onto the headers: which column and which way.</summary>
    private void Heads()
    {
        for (var i = 0; i < Cols.Length; i++)
            _heads[i].Text = Cols[i].Header + (i == _sortCol && Cols[i].Header != ""
                ? _sortDown ? "  ▾" : "  ▴" : "");
    }

    /// <summary>
    /// Sort by a column; clicking the one already in use reverses it.
    /// </summary>
    private void SortBy(int col)
    {
        // A newly chosen column always starts ascending.
        if (col == _sortCol) _sortDown = !_sortDown; else { _sortCol = col; _sortDown = false; }
        Heads();
        Rebuild();
    }

    public string Filter
    {
        get => _filter;
        // The filter is trimmed, so whitespace alone counts as no filter.
        set { _filter = value.Trim(); Rebuild(); }
    }

    public bool Grouped
    {
        get => _grouped;
        set { _grouped = value; Rebuild(); }
    }

    public GridRow? SelectedRow => _list.SelectedItem as GridRow;

    /// <summary>The data rows, alive ones only.</summary>
    public IEnumerable<GridRow> Rows => _items.Where(r => !r.Header && r.ClosedAt == 0);

    /// <summary>
    /// Count covers every live row known, ignoring the filter. Shown covers only the live rows
    /// currently listed.
    /// </summary>
    public int Count => _rows.Values.Count(r => r.ClosedAt == 0);
    public int Shown => _items.Count(r => !r.Header && r.ClosedAt == 0);

    public void Select(string key, bool scroll = true)
    {
        // Keys that are filtered out or grouped away cannot be selected, even though _rows still
        // holds them.
        if (!_rows.TryGetValue(key, out var row) || !_items.Contains(row)) return;
        _list.SelectedItem = row;
        if (scroll) _list.ScrollIntoView(row);
    }

    /// <summary>The first live row matching, for jumping to something by value (a program, a PID…).</summary>
    public GridRow? Find(Func<GridRow, bool> match) =>
        _items.FirstOrDefault(r => !r.Header && r.ClosedAt == 0 && match(r));

    /// <summary>Replaces the contents with the next snapshot, diffing by key.</summary>
    public void Set(IEnumerable<GridRow> fresh)
    {
        var now = Environment.TickCount64;
        var keys = new HashSet<string>();
        foreach (var r in fresh)
        {
            // Duplicate keys in one snapshot are ignored after the first, so _rows keeps exactly
            // one row per key.
            if (!keys.Add(r.Key)) continue;
            if (_rows.TryGetValue(r.Key, out var old))
            {
                // Changed is raised only when something visible differs: cells, colors, icon, or
                // coming back from closed. Sort, Group and Tag are copied silently because on
                // their own they do not redraw the row.
                var changed = old.ClosedAt != 0 || old.IconPath != r.IconPath
                    || !old.Cells.AsSpan().SequenceEqual(r.Cells) || !Same(old.Colors, r.Colors);
                // A row that reappears while lingering is revived under its old identity. Born is
                // reset so it fades in again as new.
                if (old.ClosedAt != 0) { old.ClosedAt = 0; old.Born = now; } // gone, and back again
                old.Cells = r.Cells;
                old.Sort = r.Sort;
                old.Colors = r.Colors;
                old.IconPath = r.IconPath;
                old.Group = r.Group;
                old.Tag = r.Tag;
                if (changed) old.Changed();
            }
            else
            {
                r.Owner = this;
                // Born of 0 marks a row that was present at load.
                r.Born = _loaded ? now : 0; // rows present at load just appear; the rest fade in
                _rows[r.Key] = r;
            }
        }
        // ToList copies the keys first because entries are removed from _rows inside the loop. The
        // first snapshot without a row marks it closed. Later snapshots drop it only once it has
        // lingered more than LingerMs. For example, closed at t=10000, it is kept at t=13000 and
        // removed on the first Set after t=13500.
        foreach (var (key, row) in _rows.Where(r => !keys.Contains(r.Key)).ToList())
        {
            if (row.ClosedAt == 0) { row.ClosedAt = now; row.Changed(); }
            else if (now - row.ClosedAt > LingerMs) _rows.Remove(key);
        }
        _loaded = true;
        Rebuild();
    }

    private static bool Same(Brush?[]? a, Brush?[]? b)
    {
        if (a is null || b is null) return a == b;
        return a.SequenceEqual(b);
    }

    public void Clear()
    {
        // Clearing _loaded makes the next snapshot appear without fading in. Cached group headers
        // are kept.
        _rows.Clear();
        _items.Clear();
        _loaded = false;
    }

    private int Compare(GridRow a, GridRow b)
    {
        var ca = _sortCol < a.Sort.Length ? a.Sort[_sortCol] : null;
        var cb = _sortCol < b.Sort.Length ? b.Sort[_sortCol] : null;
        // Typed sort keys are compared only when both exist and share a runtime type. Otherwise
        // the displayed text is compared case-insensitively, and a missing cell counts as "".
        var c = ca is not null && cb is not null && ca.GetType() == cb.GetType()
            ? ca.CompareTo(cb)
            : string.Compare(_sortCol < a.Cells.Length ? a.Cells[_sortCol] : "",
                             _sortCol < b.Cells.Length ? b.Cells[_sortCol] : "", StringComparison.CurrentCultureIgnoreCase);
        // Negating after the comparison reverses the whole order, including rows that fell back to
        // text.
        if (_sortDown) c = -c;
        // Ties fall back to the ordinal key. This keeps the order stable between refreshes, so
        // equal rows do not swap places and trigger moves.
        return c != 0 ? c : string.CompareOrdinal(a.Key, b.Key);
    }

    private void Rebuild()
    {
        IEnumerable<GridRow> list = _rows.Values;
        if (_filter != "")
        {
            var words = _filter.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A word may also match the row's group name, so searching for a group finds its rows.
            list = list.Where(r => words.All(w => r.Cells.Any(c => c.Contains(w, StringComparison.CurrentCultureIgnoreCase))
                                                     || r.Group.Contains(w, StringComparison.CurrentCultureIgnoreCase)));
        }
        var rows = list.ToList();
        rows.Sort(Compare);

        List<GridRow> final;
        if (_grouped)
        {
            final = new List<GridRow>(rows.Count + 16);
            foreach (var g in rows.GroupBy(r => r.Group).OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
            {
                var hk = "\u0001group|" + g.Key;
                // The count covers live rows only, while lingering closed rows are still listed
                // under the group. For example, 3 rows with one closing shows "2 rows" above three
                // lines.
                var count = g.Count(r => r.ClosedAt == 0);
                var label = $"{g.Key}  ·  {count} {(count == 1 ? "row" : "rows")}";
                if (!_headers.TryGetValue(hk, out var h)) _headers[hk] = h = new GridRow
                    { Key = hk, Header = true, Owner = this, Cells = [label] };
                else if (h.Cells[0] != label) { h.Cells = [label]; h.Changed(); }
                final.Add(h);
                final.AddRange(g);
            }
        }
        else final = rows;

        // _syncing mutes the SelectionChanged handler while items move or vanish. Otherwise every
        // transient deselection during the reconcile would reach Selected and close the detail
        // panel.
        _syncing = true;
        var selected = _list.SelectedItem;
        // Reconcile with moves, so a reorder slides instead of blanking the rows it changed.
        for (var i = 0; i < final.Count; i++)
        {
            // Reconcile walks the target order once: a row already in place is kept, one found
            // further down is moved up, and anything else is inserted. After the loop the first
            // final.Count items match final exactly, so only trailing leftovers remain to drop.
            if (i < _items.Count && ReferenceEquals(_items[i], final[i])) continue;
            var from = -1;
            // The search starts at i + 1 because everything before i already matches final. A row
            // still sitting in an earlier slot could only be a duplicate, and keys are unique.
            for (var j = i + 1; j < _items.Count; j++)
                if (ReferenceEquals(_items[j], final[i])) { from = j; break; }
            if (from >= 0) _items.Move(from, i); else _items.Insert(i, final[i]);
        }
        while (_items.Count > final.Count) _items.RemoveAt(_items.Count - 1);
        // Removing or moving the selected item can clear the ListBox selection, so it is put back.
        // This only happens if the same object is still in the list.
        if (selected is not null && !ReferenceEquals(_list.SelectedItem, selected) && _items.Contains((GridRow)selected))
            _list.SelectedItem = selected; // a refill must not cost you the row you were reading
        _syncing = false;
        // The row left the list (exited, or filtered out) but it is still selected: say so, or
        // the detail panel stays open onto something that is no longer there.
        if (selected is not null && _list.SelectedItem is null) Selected?.Invoke(null);

        // The "no match" text applies only when there are rows to filter. With none at all,
        // EmptyText is shown instead.
        _empty.Text = _filter != "" && _rows.Count > 0 ? "Nothing matches \"" + _filter + "\"." : EmptyText;
        // With no rows, say something rather than show a blank card.
        _empty.Visibility = final.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}

/// <summary>Page body: search + status, the grid, and a detail panel that inspects a row.</summary>
public abstract class ListPage : PageBase
{
    /// <summary>
    /// Paused is shared by every page. Each ListPage subscribes to PausedChanged, so toggling it on
    /// one page relabels and refills all of them.
    /// </summary>
    public static bool Paused;
    public static event Action? PausedChanged;

    protected readonly TextBlock Count = Kit.T("", 12, Kit.Dim);
    protected readonly TextBlock Note = Kit.T("", 12, Kit.Dim);
    protected readonly Button PauseButton, ExportButton;
    protected readonly Grid Search;
    protected readonly Border DetailHost = new() { Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };
    protected Snapshot? Snap;
    protected LiveGrid View = null!;

    /// <summary>The grid scrolls its own rows; wheeling outside it still scrolls the page.</summary>
    public override bool OwnScroll => true;

    protected ListPage(string searchHint)
    {
        // The lambda reads View when the text changes, so the subclass must assign View before the
        // user types.
        Search = Kit.SearchBox(searchHint, text => View.Filter = text);
        PauseButton = Kit.Ghost("Pause", () => { Paused = !Paused; PausedChanged?.Invoke(); });
        ExportButton = Kit.Ghost("Export CSV", DoExport);
        ExportButton.Margin = new Thickness(0);
        // This subscription is static and is never removed, so the page stays referenced for as
        // long as the program runs.
        PausedChanged += () => { ShowPaused(); Refill(); };
        ShowPaused();
    }

    private void ShowPaused()
    {
        PauseButton.Content = Paused ? "Resume" : "Pause";
        PauseButton.ToolTip = Paused ? "The list is frozen. Click to follow the PC live again." : "Freeze the list as it is now";
    }

    protected abstract void Refill();
    protected abstract void DoExport();

    /// <summary>
    /// Puts <paramref name="middle"/> between the search box and the Export/Pause/status stack.
    /// </summary>
    protected DockPanel Toolbar(params UIElement[] middle)
    {
        var panel = new DockPanel { Margin = new Thickness(0, 0, 0, 12), LastChildFill = false };

        // Right docked first so the middle takes whatever width is left.
        foreach (FrameworkElement fw in new FrameworkElement[] { ExportButton, PauseButton, Note, Count })
        {
            fw.VerticalAlignment = VerticalAlignment.Center;
            if (fw is TextBlock) fw.Margin = new Thickness(0, 0, 14, 0);
            DockPanel.SetDock(fw, Dock.Right);
            panel.Children.Add(fw);
        }
        // Search docks left, then the middle items after it.
        DockPanel.SetDock(Search, Dock.Left);
        panel.Children.Add(Search);
        foreach (var el in middle)
        {
            if (el is FrameworkElement fe) { fe.VerticalAlignment = VerticalAlignment.Center; fe.Margin = new Thickness(12, 0, 0, 0); }
            DockPanel.SetDock(el, Dock.Left);
            panel.Children.Add(el);
        }
        return panel;
    }

    protected void Lay(DockPanel toolbar)
    {
        var root = new DockPanel { Margin = new Thickness(26, 0, 26, 20) };
        // The toolbar sits on top and the detail panel at the bottom.
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(DetailHost, Dock.Bottom);
        root.Children.Add(toolbar);
        root.Children.Add(DetailHost);
        // Last child fills what remains, so the grid's headers stay put while the rows below them
        // scroll.
        root.Children.Add(Kit.Card(View));
        Content = root;
    }

    protected void Saved(string name, string what, IEnumerable<string> headers, IEnumerable<string[]> rows)
    {
        Note.Text = "";
        Kit.RunExport(Note, name, what, file => Export.Csv(file, headers, rows));
    }

    /// <summary>Shows a row's detail card, or hides the panel when there is none.</summary>
    protected void ShowDetail(UIElement? card)
    {
        DetailHost.Child = card;
        DetailHost.Visibility = card is null ? Visibility.Collapsed : Visibility.Visible;
    }

    protected static UIElement ProgramFacts(Proc p, Snapshot snap)
    {
        // Which explanation fits depends on whether we already run elevated. An elevated process
        // that still sees nothing can't be helped by restarting.
        var gave = snap.Elevated ? "Windows does not give this out, even to an administrator" : "Run as administrator to see";
        var facts = Kit.Facts(
        [
            ["Program", p.Name + (p.Friendly == "" ? "" : "  ·  " + p.Friendly)],
            ["PID", p.Pid.ToString()],
            ["File", p.Path ?? (p.IsSystem ? "The Windows kernel (no file of its own)" : gave)],
            ["Publisher", p.Publisher ?? (p.Signed == Signed.No ? "None: the file is not signed" : p.Path is null && !p.IsSystem ? gave : "")],
            ["Signature", Procs.Text(p.Signed, p)],
            ["Command line", p.CommandLine ?? (p.IsSystem ? "" : p.Limited ? gave : "")],
            ["User", p.User ?? (p.Limited ? gave : "")],
            ["Started", p.Started > 0 ? Fmt.WhenSec(p.Started) + "  (" + Fmt.Span(snap.Ts - p.Started) + " ago)" : ""],
            ["Started by", p.ParentName is null ? (p.ParentPid > 0 ? $"PID {p.ParentPid}, which is no longer running" : "") : $"{p.ParentName} (PID {p.ParentPid})"],
            ["Services", p.Services.Count > 1 ? string.Join(", ", p.Services.Select(Scanner.Label)) : ""],
        ]);

        // The restart hint appears only when information was withheld and elevation could still
        // reveal it.
        if (!p.Limited || snap.Elevated) return facts;

        // Windows hides a program's command line, user and path from accounts that are not
        // administrators, including ours. Give the limitation a reason and a way past it.
        var restart = Kit.Ghost("Restart Switchboard as administrator", Act.RestartAsAdministrator);
        restart.HorizontalAlignment = HorizontalAlignment.Left;
        return Kit.Stack(10, facts,
            Kit.T("Windows keeps this program's command line and user from ordinary accounts. Restarting as administrator shows them; Windows will ask you to approve.", 12, Kit.Faint, italic: true),
            restart);
    }

    /// <summary>Inspector card: a title + close header over a scrollable body whose height is capped,
    /// so an expanded row does not push the list off-screen.</summary>
    protected static Border DetailCard(string title, string? iconPath, Action close, UIElement? buttons, params UIElement[] body)
    {
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = DetailHeight,
            Content = Kit.Stack(14, body),
            Padding = new Thickness(0, 0, 10, 0),
        };
        var card = Kit.Detail(title, close, buttons, scroll);
        card.Padding = new Thickness(18, 14, 14, 14);
        return card;
    }

    /// <summary>Three tenths of the window's height less 40, and never under 130.</summary>
    private static double DetailHeight =>
        Math.Max(130.0, (Application.Current.MainWindow?.ActualHeight ?? 800) * 0.3 - 40);

    /// <summary>Action buttons that wrap instead of running off the card's right edge.</summary>
    protected static WrapPanel Buttons(params Button?[] buttons)
    {
        var panel = new WrapPanel();
        foreach (var b in buttons)
            if (b is not null) { b.Margin = new Thickness(0, 0, 8, 6); panel.Children.Add(b); }
        return panel;
    }
}
