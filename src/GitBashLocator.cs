using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace CoreControl.Services;

/// <summary>
/// Locates Git Bash (bash.exe shipped with Git for Windows) for the
/// claude-code engine.
///
/// Probe order (first hit wins, cached for the process lifetime):
///  1. CLAUDE_CODE_GIT_BASH_PATH env var (process → User → Machine).
///  2. Registry InstallPath under SOFTWARE\GitForWindows (both hives,
///     32/64-bit views).
///  3. Install roots: %ProgramW6432%, %ProgramFiles%, %ProgramFiles(x86)%,
///     %LocalAppData%\Programs, each with \Git\bin\bash.exe.
///  4. Bundled copy: {app base}\bash\usr\bin\bash.exe.
///  5. For every %PATH% entry holding git.exe: bash.exe beside it,
///     ..\bin\bash.exe and ..\..\bin\bash.exe.
///  6. Any bash.exe on %PATH% that passes validation.
///
/// Returns null when nothing plausible exists. WSL's launchers
/// (System32\bash.exe, SysWOW64\bash.exe, WindowsApps\bash.exe) are rejected.
/// </summary>
public static class GitBashLocator
{
    public const string EnvVar = "CLAUDE_CODE_GIT_BASH_PATH";
    private static readonly object _lock = new();
    private static string? _cached;
    private static bool _probed;

    /// <summary>Process-lifetime cached lookup. Call Reset() to re-probe.</summary>
    public static string? Resolve()
    {
        lock (_lock)
        {
            // A failed or empty probe is cached too; later calls return null until Reset() clears
            // _probed.
            if (_probed) return _cached;
            _probed = true;
            // _probed is set first, so a throwing probe is not retried on every call.
            try { _cached = Probe(); }
            catch (Exception ex)
            {
                LogService.Warn("[git-bash] probe failed: " + ex.Message);
                _cached = null;
            }
            LogService.Info("[git-bash] resolved: " + (_cached ?? "(not found)"));
            return _cached;
        }
    }

    public static void Reset()
    {
        lock (_lock)
        {
            _probed = false;
            _cached = null;
        }
    }

    public static bool IsAvailable() => Resolve() != null;

    /// <summary>Path of the bundled bash.exe ({app base}\bash\usr\bin\bash.exe),
    /// or null when it is not present.</summary>
    public static string? BundledBashPath
    {
        get
        {
            try
            {
                var p = Path.Combine(AppContext.BaseDirectory, "bash", "usr", "bin", "bash.exe");
                return File.Exists(p) ? p : null;
            }
            catch { return null; }
        }
    }

    private static string? Probe()
    {
        // 1. Env var override at every scope the engine could inherit.
        foreach (var target in new[] { EnvironmentVariableTarget.Process,
                                       EnvironmentVariableTarget.User,
                                       EnvironmentVariableTarget.Machine })
        {
            string? raw = null;
            try { raw = Environment.GetEnvironmentVariable(EnvVar, target); }
            catch { /* scope unreadable */ }
            // The variable's value is only used when it also passes IsGitBash; a bad override
            // falls through to the next scope.
            if (IsGitBash(raw)) return Path.GetFullPath(raw!);
        }

        // 2. Registry InstallPath.
        foreach (var root in RegistryInstallRoots())
        {
            var p = Path.Combine(root, "bin", "bash.exe");
            if (IsGitBash(p)) return p;
        }

        // 3. Classic install roots.
        foreach (var root in new[]
        {
            Environment.GetEnvironmentVariable("ProgramW6432"),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
        })
        {
            if (string.IsNullOrWhiteSpace(root)) continue;
            var p = Path.Combine(root, "Git", "bin", "bash.exe");
            if (IsGitBash(p)) return p;
        }

        // 4. Bundled copy.
        var bundled = BundledBashPath;
        // Returned without IsGitBash because the bundled path is accepted outright there anyway.
        if (bundled != null && File.Exists(bundled)) return bundled;

        // 5. PATH walk: for each git.exe on PATH, try bash.exe beside it,
        //    ..\bin\bash.exe and ..\..\bin\bash.exe.
        foreach (var dir in PathDirs())
        {
            if (!File.Exists(Path.Combine(dir, "git.exe"))) continue;
            foreach (var rel in new[] { "bash.exe", @"..\bin\bash.exe", @"..\..\bin\bash.exe" })
            {
                // GetFullPath folds the "..\" parts so the blocked-directory prefix check in
                // IsGitBash compares real paths.
                var candidate = Path.GetFullPath(Path.Combine(dir, rel));
                if (IsGitBash(candidate)) return candidate;
            }
        }

        // 6. Bare bash.exe in PATH (System32\bash.exe is excluded by
        //    IsGitBash).
        foreach (var dir in PathDirs())
        {
            var p = Path.Combine(dir, "bash.exe");
            if (IsGitBash(p)) return p;
        }

        return null;
    }

    private static IEnumerable<string> RegistryInstallRoots()
    {
        // Both hives and both registry views; HKCU covers per-user installs.
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            string? path = null;
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var sub = baseKey.OpenSubKey(@"SOFTWARE\GitForWindows");
                path = sub?.GetValue("InstallPath") as string;
            }
            catch { /* key unreadable */ }
            // A value appears once per view; the same path may be yielded several times, and that
            // costs only repeat checks.
            if (!string.IsNullOrWhiteSpace(path)) yield return path!;
        }
    }

    private static IEnumerable<string> PathDirs()
    {
        var raw = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var entry in raw.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // PATH entries may be quoted, e.g. "C:\Program Files\Git\cmd"; the quotes are stripped
            // before use.
            var d = entry.Trim().Trim('"');
            if (d.Length > 0) yield return d;
        }
    }

    /// <summary>Accepts an existing bash.exe that is not one of WSL's
    /// launchers and either sits beside git.exe, is the bundled copy, or lies
    /// under a directory named "Git".</summary>
    private static bool IsGitBash(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        string full;
        try
        {
            full = Path.GetFullPath(path);
            if (!File.Exists(full)) return false;
        }
        catch { return false; }

        var dir = Path.GetDirectoryName(full) ?? "";

        // Reject WSL's launchers before any acceptance rule.
        var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        foreach (var blocked in new[]
        {
            Path.Combine(windir, "System32"),
            Path.Combine(windir, "SysWOW64"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "Microsoft", "WindowsApps"),
        })
        {
            // Prefix match, so subfolders of System32 are blocked too; this runs before every
            // accept rule, so even a "Git" folder there is rejected.
            if (dir.StartsWith(blocked, StringComparison.OrdinalIgnoreCase)) return false;
        }

        // git.exe lives alongside bash.exe.
        if (File.Exists(Path.Combine(dir, "git.exe"))) return true;

        // The bundled copy is accepted outright when present.
        var bundled = BundledBashPath;
        if (bundled != null && string.Equals(full, Path.GetFullPath(bundled),
                StringComparison.OrdinalIgnoreCase)) return true;

        // Any directory component named "Git" marks a Git for Windows install.
        foreach (var part in full.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            if (part.Equals("Git", StringComparison.OrdinalIgnoreCase)) return true;

        return false;
    }
}
