using System.Reflection;

namespace CoreControl.Services;

/// <summary>
/// Single seam for every per-deployment / per-whitelabel value CoreControl makes.
/// Values come from the assembly metadata and fall
/// back to the one neutral <see cref="NeutralServerUrl"/> default (<c>http://localhost:3129</c>)
/// for a plain unbranded CoreControl build.
/// </summary>
public static class BrandConfig
{
    private const string NeutralServerUrl = "http://localhost:3129";

    /// <summary>Default product name + the legacy local-data root (%LOCALAPPDATA%\Core Control).</summary>
    private const string LegacyLocalDataDirName = "Core Control";

    private static string Meta(string key, string fallback)
    {
        try
        {
            // The first non-blank metadata value with a matching key wins; a blank value falls
            // through to the default.
            foreach (var attr in typeof(BrandConfig).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
                if (attr.Key == key && !string.IsNullOrWhiteSpace(attr.Value))
                    return attr.Value!;
        }
        catch { }
        return fallback;
    }

    /// <summary>Product display name.</summary>
    public static string ProductName => Meta("BrandProductName", LegacyLocalDataDirName);

    /// <summary>Stable product identity.</summary>
    public static string ProductId => Meta("BrandProductId", "corecontrol");

    public static string ExeName => Meta("BrandExeName", "CoreControl");
    public static string ServiceName => Meta("BrandServiceName", "corecontrolsvc");
    public static string ServicePipeName => Meta("BrandServicePipeName", "CoreControlSvc");

    /// <summary>INSTALL dir name — also the data folder name.</summary>
    public static string InstallDirName => Meta("BrandInstallDirName", "CoreControl");

    /// <summary>Tunnel-resolution prefix.</summary>
    public static string TunnelPrefix => Meta("BrandTunnelPrefix", "_corecontrol");

    /// <summary>Deep-link URL scheme.</summary>
    public static string DeepLinkScheme => Meta("BrandDeepLinkScheme", "corecontrol");

    public static string ServerUrl => Meta("BrandServerUrl", NeutralServerUrl);

    /// <summary>Server host for FRP (stamped value wins, else the server URL's host).</summary>
    public static string FrpHost => Meta("BrandFrpHost", ServerHost);

    private static string ServerHost
    {
        // A malformed ServerUrl degrades to localhost rather than throwing from a property getter.
        get { try { return new Uri(ServerUrl).Host; } catch { return "localhost"; } }
    }

    public static string FrpPort => Meta("BrandFrpPort", "7022");

    /// <summary>True when the BrandHeadless metadata is "true".</summary>
    public static bool Headless => string.Equals(Meta("BrandHeadless", "false"), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>Dev-mode download/upload edge hosts.</summary>
    public static string DevDownloadHost
    {
        get { try { return "dl.dev." + new Uri(ServerUrl).Host; } catch { return "dl.dev.localhost"; } }
    }

    public static string DevUploadHost
    {
        get { try { return "upload.dev." + new Uri(ServerUrl).Host; } catch { return "upload.dev.localhost"; } }
    }

    public static string ProbeHost => Meta("BrandProbeHost", "probe." + ServerHost);
    public static string MeshRelayHost => Meta("BrandMeshRelayHost", ServerHost);

    /// <summary>Path of the core exe if present, else the legacy exe if present, else the core path.</summary>
    public static string ResolveExe(string coreName, string legacyName, string? dir = null)
    {
        dir ??= AppContext.BaseDirectory;
        var core = Path.Combine(dir, coreName);
        if (File.Exists(core)) return core;
        var legacy = Path.Combine(dir, legacyName);
        if (File.Exists(legacy)) return legacy;
        // When neither file exists the core path is returned, so callers get a path that may not
        // exist.
        return core;
    }

    // ── Windows installer identity ──

    /// <summary>Windows installer AppId GUID.</summary>
    public static string WindowsAppId => Meta("BrandWindowsAppId", "{7C4E1B26-9A3D-4F58-B071-2E5C8D9A6F14}");

    /// <summary>Windows installer upgrade code.</summary>
    public static string WindowsUpgradeCode => Meta("BrandWindowsUpgradeCode", "{16F50C9F-BB3C-4917-A3C7-F1BD73DAFE1B}");

    /// <summary>Mesh/proxy network adapter names.</summary>
    public static string MeshAdapterName => InstallDirName + "Mesh";
    public static string ProxyAdapterName => ProductId + "-proxy";

    /// <summary>
    /// The on-disk data root: <c>%LOCALAPPDATA%\&lt;InstallDirName&gt;</c>.
    /// </summary>
    public static string LocalDataRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), InstallDirName);

    /// <summary>
    /// One failure domain per subsystem data dir: move the legacy dir across, create the new one,
    /// and fall back to the legacy dir if anything file-level fails.
    /// </summary>
    public static string LocalDataDir(string sub)
    {
        string want = Path.Combine(LocalDataRoot, sub);
        try
        {
            // Migration runs only when the new dir is absent, so an existing new dir is never
            // overwritten by the legacy one.
            if (!Directory.Exists(want))
            {
                string legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LegacyLocalDataDirName, sub);
                if (Directory.Exists(legacy))
                {
                    // The parent must exist before Directory.Move, which does not create missing
                    // parent folders.
                    Directory.CreateDirectory(LocalDataRoot);
                    Directory.Move(legacy, want);
                }
            }
            Directory.CreateDirectory(want);
            return want;
        }
        catch
        {
            // If anything fails, existing legacy data is preferred over an empty new dir so no
            // data appears lost.
            string legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LegacyLocalDataDirName, sub);
            if (Directory.Exists(legacy)) return legacy;
            // This is best effort; the new path is returned even if creation fails.
            try { Directory.CreateDirectory(want); } catch { }
            return want;
        }
    }

    /// <summary>Process names belonging to this app.</summary>
    public static readonly string[] AppProcessNames = [ExeName];
}
