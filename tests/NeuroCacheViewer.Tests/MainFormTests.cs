namespace NeuroCacheViewer.Tests;

public class MainFormTests
{
    private static readonly string[] Ids = [TestCache.Id(3), TestCache.Id(1), "abcdef00-0000-4000-8000-000000000002"];

    private static (string, byte[]?)[] Textures(int count) =>
        Enumerable.Range(1, count).Select(n => (TestCache.Id(n), (byte[]?)(n % 2 == 0 ? TestCache.Grey : TestCache.Colour))).ToArray();

    [Fact]
    public void LoadingAnAccountShowsItsFirstPage()
    {
        using var appData = new TestCache();
        appData.Write("NeuroViewer", Textures(501));
        using MainForm form = TestCache.ShowMainForm();

        TestCache.WaitForStatus(form, "Showing 500 images · scanned 500 of 501");
        Assert.Equal(500, TestCache.Field<ThumbnailGrid>(form, "_grid").ItemCount);
        Assert.True(TestCache.Field<Button>(form, "_loadMore").Enabled);
    }

    [Fact]
    public void LoadMoreDecodesTheNextPageAndIsDisabledOnceAllAreScanned()
    {
        using var appData = new TestCache();
        appData.Write("NeuroViewer", Textures(501));
        using MainForm form = TestCache.ShowMainForm();
        TestCache.WaitForStatus(form, "Showing 500 images · scanned 500 of 501");

        TestCache.Field<Button>(form, "_loadMore").PerformClick();

        TestCache.WaitForStatus(form, "Showing 501 images · scanned 501 of 501");
        Assert.False(TestCache.Field<Button>(form, "_loadMore").Enabled);
    }

    [Fact]
    public void FilterKeepsIdsContainingTheTextIgnoringCase()
    {
        using var appData = new TestCache();
        appData.Write("NeuroViewer", Ids.Select(id => (id, (byte[]?)TestCache.Grey)).ToArray());
        using MainForm form = TestCache.ShowMainForm();
        TestCache.WaitForStatus(form, "Showing 3 images · scanned 3 of 3");
        var search = TestCache.Field<TextBox>(form, "_search");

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
        string root = appData.Write("NeuroViewer", (Ids[0], TestCache.Grey), (Ids[1], TestCache.Colour), (Ids[2], TestCache.Grey));
        // Id 3 is newest and id 1 oldest; ids 3 and abcdef.. tie on size, below the colour one.
        File.SetLastWriteTimeUtc(Path.Combine(root, "0", Ids[0] + ".texture"), new DateTime(2026, 3, 1));
        File.SetLastWriteTimeUtc(Path.Combine(root, "0", Ids[1] + ".texture"), new DateTime(2026, 1, 1));
        File.SetLastWriteTimeUtc(Path.Combine(root, "a", Ids[2] + ".texture"), new DateTime(2026, 2, 1));
        using MainForm form = TestCache.ShowMainForm();
        TestCache.WaitForStatus(form, "Showing 3 images · scanned 3 of 3");
        var sort = TestCache.Field<ComboBox>(form, "_sort");
        int[][] expected = [[1, 0, 2], [0, 2, 1], [1, 2, 0], [1, 0, 2], [2, 0, 1], [1, 0, 2], [0, 2, 1]];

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
        appData.Write("NeuroViewer", Textures(501));
        using MainForm form = TestCache.ShowMainForm();
        TestCache.WaitForStatus(form, "Showing 500 images · scanned 500 of 501");
        var grid = TestCache.Field<ThumbnailGrid>(form, "_grid");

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
        appData.Write("NeuroViewer", Textures(1));
        using MainForm form = TestCache.ShowMainForm();
        TestCache.WaitForStatus(form, "Showing 1 images · scanned 1 of 1");

        appData.Write("NeuroViewer", Textures(2));
        TestCache.Field<Button>(form, "_refresh").PerformClick();

        TestCache.WaitForStatus(form, "Showing 2 images · scanned 2 of 2");
    }

    [Fact]
    public void DoubleClickingAThumbnailOpensItsPreview()
    {
        using var appData = new TestCache();
        appData.Write("NeuroViewer", Textures(2));
        using MainForm form = TestCache.ShowMainForm();
        TestCache.WaitForStatus(form, "Showing 2 images · scanned 2 of 2");
        var grid = TestCache.Field<ThumbnailGrid>(form, "_grid");

        // The second tile starts at x = 10 + 160 + 10.
        typeof(ThumbnailGrid).GetMethod("OnMouseDoubleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(grid, [new MouseEventArgs(MouseButtons.Left, 2, 200, 50, 0)]);

        TestCache.WaitFor(() => Application.OpenForms.OfType<PreviewForm>().Any());
        using PreviewForm preview = Application.OpenForms.OfType<PreviewForm>().Single();
        Assert.Equal($"{TestCache.Id(2)} (32 x 32)", preview.Text);
    }
}
