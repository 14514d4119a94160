using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Switchboard.Ui;

/// <summary>A column of a <see cref="LiveGrid"/>: header, relative width, alignment and whether it shows an icon.</summary>
public sealed record Col(string Header, double Weight, bool Right = false, bool Icon = false);

/// <summary>
/// One row of a <see cref="LiveGrid"/>. INotifyPropertyChanged lets a row be updated in place when a
/// new snapshot lands, so the list redraws it instead of rebuilding.
/// </summary>
public sealed class GridRow : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Raised under the name Cells whatever field changed; RowView redraws the whole row on any
    /// change.
    /// </summary>
    public void Changed() => PropertyChanged?.Invoke(this, new(nameof(Cells)));

    /// <summary>
    /// Empty cells are skipped so the text has no doubled separators.
    /// </summary>
    public string Text => string.Join("  ", Cells.Where(c => c != ""));

    public string Key = "";
    public string[] Cells = Array.Empty<string>();
    public Brush[]? Colors;
    public IComparable[] Sort = Array.Empty<IComparable>();
    public string? IconPath;
    public string Group = "";
    public bool Header;
    public object? Tag;
    public LiveGrid? Owner;
    /// <summary>
    /// Born and ClosedAt are Environment.TickCount64 milliseconds; 0 means not set.
    /// </summary>
    public long Born;
    public long ClosedAt;
}

public sealed class RowView : Grid
{
    private const int FlashMs = 3000;
    private Image? _icon;
    private TextBlock? _group;
    private GridRow? _row;
    private LiveGrid? _built;
    /// <summary>
    /// One brush per view whose colour is animated for the new-row flash.
    /// </summary>
    private readonly SolidColorBrush _back = new(Colors.Transparent);
    private TextBlock[] _cells = Array.Empty<TextBlock>();

    public RowView()
    {
        Background = _back;
        MinHeight = 30;
        DataContextChanged += (_, _) =>
        {
            // Unsubscribe from the previous row first, or a reused view would keep redrawing for a
            // row it no longer shows.
            if (_row is not null) _row.PropertyChanged -= OnChanged;
            _row = DataContext as GridRow;
            if (_row is not null) _row.PropertyChanged += OnChanged;
            Render();
        };
        Unloaded += (_, _) => { if (_row is not null) _row.PropertyChanged -= OnChanged; };
        // The list detaches and reattaches rows as it scrolls; watch the row again and redraw it
        // when it comes back.
        Loaded += (_, _) =>
        {
            if (_row is null) return;
            // Removing first keeps a row from being subscribed twice if Loaded runs without an
            // Unload before it.
            _row.PropertyChanged -= OnChanged;
            _row.PropertyChanged += OnChanged;
            Render();
        };
    }

    /// <summary>Any change to the row redraws it.</summary>
    private void OnChanged(object? sender, PropertyChangedEventArgs e) => Render();

    private void Build(LiveGrid owner)
    {
        // The layout is rebuilt only when the row belongs to a different grid, since the columns
        // come from the owner.
        _built = owner;
        Children.Clear();
        ColumnDefinitions.Clear();
        var cols = owner.Cols;
        _cells = new TextBlock[cols.Length];
        for (int i = 0; i < cols.Length; i++)
        {
            ColumnDefinitions.Add(new() { Width = new(cols[i].Weight, GridUnitType.Star) });
            var tb = Kit.T("", 12.5, i == 0 ? Kit.Fg : Kit.Dim);
            tb.VerticalAlignment = VerticalAlignment.Center;
            tb.HorizontalAlignment = cols[i].Right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            tb.Margin = new(i == 0 ? 0 : 8, 0, 0, 0);
            _cells[i] = tb;
            if (cols[i].Icon)
            {
                _icon = new() { Width = 16, Height = 16, Margin = new(i == 0 ? 0 : 8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                RenderOptions.SetBitmapScalingMode(_icon, BitmapScalingMode.HighQuality);
                // With an icon, the text sits 7 px from it, and the column's left gap moves to the
                // icon.
                tb.Margin = new(7, 0, 0, 0);
                var panel = new DockPanel();
                DockPanel.SetDock(_icon, Dock.Left);
                panel.Children.Add(_icon);
                panel.Children.Add(tb);
                Grid.SetColumn(panel, i);
                Children.Add(panel);
            }
            else
            {
                Grid.SetColumn(tb, i);
                Children.Add(tb);
            }
        }
        _group = Kit.T("", 12, Kit.Dim, semibold: true);
        _group.VerticalAlignment = VerticalAlignment.Bottom;
        _group.Margin = new(0, 0, 0, 5);
        Grid.SetColumnSpan(_group, cols.Length);
        Children.Add(_group);
    }

    private void Render()
    {
        var owner = _row?.Owner;
        // A row with no owner grid is never drawn.
        if (owner is null) return;
        if (_built != owner) Build(owner);
        var row = _row!;

        bool group = row.Header;
        _group!.Visibility = group ? Visibility.Visible : Visibility.Collapsed;
        // A header row shows only its first cell, as a group title spanning every column.
        _group.Text = group ? row.Cells.Length > 0 ? row.Cells[0] : "" : "";
        if (_icon is not null)
        {
            _icon.Visibility = group ? Visibility.Collapsed : Visibility.Visible;
            _icon.Source = group ? null : Kit.IconFor(row.IconPath);
        }
        for (int i = 0; i < _cells.Length; i++)
        {
            var tb = _cells[i];
            tb.Visibility = group ? Visibility.Collapsed : Visibility.Visible;
            if (group) continue;
            string t = i < row.Cells.Length ? row.Cells[i] : "";
            if (tb.Text != t) tb.Text = t;
            // A null colour, or one missing past the end of Colors, falls back to the default:
            // bright for the first column, dim for the rest.
            var want = row.Colors is not null && i < row.Colors.Length
                ? row.Colors[i] ?? (i == 0 ? Kit.Fg : Kit.Dim)
                : i == 0 ? Kit.Fg : Kit.Dim;
            tb.Foreground = want;
            // Long text gets a tooltip, since a narrow column may cut it off.
            tb.ToolTip = t.Length > 24 ? t : null;
        }

        long t0 = Environment.TickCount64;
        // A closed row fades out.
        if (row.ClosedAt != 0)
        {
            _back.BeginAnimation(SolidColorBrush.ColorProperty, null);
            _back.Color = Colors.Transparent;
            // The fade covers 3500 ms from closing. A row redrawn partway starts at the opacity it
            // had reached: 1750 ms after closing, remain is 1750 and it goes from 0.4 to 0.2 over
            // 1750 ms.
            double remain = Math.Max(0, LiveGrid.LingerMs - (t0 - row.ClosedAt));
            BeginAnimation(OpacityProperty, new DoubleAnimation(0.25 + 0.3 * remain / LiveGrid.LingerMs, 0.2, TimeSpan.FromMilliseconds(remain)));
            return;
        }
        // A row that is not closing is painted back to full: rows are reused, so one that left
        // earlier must not still be faded, and the animation is removed first so it cannot win
        // over a value set by code.
        BeginAnimation(OpacityProperty, null);
        Opacity = 1;
        long age = t0 - row.Born;
        // A new row flashes green for FlashMs. A row redrawn partway restarts from the faded
        // alpha: at age 1500 the alpha is 60 and fades to 0 over the remaining 1500 ms.
        if (row.Born != 0 && age < FlashMs)
        {
            var c = Kit.Good.Color;
            byte a = (byte)(120.0 * (1 - age / (double)FlashMs));
            _back.BeginAnimation(SolidColorBrush.ColorProperty,
                new ColorAnimation(Color.FromArgb(a, c.R, c.G, c.B), Color.FromArgb(0, c.R, c.G, c.B),
                    TimeSpan.FromMilliseconds(FlashMs - age)));
        }
        else
        {
            // Clearing the animation first lets the plain colour take effect on a reused view.
            _back.BeginAnimation(SolidColorBrush.ColorProperty, null);
            _back.Color = Colors.Transparent;
        }
    }
}
