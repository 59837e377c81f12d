/*
 * Reads the texture.entries index, all little-endian: a 12-byte header (float version, uint
 * address size, uint entry count), then that many 28-byte records (16-byte UUID, int image size,
 * int body size, uint time in Unix seconds). Record i's first 600 bytes sit at texture.cache offset
 * i * 600. A record with a negative image size or an all-zero UUID is a free slot and is left out.
 */
namespace NeuroCacheViewer;

internal sealed partial class TextureCache
{
    private static Dictionary<string, int> ReadEntries(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var reader = new BinaryReader(stream);
        reader.ReadSingle();
        reader.ReadUInt32();
        uint count = reader.ReadUInt32();
        var entries = new Dictionary<string, int>();
        // A file shorter than its header says ends in an EndOfStreamException.
        for (int i = 0; i < count; i++)
        {
            byte[] uuid = reader.ReadBytes(16);
            int imageSize = reader.ReadInt32();
            reader.ReadInt32();
            reader.ReadUInt32();
            if (imageSize < 0 || uuid.All(b => b == 0)) continue;
            // The UUID's bytes in stored order, grouped 8-4-4-4-12.
            string hex = string.Concat(uuid.Select(b => b.ToString("x2")));
            entries[$"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}"] = i;
        }
        return entries;
    }
}
