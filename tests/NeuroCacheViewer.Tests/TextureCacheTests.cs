/*
 * Tests TextureCache and OpenJpeg on caches written by TestCache. The tests check which index
 * records become ids, how a short index fails, which pixels a decode gives and where a thumbnail
 * places a non-square image.
 */
namespace NeuroCacheViewer.Tests;

public class TextureCacheTests
{
    [Fact]
    public void IndexListsStoredIdsAndLeavesFreeSlotsOut()
    {
        using var appData = new TestCache();
        string root = appData.Write("NeuroViewer",
            ("01234567-89ab-cdef-0011-2233445566ff", TestCache.Grey),
            ("00000000-0000-0000-0000-000000000000", TestCache.Grey),
            ("fedcba98-7654-3210-ffee-ddccbbaa9988", null),
            ("a0000000-0000-0000-0000-00000000000b", TestCache.Colour));

        var cache = new TextureCache(root);

        // The all-zero id and the record without data are skipped, and the other ids keep their
        // record order.
        Assert.Equal(["01234567-89ab-cdef-0011-2233445566ff", "a0000000-0000-0000-0000-00000000000b"], cache.Ids);
        // The id's record index picks its 600 bytes in texture.cache: record 3 is the colour one.
        Assert.Equal(64, cache.Decode("a0000000-0000-0000-0000-00000000000b")!.Width);
    }

    [Fact]
    public void TruncatedIndexThrows()
    {
        using var appData = new TestCache();
        string root = appData.Write("NeuroViewer", (TestCache.Id(1), TestCache.Grey), (TestCache.Id(2), TestCache.Grey));
        string entries = Path.Combine(root, "texture.entries");
        // Keeping 12 + 28 + 10 bytes leaves the header, the first record and 10 bytes of the
        // second, so reading the second record runs off the end.
        File.WriteAllBytes(entries, File.ReadAllBytes(entries).Take(12 + 28 + 10).ToArray());

        Assert.Throws<EndOfStreamException>(() => new TextureCache(root));
    }

    [Fact]
    public void DecodeGivesSizeAndColoursOfColourAndGreyTextures()
    {
        using var appData = new TestCache();
        var cache = new TextureCache(appData.Write("NeuroViewer", (TestCache.Id(1), TestCache.Colour), (TestCache.Id(2), TestCache.Grey)));

        using Bitmap colour = cache.Decode(TestCache.Id(1))!;
        using Bitmap grey = cache.Decode(TestCache.Id(2))!;

        Assert.Equal(new Size(64, 32), colour.Size);
        // The colour test image holds (4x, 8y, (7x² + 13y²) mod 256), the grey one (5x² + 11y²) mod 256.
        Assert.Equal(Color.FromArgb(255, 40, 24, (700 + 117) % 256), colour.GetPixel(10, 3));
        Assert.Equal(new Size(32, 32), grey.Size);
        // At (5, 7) that is 125 + 539 = 664, and 664 mod 256 is 152.
        int value = (5 * 25 + 11 * 49) % 256;
        Assert.Equal(Color.FromArgb(255, value, value, value), grey.GetPixel(5, 7));
    }

    [Fact]
    public void ThumbnailFitsANonSquareTextureIntoTheSquare()
    {
        using var appData = new TestCache();
        var cache = new TextureCache(appData.Write("NeuroViewer", (TestCache.Id(1), TestCache.Colour)));

        using Bitmap thumbnail = cache.DecodeThumbnail(TestCache.Id(1), 32)!;

        // 64x32 fits as 32x16, drawn at (0, 8) over the dark fill.
        Assert.Equal(new Size(32, 32), thumbnail.Size);
        // At half scale the image covers rows 8 to 23 across all 32 columns, so rows 4 and 27 show
        // the fill colour (12, 16, 23) and row 12 shows image pixels.
        Assert.Equal(Color.FromArgb(12, 16, 23), thumbnail.GetPixel(16, 4));
        Assert.Equal(Color.FromArgb(12, 16, 23), thumbnail.GetPixel(16, 27));
        Assert.NotEqual(Color.FromArgb(12, 16, 23), thumbnail.GetPixel(16, 12));
    }

    [Fact]
    public void BytesThatAreNotJpeg2000DecodeToNull()
    {
        // Both 700 bytes of one repeated value and the first 700 bytes of a real codestream must
        // come back null instead of throwing.
        Assert.Null(OpenJpeg.Decode(Enumerable.Repeat((byte)0x5a, 700).ToArray()));
        Assert.Null(OpenJpeg.Decode(TestCache.Colour.Take(700).ToArray()));
    }
}
