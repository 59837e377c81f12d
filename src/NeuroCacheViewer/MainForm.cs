/*
 * Main window tying account discovery, the texture cache and the thumbnail grid together.
 * Selecting an account reads its index off the UI thread; RefreshAsync then filters and sorts the
 * ids into _visible, and AddPageAsync decodes them 500 at a time in background chunks that are
 * appended to the grid as they finish. A single CancellationTokenSource guards the running page,
 * so any account, filter or sort change stops it before the grid is cleared. A preview request
 * decodes the full texture for a separate window.
 */
namespace NeuroCacheViewer;

internal sealed class MainForm : Form
{
    private const int PageSize = 500;
    private readonly ComboBox _accounts = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
    private readonly ComboBox _sort = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 165 };
    private readonly TextBox _search = new() { PlaceholderText = "Filter by UUID", Width = 220 };
    private readonly Button _refresh = new() { Text = "Refresh", AutoSize = true };
    private readonly Button _view = new() { Text = "View: Medium ▾", AutoSize = true };
    private readonly ToolStripDropDown _viewMenu = new();
    private readonly Button _loadMore = new() { Text = "Load 500 more", AutoSize = true };
    private readonly Label _status = new() { AutoSize = true, ForeColor = Color.FromArgb(170, 180, 195), Padding = new Padding(10, 8, 0, 0) };
    private readonly ThumbnailGrid _grid = new() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(17, 22, 31) };
    private TextureCache? _cache;
    /// <summary>
    /// _visible is the filtered, sorted id list, and _scanned counts how many of its entries have
    /// been handed to decoding, whether or not they decoded.
    /// </summary>
    private List<string> _visible = [];
    private int _scanned;
    /// <summary>
    /// Belongs to the page being decoded; it is replaced for each page and cancelled and disposed
    /// by CancelWork.
    /// </summary>
    private CancellationTokenSource? _cancel;
    private ThumbnailSize _thumbnailSize = ThumbnailSize.Medium;

    private enum ThumbnailSize { Small, Medium, Large }

    public MainForm()
    {
        Text = "Neuro Cache Viewer";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)!;
        Width = 1280;
        Height = 840;
        MinimumSize = new Size(860, 560);
        BackColor = Color.FromArgb(25, 31, 42);
        ForeColor = Color.White;
        StartPosition = FormStartPosition.CenterScreen;
        Theme.Apply(this);
        foreach (ComboBox c in new[] { _accounts, _sort }) { c.FlatStyle = FlatStyle.Flat; c.BackColor = Color.FromArgb(39, 48, 63); c.ForeColor = Color.White; }
        _sort.Items.AddRange(["Cache order", "Date: newest first", "Date: oldest first", "UUID: A to Z", "UUID: Z to A", "File size: largest", "File size: smallest"]);
        // Set before the change handlers are attached, so construction triggers no refresh.
        _sort.SelectedIndex = 0;
        _search.BackColor = Color.FromArgb(39, 48, 63);
        _search.ForeColor = Color.White;
        _search.BorderStyle = BorderStyle.FixedSingle;
        StyleButton(_refresh, Color.FromArgb(52, 62, 78));
        StyleButton(_view, Color.FromArgb(52, 62, 78));
        StyleButton(_loadMore, Color.FromArgb(36, 106, 196));
        AddViewChoice("Small thumbnails", ThumbnailSize.Small);
        AddViewChoice("Medium thumbnails", ThumbnailSize.Medium);
        AddViewChoice("Large thumbnails", ThumbnailSize.Large);
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 58, Padding = new Padding(14, 12, 14, 8), BackColor = Color.FromArgb(29, 37, 50), WrapContents = false, AutoScroll = true };
        toolbar.Controls.AddRange([new Label { Text = "SL account", AutoSize = true, Padding = new Padding(0, 8, 6, 0) }, _accounts, _refresh, _search, _sort, _view, _loadMore, _status]);
        // The grid is added before the toolbar so docking places the toolbar at the top first,
        // leaving the filling grid only the remaining space.
        Controls.Add(_grid);
        Controls.Add(toolbar);
        _grid.PreviewRequested += async (_, id) => await OpenPreviewAsync(id);
        _accounts.SelectedIndexChanged += async (_, _) => await LoadAccountAsync();
        // Every keystroke restarts filtering, which cancels the page in flight and begins again
        // from the first page.
        _search.TextChanged += async (_, _) => await RefreshAsync();
        _sort.SelectedIndexChanged += async (_, _) => await RefreshAsync();
        _refresh.Click += async (_, _) => await ReloadSelectedCacheAsync();
        _view.Click += (_, _) => _viewMenu.Show(_view, new Point(0, _view.Height));
        _loadMore.Click += async (_, _) => await AddPageAsync();
        // Discovery waits until the form is shown; selecting the first account then fires the
        // handler that loads it.
        Shown += (_, _) => DiscoverAccounts();
    }

    private static void StyleButton(Button button, Color color)
    {
        button.FlatStyle = FlatStyle.Flat; button.BackColor = color; button.ForeColor = Color.White;
    }
    private void AddViewChoice(string text, ThumbnailSize size)
    {
        var item = new ToolStripMenuItem(text);
        item.Click += (_, _) => SetThumbnailSize(size);
        _viewMenu.Items.Add(item);
    }
    private void SetThumbnailSize(ThumbnailSize size)
    {
        if (_thumbnailSize == size) return;
        _thumbnailSize = size;
        _view.Text = $"View: {size} ▾";
        _grid.ThumbnailSize = GetPixelSize();
    }
    /// <summary>
    /// Small is 96 pixels and Large is 256; Medium, or any other value, is 160.
    /// </summary>
    private int GetPixelSize() => _thumbnailSize switch { ThumbnailSize.Small => 96, ThumbnailSize.Large => 256, _ => 160 };
    private void DiscoverAccounts()
    {
        IReadOnlyList<AccountCache> accounts = AccountDiscovery.Find();
        // Items are appended without clearing the existing list.
        _accounts.Items.AddRange(accounts.Cast<object>().ToArray());
        _status.Text = accounts.Count == 0 ? "No Neuro texture caches found" : $"{accounts.Count} account cache(s) found";
        if (accounts.Count > 0) _accounts.SelectedIndex = 0;
    }
    private async Task LoadAccountAsync()
    {
        if (_accounts.SelectedItem is not AccountCache account) return;
        // The running page is cancelled and the grid emptied before the index is read, so
        // thumbnails from the previous account never mix with the new one.
        CancelWork(); ClearGrid(); _status.Text = "Reading cache index…";
        // A read that ends after another account was selected is dropped, so only the selected
        // account's index reaches _cache.
        try { TextureCache cache = await Task.Run(() => new TextureCache(account.CachePath)); if (!Equals(_accounts.SelectedItem, account)) return; _cache = cache; await RefreshAsync(); }
        catch (Exception ex) { _status.Text = "Could not read cache"; MessageBox.Show(this, ex.Message, "Cache error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
    private async Task ReloadSelectedCacheAsync()
    {
        // Disabled for the whole reload so repeated clicks cannot start overlapping loads, then
        // re-enabled unless the form has been disposed.
        _refresh.Enabled = false;
        try { await LoadAccountAsync(); }
        finally { if (!IsDisposed) _refresh.Enabled = true; }
    }
    private async Task RefreshAsync()
    {
        CancelWork(); ClearGrid(); _scanned = 0;
        if (_cache == null) return;
        string term = _search.Text.Trim();
        // Filtering is a case-insensitive substring match on the trimmed text; empty text keeps
        // every id.
        IEnumerable<string> filtered = string.IsNullOrEmpty(term) ? _cache.Ids : _cache.Ids.Where(x => x.Contains(term, StringComparison.OrdinalIgnoreCase));
        // Date and size orders query the file system once per id and break ties by id. The query
        // runs only when ToList materialises it, on the UI thread.
        filtered = _sort.SelectedIndex switch
        {
            1 => filtered.OrderByDescending(_cache.GetLastWriteTimeUtc).ThenBy(x => x, StringComparer.OrdinalIgnoreCase),
            2 => filtered.OrderBy(_cache.GetLastWriteTimeUtc).ThenBy(x => x, StringComparer.OrdinalIgnoreCase),
            3 => filtered.OrderBy(x => x, StringComparer.OrdinalIgnoreCase),
            4 => filtered.OrderByDescending(x => x, StringComparer.OrdinalIgnoreCase),
            5 => filtered.OrderByDescending(_cache.GetEncodedLength).ThenBy(x => x, StringComparer.OrdinalIgnoreCase),
            6 => filtered.OrderBy(_cache.GetEncodedLength).ThenBy(x => x, StringComparer.OrdinalIgnoreCase),
            _ => filtered
        };
        _visible = filtered.ToList();
        await AddPageAsync();
    }
    private async Task AddPageAsync()
    {
        // When nothing is left to decode, it only refreshes the status.
        if (_cache == null || _scanned >= _visible.Count) { UpdateStatus(); return; }
        CancelWork(); _cancel = new CancellationTokenSource(); CancellationToken token = _cancel.Token;
        // For example, with 1,234 visible ids and 1,000 already scanned, this page covers entries
        // 1,000 to 1,233, shows "Decoding 1,001–1,234 of 1,234", and runs ten chunks of 25, the
        // last holding 9.
        int start = _scanned, end = Math.Min(_visible.Count, start + PageSize);
        // _scanned advances before decoding starts, so the page counts as scanned even if it is
        // cancelled midway.
        List<string> ids = _visible.GetRange(start, end - start); _scanned = end;
        _loadMore.Enabled = false; _status.Text = $"Decoding {start + 1:N0}–{end:N0} of {_visible.Count:N0}…";
        try
        {
            int size = GetPixelSize();
            for (int chunkStart = 0; chunkStart < ids.Count; chunkStart += 25)
            {
                token.ThrowIfCancellationRequested();
                string[] chunk = ids.Skip(chunkStart).Take(25).ToArray();
                var decoded = await Task.Run(() =>
                {
                    var images = new Bitmap?[chunk.Length];
                    // At most two decodes run at once, and the token stops further iterations once
                    // the work is cancelled.
                    try
                    {
                        Parallel.For(0, chunk.Length, new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = 2 }, i =>
                        {
                            images[i] = _cache.DecodeThumbnail(chunk[i], size);
                        });
                    }
                    catch (OperationCanceledException) { foreach (Bitmap? image in images) image?.Dispose(); throw; }
                    var batch = new List<(string Id, Bitmap Image)>(chunk.Length);
                    for (int i = 0; i < images.Length; i++)
                        if (images[i] is Bitmap image) batch.Add((chunk[i], image));
                    return batch;
                }, token);
                // A loop cancelled midway disposes its bitmaps before rethrowing. If cancellation
                // arrived after the loop ended, they never reach the grid and are disposed here.
                if (token.IsCancellationRequested) { foreach (var item in decoded) item.Image.Dispose(); return; }
                _grid.AddRange(decoded);
                UpdateStatus();
                // Lets the UI paint and handle input between chunks.
                await Task.Yield();
            }
        }
        catch (OperationCanceledException) { }
        // A cancelled page leaves the button and status to the work that cancelled it.
        finally { if (!IsDisposed && !token.IsCancellationRequested) { _loadMore.Enabled = _scanned < _visible.Count; UpdateStatus(); } }
    }
    private void UpdateStatus() => _status.Text = $"Showing {_grid.ItemCount:N0} images · scanned {_scanned:N0} of {_visible.Count:N0}";
    private void ClearGrid() => _grid.ClearItems();
    private async Task OpenPreviewAsync(string id)
    {
        if (_cache == null) return;
        // Disabling the grid blocks further preview requests while one is decoding.
        _grid.Enabled = false;
        try
        {
            Bitmap? image = await Task.Run(() => _cache.Decode(id));
            if (image == null) { MessageBox.Show(this, "This cached texture could not be decoded.", "Preview unavailable", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // The bitmap is passed to PreviewForm and is not disposed here.
            new PreviewForm(id, image).Show(this);
        }
        finally { if (!_grid.IsDisposed) _grid.Enabled = true; }
    }
    private void CancelWork() { _cancel?.Cancel(); _cancel?.Dispose(); _cancel = null; }
    /// <summary>
    /// Closing stops any page still decoding.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) { CancelWork(); base.OnFormClosed(e); }
}
