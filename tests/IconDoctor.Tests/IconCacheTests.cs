/*
 * Points LocalApplicationData at a fresh temp folder by setting XDG_DATA_HOME, writes cache files
 * of known sizes there, and then checks the scan and clear counts and byte totals against them.
 * xUnit builds a new instance for each test, so each test gets its own Guid-named folder. The
 * environment variable is process-wide, and the constructor resets it to that folder. Dispose
 * deletes the folder with everything left in it.
 */
using System.IO;
using IconDoctor.Services;
using Xunit;

namespace IconDoctor.Tests;

/// <summary>
/// Scan and repair of the icon cache, on cache files made under a LocalApplicationData folder of
/// the test's own. The tests of one class run one after another, so they share that folder.
/// </summary>
public sealed class IconCacheTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, which keeps the folder name plain.
    /// </summary>
    private readonly string local_app_data = Path.Combine(Path.GetTempPath(), "icondoctor-" + Guid.NewGuid().ToString("N"));
    private readonly string explorer_dir;

    public IconCacheTests()
    {
        // Mono reads LocalApplicationData from XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", local_app_data);
        explorer_dir = Path.Combine(local_app_data, "Microsoft", "Windows", "Explorer");
        Directory.CreateDirectory(explorer_dir);
    }

    public void Dispose() => Directory.Delete(local_app_data, true);

    private string MakeFile(string directory, string name, int bytes)
    {
        string path = Path.Combine(directory, name);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    private static void SetImmutable(string path, bool immutable)
    {
        // The test stops here with a failed assert if chattr exits non-zero, for example without
        // the rights to set the flag.
        using var chattr = System.Diagnostics.Process.Start("chattr", (immutable ? "+i " : "-i ") + path);
        chattr.WaitForExit();
        Assert.Equal(0, chattr.ExitCode);
    }

    [Fact]
    public void ScanReportsTheIconCacheAndTheUnavailableShortcutReader()
    {
        MakeFile(local_app_data, "IconCache.db", 10);
        MakeFile(explorer_dir, "iconcache_16.db", 40);
        MakeFile(explorer_dir, "iconcache_32.db", 30);
        MakeFile(explorer_dir, "iconcache_48.db", 20);
        MakeFile(explorer_dir, "thumbcache_96.db", 1000);

        // Only the four icon cache files count: 10 + 40 + 30 + 20 = 100 bytes, and the 1000-byte
        // thumbnail file is left out of the scan.
        HealthReport report = IconHealthService.Scan();

        Assert.Equal(Environment.MachineName, report.MachineName);
        Assert.Equal(4, report.CacheFileCount);
        Assert.Equal(100, report.CacheTotalBytes);
        // The largest three are listed from biggest to smallest (40, 30, 20), so the 10-byte
        // IconCache.db is not among them.
        Assert.Equal(["iconcache_16.db", "iconcache_32.db", "iconcache_48.db"], report.LargestCacheFiles.Select(file => file.Name));
        // With no shortcut reader on this platform, the scan reports one issue whose Path is the
        // COM name, and it counts no shortcuts.
        ShortcutIssue issue = Assert.Single(report.ShortcutIssues);
        Assert.Equal("WScript.Shell", issue.Path);
        Assert.Equal(0, report.ShortcutCount);
        Assert.NotNull(report.InstalledApps);
    }

    [Fact]
    public void ClearIconCacheRemovesIconAndThumbnailCaches()
    {
        MakeFile(local_app_data, "IconCache.db", 10);
        MakeFile(explorer_dir, "iconcache_16.db", 20);
        MakeFile(explorer_dir, "thumbcache_96.db", 30);

        // With thumbnails included, all three files go: 10 + 20 + 30 = 60 bytes.
        ClearCacheResult result = IconCacheRepair.ClearIconCache(includeThumbnails: true);

        Assert.Equal(3, result.TotalCount);
        Assert.Equal(3, result.RemovedCount);
        Assert.Equal(60, result.BytesRemoved);
        Assert.Empty(result.FailedFiles);
        Assert.Empty(IconHealthService.GetIconCacheFiles(includeThumbnails: true));
    }

    [Fact]
    public void CacheListingTakesThumbnailsOnlyOnRequest()
    {
        MakeFile(explorer_dir, "iconcache_16.db", 1);
        MakeFile(explorer_dir, "thumbcache_96.db", 1);
        MakeFile(explorer_dir, "other.db", 1);

        // other.db matches neither name pattern, and thumbcache files appear only when asked for.
        Assert.Equal(["iconcache_16.db"], IconHealthService.GetIconCacheFiles().Select(file => file.Name));
        Assert.Equal(["iconcache_16.db", "thumbcache_96.db"],
            IconHealthService.GetIconCacheFiles(includeThumbnails: true).Select(file => file.Name).OrderBy(name => name));
    }

    [Fact]
    public void ClearIconCacheListsAFileLockedThroughTheRetryOnce()
    {
        MakeFile(explorer_dir, "iconcache_16.db", 20);
        string locked = MakeFile(explorer_dir, "iconcache_32.db", 30);

        // An immutable file stands for a file that a shell host keeps locked: not even root can
        // delete it, before or after the retry.
        SetImmutable(locked, true);
        ClearCacheResult result;
        try
        {
            result = IconCacheRepair.ClearIconCache();
        }
        finally
        {
            // The flag is cleared in finally so that Dispose can delete the folder even when the
            // clear throws.
            SetImmutable(locked, false);
        }

        // Both files are counted, but only the 20-byte one is removed, and the locked path shows
        // up once in FailedFiles.
        Assert.Equal(2, result.TotalCount);
        Assert.Equal(1, result.RemovedCount);
        Assert.Equal(20, result.BytesRemoved);
        Assert.Equal([locked], result.FailedFiles);
    }
}
