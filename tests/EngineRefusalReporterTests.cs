using System.Text.Json;

namespace CoreControl.Tests;

public class EngineRefusalReporterTests
{
    [Fact]
    public void RecognisesBothRefusalSignatures()
    {
        Assert.True(EngineRefusalReporter.IsEngineRefusal("API error: Unrecognized_Model 'x'"));
        Assert.True(EngineRefusalReporter.IsEngineRefusal("This model needs version 2.1.113 or newer."));
        Assert.False(EngineRefusalReporter.IsEngineRefusal("version 2.1 or newer"));
        Assert.False(EngineRefusalReporter.IsEngineRefusal("connection reset"));
    }

    [Fact]
    public async Task ReportsOncePerModelAndEngineAndOnlyWithAnAccessKey()
    {
        var (server, url) = TestSetup.StartServer();
        using var _ = server;
        var model = "model-" + Guid.NewGuid().ToString("N");
        var raw = new string('r', 400);
        List<JsonElement> Received() => server.Refusals.Select(b => JsonDocument.Parse(b).RootElement)
            .Where(e => e.GetProperty("model").GetString() == model).ToList();

        EngineRefusalReporter.Report(new ConfigService { ServerUrl = url }, model, "engine-a", raw);
        await Task.Delay(500);
        Assert.Empty(Received());

        var config = new ConfigService { ServerUrl = url, AccessKey = "key" };
        EngineRefusalReporter.Report(config, model, "engine-a", raw);
        EngineRefusalReporter.Report(config, model, "engine-a", raw);
        EngineRefusalReporter.Report(config, model, "engine-b", raw);
        Assert.True(await TestSetup.Eventually(() => Received().Count >= 2));
        await Task.Delay(300);

        var reports = Received();
        Assert.Equal(["engine-a", "engine-b"], reports.Select(r => r.GetProperty("engine").GetString()).Order());
        Assert.Equal(300, reports[0].GetProperty("raw").GetString()!.Length);
        Assert.Equal(config.DeviceId, reports[0].GetProperty("deviceId").GetString());
    }
}
