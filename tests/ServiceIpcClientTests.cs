using System.Diagnostics;
using System.Text.Json;

namespace CoreControl.Tests;

/// <summary>Against the pipe stand-in, named as BrandConfig.ServicePipeName.</summary>
public class ServiceIpcClientTests
{
    private static string? Text(JsonElement? reply, string name) =>
        reply?.GetProperty(name) is { ValueKind: not JsonValueKind.Null } v ? v.ToString() : null;

    [Fact]
    public async Task PingsAndSetsClaimsAndClearsCredentials()
    {
        var (server, _) = TestSetup.StartServer(BrandConfig.ServicePipeName);
        using var _ = server;
        Assert.Equal("True", Text(await ServiceIpcClient.PingAsync(), "ok"));

        var set = await ServiceIpcClient.SetCredentialsAsync("key", "device-1", "http://localhost:3129");
        Assert.Equal(("True", "device-1", null), (Text(set, "has_credentials"), Text(set, "device_id"), Text(set, "owner_sid")));
        Assert.Null(Text(await ServiceIpcClient.ClaimCredentialsAsync("key", "device-2", "http://localhost:3129", ownerSid: ""), "owner_sid"));
        var claimed = await ServiceIpcClient.ClaimCredentialsAsync("key", "device-2", "http://localhost:3129", "S-1-5-21-7");
        Assert.Equal(("device-2", "S-1-5-21-7"), (Text(claimed, "device_id"), Text(claimed, "owner_sid")));
        Assert.Equal("False", Text(await ServiceIpcClient.ClearCredentialsAsync(), "has_credentials"));
    }

    [Fact]
    public async Task KeepsTheUserExitFlagKeepPidAndChannel()
    {
        var (server, _) = TestSetup.StartServer(BrandConfig.ServicePipeName);
        using var _ = server;
        Assert.Equal("True", Text(await ServiceIpcClient.SetUserExitFlagAsync(), "user_exit"));
        Assert.Equal("True", Text(await ServiceIpcClient.SpawnMeshSidecarAsync(), "user_exit"));
        Assert.Equal("False", Text(await ServiceIpcClient.ClearUserExitFlagAsync(), "user_exit"));
        Assert.Equal("4321", Text(await ServiceIpcClient.KillMeshOrphansAsync(4321), "keep_pid"));
        Assert.Equal("beta", Text(await ServiceIpcClient.BeginTrustedUpdateAsync("beta"), "channel"));
        Assert.Equal("True", Text(await ServiceIpcClient.SendSasAsync(), "ok"));
    }

    [Fact]
    public async Task NoServiceListeningGivesNullWithinTheConnectTimeout()
    {
        var watch = Stopwatch.StartNew();
        Assert.Null(await ServiceIpcClient.PingAsync());
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(4));
    }
}
