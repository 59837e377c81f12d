/*
 * Pairs a display label with a cache path; lists show the label.
 */
namespace NeuroCacheViewer;

internal sealed record AccountCache(string Name, string CachePath)
{
    public override string ToString() => Name;
}
