using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CoreControl.Services
{
    /// <summary>
    /// Reports a model/engine combination that the CLI engine refused back to
    /// the server (POST {server}/config/engine-refusal). The engine's raw text
    /// is sent verbatim, clipped to 300 chars, instead of being paraphrased.
    /// </summary>
    public static class EngineRefusalReporter
    {
        /// <summary>
        /// Keys are "model|engine"; the byte value is unused, the dictionary serves as a
        /// thread-safe set that lives as long as the process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> Sent = new();
        private static readonly Regex RequiredVersion = new(
            @"version \d+\.\d+\.\d+ or (newer|later|higher)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// True when a failed CLI result is an engine/model-selection refusal.
        /// Two signatures:
        ///  - "unrecognized_model" — the model id is not known.
        ///  - a version-floor complaint, e.g. "... version 2.1.113 or newer."
        /// </summary>
        public static bool IsEngineRefusal(string raw)
        {
            // Throws on a null raw; callers pass the CLI's failure text. "unrecognized_model"
            // matches in any letter case.
            return raw.Contains("unrecognized_model", StringComparison.OrdinalIgnoreCase) ||
                   RequiredVersion.IsMatch(raw);
        }

        /// <summary>
        /// Fire-and-forget: never blocks the caller, never throws, at most one
        /// report per (model, engine) per app lifetime. A failed send allows a
        /// later retry.
        /// </summary>
        public static void Report(ConfigService config, string model, string engine, string raw)
        {
            // An empty model or missing access key skips the report without claiming the key, so a
            // later call with both set can still send.
            if (config == null || string.IsNullOrWhiteSpace(model) || string.IsNullOrEmpty(config.AccessKey)) return;
            // Per (model, engine): several engines may share one model id.
            var key = model + "|" + engine;
            // TryAdd claims the key before the task starts, so two concurrent calls for the same
            // pair send one report, not two.
            if (!Sent.TryAdd(key, 0)) return;   // claim synchronously, before the task
            _ = Task.Run(async () =>
            {
                try
                {
                    using var http = CoreControl.Domain.Net.AiHttpClientFactory.Create();
                    var payload = JsonSerializer.Serialize(new
                    {
                        model,
                        engine,
                        raw = raw.Length > 300 ? raw[..300] : raw,
                        deviceId = config.DeviceId
                    });
                    var req = new HttpRequestMessage(HttpMethod.Post,
                        config.ServerUrl.TrimEnd('/') + "/config/engine-refusal")
                    {
                        Content = new StringContent(payload, Encoding.UTF8, "application/json")
                    };
                    req.Headers.Add("Authorization", "Bearer " + config.AccessKey);
                    using var resp = await http.SendAsync(req);
                    // Any HTTP status, including 4xx or 5xx, counts as sent and keeps the key
                    // claimed; only an exception frees it.
                    LogService.Info($"[claude-cli] reported {model} refused by engine {engine ?? "(unknown)"} → HTTP {(int)resp.StatusCode}");
                }
                catch (Exception ex)
                {
                    // Releasing the key lets the next refusal for this pair try again; without
                    // this one network error would block reporting for the rest of the process.
                    Sent.TryRemove(key, out _);   // transient failure: allow a later retry
                    LogService.Warn("[claude-cli] engine refusal report failed: " + ex.Message);
                }
            });
        }
    }
}
