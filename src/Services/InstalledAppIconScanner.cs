/*
 * Walks the per-machine 64-bit, per-machine 32-bit and per-user Uninstall registry roots, reads
 * each entry's values, and skips Windows Installer products, system components, child entries and
 * entries with a ReleaseType. For each remaining entry it checks the recorded DisplayIcon, and
 * only when that check fails does it search for a replacement. The search looks in the install
 * folder and, if it is outside Windows, in the uninstaller's folder, going up to two levels deep
 * for .exe and .ico files. It scores each file against the display name and reports the best one
 * if it scores at least 15. The tables and regexes are static and read-only, and each Scan call
 * builds its own report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace IconDoctor.Services;

/// <summary>
/// Inspects installed-program uninstall records and proposes better DisplayIcon values
/// for entries whose recorded icon is missing or invalid.
/// </summary>
public static class InstalledAppIconScanner
{
    /// <summary>
    /// Pairs a hive with the short label copied into each issue and the key path opened under that
    /// hive.
    /// </summary>
    private sealed record UninstallRoot(RegistryHive Hive, string HiveName, string SubKeyPath);

    // The three classic Uninstall roots: per-machine (64-bit and 32-bit views) and per-user.
    private static readonly UninstallRoot[] Roots =
    [
        new(RegistryHive.LocalMachine, "HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        new(RegistryHive.LocalMachine, "HKLM", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
        new(RegistryHive.CurrentUser, "HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
    ];

    /// <summary>
    /// Splits a DisplayIcon value into a path and an optional signed index, and the quoted branch
    /// is tried first so commas inside quotes stay in the path. For the unquoted form, the lazy
    /// path stops as soon as the rest matches, so `C:\a\b.exe, -3` gives path `C:\a\b.exe` and
    /// index -3, while `C:\a,b\x.exe` keeps the whole text as the path because ",b" is not a
    /// number.
    /// </summary>
    private static readonly Regex IconSpecRegex = new(
        "^\\s*(?:\"(?<path>[^\"]+)\"|(?<path>.+?))(?:,\\s*(?<index>-?\\d+))?\\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Needs whitespace before the digits, so "Foo Editor 2.4.1" and "Foo Version 10" lose their
    /// suffix but "App2" is left alone.
    /// </summary>
    private static readonly Regex VersionSuffixRegex = new(
        @"\s+(?:version\s+)?\d+(?:\.\d+)*\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// These three replacements put spaces at lower-to-upper, letter-to-digit and digit-to-letter
    /// boundaries before splitting, while a run of capitals stays together.
    /// </summary>
    private static readonly Regex LowerUpperRegex = new("([a-z0-9])([A-Z])", RegexOptions.Compiled);
    private static readonly Regex LetterDigitRegex = new("([A-Za-z])([0-9])", RegexOptions.Compiled);
    private static readonly Regex DigitLetterRegex = new("([0-9])([A-Za-z])", RegexOptions.Compiled);
    /// <summary>
    /// Splits on any run of characters that are not ASCII letters or digits, so accented letters
    /// also act as separators here.
    /// </summary>
    private static readonly Regex TokenSplitRegex = new("[^A-Za-z0-9]+", RegexOptions.Compiled);

    // Directory names that never hold a useful application icon.
    private static readonly string[] SkipDirectoryNames =
    [
        "help", "docs", "doc", "documentation", "locales", "locale", "languages", "language",
        "resources", "themes", "skins", "cache", "logs", "temp",
    ];

    // Binary basenames that are installers, helpers or plugins rather than the app's own binary.
    private static readonly string[] HelperNameMarkers =
    [
        "unins", "uninstall", "setup", "install", "update", "updater", "helper", "crash",
        "report", "watchdog", "language", "startapp", "launcher", "readme", "bootstrap",
    ];

    /// <summary>
    /// A match costs 40 points, more than the helper penalty, and a name can take both, e.g.
    /// "dotnet-install" hits "install" and "dotnet" for -70.
    /// </summary>
    private static readonly string[] RedistributableMarkers =
    [
        "vc_redist", "vcredist", "dotnet", "directx", "dxsetup", "prereq",
    ];

    /// <summary>
    /// The trailing separator makes the prefix test match only paths inside the Windows folder, not
    /// a sibling such as C:\WindowsApps.
    /// </summary>
    private static readonly string WindowsRoot = EnsureTrailingSeparator(
        Environment.GetFolderPath(Environment.SpecialFolder.Windows));

    /// <summary>
    /// ScannedEntries counts keys that have a display name, and CheckedApps counts those that were
    /// not skipped. An entry is reported only when its icon fails validation and a candidate is
    /// found, so a broken icon with no usable replacement is dropped silently.
    /// </summary>
    public static InstalledAppsReport Scan()
    {
        var report = new InstalledAppsReport();

        foreach (var root in Roots)
        {
            try
            {
                // The 64-bit view is opened explicitly so the first two roots name different keys
                // even when the process itself runs as 32-bit.
                using var baseKey = RegistryKey.OpenBaseKey(root.Hive, RegistryView.Registry64);
                using var uninstallKey = baseKey.OpenSubKey(root.SubKeyPath);
                if (uninstallKey is null)
                {
                    continue;
                }

                foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                {
                    try
                    {
                        using var entryKey = uninstallKey.OpenSubKey(subKeyName);
                        if (entryKey is null)
                        {
                            continue;
                        }

                        // Keys without a non-blank DisplayName come back null and are not counted
                        // at all.
                        var entry = ReadEntry(root, subKeyName, entryKey);
                        if (entry is null)
                        {
                            continue;
                        }

                        report.ScannedEntries++;

                        if (ShouldSkip(entry))
                        {
                            continue;
                        }

                        report.CheckedApps++;

                        // On failure, currentPath holds whatever path was parsed, which is empty
                        // if the value was blank or did not match, and state holds the problem
                        // text that is copied into the issue.
                        if (TryValidateDisplayIcon(entry.DisplayIcon, out var currentPath, out var state))
                        {
                            continue;
                        }

                        // Returns null when there is no folder to search or no candidate reaches
                        // the threshold, and either way the entry is left out of the report.
                        var proposal = FindBestIcon(entry);
                        if (proposal is null)
                        {
                            continue;
                        }

                        report.Issues.Add(new InstalledAppIconIssue
                        {
                            Hive = entry.Hive,
                            RegistryPath = entry.RegistryPath,
                            DisplayName = entry.DisplayName,
                            CurrentIconSpec = entry.DisplayIcon,
                            CurrentIconPath = currentPath,
                            State = state,
                            ProposedIconSpec = proposal.IconSpec,
                            ProposedSource = proposal.SourcePath,
                        });
                    }
                    catch
                    {
                        // Skip a problematic entry and keep the walk going.
                    }
                }
            }
            catch
            {
                // A missing or inaccessible root is not fatal.
            }
        }

        // List.Sort is not stable, so issues with names that differ only in case can come out in
        // any order.
        report.Issues.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase));
        return report;
    }

    /// <summary>Checks whether a DisplayIcon value points at an existing, valid icon resource.</summary>
    public static bool TryValidateDisplayIcon(string spec, out string iconPath, out string problem)
    {
        // The checks run in order (blank value, parse, file exists, .ico header, embedded icon
        // resources), and the first failure sets problem and stops.
        iconPath = "";
        problem = "";

        if (string.IsNullOrWhiteSpace(spec))
        {
            problem = "No DisplayIcon value";
            return false;
        }

        if (!TryParseIconSpec(spec, out iconPath, out var index))
        {
            problem = "Unrecognized DisplayIcon value";
            return false;
        }

        if (!File.Exists(iconPath))
        {
            problem = "Icon file not found";
            return false;
        }

        // A .ico file is judged only by its header, and any index in the value is ignored.
        if (iconPath.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
        {
            if (!IsValidIcoFile(iconPath))
            {
                problem = "Icon file is not a valid .ico";
                return false;
            }

            return true;
        }

        // A negative index names a resource identifier rather than a position, and it is accepted
        // once the file exists without looking it up.
        if (index is < 0)
        {
            return true;
        }

        // This covers a null index or index 0 as well, since both only need the file to hold at
        // least one icon.
        if (IconNative.CountIcons(iconPath) <= 0)
        {
            problem = "No icon resource in file";
            return false;
        }

        // Only a positive index is checked on its own, so "app.exe,3" fails here if the file holds
        // three icons or fewer.
        if (index is > 0 && !IconNative.HasIconAt(iconPath, index.Value))
        {
            problem = "Icon index not found";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns false only when the pattern fails or the path is blank. An index that is missing, or
    /// too large for int, leaves index null but the parse still succeeds.
    /// </summary>
    private static bool TryParseIconSpec(string spec, out string path, out int? index)
    {
        path = "";
        index = null;

        var match = IconSpecRegex.Match(spec);
        if (!match.Success)
        {
            return false;
        }

        // Variables are expanded here because GetString reads values unexpanded. The final quote
        // trim handles an unclosed quote: `"C:\a.exe` fails the quoted branch, the unquoted branch
        // captures the quote, and the trim removes it.
        path = Environment.ExpandEnvironmentVariables(match.Groups["path"].Value.Trim()).Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        if (match.Groups["index"].Success
            && int.TryParse(match.Groups["index"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            index = parsed;
        }

        return true;
    }

    /// <summary>
    /// Every value except DisplayName defaults to "" or 0 when it is absent or unreadable.
    /// RegistryPath is relative to the hive, which is stored separately as HKLM or HKCU.
    /// </summary>
    private static UninstallEntry? ReadEntry(UninstallRoot root, string subKeyName, RegistryKey key)
    {
        var displayName = GetString(key, "DisplayName");
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return null;
        }

        return new UninstallEntry
        {
            Hive = root.HiveName,
            RegistryPath = root.SubKeyPath + @"\" + subKeyName,
            DisplayName = displayName.Trim(),
            DisplayIcon = GetString(key, "DisplayIcon"),
            InstallLocation = GetString(key, "InstallLocation"),
            UninstallString = GetString(key, "UninstallString"),
            QuietUninstallString = GetString(key, "QuietUninstallString"),
            ParentKeyName = GetString(key, "ParentKeyName"),
            ParentDisplayName = GetString(key, "ParentDisplayName"),
            ReleaseType = GetString(key, "ReleaseType"),
            SystemComponent = GetInt(key, "SystemComponent"),
            WindowsInstaller = GetInt(key, "WindowsInstaller"),
        };
    }

    private static bool ShouldSkip(UninstallEntry entry)
    {
        // IsMsi is true for WindowsInstaller = 1, or for "msiexec" anywhere in either uninstall
        // command.
        if (entry.IsMsi)
        {
            return true;
        }

        if (entry.SystemComponent == 1)
        {
            return true;
        }

        // An entry that names a parent by key or by display name belongs to another product and is
        // skipped.
        if (!string.IsNullOrWhiteSpace(entry.ParentKeyName) || !string.IsNullOrWhiteSpace(entry.ParentDisplayName))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(entry.ReleaseType))
        {
            return true;
        }

        // Updates, hotfixes and language packs have no install folder and live under
        // Windows, where no reliable application icon can be reconstructed.
        var installLocation = Environment.ExpandEnvironmentVariables(entry.InstallLocation);
        // An entry with any InstallLocation is never skipped by this rule, even if its uninstaller
        // sits under Windows.
        var uninstallExe = ExtractExecutablePath(entry.UninstallString);
        if (string.IsNullOrWhiteSpace(installLocation)
            && !string.IsNullOrWhiteSpace(uninstallExe)
            && IsUnderWindowsDirectory(uninstallExe))
        {
            return true;
        }

        return false;
    }

    private static IconCandidate? FindBestIcon(UninstallEntry entry)
    {
        // There are at most two search roots, the install folder first and then the uninstaller's
        // folder. Because order matters, a file reachable from both is scored at its depth under
        // the install folder.
        var roots = new List<string>();

        var installLocation = Environment.ExpandEnvironmentVariables(entry.InstallLocation);
        AddExistingDirectory(roots, installLocation);

        // Fall back to the uninstaller's own directory when it does not sit under Windows
        // (portable and self-contained apps keep their uninstaller and binary together).
        var uninstallExe = ExtractExecutablePath(entry.UninstallString);
        if (!string.IsNullOrWhiteSpace(uninstallExe) && File.Exists(uninstallExe) && !IsUnderWindowsDirectory(uninstallExe))
        {
            // GetDirectoryName returns null for a drive root, and the resulting "" is rejected by
            // AddExistingDirectory.
            AddExistingDirectory(roots, Path.GetDirectoryName(uninstallExe) ?? "");
        }

        if (roots.Count == 0)
        {
            return null;
        }

        var candidates = new List<IconCandidate>();
        // This set is shared across both roots, so when the uninstaller folder lies inside the
        // install folder, each file is scored only once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            CollectCandidates(root, entry, candidates, seen);
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        // The highest score wins, and ties go to the shorter full path.
        var best = candidates.OrderByDescending(candidate => candidate.Score).ThenBy(candidate => candidate.SourcePath.Length).First();
        // For example, "app.ico" against "Foo Editor" scores 0: "app" is under four characters and
        // shares no token, so it is rejected.
        return best.Score < 15 ? null : best;
    }

    /// <summary>
    /// Breadth-first walk from the root at depth 0 down to depth 2, collecting scored .exe and .ico
    /// candidates. Folders that cannot be listed are skipped without error.
    /// </summary>
    private static void CollectCandidates(string rootDirectory, UninstallEntry entry, List<IconCandidate> candidates, HashSet<string> seen)
    {
        var queue = new Queue<(string Directory, int Depth)>();
        queue.Enqueue((rootDirectory, 0));
        var visited = 0;

        // The cap counts every file listed in this root, not just candidates, and since the check
        // follows the increment, at most 1,999 files are examined per root.
        while (queue.Count > 0 && visited < 2000)
        {
            var (directory, depth) = queue.Dequeue();

            string[] files;
            try
            {
                files = Directory.GetFiles(directory);
            }
            catch
            {
                continue;
            }

            foreach (var file in files)
            {
                visited++;
                if (visited >= 2000)
                {
                    break;
                }

                var extension = Path.GetExtension(file);
                if (!extension.Equals(".exe", StringComparison.OrdinalIgnoreCase)
                    && !extension.Equals(".ico", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The comparer ignores case, matching how Windows treats paths.
                if (!seen.Add(file))
                {
                    continue;
                }

                var candidate = CreateCandidate(file, depth);
                if (candidate is null)
                {
                    continue;
                }

                candidate.Score = ScoreCandidate(candidate, entry);
                candidates.Add(candidate);
            }

            // Files at depth 2 are still collected, but their subfolders are not queued, so the
            // depth penalty is at most 6.
            if (depth >= 2)
            {
                continue;
            }

            string[] subDirectories;
            try
            {
                subDirectories = Directory.GetDirectories(directory);
            }
            catch
            {
                continue;
            }

            foreach (var subDirectory in subDirectories)
            {
                try
                {
                    // Junctions and symbolic links are not followed, so the walk cannot loop back
                    // into a folder already queued or leave the install tree.
                    if ((File.GetAttributes(subDirectory) & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }
                }
                catch
                {
                    continue;
                }

                var name = Path.GetFileName(subDirectory);
                // Names are compared whole and case-insensitively, so "Resources" is skipped but
                // "AppResources" is searched.
                if (SkipDirectoryNames.Contains(name, StringComparer.OrdinalIgnoreCase) || IsUnderWindowsDirectory(subDirectory))
                {
                    continue;
                }

                queue.Enqueue((subDirectory, depth + 1));
            }
        }
    }

    /// <summary>
    /// A .ico needs a valid header and gets a quoted path with no index. An .exe needs at least one
    /// embedded icon and gets ",0" for its first icon, plus its ProductName when version info can
    /// be read.
    /// </summary>
    private static IconCandidate? CreateCandidate(string file, int depth)
    {
        if (Path.GetExtension(file).Equals(".ico", StringComparison.OrdinalIgnoreCase))
        {
            if (!IsValidIcoFile(file))
            {
                return null;
            }

            return new IconCandidate
            {
                SourcePath = file,
                IconSpec = QuotePath(file),
                Depth = depth,
            };
        }

        if (IconNative.CountIcons(file) <= 0)
        {
            return null;
        }

        var productName = "";
        try
        {
            productName = FileVersionInfo.GetVersionInfo(file).ProductName ?? "";
        }
        catch
        {
            // Version info is optional context; most executables carry it but some do not.
        }

        return new IconCandidate
        {
            SourcePath = file,
            IconSpec = QuotePath(file) + ",0",
            ProductName = productName.Trim(),
            Depth = depth,
        };
    }

    /// <summary>
    /// Adds bonuses for exact and substring matches of the normalized names and for shared tokens,
    /// then subtracts for depth and helper or redistributable names. For example, "Foo Editor 2.1"
    /// against "FooEditor.exe" at depth 0 with ProductName "Foo Editor" scores
    /// 120+110+45+40+2×12+18 = 357.
    /// </summary>
    private static int ScoreCandidate(IconCandidate candidate, UninstallEntry entry)
    {
        // The version is removed before normalizing so that "Foo 2.1" can equal "foo.exe" exactly.
        var displayName = StripVersion(entry.DisplayName);
        var normalizedDisplay = Normalize(displayName);
        var displayTokens = Tokenize(displayName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        var fileKey = Normalize(candidate.FileName);
        var productKey = Normalize(candidate.ProductName);

        var score = 0;

        // This guard stops two empty keys from counting as equal, e.g. a name made only of
        // punctuation against an .exe with no ProductName.
        if (normalizedDisplay.Length > 0)
        {
            if (fileKey == normalizedDisplay)
            {
                score += 120;
            }

            if (productKey == normalizedDisplay)
            {
                score += 110;
            }
        }

        // Both keys must be at least four characters, so a short basename like "app" earns nothing
        // by appearing inside a longer name.
        if (fileKey.Length >= 4 && normalizedDisplay.Length >= 4
            && (normalizedDisplay.Contains(fileKey, StringComparison.OrdinalIgnoreCase)
                || fileKey.Contains(normalizedDisplay, StringComparison.OrdinalIgnoreCase)))
        {
            score += 45;
        }

        if (productKey.Length >= 4 && normalizedDisplay.Length >= 4
            && (normalizedDisplay.Contains(productKey, StringComparison.OrdinalIgnoreCase)
                || productKey.Contains(normalizedDisplay, StringComparison.OrdinalIgnoreCase)))
        {
            score += 40;
        }

        var candidateTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var token in Tokenize(candidate.FileName))
        {
            candidateTokens.Add(token);
        }

        foreach (var token in Tokenize(candidate.ProductName))
        {
            candidateTokens.Add(token);
        }

        var sharedTokens = 0;
        foreach (var token in displayTokens)
        {
            // A display token is shared if some candidate token equals it, contains it (when the
            // display token is four or more characters), or lies inside it (when the candidate
            // token is four or more). For example, "photo" matches "photoshop". Each distinct
            // display token counts at most once.
            var matched = candidateTokens.Any(candidateToken =>
                candidateToken.Equals(token, StringComparison.OrdinalIgnoreCase)
                || (token.Length >= 4 && candidateToken.Contains(token, StringComparison.OrdinalIgnoreCase))
                || (candidateToken.Length >= 4 && token.Contains(candidateToken, StringComparison.OrdinalIgnoreCase)));
            if (matched)
            {
                sharedTokens++;
            }
        }

        score += sharedTokens * 12;
        // When every display token is matched, 18 more points are added on top of the 12 each.
        if (displayTokens.Count > 0 && sharedTokens == displayTokens.Count)
        {
            score += 18;
        }

        // Subtracts 3 points per folder level, so an otherwise equal file nearer the root wins.
        score -= candidate.Depth * 3;

        var lowerName = candidate.FileName.ToLowerInvariant();
        // Markers are plain substrings of the lowercased basename, and the 30-point penalty
        // applies once however many markers match.
        if (HelperNameMarkers.Any(marker => lowerName.Contains(marker, StringComparison.Ordinal)))
        {
            score -= 30;
        }

        if (RedistributableMarkers.Any(marker => lowerName.Contains(marker, StringComparison.Ordinal)))
        {
            score -= 40;
        }

        return score;
    }

    /// <summary>
    /// If stripping would leave nothing, the trimmed original name is returned.
    /// </summary>
    private static string StripVersion(string displayName)
    {
        var stripped = VersionSuffixRegex.Replace(displayName, "").Trim();
        return stripped.Length > 0 ? stripped : displayName.Trim();
    }

    /// <summary>
    /// Keeps letters and digits lowercased, e.g. "Foo-Editor (x64)" becomes "fooeditorx64".
    /// char.IsLetterOrDigit also keeps non-ASCII letters that Tokenize would split on.
    /// </summary>
    private static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(char.ToLowerInvariant(ch));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// For example, "XMLEditor2" becomes "XMLEditor 2" and then the tokens "xmleditor" and "2". A
    /// blank input gives an empty list.
    /// </summary>
    private static List<string> Tokenize(string text)
    {
        var tokens = new List<string>();
        if (string.IsNullOrWhiteSpace(text))
        {
            return tokens;
        }

        var separated = LowerUpperRegex.Replace(text, "$1 $2");
        separated = LetterDigitRegex.Replace(separated, "$1 $2");
        separated = DigitLetterRegex.Replace(separated, "$1 $2");

        foreach (var token in TokenSplitRegex.Split(separated))
        {
            if (token.Length > 0)
            {
                tokens.Add(token.ToLowerInvariant());
            }
        }

        return tokens;
    }

    private static string ExtractExecutablePath(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return "";
        }

        var trimmed = Environment.ExpandEnvironmentVariables(command.Trim());

        if (trimmed.StartsWith('"'))
        {
            var closing = trimmed.IndexOf('"', 1);
            return closing > 0 ? trimmed.Substring(1, closing - 1) : trimmed.Trim('"');
        }

        var exeIndex = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exeIndex < 0)
        {
            return trimmed;
        }

        return trimmed.Substring(0, exeIndex + 4).Trim();
    }

    /// <summary>
    /// Adds the full path only if it exists, is outside Windows, is not a drive root and is not
    /// already listed, ignoring case.
    /// </summary>
    private static void AddExistingDirectory(List<string> directories, string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        string full;
        try
        {
            full = Path.GetFullPath(path);
        }
        catch
        {
            return;
        }

        if (!Directory.Exists(full))
        {
            return;
        }

        if (IsUnderWindowsDirectory(full))
        {
            return;
        }

        var root = Path.GetPathRoot(full);
        // An InstallLocation of "C:\" is rejected here, which keeps the walk from searching a
        // whole drive.
        if (string.Equals(EnsureTrailingSeparator(full), root, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (directories.Contains(full, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        directories.Add(full);
    }

    /// <summary>
    /// For example, "C:\Windows" becomes "C:\Windows\", and a path already ending in the separator
    /// is returned unchanged.
    /// </summary>
    private static string EnsureTrailingSeparator(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "";
        }

        return path.EndsWith(Path.DirectorySeparatorChar) ? path : path + Path.DirectorySeparatorChar;
    }

    private static bool IsUnderWindowsDirectory(string path)
    {
        // Where the Windows folder is unknown (it is empty under Mono) no path lies inside it,
        // as every path starts with the empty string.
        if (string.IsNullOrWhiteSpace(path) || WindowsRoot.Length == 0)
        {
            return false;
        }

        try
        {
            // Resolving to a full path first means relative paths and ".." segments are compared
            // in their resolved form, and an invalid path gives false. The separator added lets the
            // Windows folder itself match.
            return EnsureTrailingSeparator(Path.GetFullPath(path)).StartsWith(WindowsRoot, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks only the six-byte ICONDIR header: two reserved zero bytes, type 1 for icon (cursors
    /// use 2) and a non-zero little-endian image count. Unreadable or short files give false.
    /// </summary>
    private static bool IsValidIcoFile(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var header = new byte[6];
            if (stream.Read(header, 0, header.Length) < header.Length)
            {
                return false;
            }

            return header[0] == 0 && header[1] == 0 && header[2] == 1 && header[3] == 0 && (header[4] != 0 || header[5] != 0);
        }
        catch
        {
            return false;
        }
    }

    private static string QuotePath(string path)
    {
        // Always quoting the path means it parses back through the quoted branch of IconSpecRegex,
        // even when it contains spaces or commas.
        return "\"" + path + "\"";
    }

    private static string GetString(RegistryKey key, string name)
    {
        try
        {
            // Expandable strings are returned raw, and callers expand them where needed.
            // Non-string values such as DWORDs give "".
            return key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "";
        }
        catch
        {
            return "";
        }
    }

    private static int GetInt(RegistryKey key, string name)
    {
        try
        {
            var value = key.GetValue(name);
            // A missing or unconvertible value gives 0, so SystemComponent and WindowsInstaller
            // then count as not set.
            return value is null ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0;
        }
    }

    private sealed class UninstallEntry
    {
        public string Hive { get; init; } = "HKLM";
        public string RegistryPath { get; init; } = "";
        public string DisplayName { get; init; } = "";
        public string DisplayIcon { get; init; } = "";
        public string InstallLocation { get; init; } = "";
        public string UninstallString { get; init; } = "";
        public string QuietUninstallString { get; init; } = "";
        public string ParentKeyName { get; init; } = "";
        public string ParentDisplayName { get; init; } = "";
        public string ReleaseType { get; init; } = "";
        public int SystemComponent { get; init; }
        public int WindowsInstaller { get; init; }

        public bool IsMsi => WindowsInstaller == 1
            || UninstallString.Contains("msiexec", StringComparison.OrdinalIgnoreCase)
            || QuietUninstallString.Contains("msiexec", StringComparison.OrdinalIgnoreCase);
    }

    private sealed class IconCandidate
    {
        public string SourcePath { get; init; } = "";
        public string IconSpec { get; init; } = "";
        public string ProductName { get; init; } = "";
        public int Depth { get; init; }
        public int Score { get; set; }
        /// <summary>
        /// Basename without extension, used for both the exact-name and the token scoring.
        /// </summary>
        public string FileName => Path.GetFileNameWithoutExtension(SourcePath);
    }

    // Counts and tests icon resources without loading pixel data, so large files stay cheap to inspect.
    private static class IconNative
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint ExtractIconEx(string file, int index, nint large, nint small, uint count);

        public static int CountIcons(string file)
        {
            try
            {
                // An index of -1 with null handles asks for the number of icons in the file
                // instead of extracting any.
                return (int)ExtractIconEx(file, -1, IntPtr.Zero, IntPtr.Zero, 0);
            }
            catch
            {
                return 0;
            }
        }

        public static bool HasIconAt(string file, int index)
        {
            try
            {
                // Any non-zero return is taken to mean the index exists, and an interop failure
                // counts as absent.
                return ExtractIconEx(file, index, IntPtr.Zero, IntPtr.Zero, 1) != 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
