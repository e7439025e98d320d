// A caller's part: hands one ConfigService to the services, signs in, and runs a few jobs.
// Usage: dotnet run --project example [-- EMAIL PASSWORD FOLDER]
using CoreControl.Services;

var config = new ConfigService();
LogService.Config = config;
var auth = new AuthService(config);

var (token, name, error) = await auth.LoginWithPasswordAsync(
    args.ElementAtOrDefault(0) ?? "demo@example.com", args.ElementAtOrDefault(1) ?? "demo-password");
if (token == null)
{
    Console.WriteLine("Sign-in failed: " + error);
    return 1;
}
config.AccessKey = token;
Console.WriteLine($"Signed in as {name}: {await auth.FetchUserInfoAsync(token)}");

Console.WriteLine(await new FileSystemService().ListDirectoryAsync(args.ElementAtOrDefault(2) ?? Environment.CurrentDirectory));
Console.WriteLine(await new AdvancedSystemService().GetProcessDetailAsync(Environment.ProcessId));
Console.WriteLine("Service pipe: " + ((await ServiceIpcClient.PingAsync())?.ToString() ?? "no answer"));
return 0;
