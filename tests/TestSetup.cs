using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using StandIn;

// The services keep process-wide state (log buffer, caches, environment), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CoreControl.Tests;

/// <summary>
/// Once for the whole run, before any test reads them: the XDG folders (LocalApplicationData and
/// ApplicationData on Linux) point at an existing temp folder, and stubs/ comes first on PATH.
/// </summary>
internal static class TestSetup
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "corecontrol-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        Environment.SetEnvironmentVariable("PATH",
            Path.Combine(dir.FullName, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch { } };
    }

    /// <summary>A new empty folder under the run's temp folder.</summary>
    public static string NewDir() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>The server stand-in on a free loopback port (and on the service pipe when asked); Url has no trailing "/".</summary>
    public static (StandInServer Server, string Url) StartServer(string? pipeName = null)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://localhost:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        var server = new StandInServer(url + "/", pipeName);
        server.Start();
        return (server, url);
    }

    /// <summary>Polls until the condition holds or five seconds pass.</summary>
    public static async Task<bool> Eventually(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        return condition();
    }
}
