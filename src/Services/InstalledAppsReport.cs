/*
 * Holds installed-program icon findings. Each issue is one registry entry with its current
 * DisplayIcon and, optionally, a proposed replacement. The report counts the scanned entries and
 * splits issues into repairable and manual.
 */
using Microsoft.Win32;

namespace IconDoctor.Services;

/// <summary>
/// One installed-program card that deserves either an automatic safe fix or a
/// human look.
/// </summary>
public sealed class InstalledAppIconIssue
{
    public string Hive { get; init; } = "HKLM";

    /// <summary>Registry path under the hive root.</summary>
    public string RegistryPath { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    /// <summary>Raw DisplayIcon value, typically "path,index" and sometimes quoted.</summary>
    public string CurrentIconSpec { get; init; } = string.Empty;

    public string CurrentIconPath { get; init; } = string.Empty;

    public string State { get; init; } = string.Empty;

    /// <summary>Non-empty means a DisplayIcon value is proposed as a safe fix.</summary>
    public string ProposedIconSpec { get; init; } = string.Empty;

    public string ProposedSource { get; init; } = string.Empty;

    /// <summary>
    /// An issue is repairable exactly when a proposed spec is set, whatever State says.
    /// </summary>
    public bool IsRepairable => !string.IsNullOrEmpty(ProposedIconSpec);
}

/// <summary>Summary of one read-only card/resource scan.</summary>
public sealed class InstalledAppsReport
{
    public int ScannedEntries { get; set; }

    public int CheckedApps { get; set; }

    public List<InstalledAppIconIssue> Issues { get; } = [];

    public int RepairableCount => Issues.Count(issue => issue.IsRepairable);

    /// <summary>
    /// Every issue that is not repairable counts as manual, so the two counts always sum to
    /// Issues.Count.
    /// </summary>
    public int ManualCount => Issues.Count - RepairableCount;

}
