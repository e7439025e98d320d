using System.Diagnostics;
using System.Text;
using System.Text.Json;
using CoreControl.Domain.Net;
using CoreControl.Helpers;

namespace CoreControl.Services;

/// <summary>
/// Authentication with the server — OAuth (browser popup) and email + password sign-in.
/// </summary>
public class AuthService
{
    private readonly ConfigService _config;

    public AuthService(ConfigService config)
    {
        _config = config;
    }

    /// <summary>
    /// OAuth login: opens browser → provider → server callback → access token delivered.
    /// The token arrives in a file under the app data folder, we poll for it.
    /// </summary>
    public async Task<string?> LoginWithProviderAsync(string provider)
    {
        string url = _config.ServerUrl + "/auth/" + provider;
        LogService.Info("Opening OAuth: " + url);
        // UseShellExecute hands the URL to the default browser; the token comes back only through
        // the file polled below.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

        // Poll for a token file at %APPDATA%\<InstallDirName>\pending_token.txt
        string tokenFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            BrandConfig.InstallDirName, "pending_token.txt");
        LogService.Info("[auth] Polling for token file: " + tokenFile);
        // With 120 iterations of a 1 s delay the wait is about 2 minutes. An empty token file is
        // deleted and polling continues.
        for (int i = 0; i < 120; i++) // 2 minutes max
        {
            await Task.Delay(1000);
            if (File.Exists(tokenFile))
            {
                try
                {
                    var token = File.ReadAllText(tokenFile).Trim();
                    // The file is deleted right after reading so a stale token is never picked up
                    // by a later login.
                    File.Delete(tokenFile);
                    LogService.Info($"[auth] Token file found! Length={token.Length}");
                    if (!string.IsNullOrWhiteSpace(token)) return token;
                }
                catch (Exception ex) { LogService.Error("[auth] Failed to read login token", ex); }
            }
        }

        LogService.Warn("[auth] Login polling timed out after 120s");
        return null;
    }

    /// <summary>
    /// Direct email + password sign-in (no browser). POSTs to <c>/auth/login</c>; on success the
    /// server returns a token. Returns <c>(token, name, null)</c> or
    /// <c>(null, null, error)</c>.
    /// </summary>
    public async Task<(string? token, string? name, string? error)> LoginWithPasswordAsync(string email, string password)
    {
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
            return (null, null, "Enter email and password");
        try
        {
            string url = _config.ServerUrl + "/auth/login";
            string json = JsonSerializer.Serialize(new { email = email.Trim(), password });
            using var http = AiHttpClientFactory.Create();
            var req = new HttpRequestMessage(HttpMethod.Post, url)
            { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            var resp = await http.SendAsync(req);
            string body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                string msg = $"Login failed ({(int)resp.StatusCode})";
                // A server error message overrides the generic status text when the body is JSON
                // with an "error" string; non-JSON bodies keep the status text.
                try { if (JsonDocument.Parse(body).RootElement.TryGetProperty("error", out var e)) msg = e.GetString() ?? msg; } catch { }
                LogService.Warn($"[auth] /auth/login {(int)resp.StatusCode}: {msg}");
                return (null, null, msg);
            }
            var doc = JsonDocument.Parse(body);
            var token = doc.RootElement.TryGetProperty("token", out var t) ? t.GetString() : null;
            var name = doc.RootElement.TryGetProperty("name", out var n) ? n.GetString() : null;
            // A 2xx response without a token is still treated as failure, so a success never
            // carries a null token.
            if (string.IsNullOrEmpty(token)) return (null, null, "Server returned no token");
            LogService.Info($"[auth] /auth/login OK, token length={token.Length}");
            return (token, name, null);
        }
        catch (Exception ex)
        {
            LogService.Warn("[auth] /auth/login network error: " + ex.Message);
            return (null, null, "Network error: " + ex.Message);
        }
    }

    /// <summary>
    /// Fetch user info from /me using API key.
    /// </summary>
    public async Task<(string name, string email, double credits)?> FetchUserInfoAsync(string accessKey)
    {
        try
        {
            // The key goes only in the bearer header, so it stays out of URLs and their logs.
            string url = _config.ServerUrl + "/me";
            // Only the last four key characters are logged. A key shorter than 4 throws here and
            // ends up as a null result.
            LogService.Info("[auth] GET " + url + " key=***" + accessKey[^4..]);
            var json = await HttpClientHelper.GetJsonAsync(url, accessKey);
            // The log is capped at 200 characters of the response body.
            LogService.Info("[auth] /me response: " + (json.Length > 200 ? json[..200] : json));
            var obj = JsonDocument.Parse(json).RootElement;
            string name = obj.GetProperty("name").GetString() ?? "user";
            string email = obj.TryGetProperty("email", out var e) ? e.GetString() ?? "" : "";
            // name and credits are required, and a missing one throws and yields null; email is
            // optional and defaults to empty.
            double credits = obj.GetProperty("credits").GetDouble();
            return (name, email, credits);
        }
        catch (Exception ex) { LogService.Warn("[auth] FetchUserInfo failed: " + ex.Message); return null; }
    }
}
