/*
 * The main window. It scans when first shown and from the Scan button through
 * IconHealthService.ScanAsync and shows the whole report as text. The repair buttons run
 * IconCacheRepair off the UI thread and write what happened to the log under the report.
 */
using System.Drawing;
using System.Windows.Forms;
using IconDoctor.Native;
using IconDoctor.Services;

namespace IconDoctor;

/// <summary>
/// Lays out the window so the button bar sits on top, the log box at the bottom and the report
/// fills the space between them. Every button is made by AddButton, which disables it until its
/// task finishes, so a button cannot start its own action again while that action is still running.
/// Each await in the handlers resumes on the UI thread, so the report and log are only written
/// there. Clearing the cache ends with a fresh scan, so the cache figures in the report show what
/// is left.
/// </summary>
public sealed class MainForm : Form
{
    // DWMWA_USE_IMMERSIVE_DARK_MODE
    private const int DarkModeAttribute = 20;

    /// <summary>
    /// Without word wrap and with both scroll bars, each report line stays on one row, so the
    /// two-space indented entries line up under their heading in the monospace font.
    /// </summary>
    private readonly TextBox report_box = new()
    {
        Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill,
        Font = new Font(FontFamily.GenericMonospace, 9)
    };

    private readonly TextBox log_box = new()
    {
        Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Bottom, Height = 120
    };

    private readonly FlowLayoutPanel button_bar = new() { Dock = DockStyle.Top, AutoSize = true };

    /// <summary>
    /// The box is read only when a cache clear starts, so changing it during a clear affects only
    /// the next one.
    /// </summary>
    private readonly CheckBox include_thumbnails = new() { Text = "Include thumbnails", AutoSize = true };

    public MainForm()
    {
        Text = "IconDoctor";
        ClientSize = new Size(900, 640);

        AddButton("Scan", ScanAsync);
        AddButton("Clear icon cache", ClearIconCacheAsync);
        // A FlowLayoutPanel places controls in the order they are added, so the check box lands
        // right after the button it affects.
        button_bar.Controls.Add(include_thumbnails);
        AddButton("Stop Explorer", () => RunRepairAsync("Stop Explorer", IconCacheRepair.StopExplorer));
        AddButton("Restart Explorer", () => RunRepairAsync("Restart Explorer", IconCacheRepair.RestartExplorer));
        // This action runs on the UI thread and returns a task that has already completed, so
        // AddButton enables the button again at once.
        AddButton("Refresh icons", () =>
        {
            IconCacheRepair.RefreshShellIcons();
            Log("Refresh icons: asked the shell to reload its icons.");
            return Task.CompletedTask;
        });

        // Docking runs from the last control added to the first, so the filling report goes first.
        Controls.Add(report_box);
        Controls.Add(log_box);
        Controls.Add(button_bar);

        // The async lambda is an async void handler that starts the first scan once the window is
        // displayed.
        Shown += async (_, _) => await ScanAsync();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);

        // The value goes to the window manager by reference as a 4-byte int, and 1 turns the
        // attribute on.
        int enabled = 1;
        try
        {
            // The call sits in OnHandleCreated because Handle must exist first, and it runs again
            // whenever the handle is recreated.
            NativeMethods.DwmSetWindowAttribute(Handle, DarkModeAttribute, ref enabled, sizeof(int));
        }
        catch (DllNotFoundException)
        {
            // No desktop window manager here (Linux): the title bar keeps its usual look.
        }
    }

    private void AddButton(string text, Func<Task> action)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += async (_, _) =>
        {
            // The button is disabled before the await so clicks are ignored until the action's
            // task completes.
            button.Enabled = false;
            await action();
            button.Enabled = true;
        };
        button_bar.Controls.Add(button);
    }

    private async Task ScanAsync()
    {
        // The placeholder stays until the scan returns, and then setting Lines replaces the whole
        // text.
        report_box.Text = "Scanning...";
        HealthReport report = await IconHealthService.ScanAsync();
        report_box.Lines = FormatReport(report).ToArray();
    }

    private async Task ClearIconCacheAsync()
    {
        // Checked is read here on the UI thread, so the worker lambda uses only this copy and
        // touches no control.
        bool include_thumbnail_files = include_thumbnails.Checked;
        ClearCacheResult result = await Task.Run(() => IconCacheRepair.ClearIconCache(include_thumbnail_files));

        Log($"Clear icon cache: {result.RemovedCount} of {result.TotalCount} files removed, {result.BytesRemoved} bytes freed.");
        foreach (string failed_file in result.FailedFiles)
        {
            Log("  Could not remove " + failed_file);
        }

        await ScanAsync();
    }

    private async Task RunRepairAsync(string name, Func<bool> repair)
    {
        // Task.Run runs the repair on the thread pool, and its bool decides between the two log
        // wordings.
        bool succeeded = await Task.Run(repair);
        Log(name + (succeeded ? ": succeeded." : ": did not succeed."));
    }

    private void Log(string line) => log_box.AppendText(line + Environment.NewLine);

    /// <summary>
    /// Each list gets a count or heading line followed by its entries, indented by two spaces. For
    /// example, two overrides give "Shell Icons overrides: 2" and then two "  key = value" lines.
    /// </summary>
    private static List<string> FormatReport(HealthReport report)
    {
        var lines = new List<string>
        {
            $"Machine: {report.MachineName}    User: {report.UserName}",
            $"OS: {report.OsCaption}    Version: {report.OsVersion}    Build: {report.OsBuild}",
            $".exe class: {report.ExeClassValue} ({OkText(report.ExeClassOk)})",
            $".exe DefaultIcon: {report.DefaultIconValue} ({OkText(report.DefaultIconOk)})",
            $"Shell Icons overrides: {report.ShellIconOverrides.Count}"
        };
        lines.AddRange(report.ShellIconOverrides.Select(entry => $"  {entry.Key} = {entry.Value}"));

        lines.Add($"Icon cache: {report.CacheFileCount} files, {report.CacheTotalBytes} bytes");
        lines.AddRange(report.LargestCacheFiles.Select(file => $"  {file.Name}: {file.Bytes} bytes"));

        // An empty process list leaves nothing after the colon, because Join of no items is an
        // empty string.
        lines.Add("Running shell processes: " + string.Join(", ", report.RunningShellProcesses));

        lines.Add($"Shortcuts: {report.ShortcutCount}    Issues: {report.ShortcutIssues.Count}");
        lines.AddRange(report.ShortcutIssues.Select(issue => $"  {issue.Path}: {issue.Problem}"));

        InstalledAppsReport apps = report.InstalledApps;
        lines.Add($"Installed programs: {apps.ScannedEntries} entries scanned, {apps.CheckedApps} apps checked, " +
                  $"{apps.RepairableCount} repairable, {apps.ManualCount} manual");
        lines.AddRange(apps.Issues.Select(issue =>
            $"  [{issue.Hive}] {issue.DisplayName}: \"{issue.CurrentIconSpec}\" {issue.State}" +
            $" -> proposed {issue.ProposedIconSpec} from {issue.ProposedSource}"));

        return lines;
    }

    private static string OkText(bool ok) => ok ? "OK" : "not OK";
}
