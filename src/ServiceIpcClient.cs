using System.IO.Pipes;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;

namespace CoreControl.Services;

/// <summary>
/// Client side of the named-pipe IPC with the sidecar service (the user's
/// interactive Support.WPF talks to the service over
/// `\\.\pipe\&lt;BrandConfig.ServicePipeName&gt;`).
///
/// Wire protocol mirrors <c>src/CoreControl.Service/ServicePipeServer.cs</c>:
/// one JSON object per line in each direction. Connects use a 2s timeout — the
/// service is local and we treat "no response" as "service down" rather
/// than block the UI.
/// </summary>
public static class ServiceIpcClient
{
    public static string ServiceName => BrandConfig.ServiceName;
    public static string PipeName => BrandConfig.ServicePipeName;

    /// <summary>Outcome of a pipe request — present even when the service is unreachable.</summary>
    public sealed class Status
    {
        public bool ServiceInstalled { get; init; }
        public bool ServiceRunning { get; init; }
        public bool FrpUp { get; init; }
        public bool HasCredentials { get; init; }
        public string? TunnelName { get; init; }
        public string? MeshIp { get; init; }
        /// <summary>Free-text reason the pipe could not be reached (or empty if reachable).</summary>
        public string? Detail { get; init; }
    }

    /// <summary>Service status — SCM query, then a pipe status request.</summary>
    public static async Task<Status> GetStatusAsync(CancellationToken ct = default)
    {
        bool installed = false;
        bool running = false;
        try
        {
            using var sc = new ServiceController(ServiceName);
            try
            {
                // Reading Status is what raises InvalidOperationException for a missing service;
                // constructing the controller does not.
                var state = sc.Status;
                installed = true;
                // StartPending counts as running so the pipe is tried while the service is still
                // coming up.
                running = state is ServiceControllerStatus.Running or ServiceControllerStatus.StartPending;
            }
            catch (InvalidOperationException)
            {
                installed = false;
            }
        }
        catch (Exception ex)
        {
            // Other SCM failures, such as access denied, leave installed false and report "service
            // not installed".
            LogService.Warn("[svc-ipc] SCM probe: " + ex.Message);
        }

        if (!installed)
            return new Status { ServiceInstalled = false, Detail = "service not installed" };
        if (!running)
            return new Status { ServiceInstalled = true, ServiceRunning = false, Detail = "service stopped" };

        // Only reached when SCM says running, so a null reply means the pipe itself failed.
        var resp = await SendAsync("status", ct: ct);
        if (resp == null)
            return new Status { ServiceInstalled = true, ServiceRunning = true, Detail = "service running but pipe didn't answer" };

        return new Status
        {
            ServiceInstalled = true,
            ServiceRunning = true,
            FrpUp = TryBool(resp, "frp_up"),
            HasCredentials = TryBool(resp, "has_credentials"),
            TunnelName = TryString(resp, "tunnel_name"),
            MeshIp = TryString(resp, "mesh_ip")
        };
    }

    /// <summary>SET_CREDENTIALS — pipe is admin-gated on the service side; non-admin sender gets "denied".</summary>
    public static Task<JsonElement?> SetCredentialsAsync(string accessKey, string deviceId, string serverUrl,
        CancellationToken ct = default)
        => SendAsync("set_credentials", new { access_key = accessKey, device_id = deviceId, server_url = serverUrl }, ct);

    /// <summary>CLEAR_CREDENTIALS — same gating as SET_CREDENTIALS.</summary>
    public static Task<JsonElement?> ClearCredentialsAsync(CancellationToken ct = default)
        => SendAsync("clear_credentials", null, ct);

    /// <summary>PING — used as a "is the service alive at the IPC layer?" check in tests.</summary>
    public static Task<JsonElement?> PingAsync(CancellationToken ct = default)
        => SendAsync("ping", null, ct);

    /// <summary>Flag the device as user-exited so the service dormants on next service tick.</summary>
    public static Task<JsonElement?> SetUserExitFlagAsync(CancellationToken ct = default)
        => SendAsync("set_user_exit_flag", null, ct);

    /// <summary>Clear the user-exited flag so the service can re-spawn its mesh sidecar.</summary>
    public static Task<JsonElement?> ClearUserExitFlagAsync(CancellationToken ct = default)
        => SendAsync("clear_user_exit_flag", null, ct);

    /// <summary>Ask the service to begin a trusted update on the given channel; waits up to 15 minutes for the answer.</summary>
    public static Task<JsonElement?> BeginTrustedUpdateAsync(string channel, CancellationToken ct = default)
        => SendAsync("begin_trusted_update", new { channel }, ct, responseTimeout: TimeSpan.FromMinutes(15));

    /// <summary>ALRATRA.Support.exe sends pairing intent to the service.</summary>
    public static Task<JsonElement?> ClaimCredentialsAsync(
        string accessKey, string deviceId, string serverUrl,
        string? ownerSid = null, CancellationToken ct = default)
    {
        var payload = new Dictionary<string, object?>
        {
            ["access_key"] = accessKey,
            ["device_id"] = deviceId,
            ["server_url"] = serverUrl
        };
        if (!string.IsNullOrEmpty(ownerSid)) payload["owner_sid"] = ownerSid;
        return SendAsync("claim_credentials", payload, ct);
    }

    /// <summary>ALRATRA.Support.exe requests the service re-evaluate spawning the mesh sidecar.</summary>
    public static Task<JsonElement?> SpawnMeshSidecarAsync(CancellationToken ct = default)
        => SendAsync("spawn_mesh_sidecar", null, ct);

    /// <summary>Just before launching the mesh sidecar, kill any
    /// orphan a crashed prior service instance left behind, so the new launch isn't
    /// refused by the single-instance guard. Best-effort — never throws; returns null
    /// if the service is unreachable.</summary>
    /// <param name="keepPid">Sidecar pid that is confirmed-alive right now and must be left alone.
    /// Pass 0 when there is no live sidecar handle.</param>
    public static Task<JsonElement?> KillMeshOrphansAsync(int keepPid = 0, CancellationToken ct = default)
        => SendAsync("kill_mesh_orphans", new { keep_pid = keepPid }, ct);

    /// <summary>
    /// Ask the service to send the Secure Attention Sequence (Ctrl+Alt+Del) on the
    /// interactive desktop. Best-effort — never throws to the caller.
    /// </summary>
    public static Task<JsonElement?> SendSasAsync(CancellationToken ct = default)
        => SendAsync("send_sas", null, ct);

    // ------------------------------------------------------------------

    private static async Task<JsonElement?> SendAsync(string cmd, object? extra = null,
        CancellationToken ct = default, TimeSpan? responseTimeout = null)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(
                ".", PipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous);

            // ConnectAsync throws TimeoutException after 2 s when no server instance is listening,
            // caught below as null.
            await pipe.ConnectAsync(timeout: 2000, ct).ConfigureAwait(false);

            var payload = new Dictionary<string, object?> { ["cmd"] = cmd };

            // Dictionary payloads (ClaimCredentialsAsync) copy their non-null entries.
            if (extra is IDictionary<string, object?> dictWithNulls)
            {
                foreach (var (k, v) in dictWithNulls)
                    if (v is not null) payload[k] = v;
            }
            else if (extra is not null)
            {
                // Any other anonymous-typed object: copy its non-null properties.
                foreach (var p in extra.GetType().GetProperties())
                {
                    var v = p.GetValue(extra);
                    if (v is not null) payload[p.Name] = v;
                }
            }

            var jsonOut = JsonSerializer.Serialize(payload);

            // AutoFlush so each line reaches the service immediately.
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), bufferSize: 4096, leaveOpen: true)
            {
                AutoFlush = true,
                NewLine = "\n"
            };
            using var reader = new StreamReader(pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: true,
                                                bufferSize: -1, leaveOpen: true);

            await writer.WriteLineAsync(jsonOut.AsMemory(), ct).ConfigureAwait(false);

            using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Default reply wait is 5 s; BeginTrustedUpdateAsync passes 15 minutes. The caller
            // token still cancels either.
            readCts.CancelAfter(responseTimeout ?? TimeSpan.FromSeconds(5));
            // A timed-out read throws OperationCanceledException, caught by the general handler,
            // logged and returned as null.
            var raw = await reader.ReadLineAsync(readCts.Token).ConfigureAwait(false);
            // An empty line or end of stream counts as "no response".
            if (string.IsNullOrEmpty(raw))
                return null;

            using var doc = JsonDocument.Parse(raw);
            // Clone is required because the JsonDocument is disposed at scope end, which would
            // invalidate RootElement.
            return doc.RootElement.Clone();
        }
        catch (System.TimeoutException) { return null; }
        catch (IOException) { return null; }     // pipe was busy / not listening
        catch (UnauthorizedAccessException ex) { LogService.Warn("[svc-ipc] " + cmd + ": pipe ACL denied: " + ex.Message); return null; }
        catch (Exception ex)
        {
            LogService.Warn($"[svc-ipc] {cmd}: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    private static bool TryBool(JsonElement? el, string name)
    {
        if (el is not { } r) return false;
        // Only a JSON true counts; a missing key, "true" string or 1 all read as false.
        return r.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.True;
    }

    private static string? TryString(JsonElement? el, string name)
    {
        if (el is not { } r) return null;
        if (!r.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.String) return null;
        return p.GetString();
    }
}
