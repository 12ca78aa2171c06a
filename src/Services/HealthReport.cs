/*
 * The read-only findings that IconHealthService.Scan fills section by section, and the small
 * records it lists. The list members start empty because the scan only adds to them.
 */
namespace IconDoctor.Services;

/// <summary>Everything one icon health scan found.</summary>
public sealed class HealthReport
{
    public string MachineName { get; init; } = string.Empty;

    public string UserName { get; init; } = string.Empty;

    public string OsBuild { get; set; } = string.Empty;

    public string OsCaption { get; set; } = string.Empty;

    public string OsVersion { get; set; } = string.Empty;

    public string ExeClassValue { get; set; } = string.Empty;

    public bool ExeClassOk { get; set; }

    public string DefaultIconValue { get; set; } = string.Empty;

    public bool DefaultIconOk { get; set; }

    public List<KeyValuePair<string, string>> ShellIconOverrides { get; } = [];

    public int CacheFileCount { get; set; }

    public long CacheTotalBytes { get; set; }

    public List<CacheFileSummary> LargestCacheFiles { get; } = [];

    public bool ExplorerRunning { get; set; }

    public bool StartMenuHostRunning { get; set; }

    public bool SearchHostRunning { get; set; }

    public List<string> RunningShellProcesses { get; } = [];

    public int ShortcutCount { get; set; }

    public List<ShortcutIssue> ShortcutIssues { get; } = [];

    public InstalledAppsReport InstalledApps { get; set; } = new();
}

/// <summary>One icon cache file by name and size.</summary>
public sealed class CacheFileSummary
{
    public string Name { get; init; } = string.Empty;

    public long Bytes { get; init; }
}

/// <summary>One .lnk shortcut whose icon or target needs a look.</summary>
public sealed class ShortcutIssue
{
    public string Path { get; init; } = string.Empty;

    public string Problem { get; init; } = string.Empty;
}
