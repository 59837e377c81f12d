/*
 * Drives the main window against caches written by TestCache. Each test writes one or more caches,
 * shows a MainForm and waits for its status label to read a given text. It then works the form's
 * controls and reads its private fields by reflection to check paging, cancelling, filtering,
 * sorting, thumbnail size, refresh and preview. The status text is the only sign the tests use
 * that a load has finished, so every step that starts work is followed by a WaitForStatus or a
 * WaitFor.
 */
using System.Diagnostics;

namespace NeuroCacheViewer.Tests;

public class MainFormTests
{
    /// <summary>
    /// Ids[1] sorts before Ids[0] by id and Ids[2] after both, and only Ids[2] contains the text
    /// abcdef.
    /// </summary>
    private static readonly string[] Ids = [TestCache.Id(3), TestCache.Id(1), "abcdef00-0000-4000-8000-000000000002"];

    /// <summary>
    /// Textures(n) numbers the ids 1 to n and gives even ones the grey image and odd ones the
    /// colour one; the status strings below expect a first page of 500, so 501 textures leave
    /// exactly one for Load more.
    /// </summary>
    private static (string, byte[]?)[] Textures(int count) =>
        Enumerable.Range(1, count).Select(n => (TestCache.Id(n), (byte[]?)(n % 2 == 0 ? TestCache.Grey : TestCache.Colour))).ToArray();

    private static MainForm ShowLoaded(TestCache appData, (string, byte[]?)[] textures, string status)
    {
        appData.Write("NeuroViewer", textures);
        // Shown as Application.Run would, with its synchronisation context.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var form = new MainForm();
        form.Show();
        // Returns only once the status reads exactly the given text, so the caller starts from a
        // finished load.
        TestCache.WaitForStatus(form, status);
        return form;
    }

    [Fact]
    public void LoadingAnAccountShowsItsFirstPage()
    {
        using var appData = new TestCache();
        using MainForm form = ShowLoaded(appData, Textures(501), "Showing 500 images · scanned 500 of 501");

        // The first page is expected to stop at 500 of the 501 records and leave Load more enabled
        // for the one left.
        Assert.Equal(500, TestCache.Field<ThumbnailGrid>(form, "_grid").ItemCount);
        Assert.True(TestCache.Field<Button>(form, "_loadMore").Enabled);
    }

    [Fact]
    public void LoadMoreDecodesTheNextPageAndIsDisabledOnceAllAreScanned()
    {
        using var appData = new TestCache();
        using MainForm form = ShowLoaded(appData, Textures(501), "Showing 500 images · scanned 500 of 501");

        TestCache.Field<Button>(form, "_loadMore").PerformClick();

        TestCache.WaitForStatus(form, "Showing 501 images · scanned 501 of 501");
        Assert.False(TestCache.Field<Button>(form, "_loadMore").Enabled);
    }

    [Fact]
    public void APageCancelledByANewSortLeavesLoadMoreDisabledUntilTheNewPageEnds()
    {
        using var appData = new TestCache();
        using MainForm form = ShowLoaded(appData, Textures(501), "Showing 500 images · scanned 500 of 501");
        var sort = TestCache.Field<ComboBox>(form, "_sort");
        var loadMore = TestCache.Field<Button>(form, "_loadMore");

        // Two sort changes come back to back, so the first one's page is still decoding when the
        // second starts. The wait below passes only once the second page has ended and enabled
        // Load more again, and the grid must then hold one page of 500, not two.
        sort.SelectedIndex = 3;
        sort.SelectedIndex = 4;

        TestCache.WaitFor(() => loadMore.Enabled);
        Assert.Equal(500, TestCache.Field<ThumbnailGrid>(form, "_grid").ItemCount);
    }

    [Fact]
    public void AnIndexReadEndingAfterTheNextAccountIsSelectedIsDropped()
    {
        using var appData = new TestCache();
        // Alt sorts first and is read first; its index is a pipe, so the read waits until the test
        // writes into it.
        string entries = Path.Combine(appData.Write("NeuroViewer-profile-Alt", Textures(2)), "texture.entries");
        byte[] index = File.ReadAllBytes(entries);
        File.Delete(entries);
        // mkfifo replaces the index with a named pipe, and opening a pipe for reading blocks until
        // something writes into it, so the read of Alt stays pending; this needs a Unix host with
        // mkfifo on the path.
        Process.Start("mkfifo", entries)!.WaitForExit();
        using MainForm form = ShowLoaded(appData, Textures(1), "Reading cache index…");

        // Selects the second account, the default cache with one texture, while the read of Alt is
        // still blocked.
        TestCache.Field<ComboBox>(form, "_accounts").SelectedIndex = 1;
        TestCache.WaitForStatus(form, "Showing 1 images · scanned 1 of 1");
        // Writing the saved index into the pipe lets the old read of Alt finish. Pumping messages
        // for one more second gives its result time to arrive, and the status must still describe
        // the account now selected.
        File.WriteAllBytes(entries, index);
        var clock = Stopwatch.StartNew();
        TestCache.WaitFor(() => clock.Elapsed > TimeSpan.FromSeconds(1));

        Assert.Equal("Showing 1 images · scanned 1 of 1", TestCache.Field<Label>(form, "_status").Text);
    }

    [Fact]
    public void FilterKeepsIdsContainingTheTextIgnoringCase()
    {
        using var appData = new TestCache();
        using MainForm form = ShowLoaded(appData, Ids.Select(id => (id, (byte[]?)TestCache.Grey)).ToArray(), "Showing 3 images · scanned 3 of 3");
        var search = TestCache.Field<TextBox>(form, "_search");

        // The padding spaces and upper case must still match only Ids[2], so the text is expected
        // to be trimmed and compared without regard to case; clearing it brings all three back.
        search.Text = " ABCDEF ";
        TestCache.WaitForStatus(form, "Showing 1 images · scanned 1 of 1");
        Assert.Equal([Ids[2]], TestCache.Field<List<string>>(form, "_visible"));

        search.Text = "";
        TestCache.WaitForStatus(form, "Showing 3 images · scanned 3 of 3");
    }

    [Fact]
    public void SortOrdersByCacheOrderDateIdAndSize()
    {
        using var appData = new TestCache();
        using MainForm form = ShowLoaded(appData, [(Ids[0], TestCache.Grey), (Ids[1], TestCache.Colour), (Ids[2], TestCache.Grey)], "Showing 3 images · scanned 3 of 3");
        // Ids[0] is newest and Ids[1] oldest; Ids[0] and Ids[2] tie on size, below the colour one.
        int[] months = [3, 1, 2];
        // Each texture gets its date as the last write time of its body file, stamped after the
        // load.
        for (int n = 0; n < 3; n++)
            File.SetLastWriteTimeUtc(Path.Combine(appData.AppData, "NeuroViewer", "texturecache", Ids[n][..1], Ids[n] + ".texture"), new DateTime(2026, months[n], 1));
        var sort = TestCache.Field<ComboBox>(form, "_sort");
        // Row i is the order expected for sort index i. Rows 1 and 2 are newest first and oldest
        // first, rows 3 and 4 are id ascending and descending, and rows 5 and 6 are largest first
        // and smallest first, with the two grey ties kept as Ids[0] then Ids[2].
        int[][] expected = [[1, 0, 2], [0, 2, 1], [1, 2, 0], [1, 0, 2], [2, 0, 1], [1, 0, 2], [0, 2, 1]];

        // Counting down makes every selection after the first a different index from the one
        // before it.
        for (int i = 6; i >= 0; i--)
        {
            sort.SelectedIndex = i;
            TestCache.WaitForStatus(form, "Showing 3 images · scanned 3 of 3");
            Assert.Equal(expected[i].Select(n => Ids[n]), TestCache.Field<List<string>>(form, "_visible"));
        }
    }

    [Fact]
    public void SmallThumbnailsLayTheGridOutAgainAndLaterPagesDecodeAtThatSize()
    {
        using var appData = new TestCache();
        using MainForm form = ShowLoaded(appData, Textures(501), "Showing 500 images · scanned 500 of 501");
        var grid = TestCache.Field<ThumbnailGrid>(form, "_grid");

        // The first item of the view menu switches to small thumbnails. Load more then decodes the
        // 501st texture, which must come out 96 pixels wide while the first 500 keep their
        // 160-pixel bitmaps.
        TestCache.Field<ToolStripDropDown>(form, "_viewMenu").Items[0].PerformClick();
        TestCache.Field<Button>(form, "_loadMore").PerformClick();

        TestCache.WaitForStatus(form, "Showing 501 images · scanned 501 of 501");
        Assert.Equal(96, grid.ThumbnailSize);
        Assert.Equal("View: Small ▾", TestCache.Field<Button>(form, "_view").Text);
        var items = TestCache.Field<List<(string Id, Bitmap Image)>>(grid, "_items");
        Assert.Equal(160, items[499].Image.Width);
        Assert.Equal(96, items[500].Image.Width);
    }

    [Fact]
    public void RefreshPicksUpTexturesAddedAfterLoading()
    {
        using var appData = new TestCache();
        using MainForm form = ShowLoaded(appData, Textures(1), "Showing 1 images · scanned 1 of 1");

        // Writes the same cache again with two records; File.Create truncates the old files, so
        // the refresh must read the new index.
        appData.Write("NeuroViewer", Textures(2));
        TestCache.Field<Button>(form, "_refresh").PerformClick();

        TestCache.WaitForStatus(form, "Showing 2 images · scanned 2 of 2");
    }

    [Fact]
    public void DoubleClickingAThumbnailOpensItsPreview()
    {
        using var appData = new TestCache();
        using MainForm form = ShowLoaded(appData, Textures(2), "Showing 2 images · scanned 2 of 2");
        var grid = TestCache.Field<ThumbnailGrid>(form, "_grid");

        // The second tile starts at x = 10 + 160 + 10.
        typeof(ThumbnailGrid).GetMethod("OnMouseDoubleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(grid, [new MouseEventArgs(MouseButtons.Left, 2, 200, 50, 0)]);

        // OnMouseDoubleClick is protected, so it is called by reflection. The point (200, 50)
        // falls in the second tile while the grid is unscrolled, and that tile is Id(2), a grey
        // texture, hence the 32 x 32 in the title.
        TestCache.WaitFor(() => Application.OpenForms.OfType<PreviewForm>().Any());
        using PreviewForm preview = Application.OpenForms.OfType<PreviewForm>().Single();
        Assert.Equal($"{TestCache.Id(2)} (32 x 32)", preview.Text);
    }
}
