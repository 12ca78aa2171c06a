/*
 * Carries out the changes the scan only reports: stopping or restarting explorer, deleting icon
 * cache files, and asking Windows to reload shell icons. ClearIconCache takes its file list from
 * IconHealthService.GetIconCacheFiles and deletes what it can. If files are locked, it kills the
 * shell hosts through the shared KillProcesses helper and retries once. It never starts explorer
 * again; RestartExplorer is a separate call. All waits are fixed sleeps and polls on the calling
 * thread.
 */
using System.Diagnostics;
using System.IO;

namespace IconDoctor.Services;

/// <summary>
/// REPAIR / mutation side, separate from the read-only scan. Restarting
/// explorer does NOT clear the icon cache — cache deletion is what actually
/// fixes stuck icons.
/// </summary>
public static class IconCacheRepair
{
    public static bool StopExplorer()
    {
        Process[] explorer_processes = Process.GetProcessesByName("explorer");
        if (explorer_processes.Length == 0)
        {
            // false means no explorer was found to stop. true only means the kills were issued,
            // not that every process exited.
            return false;
        }

        KillProcesses(explorer_processes);

        return true;
    }

    /// <summary>
    /// Kills every explorer.exe process, waits for Windows to respawn it, and
    /// only if that does not happen starts Windows\explorer.exe itself.
    /// Returns true only if explorer is running again at the end.
    /// </summary>
    public static bool RestartExplorer()
    {
        Process[] explorer_processes = Process.GetProcessesByName("explorer");
        if (explorer_processes.Length > 0)
        {
            // Having nothing to kill is fine; the method still goes on to make sure explorer is
            // running.
            KillProcesses(explorer_processes);
        }

        // Windows' own session host often respawns explorer almost immediately —
        // starting a second process in that window can leave two copies running
        // and a taskbar that stops responding to clicks.
        for (int attempt = 0; attempt < 15; attempt++)
        {
            // Polls up to 15 times, 150 ms apart (about 2.25 seconds), for an automatic respawn
            // before starting explorer here.
            if (ExplorerExists())
            {
                return true;
            }

            Thread.Sleep(150);
        }

        string explorer_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
        if (!File.Exists(explorer_path))
        {
            return false;
        }

        try
        {
            ProcessStartInfo start_info = new ProcessStartInfo(explorer_path)
            {
                UseShellExecute = true
            };

            // A failed start returns false with no further polling. The using only frees the handle.
            using (Process.Start(start_info))
            {
            }
        }
        catch
        {
            return false;
        }

        // Polls up to 25 more times (about 3.75 seconds). The check after the loop catches a
        // process that appeared during the last sleep.
        for (int attempt = 0; attempt < 25; attempt++)
        {
            if (ExplorerExists())
            {
                return true;
            }

            Thread.Sleep(150);
        }

        return ExplorerExists();
    }

    /// <summary>
    /// Clears the classic per-user icon cache:
    ///   LocalAppData\IconCache.db  +  LocalAppData\Microsoft\Windows\Explorer\iconcache_*.db
    /// optionally thumbcache_*.db as well.
    /// Files that are still locked after the first pass are retried once after
    /// the shell hosts holding them have been stopped.
    /// </summary>
    public static ClearCacheResult ClearIconCache(bool includeThumbnails = false)
    {
        List<FileInfo> cache_files = IconHealthService.GetIconCacheFiles(includeThumbnails);
        // TotalCount is the number of files found before any deletion. A locked file that
        // disappears on its own before the retry is counted neither as removed nor as failed.
        var result = new ClearCacheResult { TotalCount = cache_files.Count };

        foreach (FileInfo cache_file in cache_files)
        {
            DeleteCacheFile(cache_file.FullName, result);
        }

        // If any files are still locked, stop every shell host that can hold a
        // handle (Start, Search, Windows 11 taskbar shell) and retry once
        // before giving up. Best-effort.
        if (result.FailedFiles.Count > 0)
        {
            // Shell hosts are killed first and explorer last. None of them is restarted by this
            // method.
            foreach (string shell_host_name in new[]
                     {
                         "StartMenuExperienceHost",
                         "SearchHost",
                         "ShellExperienceHost",
                         "explorer"
                     })
            {
                Process[] shell_hosts = Process.GetProcessesByName(shell_host_name);
                if (shell_hosts.Length > 0)
                {
                    KillProcesses(shell_hosts);
                }
            }

            // A fixed pause so the killed hosts can release their file handles before the retry.
            Thread.Sleep(600);

            // A snapshot is needed because DeleteCacheFile adds to FailedFiles during the loop.
            // Clearing the list first means it ends up holding only files that failed twice.
            // Example: 5 files with 2 locked gives RemovedCount 3; if one unlocks, RemovedCount
            // ends at 4 and FailedFiles holds 1.
            List<string> still_locked = result.FailedFiles.ToList();
            result.FailedFiles.Clear();
            foreach (string path in still_locked)
            {
                if (File.Exists(path))
                {
                    DeleteCacheFile(path, result);
                }
            }
        }

        return result;
    }

    // --- Internals ---

    private static bool ExplorerExists()
    {
        Process[] processes = Process.GetProcessesByName("explorer");
        bool exists = processes.Length > 0;
        foreach (Process process in processes)
        {
            process.Dispose();
        }

        return exists;
    }

    /// <summary>Kills every listed process and waits briefly for each to actually exit.</summary>
    private static void KillProcesses(Process[] processes)
    {
        // Every kill is issued before any wait, so the processes shut down in parallel, with at
        // most 1.5 seconds of waiting per process still running. Each Process is disposed here, so
        // callers must not use the array afterwards.
        foreach (Process process in processes)
        {
            try
            {
                process.Kill();
            }
            catch
            {
                // Process may exit on its own or be inaccessible — ignore.
            }
        }

        foreach (Process process in processes)
        {
            try
            {
                process.WaitForExit(1500);
            }
            catch
            {
                // Ignore — best effort.
            }

            process.Dispose();
        }
    }

    /// <summary>Deletes one cache file, recording the size removed or the failure.</summary>
    private static void DeleteCacheFile(string path, ClearCacheResult result)
    {
        try
        {
            // The size is read before deleting because it cannot be read afterwards. If only the
            // size probe fails, the file is still deleted and adds 0 bytes.
            long size = 0;
            try
            {
                size = new FileInfo(path).Length;
            }
            catch
            {
                // Size probe is best-effort.
            }

            File.Delete(path);
            result.RemovedCount++;
            result.BytesRemoved += size;
        }
        catch
        {
            // Keeps each failed path only once, compared ignoring case, so the retry pass does not
            // list a file twice.
            if (!result.FailedFiles.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                result.FailedFiles.Add(path);
            }
        }
    }

    /// <summary>
    /// Asks the OS to re-read shell icon associations (ie4uinit.exe -show),
    /// which makes icons refresh right away without waiting for a restart.
    /// </summary>
    public static void RefreshShellIcons()
    {
        string ie4uinit_path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "System32",
            "ie4uinit.exe");

        if (!File.Exists(ie4uinit_path))
        {
            return;
        }

        try
        {
            ProcessStartInfo start_info = new ProcessStartInfo(ie4uinit_path, "-show")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // The process is not waited for. The using only frees the handle, so icons may refresh
            // after this method returns.
            using (Process.Start(start_info))
            {
            }
        }
        catch
        {
            // Refresh is best-effort — a missing/locked ie4uinit is fine.
        }
    }
}
