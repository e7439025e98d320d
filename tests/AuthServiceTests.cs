using StandIn;

namespace CoreControl.Tests;

/// <summary>Against the server stand-in, with the account in stubs/Server/accounts.json.</summary>
public sealed class AuthServiceTests : IDisposable
{
    private readonly StandInServer _server;
    private readonly AuthService _auth;

    public AuthServiceTests()
    {
        (_server, var url) = TestSetup.StartServer();
        _auth = new AuthService(new ConfigService { ServerUrl = url });
    }

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task PasswordSignInGivesATokenThatMeKnows()
    {
        var (token, name, error) = await _auth.LoginWithPasswordAsync(" demo@example.com ", "demo-password");
        Assert.Null(error);
        Assert.Equal("Demo User", name);
        Assert.Equal(("Demo User", "demo@example.com", 25.5), await _auth.FetchUserInfoAsync(token!));
        Assert.DoesNotContain(_server.Requests, request => request.Contains(token!));
        Assert.Null(await _auth.FetchUserInfoAsync("not-a-token"));
    }

    [Fact]
    public async Task WrongPasswordGivesTheServersErrorText()
    {
        Assert.Equal((null, null, "Invalid email or password"), await _auth.LoginWithPasswordAsync("demo@example.com", "wrong"));
    }

    [Fact]
    public async Task EmptyEmailOrPasswordIsRefusedWithoutARequest()
    {
        var offline = new AuthService(new ConfigService { ServerUrl = "http://localhost:1" });
        Assert.Equal((null, null, "Enter email and password"), await offline.LoginWithPasswordAsync(" ", "x"));
        Assert.Equal((null, null, "Enter email and password"), await offline.LoginWithPasswordAsync("demo@example.com", ""));
    }

    [Fact]
    public async Task ProviderSignInReturnsTheTokenTheBrowserDelivered()
    {
        var token = await _auth.LoginWithProviderAsync("github");
        Assert.NotNull(token);
        Assert.Equal("Demo User", (await _auth.FetchUserInfoAsync(token))?.name);
    }
}
