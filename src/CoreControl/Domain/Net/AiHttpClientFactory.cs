using System.Net.Http;

namespace CoreControl.Domain.Net;

/// <summary>
/// Makes the HttpClient for each call to the server; the caller disposes it.
/// </summary>
public static class AiHttpClientFactory
{
    /// <summary>A new client with the framework's defaults.</summary>
    public static HttpClient Create() => new();
}
