/*
 * Reads one account's texture cache. Each id maps to a record number, and a texture is rebuilt by
 * prepending that 600-byte record from texture.cache to the id's own .texture file. The combined
 * bytes are then handed to the JPEG2000 decoder. The size and date lookups feed sorting, and
 * DecodeThumbnail scales a full decode onto a square tile for the grid.
 */
using System.Drawing.Drawing2D;

namespace NeuroCacheViewer;

internal sealed partial class TextureCache
{
    /// <summary>
    /// Maps each id to its record index in texture.cache and is filled once from texture.entries;
    /// ids absent here are never decoded.
    /// </summary>
    private readonly Dictionary<string, int> _headers;
    public string Root { get; }
    public IReadOnlyList<string> Ids { get; }
    public TextureCache(string root)
    {
        Root = root;
        _headers = ReadEntries(Path.Combine(root, "texture.entries"));
        // Sorted case-insensitively once, so this sequence is what an unsorted view shows.
        Ids = _headers.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
    }
    public Bitmap? Decode(string id)
    {
        if (!_headers.TryGetValue(id, out int header)) return null;
        string cachePath = Path.Combine(Root, "texture.cache");
        // Texture files live in a subfolder named after the first character of the id.
        string textureFile = Path.Combine(Root, id[0].ToString(), id + ".texture");
        if (!File.Exists(cachePath) || !File.Exists(textureFile)) return null;
        // Both files are opened with read, write and delete sharing, so reading here does not
        // block other processes from writing or removing them.
        using var cache = new FileStream(cachePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var encoded = new FileStream(textureFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Rejects a cache too short to hold the whole record, and an encoded file so large that
        // 600 plus its length would overflow an int. For example, record 3 occupies bytes 1,800 to
        // 2,399, so the cache must be at least 2,400 bytes long.
        if (cache.Length < (header + 1L) * 600 || encoded.Length > int.MaxValue - 600) return null;
        byte[] data = new byte[600 + (int)encoded.Length];
        cache.Position = (long)header * 600;
        cache.ReadExactly(data.AsSpan(0, 600));
        encoded.ReadExactly(data.AsSpan(600));
        return OpenJpeg.Decode(data);
    }
    public long GetEncodedLength(string id)
    {
        string textureFile = Path.Combine(Root, id[0].ToString(), id + ".texture");
        // Reports the same total that Decode would assemble, or 0 when the file cannot be read, so
        // unreadable entries sort as smallest.
        try { return new FileInfo(textureFile).Length + 600; } catch { return 0; }
    }
    public DateTime GetLastWriteTimeUtc(string id)
    {
        string textureFile = Path.Combine(Root, id[0].ToString(), id + ".texture");
        // Failures map to DateTime.MinValue, which sorts such entries as oldest.
        try { return File.GetLastWriteTimeUtc(textureFile); }
        catch { return DateTime.MinValue; }
    }
    public Bitmap? DecodeThumbnail(string id, int size)
    {
        using Bitmap? decoded = Decode(id);
        if (decoded is null) return null;
        var result = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using Graphics graphics = Graphics.FromImage(result);
        graphics.Clear(Color.FromArgb(12, 16, 23));
        graphics.CompositingQuality = CompositingQuality.HighSpeed;
        graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
        // Fits the image inside the square while keeping its aspect ratio. For example, 512×256 at
        // size 160 gives a ratio of 0.3125, so a 160×80 image is drawn at (0, 40) over the dark
        // fill.
        float ratio = Math.Min(size / (float)decoded.Width, size / (float)decoded.Height);
        // Max keeps a very thin image at least one pixel wide or tall.
        int width = Math.Max(1, (int)(decoded.Width * ratio));
        int height = Math.Max(1, (int)(decoded.Height * ratio));
        graphics.DrawImage(decoded, (size - width) / 2, (size - height) / 2, width, height);
        return result;
    }
}
