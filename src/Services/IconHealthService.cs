/*
 * Builds a read-only HealthReport about icon health. Scan fills one report object section by
 * section: OS version, .exe icon registration, icon cache files, shell processes, shortcuts, then
 * installed-program icons. ScanAsync runs the same work on a thread-pool thread. Each section
 * writes only its own report fields and turns its own failures into defaults or issue entries, so
 * one broken probe leaves the others intact. GetIconCacheFiles is also called by the repair side
 * before deleting, so scan and cleanup work from the same file list. Shortcuts are read through a
 * late-bound WScript.Shell COM object that is released when the walk ends.
 */
using System.Diagnostics;
using System.IO;

namespace IconDoctor.Services;

/// <summary>
/// Read-only scan of icon-related health. Nothing in here writes to registry,
/// deletes cache files, or touches shortcuts — repairs live in IconCacheRepair.
/// Shortcut scanning goes through WScript.Shell so link .ico/dll/exe paths can be checked.
/// </summary>
public static class IconHealthService
{
    /// <summary>Async entry point so the window can scan without freezing the UI thread.</summary>
    public static Task<HealthReport> ScanAsync() => Task.Run(Scan);

    /// <summary>
    /// Runs synchronously on the calling thread. No section reads another section's output, so the
    /// order only decides which fields are filled first.
    /// </summary>
    public static HealthReport Scan()
    {
        // Machine and user names are set first, so a report still identifies its source even if
        // every later probe comes back empty.
        var report = new HealthReport
        {
            MachineName = Environment.MachineName,
            UserName = Environment.UserName
        };

        ReadWindowsVersion(report);
        ReadIconAssociation(report);
        ReadIconCache(report);
        ReadProcesses(report);
        ScanShortcuts(report);
        report.InstalledApps = InstalledAppIconScanner.Scan();

        return report;
    }

    /// <summary>
    /// All per-user icon cache files found under LocalAppData: the legacy
    /// IconCache.db at the root plus iconcache_*.db (and thumbcache_*.db when
    /// requested) under Microsoft\Windows\Explorer. Probes are best-effort.
    /// </summary>
    public static List<FileInfo> GetIconCacheFiles(bool includeThumbnails = false)
    {
        List<FileInfo> result = new List<FileInfo>();

        // LocalApplicationData is per user, so only the current user's cache files are listed. A
        // missing legacy IconCache.db is simply left out.
        string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string legacyDb = Path.Combine(localApp, "IconCache.db");
        if (File.Exists(legacyDb))
        {
            result.Add(new FileInfo(legacyDb));
        }

        string explorerDir = Path.Combine(localApp, "Microsoft", "Windows", "Explorer");
        if (Directory.Exists(explorerDir))
        {
            try
            {
                // EnumerateFiles yields lazily, so a failure partway through keeps the files
                // already added and drops the rest. The thumbnail pass below behaves the same way.
                foreach (string path in Directory.EnumerateFiles(explorerDir, "iconcache_*.db"))
                {
                    result.Add(new FileInfo(path));
                }
            }
            catch
            {
                // Unreadable directory — skip.
            }

            // Thumbnail caches are added only on request. The scan passes false, so its counts and
            // sizes cover icon caches only, while the repair side may ask for both.
            if (includeThumbnails)
            {
                try
                {
                    foreach (string path in Directory.EnumerateFiles(explorerDir, "thumbcache_*.db"))
                    {
                        result.Add(new FileInfo(path));
                    }
                }
                catch
                {
                    // Unreadable directory — skip.
                }
            }
        }

        return result;
    }

    // --- Scan sections (read-only, every probe wrapped in its own try/catch) ---

    private static void ReadWindowsVersion(HealthReport report)
    {
        // The build number from the runtime is stored first, so OsBuild holds at least the bare
        // number, for example "22631", if the registry read fails.
        int build = Environment.OSVersion.Version.Build;
        report.OsBuild = build.ToString();

        try
        {
            using var build_key = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (build_key is not null)
            {
                string? product = build_key.GetValue("ProductName") as string;
                if (!string.IsNullOrWhiteSpace(product))
                {
                    // A ProductName that still reads "Windows 10" on a build of 22000 or above is
                    // shown as Windows 11. Replace is ordinal and case-sensitive, so any other
                    // text passes through unchanged.
                    if (build >= 22000)
                    {
                        product = product.Replace("Windows 10", "Windows 11");
                    }

                    report.OsCaption = product;
                }

                string? display_version = build_key.GetValue("DisplayVersion") as string;
                if (!string.IsNullOrWhiteSpace(display_version))
                {
                    report.OsVersion = display_version;
                }

                // UBR (Update Build Revision) — 26200.6713 style when present.
                object? ubr = build_key.GetValue("UBR");
                // UBR is appended to the runtime build, so build 22631 with UBR 4317 becomes
                // "22631.4317". Without UBR the bare build stays.
                if (ubr is not null)
                {
                    report.OsBuild = $"{build}.{ubr}";
                }
            }
        }
        catch
        {
            // Registry probe is best-effort.
        }
    }

    private static void ReadIconAssociation(HealthReport report)
    {
        try
        {
            using var exe_key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(".exe");
            // GetValue(null) reads the key's default value. A missing key or value leaves an empty
            // string, which then fails the check below.
            report.ExeClassValue = exe_key?.GetValue(null)?.ToString() ?? string.Empty;
        }
        catch
        {
            // Leave ExeClassValue empty on failure.
        }

        // Healthy when .exe maps to the exefile class. The comparison ignores case, so "ExeFile"
        // also passes, while an empty value from a failed read does not.
        report.ExeClassOk = string.Equals(report.ExeClassValue, "exefile", StringComparison.OrdinalIgnoreCase);

        try
        {
            using var icon_key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"exefile\DefaultIcon");
            report.DefaultIconValue = icon_key?.GetValue(null)?.ToString() ?? string.Empty;
        }
        catch
        {
            // Leave DefaultIconValue empty on failure.
        }

        // Healthy only when DefaultIcon is exactly "%1", the setting under which each executable
        // shows its own icon. == is ordinal and case-sensitive, so "%1 " with a trailing space
        // fails.
        report.DefaultIconOk = report.DefaultIconValue == "%1";

        try
        {
            using var shell_icons = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Icons");
            if (shell_icons is not null)
            {
                // Every value under Shell Icons is listed as a name/value pair, with no judgement
                // of whether it is valid. Null values are recorded as empty strings.
                foreach (string name in shell_icons.GetValueNames())
                {
                    report.ShellIconOverrides.Add(new KeyValuePair<string, string>(
                        name,
                        shell_icons.GetValue(name)?.ToString() ?? string.Empty));
                }
            }
        }
        catch
        {
            // Optional key; absence or read failure is non-fatal.
        }
    }

    private static void ReadIconCache(HealthReport report)
    {
        List<FileInfo> cache_files = GetIconCacheFiles(includeThumbnails: false);

        report.CacheFileCount = cache_files.Count;
        // A file deleted or made unreadable after listing makes Length throw. It then counts as 0
        // bytes instead of failing the whole section.
        report.CacheTotalBytes = cache_files.Sum(file =>
        {
            try { return file.Length; }
            catch { return 0L; }
        });

        var summaries = new List<CacheFileSummary>();
        foreach (FileInfo file in cache_files)
        {
            long bytes = 0;
            try { bytes = file.Length; }
            catch { /* best-effort */ }
            summaries.Add(new CacheFileSummary { Name = file.Name, Bytes = bytes });
        }

        // Keeps the three largest files. With fewer than three files all of them are kept, and
        // files of equal size keep their listing order because OrderByDescending is stable.
        report.LargestCacheFiles.AddRange(
            summaries.OrderByDescending(item => item.Bytes).Take(3));
    }

    private static void ReadProcesses(HealthReport report)
    {
        // Each of the three probes sets a flag and adds a short label when at least one instance
        // runs, then disposes every returned Process, since only the count is used. Names are
        // matched without the .exe extension.
        Process[] explorer_processes = Process.GetProcessesByName("explorer");
        report.ExplorerRunning = explorer_processes.Length > 0;
        if (report.ExplorerRunning)
        {
            report.RunningShellProcesses.Add("Explorer");
        }

        foreach (Process process in explorer_processes)
        {
            process.Dispose();
        }

        Process[] start_host = Process.GetProcessesByName("StartMenuExperienceHost");
        report.StartMenuHostRunning = start_host.Length > 0;
        if (report.StartMenuHostRunning)
        {
            report.RunningShellProcesses.Add("Start");
        }

        foreach (Process process in start_host)
        {
            process.Dispose();
        }

        Process[] search_host = Process.GetProcessesByName("SearchHost");
        report.SearchHostRunning = search_host.Length > 0;
        if (report.SearchHostRunning)
        {
            report.RunningShellProcesses.Add("Search");
        }

        foreach (Process process in search_host)
        {
            process.Dispose();
        }
    }

    /// <summary>
    /// Walks Start Menu, desktop and taskbar-pinned .lnk files through WScript.Shell,
    /// flags shortcuts whose target or custom icon source no longer exists,
    /// and counts every shortcut seen. If WScript.Shell cannot be started,
    /// the scan fails soft with one note rather than throwing.
    /// </summary>
    private static void ScanShortcuts(HealthReport report)
    {
        string appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        // Per-user and all-users Start Menu folders, pinned Start and taskbar items, and both
        // desktops. GetFolderPath returns an empty string for an unavailable folder, which the
        // loop below skips.
        string[] roots =
        [
            Path.Combine(appdata, @"Microsoft\Windows\Start Menu\Programs"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs"),
            Path.Combine(appdata, @"Microsoft\Internet Explorer\Quick Launch\User Pinned\StartMenu"),
            Path.Combine(appdata, @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar"),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
        ];

        // Compared ignoring case, so a .lnk reached from two roots is counted and checked only
        // once.
        var seen_paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // GetTypeFromProgID returns null when the ProgID is not registered and throws where the
        // runtime has no COM, and creating the instance can also throw. All cases leave shell null.
        Type? shell_type = null;
        object? shell = null;

        try
        {
            shell_type = Type.GetTypeFromProgID("WScript.Shell");
            if (shell_type is not null)
            {
                shell = Activator.CreateInstance(shell_type);
            }
        }
        catch
        {
            shell = null;
        }

        // Without the COM reader no shortcut can be inspected. A single issue named after the
        // ProgID is recorded and ShortcutCount stays 0.
        if (shell is null)
        {
            report.ShortcutIssues.Add(new ShortcutIssue
            {
                Path = "WScript.Shell",
                Problem = "The Windows shortcut reader could not be started."
            });
            return;
        }

        try
        {
            foreach (string root in roots)
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                {
                    continue;
                }

                string[] links;
                try
                {
                    // AllDirectories descends into subfolders. If any subfolder cannot be listed
                    // the call throws, and the whole root is skipped, not just that folder.
                    links = Directory.GetFiles(root, "*.lnk", SearchOption.AllDirectories);
                }
                catch
                {
                    continue;
                }

                foreach (string link in links)
                {
                    if (!seen_paths.Add(link))
                    {
                        continue;
                    }

                    // Counted before the link is read, so shortcuts that later fail to open still
                    // add to the total.
                    report.ShortcutCount++;

                    object? shortcut = null;
                    try
                    {
                        // shell_type cannot be null here because shell was created from it.
                        // CreateShortcut on an existing path loads that .lnk, and nothing is
                        // written back because Save is never called.
                        shortcut = shell_type!.InvokeMember(
                            "CreateShortcut",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,
                            shell,
                            [link]);

                        if (shortcut is null)
                        {
                            report.ShortcutIssues.Add(new ShortcutIssue
                            {
                                Path = link,
                                Problem = "The shortcut reader returned nothing."
                            });
                            // continue still runs the finally below, which has nothing to release
                            // in this case.
                            continue;
                        }

                        string target_raw = GetComProperty(shortcut, "TargetPath");
                        string icon_raw = GetComProperty(shortcut, "IconLocation");

                        // An empty TargetPath skips the target check entirely. Variables such as
                        // %ProgramFiles% are expanded before any existence test.
                        string target = string.IsNullOrEmpty(target_raw)
                            ? string.Empty
                            : Environment.ExpandEnvironmentVariables(target_raw);
                        string icon_path = ParseIconLocation(icon_raw);

                        bool target_missing = false;
                        bool icon_source_missing = false;

                        // A target counts as missing only if it is neither a file nor a folder, so
                        // shortcuts to folders pass. Skipped targets never count as missing.
                        if (!string.IsNullOrEmpty(target) && !IsSkippedTarget(target))
                        {
                            target_missing = !File.Exists(target) && !Directory.Exists(target);
                        }

                        // The icon source is checked independently of the target, so one link can
                        // report both problems joined with "; ", e.g. "target not found:
                        // C:\A\a.exe; icon source not found: C:\A\a.ico".
                        if (!string.IsNullOrEmpty(icon_path))
                        {
                            icon_path = Environment.ExpandEnvironmentVariables(icon_path);
                            icon_source_missing = !File.Exists(icon_path) && !Directory.Exists(icon_path);
                        }

                        if (target_missing || icon_source_missing)
                        {
                            List<string> parts = [];
                            if (target_missing)
                            {
                                parts.Add("target not found: " + target);
                            }

                            if (icon_source_missing)
                            {
                                parts.Add("icon source not found: " + icon_path);
                            }

                            report.ShortcutIssues.Add(new ShortcutIssue
                            {
                                Path = link,
                                Problem = string.Join("; ", parts)
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any COM or reflection failure while reading this link becomes an issue
                        // carrying the exception message, and the walk continues with the next
                        // link.
                        report.ShortcutIssues.Add(new ShortcutIssue
                        {
                            Path = link,
                            Problem = "Could not read shortcut: " + ex.Message
                        });
                    }
                    finally
                    {
                        if (shortcut is not null)
                        {
                            try
                            {
                                // Releases each shortcut wrapper as soon as its link is done
                                // instead of leaving it to finalization.
                                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
                            }
                            catch
                            {
                                // Best-effort COM release.
                            }
                        }
                    }
                }
            }
        }
        finally
        {
            try
            {
                // Runs even if the walk throws outside the per-link handlers, so the shell object
                // is always released once it was created.
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            }
            catch
            {
                // Best-effort COM release.
            }
        }
    }

    /// <summary>
    /// Reads a property through a late-bound IDispatch call. Any failure or null result returns an
    /// empty string, so an unreadable property is treated like an unset one.
    /// </summary>
    private static string GetComProperty(object comObject, string property)
    {
        try
        {
            return comObject.GetType().InvokeMember(
                property,
                System.Reflection.BindingFlags.GetProperty,
                null,
                comObject,
                null)?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// IconLocation is usually "path,index". Returns just the path portion,
    /// flags-only locations (an index with no path) become empty, and a
    /// malformed-but-present value is returned trimmed so the existence check
    /// can mark it missing.
    /// </summary>
    private static string ParseIconLocation(string location)
    {
        if (string.IsNullOrWhiteSpace(location))
        {
            return string.Empty;
        }

        string trimmed = location.Trim();

        // Quoted path plus optional ",index".
        if (trimmed.StartsWith('"'))
        {
            // IndexOf starting at position 1 returns -1 or a value of at least 1, so close > 0
            // means a closing quote exists. "C:\Apps\a b.exe",2 yields C:\Apps\a b.exe, and an
            // empty pair "",0 yields an empty string.
            int close = trimmed.IndexOf('"', 1);
            if (close > 0)
            {
                return trimmed.Substring(1, close - 1).Trim();
            }
        }

        // Unquoted: split at the LAST comma so a path containing commas keeps working.
        int comma = trimmed.LastIndexOf(',');
        // Values with no closing quote also reach this point: "C:\x.dll,1 becomes C:\x.dll after
        // the comma cut and the final quote trim. The flags-only ",0" cuts to empty, so no icon
        // check follows, and %SystemRoot%\a.ico with no comma is returned whole.
        if (comma >= 0)
        {
            trimmed = trimmed.Substring(0, comma);
        }

        return trimmed.Trim().Trim('"');
    }

    /// <summary>UNC, URI-style shell targets, special strings, and bare flags are not real paths — skip them, report only existence misses.</summary>
    private static bool IsSkippedTarget(string target)
    {
        // Network share.
        if (target.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return true;
        }

        // shell: style targets.
        if (target.StartsWith("shell:", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Only treat a single leading letter as a drive when it is actually X:
        // followed by a separator or end of string — avoids skipping every colon-bearing path.
        if (target.Length >= 2 && char.IsLetter(target[0]) && target[1] == ':')
        {
            // "C:" alone, "C:\Apps" and "C:/Apps" are drive paths and return false here, before
            // the scheme test below, which would accept the one-letter scheme "C".
            if (target.Length == 2 || target[2] == '\\' || target[2] == '/')
            {
                return false;
            }
        }

        // Known URI scheme ahead of the first colon.
        int colon = target.IndexOf(':');
        if (colon > 0)
        {
            string scheme = target.Substring(0, colon);
            if (Uri.CheckSchemeName(scheme))
            {
                return true;
            }
        }

        // Anything else, including relative paths with no colon, gets the existence check.
        return false;
    }
}
