/*
 * Writes texture caches into a fresh application-data folder (XDG_DATA_HOME, as Mono reads it) and
 * drives Windows Forms from the test thread.
 */
using System.Diagnostics;
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NeuroCacheViewer.Tests;

/// <summary>
/// Each instance owns one temporary folder and points XDG_DATA_HOME at it until it is disposed; the
/// tests run one at a time because that variable is shared by the whole process.
/// </summary>
internal sealed class TestCache : IDisposable
{
    private static readonly string DataFolder = Path.Combine(Path.GetDirectoryName(typeof(TestCache).Assembly.Location)!, "Data");
    /// <summary>
    /// The decode tests assert that Colour decodes to 64 x 32 and Grey to 32 x 32.
    /// </summary>
    public static readonly byte[] Colour = File.ReadAllBytes(Path.Combine(DataFolder, "colour.j2k"));
    public static readonly byte[] Grey = File.ReadAllBytes(Path.Combine(DataFolder, "grey.j2k"));

    public string AppData { get; } = Path.Combine(Path.GetTempPath(), "ncv-" + Guid.NewGuid().ToString("N"));

    public TestCache()
    {
        Directory.CreateDirectory(AppData);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
    }

    /// <summary>
    /// Writes texture.entries, texture.cache and each body file under AppData/folder/texturecache.
    /// A texture without data is a free slot with a negative image size.
    /// </summary>
    public string Write(string folder, params (string Id, byte[]? Data)[] textures)
    {
        string root = Path.Combine(AppData, folder, "texturecache");
        Directory.CreateDirectory(root);
        using var entries = new BinaryWriter(File.Create(Path.Combine(root, "texture.entries")));
        using var cache = File.Create(Path.Combine(root, "texture.cache"));
        entries.Write(1f); entries.Write(8u); entries.Write((uint)textures.Length);
        // Each record's 16 id bytes are the id's hex digits taken in pairs in written order, which
        // ReadEntries turns back into the same id. Writing into a folder that already holds a
        // cache truncates and replaces it.
        foreach (var (id, data) in textures)
        {
            string hex = id.Replace("-", "");
            entries.Write(Enumerable.Range(0, 16).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray());
            entries.Write(data?.Length ?? -1); entries.Write(Math.Max(0, (data?.Length ?? 0) - 600)); entries.Write(0u);
            // Every record gets a 600-byte head in texture.cache, padded with zeros when the data
            // is shorter or absent, so record i's head stays at offset i * 600. The rest of the
            // data goes to a body file under a folder named by the id's first character, and that
            // file may be empty.
            var head = new byte[600];
            if (data != null) Array.Copy(data, head, Math.Min(600, data.Length));
            cache.Write(head, 0, 600);
            if (data == null) continue;
            string bodies = Directory.CreateDirectory(Path.Combine(root, id[..1])).FullName;
            File.WriteAllBytes(Path.Combine(bodies, id + ".texture"), data.Skip(600).ToArray());
        }
        return root;
    }

    /// <summary>
    /// For example, Id(12) is 0000000c-0000-4000-8000-000000000002: the number in eight hex digits,
    /// then its last decimal digit at the end.
    /// </summary>
    public static string Id(int n) => $"{n:x8}-0000-4000-8000-00000000000{n % 10}";

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        // An IOException while deleting leaves the folder behind instead of failing the test.
        try { Directory.Delete(AppData, true); } catch (IOException) { }
    }

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>
    /// Pumps the message loop every 5 ms so that form work posted to the test thread runs, and
    /// throws TimeoutException after 20 seconds.
    /// </summary>
    public static void WaitFor(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(5);
        }
    }

    public static void WaitForStatus(MainForm form, string status) => WaitFor(() => Field<Label>(form, "_status").Text == status);
}
