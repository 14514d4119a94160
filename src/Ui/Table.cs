using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Switchboard.Ui;

/// <summary>
/// A simple grid of text columns with an optional header row, an empty-state message and clickable rows.
/// </summary>
public sealed class Table : Grid
{
    private readonly (string Name, double Width, bool Right)[] _cols;

    public Table(params (string Name, double Width, bool Right)[] cols)
    {
        _cols = cols;
        foreach (var c in cols) ColumnDefinitions.Add(new() { Width = new(c.Width, GridUnitType.Star) });
        // The constructor fills the grid straight away, so a table that is never given data still
        // shows the default empty-state message.
        SetRows([], empty: "Nothing to show yet.");
    }

    /// <summary>Rows of cells, each aligned to its column's edge; cell text wraps only on request (long detail text).</summary>
    public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush?>? color = null, string empty = "Nothing to show yet.", Action<int>? click = null, bool wrap = false)
    {
        Children.Clear();
        RowDefinitions.Clear();
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        // The header row and its underline appear only when at least one column has a name; with
        // all names empty, row 0 is an empty Auto row of zero height.
        if (_cols.Any(c => c.Name != ""))
        {
            for (int i = 0; i < _cols.Length; i++) Add(Kit.T(_cols[i].Name, 11.5, Kit.Dim, true), 0, i, 0, 8);
            var line = new Border { Height = 1, Background = Kit.Line, VerticalAlignment = VerticalAlignment.Bottom };
            SetColumnSpan(line, _cols.Length);
            Children.Add(line);
        }
        if (rows.Count == 0)
        {
            // The empty-state message sits in row 1, spanning all columns, just below where the
            // header would be.
            RowDefinitions.Add(new() { Height = GridLength.Auto });
            var t = Kit.T(empty, 12.5, Kit.Faint, wrap: true);
            t.Margin = new(0, 10, 0, 4);
            SetRow(t, 1); SetColumnSpan(t, _cols.Length);
            Children.Add(t);
            return;
        }
        for (int r = 0; r < rows.Count; r++)
        {
            RowDefinitions.Add(new() { Height = GridLength.Auto });
            if (click != null)
            {
                // Clickable rows get a hover-highlighted hit area spanning all columns, slightly wider than the text.
                var hit = new Border { Background = Brushes.Transparent, CornerRadius = new(4), Margin = new(-6, 3, -6, -4), Cursor = System.Windows.Input.Cursors.Hand };
                // The row index is copied into a per-iteration local so each click handler reports
                // its own row and not the final value of r.
                int row = r;
                hit.MouseEnter += (_, _) => hit.Background = Kit.Panel2;
                hit.MouseLeave += (_, _) => hit.Background = Brushes.Transparent;
                hit.MouseLeftButtonUp += (_, _) => click(row);
                SetRow(hit, r + 1); SetColumnSpan(hit, _cols.Length);
                Children.Add(hit);
            }
            // A row with fewer cells than columns leaves the trailing columns blank; cells beyond
            // the column count are ignored.
            for (int i = 0; i < _cols.Length && i < rows[r].Length; i++)
            {
                var cell = rows[r][i];
                // A null brush from the color callback falls back to the default, where the first
                // column is bright and the rest are dimmed.
                var fg = color?.Invoke(r, i) ?? (i == 0 ? Kit.Fg : Kit.Dim);
                var t = Kit.T(cell, 12.5, fg, wrap: wrap);
                // On clickable rows the text ignores the mouse, so hover and clicks reach the hit
                // area underneath.
                t.IsHitTestVisible = click == null;
                Add(t, r + 1, i, 7, 0);
            }
        }
    }

    private void Add(TextBlock t, int row, int col, double top, double bottom)
    {
        // Left-aligned columns start exactly at the column's grid edge (no inset); right-aligned columns
        // end there instead, so the header over a figure column still lines up with its numbers.
        t.Margin = new(col == 0 ? 0 : 8, top, 0, bottom);
        t.HorizontalAlignment = _cols[col].Right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        SetRow(t, row); SetColumn(t, col);
        Children.Add(t);
    }
}
