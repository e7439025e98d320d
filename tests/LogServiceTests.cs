namespace CoreControl.Tests;

public class LogServiceTests
{
    private static string Read(string name) => File.ReadAllText(Path.Combine(LogService.LogDir, name));

    [Fact]
    public void WritesLinesAndMirrorsWarningsErrorsAndTaggedLines()
    {
        var id = Guid.NewGuid().ToString("N");
        LogService.Info("info " + id);
        LogService.Warn("warn " + id);
        LogService.Error("error " + id, new InvalidOperationException("boom"));
        LogService.Info("[rd-session] tagged " + id);

        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CoreControl", "logs"), LogService.LogDir);
        var logs = Read("logs.log");
        Assert.Contains($"[INFO ] info {id}", logs);
        Assert.Contains($"error {id} | InvalidOperationException: boom", logs);
        var errors = Read("error.log");
        Assert.Contains($"[WARN ] warn {id}", errors);
        Assert.Contains($"[ERROR] error {id}", errors);
        Assert.DoesNotContain("info " + id, errors);
        var rd = Read("remote-desktop.log");
        Assert.Contains("tagged " + id, rd);
        Assert.DoesNotContain("info " + id, rd);
    }

    [Fact]
    public void RecentBufferFiltersByLevelAndClears()
    {
        var added = new List<LogEntry>();
        void OnAdded(LogEntry e) => added.Add(e);
        LogService.LogAdded += OnAdded;
        try
        {
            LogService.ClearBuffer();
            LogService.Debug("d");
            LogService.Info("i");
            LogService.Warn("w");
            LogService.Error("e");
        }
        finally { LogService.LogAdded -= OnAdded; }

        Assert.Equal(["d", "i", "w", "e"], added.Select(e => e.Message));
        Assert.Equal(LogLevel.WARN, added[2].Level);
        Assert.Equal(4, LogService.GetRecentLogs().Count);
        Assert.Equal(["w", "e"], LogService.GetRecentLogs(LogLevel.WARN).Select(e => e.Message));
        LogService.ClearBuffer();
        Assert.Empty(LogService.GetRecentLogs());
    }

    [Fact]
    public void RollsIntoLogs1PastTheSizeCap()
    {
        var big = new string('x', 17 * 1024 * 1024);
        var id = Guid.NewGuid().ToString("N");
        LogService.Info("first " + id + big);
        LogService.Info("second " + id + big);
        LogService.ClearBuffer();

        Assert.Contains("first " + id, Read("logs.1.log"));
        var current = Read("logs.log");
        Assert.Contains("second " + id, current);
        Assert.DoesNotContain("first " + id, current);
    }

    [Fact]
    public async Task SignedInErrorsReachTheServerAndWarningsDoNot()
    {
        var (server, url) = TestSetup.StartServer();
        using var _ = server;
        var id = Guid.NewGuid().ToString("N");
        LogService.Config = new ConfigService { ServerUrl = url, AccessKey = "key" };
        try
        {
            LogService.Warn("warn " + id);
            LogService.Error("error " + id);
            Assert.True(await TestSetup.Eventually(() => server.Errors.Any(b => b.Contains("error " + id))));
            Assert.DoesNotContain(server.Errors, b => b.Contains("warn " + id));
        }
        finally { LogService.Config = null; }
    }
}
