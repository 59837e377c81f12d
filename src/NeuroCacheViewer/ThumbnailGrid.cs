/*
 * One owner-drawn, double-buffered control for every thumbnail, so thousands stay usable. Tiles
 * flow left to right, wrap to the width and scroll vertically; each shows its bitmap scaled to
 * ThumbnailSize with its id under it. The grid owns the bitmaps it is given and disposes them when
 * cleared or disposed. Double-clicking a tile raises PreviewRequested with its id.
 */
namespace NeuroCacheViewer;

internal sealed class ThumbnailGrid : ScrollableControl
{
    private const int Gap = 10;
    private const int LabelHeight = 20;
    private readonly List<(string Id, Bitmap Image)> _items = [];
    private readonly StringFormat _labelFormat = new() { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
    private int _thumbnailSize = 160;

    public event EventHandler<string>? PreviewRequested;

    public ThumbnailGrid()
    {
        AutoScroll = true;
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    public int ItemCount => _items.Count;

    public int ThumbnailSize
    {
        get => _thumbnailSize;
        set { _thumbnailSize = value; UpdateLayout(); }
    }

    public void AddRange(IEnumerable<(string Id, Bitmap Image)> items)
    {
        _items.AddRange(items);
        UpdateLayout();
    }

    public void ClearItems()
    {
        foreach (var item in _items) item.Image.Dispose();
        _items.Clear();
        AutoScrollPosition = Point.Empty;
        UpdateLayout();
    }

    private int Columns => Math.Max(1, (ClientSize.Width - Gap) / (_thumbnailSize + Gap));
    private int RowHeight => _thumbnailSize + LabelHeight + Gap;

    private void UpdateLayout()
    {
        int rows = (_items.Count + Columns - 1) / Columns;
        AutoScrollMinSize = new Size(0, rows * RowHeight + Gap);
        Invalidate();
    }

    private Rectangle GetTileBounds(int index)
    {
        int x = Gap + index % Columns * (_thumbnailSize + Gap);
        int y = Gap + index / Columns * RowHeight + AutoScrollPosition.Y;
        return new Rectangle(x, y, _thumbnailSize, _thumbnailSize);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        UpdateLayout();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Only the rows inside the visible area are drawn.
        int firstRow = Math.Max(0, (-AutoScrollPosition.Y - Gap) / RowHeight);
        int lastRow = (-AutoScrollPosition.Y + ClientSize.Height) / RowHeight;
        int end = Math.Min(_items.Count, (lastRow + 1) * Columns);
        using var labelBrush = new SolidBrush(ForeColor);
        for (int i = firstRow * Columns; i < end; i++)
        {
            Rectangle tile = GetTileBounds(i);
            e.Graphics.DrawImage(_items[i].Image, tile);
            var label = new RectangleF(tile.X, tile.Bottom + 2, tile.Width, LabelHeight - 2);
            e.Graphics.DrawString(_items[i].Id, Font, labelBrush, label, _labelFormat);
        }
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        for (int i = 0; i < _items.Count; i++)
        {
            if (GetTileBounds(i).Contains(e.Location)) { PreviewRequested?.Invoke(this, _items[i].Id); return; }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { ClearItems(); _labelFormat.Dispose(); }
        base.Dispose(disposing);
    }
}
