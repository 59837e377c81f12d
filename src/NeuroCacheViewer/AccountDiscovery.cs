/*
 * Builds the account list by scanning the local application-data folder for NeuroViewer*
 * directories whose texturecache folder holds a texture.entries index. Each match is labelled from
 * its folder name, and the list is returned sorted by label, ignoring case.
 */
using System.Text.RegularExpressions;

namespace NeuroCacheViewer;

internal static class AccountDiscovery
{
    public static IReadOnlyList<AccountCache> Find()
    {
        string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var result = new List<AccountCache>();
        foreach (string viewerFolder in Directory.EnumerateDirectories(root, "NeuroViewer*"))
        {
            string cache = Path.Combine(viewerFolder, "texturecache");
            if (!File.Exists(Path.Combine(cache, "texture.entries"))) continue;
            string folder = Path.GetFileName(viewerFolder);
            const string prefix = "NeuroViewer-profile-";
            // Profile folders get a label made from their suffix. Every other matching folder gets
            // the same shared label, so several entries can carry identical names.
            string label = folder.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                ? SplitProfileName(folder[prefix.Length..])
                : "Default / Shared Cache";
            result.Add(new AccountCache(label, cache));
        }
        return result.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static string SplitProfileName(string value)
    {
        // Inserts a space where a capital follows a lowercase letter or digit, then splits on
        // underscores and hyphens. For example, MyAlt2_Main becomes My Alt2 Main.
        string spaced = Regex.Replace(value, "(?<=[a-z0-9])(?=[A-Z])", " ");
        return string.Join(' ', spaced.Split(['_', '-'], StringSplitOptions.RemoveEmptyEntries));
    }
}
