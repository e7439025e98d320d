using System;
using System.Collections.Generic;
using System.IO;

namespace CoreControl.Services;

/// <summary>
/// Last-resort temp directory for short-lived helper files — sidecar scripts, JSON run
/// requests, and the like. On a consumer Host, %TEMP% can be locked down by policy
/// (no-execute for everyone) or just missing for a system account, and because those helpers
/// are launched as `powershell -File &lt;file&gt;` the write + exec would throw at an arbitrary
/// point mid-flow with no recovery. This resolves a directory that is actually
/// writable, caching the result for the process lifetime.
/// </summary>
public static class SafeTemp
{
    /// <summary>
    /// Not synchronized; two threads racing on first access may each run Resolve, which is harmless
    /// because both probe and the last write wins.
    /// </summary>
    private static string? _cached;

    /// <summary>A writable directory, resolved once and cached.</summary>
    public static string Dir
    {
        get
        {
            // Resolve once per process.
            return _cached ??= Resolve();
        }
    }

    /// <summary>Path for a named helper file under <see cref="Dir"/>.</summary>
    public static string Combine(string fileName) => Path.Combine(Dir, fileName);

    private static string Resolve()
    {
        foreach (var dir in Candidates())
        {
            // Candidate 1 yields null when GetTempPath threw, and this skip is what keeps that
            // null from reaching CreateDirectory.
            if (string.IsNullOrWhiteSpace(dir)) continue;
            try
            {
                // CreateDirectory is a no-op when the folder exists, so the same probe covers both
                // existing and freshly created candidates.
                Directory.CreateDirectory(dir);
                // Probe write + delete.
                string probe = Path.Combine(dir, $"alratra-temp-{Guid.NewGuid():N}.tmp");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                // The first candidate that survives both write and delete wins; order in
                // Candidates is therefore the preference order.
                return dir;
            }
            catch
            {
                // Locked down / full / unmounted — fall through to the next candidate.
            }
        }
        // Every candidate failed — fall back to whatever the OS currently reports.
        try { return Path.GetTempPath(); }
        catch { return "."; }
    }

    private static IEnumerable<string> Candidates()
    {
        // 1. The OS's own temp (honours TMP/TEMP overrides).
        string? osTemp = null;
        try { osTemp = Path.GetTempPath(); } catch { }
        // The null-forgiving yield is deliberate: Resolve filters blank entries, so a failed
        // lookup simply moves on to candidate 2.
        yield return osTemp!;

        // 2. Our own folder under LocalAppData.
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // GetFolderPath returns an empty string when the folder is unavailable, so the candidate
        // is skipped.
        if (!string.IsNullOrEmpty(local))
            yield return Path.Combine(local, BrandConfig.InstallDirName, "tmp");

        // 3. Windows\Temp — the service running as LocalSystem always has this, even when
        //    the user-facing temp dirs are gone.
        var sysroot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (!string.IsNullOrEmpty(sysroot))
            yield return Path.Combine(sysroot, "Temp");
    }
}
