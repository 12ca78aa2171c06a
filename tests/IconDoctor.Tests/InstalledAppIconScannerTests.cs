/*
 * Creates Uninstall entries under HKCU whose key names start with a per-instance id, each pointing
 * at files in a temp folder of the same name, and runs the installed-program scan and the
 * DisplayIcon check on them. The folder holds two icon files written from IcoHeader, a bad.ico
 * that differs from it in its third byte, and a two-byte app.exe. Dispose removes both the folder
 * and every key carrying the id.
 */
using System.IO;
using IconDoctor.Services;
using Microsoft.Win32;
using Xunit;

// IconHealthService.Scan in IconCacheTests reads the Uninstall keys that these tests write, and
// Mono's registry keys are not safe to share between threads, so the test classes run in turn.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IconDoctor.Tests;

/// <summary>
/// The installed-program scan on Uninstall entries written under HKCU (Mono's file-backed
/// registry), and the DisplayIcon rules it rests on.
/// </summary>
public sealed class InstalledAppIconScannerTests : IDisposable
{
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    private static readonly byte[] IcoHeader = [0, 0, 1, 0, 1, 0];

    private readonly string test_id = "IconDoctorTest-" + Guid.NewGuid().ToString("N");
    private readonly string folder;

    public InstalledAppIconScannerTests()
    {
        folder = Path.Combine(Path.GetTempPath(), test_id);
        Directory.CreateDirectory(Path.Combine(folder, "a,b"));
        File.WriteAllBytes(Path.Combine(folder, "FooEditor.ico"), IcoHeader);
        File.WriteAllBytes(Path.Combine(folder, "a,b", "good.ico"), IcoHeader);
        File.WriteAllBytes(Path.Combine(folder, "bad.ico"), [0, 0, 2, 0, 1, 0]);
        File.WriteAllBytes(Path.Combine(folder, "app.exe"), [0x4D, 0x5A]);
    }

    public void Dispose()
    {
        Directory.Delete(folder, true);
        using RegistryKey uninstall = Registry.CurrentUser.CreateSubKey(UninstallPath);
        // The prefix is compared ignoring case because Mono stores key names in lower case.
        foreach (string name in uninstall.GetSubKeyNames().Where(name => name.StartsWith(test_id, StringComparison.OrdinalIgnoreCase)))
        {
            uninstall.DeleteSubKeyTree(name);
        }
    }

    private void WriteEntry(string key_name, string display_name, string display_icon, int system_component = 0)
    {
        using RegistryKey entry = Registry.CurrentUser.CreateSubKey(UninstallPath + @"\" + test_id + key_name);
        entry.SetValue("DisplayName", display_name);
        entry.SetValue("DisplayIcon", display_icon);
        entry.SetValue("InstallLocation", folder);
        // SystemComponent is written as a DWord every time, so the default 0 marks an ordinary
        // entry and 1 marks a system one.
        entry.SetValue("SystemComponent", system_component, RegistryValueKind.DWord);
    }

    [Fact]
    public void ScanProposesTheBestIconForABrokenDisplayIcon()
    {
        string missing_icon = Path.Combine(folder, "missing.ico");
        WriteEntry("-broken", "Foo Editor 2.1", missing_icon);
        WriteEntry("-system", "Foo Editor Helper", missing_icon, system_component: 1);
        WriteEntry("-healthy", "Foo Editor Viewer", Path.Combine(folder, "FooEditor.ico"));

        InstalledAppsReport report = InstalledAppIconScanner.Scan();

        // The predicate keeps only issues from this test's keys. Among those, just the broken
        // entry counts: the system entry with the same missing icon and the healthy entry give no
        // issue.
        InstalledAppIconIssue issue = Assert.Single(report.Issues, found => found.RegistryPath.IndexOf(test_id, StringComparison.OrdinalIgnoreCase) >= 0);
        Assert.Equal("HKCU", issue.Hive);
        // Mono's registry keeps key names in lower case; Windows compares them ignoring case.
        Assert.Equal(UninstallPath + @"\" + test_id + "-broken", issue.RegistryPath, ignoreCase: true);
        Assert.Equal("Foo Editor 2.1", issue.DisplayName);
        Assert.Equal(missing_icon, issue.CurrentIconPath);
        Assert.Equal("Icon file not found", issue.State);
        // The proposal is the quoted path of FooEditor.ico in the InstallLocation folder.
        Assert.Equal("\"" + Path.Combine(folder, "FooEditor.ico") + "\"", issue.ProposedIconSpec);
        Assert.True(issue.IsRepairable);
        // These are lower bounds, because the HKCU Uninstall key can also hold entries that this
        // test did not write.
        Assert.True(report.CheckedApps >= 2);
        Assert.True(report.ScannedEntries > report.CheckedApps);
    }

    /// <summary>
    /// Paths use "/" so they resolve on Linux. A comma inside quotes belongs to the path, while an
    /// index after the closing quote may follow a space.
    /// </summary>
    [Theory]
    [InlineData("", false, "", "No DisplayIcon value")]
    [InlineData("\"\"", false, "", "Unrecognized DisplayIcon value")]
    [InlineData("{folder}/missing.ico,0", false, "{folder}/missing.ico", "Icon file not found")]
    [InlineData("{folder}/bad.ico", false, "{folder}/bad.ico", "Icon file is not a valid .ico")]
    [InlineData("\"{folder}/a,b/good.ico\", 3", true, "{folder}/a,b/good.ico", "")]
    [InlineData("{folder}/app.exe,-101", true, "{folder}/app.exe", "")]
    [InlineData("{folder}/app.exe", false, "{folder}/app.exe", "No icon resource in file")]
    public void DisplayIconValidationStopsAtTheFirstProblem(string spec, bool valid, string expected_path, string expected_problem)
    {
        // icon_path keeps the parsed path even when validation fails, and problem is empty when it
        // succeeds.
        bool result = InstalledAppIconScanner.TryValidateDisplayIcon(
            spec.Replace("{folder}", folder), out string icon_path, out string problem);

        Assert.Equal(valid, result);
        Assert.Equal(expected_path.Replace("{folder}", folder), icon_path);
        Assert.Equal(expected_problem, problem);
    }
}
