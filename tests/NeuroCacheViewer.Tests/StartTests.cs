/*
 * Checks start-up and cache discovery against an application-data folder that is empty or built by
 * hand. One test runs Program.Main by reflection inside its own message loop, and the other calls
 * AccountDiscovery.Find directly.
 */
using System.Diagnostics;
using System.Reflection;

namespace NeuroCacheViewer.Tests;

public class StartTests
{
    [Fact]
    public void StartShowsTheMainWindowWithNoCachesFound()
    {
        using var appData = new TestCache();
        string? status = null;
        var clock = Stopwatch.StartNew();
        // This Forms timer, made on the test thread, ticks inside the loop that Application.Run
        // starts in Main. It reads the status and closes the form, which lets Main return, and
        // after 30 seconds it closes the form anyway so the test fails instead of hanging.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<MainForm>().FirstOrDefault() is not MainForm form) return;
            status = TestCache.Field<Label>(form, "_status").Text;
            if (status == "No Neuro texture caches found" || clock.Elapsed > TimeSpan.FromSeconds(30)) form.Close();
        };
        timer.Start();
        typeof(MainForm).Assembly.GetType("NeuroCacheViewer.Program")!
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
        Assert.Equal("No Neuro texture caches found", status);
    }

    [Fact]
    public void DiscoveryLabelsEachCacheWithAnIndexAndSortsByLabel()
    {
        using var appData = new TestCache();
        appData.Write("NeuroViewer-profile-MyAlt2_Main");
        appData.Write("NeuroViewer-profile-zed-ALT");
        appData.Write("NeuroViewerBeta");
        // This folder has a texturecache but no texture.entries, and OtherViewer has a foreign
        // name; both are expected to be left out.
        Directory.CreateDirectory(Path.Combine(appData.AppData, "NeuroViewer-profile-NoIndex", "texturecache"));
        appData.Write("OtherViewer");

        var accounts = AccountDiscovery.Find();

        Assert.Equal(["Default / Shared Cache", "My Alt2 Main", "zed ALT"], accounts.Select(a => a.Name));
        Assert.Equal(Path.Combine(appData.AppData, "NeuroViewerBeta", "texturecache"), accounts[0].CachePath);
    }
}
