// Stand-in for the product's server (HTTP) and for the local sidecar service (named pipe), so the
// library's sign-in, error and refusal reports and pipe calls run where neither exists.
// Start it with: dotnet run --project stubs/Server [-- URL [PIPE]]
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CoreControl.Services;

namespace StandIn;

/// <summary>
/// HTTP routes of the server (/auth/login, /auth/{provider}, /me, /errors,
/// /config/engine-refusal) and the sidecar service's pipe commands, one JSON line each way.
/// </summary>
public sealed class StandInServer : IDisposable
{
    public record Account(string Email, string Password, string Name, double Credits);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpListener _http = new();
    private readonly string? _pipeName;
    private readonly List<Account> _accounts;
    private readonly ConcurrentDictionary<string, Account> _tokens = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Lock _state = new();
    private JsonObject? _credentials;
    private bool _userExit;
    private int _keepPid;
    private string? _channel;

    /// <summary>Method and URL (path and query) of each HTTP request, as a server's access log has them.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    /// <summary>Bodies received at POST /errors.</summary>
    public ConcurrentQueue<string> Errors { get; } = new();

    /// <summary>Bodies received at POST /config/engine-refusal.</summary>
    public ConcurrentQueue<string> Refusals { get; } = new();

    /// <summary>Serves HTTP on url (a prefix ending in "/") and, unless it is null, the pipe pipeName.</summary>
    public StandInServer(string url, string? pipeName)
    {
        _accounts = JsonSerializer.Deserialize<List<Account>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")), Json)!;
        _pipeName = pipeName;
        _http.Prefixes.Add(url);
    }

    public static async Task Main(string[] args)
    {
        var url = args.Length > 0 ? args[0] : BrandConfig.ServerUrl.TrimEnd('/') + "/";
        var pipe = args.Length > 1 ? args[1] : BrandConfig.ServicePipeName;
        using var server = new StandInServer(url, pipe);
        server.Start();
        Console.WriteLine($"Server stand-in on {url} and pipe {pipe}; Ctrl+C stops it.");
        var stopped = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
        await stopped.Task;
    }

    public void Start()
    {
        _http.Start();
        _ = Task.Run(ServeHttpAsync);
        if (_pipeName != null) _ = Task.Run(ServePipeAsync);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _http.Close();
    }

    private async Task ServeHttpAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await _http.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => AnswerHttpAsync(ctx));
        }
    }

    private async Task AnswerHttpAsync(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var body = await new StreamReader(req.InputStream, Encoding.UTF8).ReadToEndAsync();
        var path = req.Url!.AbsolutePath.TrimEnd('/');
        Requests.Enqueue(req.HttpMethod + " " + req.Url.PathAndQuery);
        var (status, type, text) = (req.HttpMethod, path) switch
        {
            ("POST", "/auth/login") => Login(body),
            ("GET", "/me") => Me(req.Headers["Authorization"]?.Replace("Bearer ", "")),
            ("GET", _) when path.StartsWith("/auth/") => (200, "text/plain", Issue(_accounts[0])),
            ("POST", "/errors") => Keep(Errors, "error report", body),
            ("POST", "/config/engine-refusal") => Keep(Refusals, "engine refusal", body),
            _ => Fail(404, "Not found")
        };
        var bytes = Encoding.UTF8.GetBytes(text);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    private (int, string, string) Login(string body)
    {
        string? email = null, password = null;
        try
        {
            var json = JsonNode.Parse(body);
            email = (string?)json?["email"];
            password = (string?)json?["password"];
        }
        catch (JsonException) { return Fail(400, "Malformed request"); }
        var account = _accounts.FirstOrDefault(a =>
            string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase) && a.Password == password);
        if (account == null) return Fail(401, "Invalid email or password");
        return (200, "application/json", JsonSerializer.Serialize(new { token = Issue(account), name = account.Name }));
    }

    private (int, string, string) Me(string? key)
    {
        if (key == null || !_tokens.TryGetValue(key, out var account)) return Fail(401, "Unknown key");
        return (200, "application/json",
            JsonSerializer.Serialize(new { name = account.Name, email = account.Email, credits = account.Credits }));
    }

    /// <summary>A fresh random token that signs in the account.</summary>
    private string Issue(Account account)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        _tokens[token] = account;
        return token;
    }

    private static (int, string, string) Keep(ConcurrentQueue<string> into, string what, string body)
    {
        into.Enqueue(body);
        Console.WriteLine($"{what}: {body}");
        return (200, "application/json", "{\"ok\":true}");
    }

    private static (int, string, string) Fail(int status, string error) =>
        (status, "application/json", JsonSerializer.Serialize(new { error }));

    private async Task ServePipeAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            var pipe = new NamedPipeServerStream(_pipeName!, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try { await pipe.WaitForConnectionAsync(_stop.Token); }
            catch (Exception)
            {
                await pipe.DisposeAsync();
                return;
            }
            _ = Task.Run(async () =>
            {
                await using var _ = pipe;
                using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
                using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
                var line = await reader.ReadLineAsync();
                if (line != null) await writer.WriteLineAsync(Answer(line).ToJsonString());
            });
        }
    }

    /// <summary>One pipe command: "ok" and the state the command read or changed.</summary>
    private JsonObject Answer(string line)
    {
        JsonObject request;
        try { request = JsonNode.Parse(line)!.AsObject(); }
        catch (Exception) { return new JsonObject { ["ok"] = false, ["error"] = "malformed request" }; }
        var cmd = (string?)request["cmd"];
        Console.WriteLine("pipe: " + cmd);
        lock (_state)
        {
            switch (cmd)
            {
                case "status":
                    return new JsonObject { ["ok"] = true, ["has_credentials"] = _credentials != null, ["frp_up"] = false };
                case "set_credentials":
                case "claim_credentials":
                    _credentials = new JsonObject
                    {
                        ["access_key"] = (string?)request["access_key"],
                        ["device_id"] = (string?)request["device_id"],
                        ["server_url"] = (string?)request["server_url"],
                        ["owner_sid"] = (string?)request["owner_sid"]
                    };
                    return Credentials();
                case "clear_credentials":
                    _credentials = null;
                    return Credentials();
                case "set_user_exit_flag":
                case "clear_user_exit_flag":
                    _userExit = cmd == "set_user_exit_flag";
                    return new JsonObject { ["ok"] = true, ["user_exit"] = _userExit };
                case "spawn_mesh_sidecar":
                    return new JsonObject { ["ok"] = true, ["user_exit"] = _userExit };
                case "kill_mesh_orphans":
                    _keepPid = (int?)request["keep_pid"] ?? 0;
                    return new JsonObject { ["ok"] = true, ["keep_pid"] = _keepPid };
                case "begin_trusted_update":
                    _channel = (string?)request["channel"];
                    return new JsonObject { ["ok"] = true, ["channel"] = _channel };
                case "ping":
                case "send_sas":
                    return new JsonObject { ["ok"] = true };
                default:
                    return new JsonObject { ["ok"] = false, ["error"] = $"unknown command: {cmd}" };
            }
        }
    }

    /// <summary>The held credentials, the access key left out.</summary>
    private JsonObject Credentials() => new()
    {
        ["ok"] = true,
        ["has_credentials"] = _credentials != null,
        ["device_id"] = _credentials?["device_id"]?.DeepClone(),
        ["server_url"] = _credentials?["server_url"]?.DeepClone(),
        ["owner_sid"] = _credentials?["owner_sid"]?.DeepClone()
    };
}
