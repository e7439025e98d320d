using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CoreControl.Domain.Net;

namespace CoreControl.Helpers;

/// <summary>
/// Sends JSON requests with a bearer token and returns the response body as text, whatever the HTTP
/// status.
/// </summary>
public static class HttpClientHelper
{
    /// <summary>
    /// Posts jsonBody as UTF-8 "application/json" and returns the raw response text.
    /// </summary>
    public static async Task<string> PostJsonAsync(string url, string jsonBody, string accessKey, int timeoutSeconds = 5)
    {
        // Creates a fresh client on each call and disposes it when the method returns.
        using var http = AiHttpClientFactory.Create();
        http.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
        var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(jsonBody, Encoding.UTF8, "application/json")
        };
        // The key is added as given after "Bearer ", so an empty key still sends the header.
        req.Headers.Add("Authorization", "Bearer " + accessKey);
        var response = await http.SendAsync(req);
        // The body is returned even for error statuses, so callers must read error payloads
        // themselves.
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Same as PostJsonAsync, but sends a GET with no body.
    /// </summary>
    public static async Task<string> GetJsonAsync(string url, string accessKey, int timeoutSeconds = 10)
    {
        using var http = AiHttpClientFactory.Create();
        http.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Add("Authorization", "Bearer " + accessKey);
        var response = await http.SendAsync(req);
        return await response.Content.ReadAsStringAsync();
    }
}
