/*
 * Records application log messages in an in-memory ring of recent entries, raises LogAdded for
 * live viewers and appends each line to size-rotated files under the log directory. Write is the
 * single path. It enqueues and notifies, then under one lock appends to logs.log, copies WARN and
 * ERROR lines to error.log and copies lines with remote-desktop tags to remote-desktop.log. ERROR
 * entries are also posted to the server in the background once Config is set and logged in. File
 * and network failures are swallowed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace CoreControl.Services;

/// <summary>
/// Declaration order sets severity, which the minLevel filter compares with &gt;=.
/// </summary>
public enum LogLevel { DEBUG, INFO, WARN, ERROR }

public class LogEntry
{
    public DateTime Timestamp { get; init; }
    public LogLevel Level { get; init; }
    public string Message { get; init; } = "";
    public string? Stack { get; init; }

    /// <summary>
    /// Shows only the time of day, while the file line written by Write also carries the date.
    /// </summary>
    public string Formatted => Stack != null
        ? $"[{Timestamp:HH:mm:ss.fff}] [{Level,-5}] {Message}\n{Stack}"
        : $"[{Timestamp:HH:mm:ss.fff}] [{Level,-5}] {Message}";
}

public class LogService
{
    public static readonly string LogDir;
    private static readonly string LogsFile;
    private static readonly string ErrorFile;
    private static readonly string RdLogFile;
    private static readonly object _lock;

    // Size-based rolling with 4 generations (logs.log + logs.1-3.log); see AppendRolling.
    private static string ResolveLogDir()
    {
        // LocalAppData\<install dir>\logs, falling back to the app directory.
        try
        {
            // Both the folder lookup and the Combine are inside the try, so any failure falls back
            // to the app's base directory.
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(localAppData))
                return Path.Combine(localAppData, BrandConfig.InstallDirName, "logs");
        }
        catch { }
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
    }

    private const long MaxLogBytes = 32L * 1024 * 1024;
    private const int MaxRollovers = 3;
    /// <summary>
    /// Holds the cached byte size for each log path and is read and updated only inside
    /// AppendRolling, which Write calls while holding _lock.
    /// </summary>
    private static readonly Dictionary<string, long> _fileSizes = new();

    /// <summary>
    /// Raised synchronously on the logging thread for every entry, before the file write.
    /// </summary>
    public static event Action<LogEntry>? LogAdded;

    // Set at startup so the service can ship errors to the server over HTTP.
    // Nullable: null until it has been wired.
    public static ConfigService? Config { get; set; }

    // Ring buffer: bounded queue, oldest entries trimmed past MaxRecentLogs
    static readonly ConcurrentQueue<LogEntry> _recentLogs = new();
    const int MaxRecentLogs = 2000;

    /// <summary>
    /// The file paths depend on LogDir, so it is resolved first; if creating the directory fails,
    /// each later append fails inside Write's catch.
    /// </summary>
    static LogService()
    {
        LogDir = ResolveLogDir();
        LogsFile = Path.Combine(LogDir, "logs.log");
        ErrorFile = Path.Combine(LogDir, "error.log");
        RdLogFile = Path.Combine(LogDir, "remote-desktop.log");
        _lock = new object();
        // Best-effort create. Write() also wraps each call in try/catch in
        // case the disk goes away mid-session.
        try { Directory.CreateDirectory(LogDir); } catch { }
    }

    public static void Debug(string message) => Write(LogLevel.DEBUG, message);
    public static void Info(string message) => Write(LogLevel.INFO, message);
    public static void Warn(string message) => Write(LogLevel.WARN, message);
    public static void Error(string message) => Write(LogLevel.ERROR, message);

    public static void Error(string message, Exception ex)
    {
        // Only the exception type's short name and message go into the line, e.g. "save failed |
        // IOException: disk full", while the stack trace travels separately.
        var fullMessage = $"{message} | {ex.GetType().Name}: {ex.Message}";
        Write(LogLevel.ERROR, fullMessage, ex.StackTrace);
    }

    /// <summary>Snapshot of up to 2000 recent log entries — used by the UI to populate the viewer.</summary>
    public static List<LogEntry> GetRecentLogs() => new(_recentLogs);

    /// <summary>Snapshot filtered to entries at or above <paramref name="minLevel"/> (severity order DEBUG&lt;INFO&lt;WARN&lt;ERROR).</summary>
    public static List<LogEntry> GetRecentLogs(LogLevel minLevel) =>
        [.._recentLogs.Where(e => e.Level >= minLevel)];

    /// <summary>Clear the in-memory log buffer (does NOT delete on-disk logs).</summary>
    public static void ClearBuffer()
    {
        // Dequeues until the buffer is empty, leaving the on-disk files and the size cache
        // untouched.
        while (_recentLogs.TryDequeue(out _)) { }
    }

    static void Write(LogLevel level, string message, string? stack = null)
    {
        var entry = new LogEntry
        {
            Timestamp = DateTime.Now,
            Level = level,
            Message = message,
            Stack = stack
        };

        _recentLogs.Enqueue(entry);
        // Trimming after each enqueue keeps the buffer near 2000 entries, though concurrent
        // writers can push the count briefly above it.
        while (_recentLogs.Count > MaxRecentLogs)
            _recentLogs.TryDequeue(out _);

        LogAdded?.Invoke(entry);

        var line = $"[{entry.Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{level,-5}] {message}";

        lock (_lock)
        {
            try
            {
                // The stack, when present, goes only to logs.log, while error.log and
                // remote-desktop.log get the single line.
                AppendRolling(LogsFile, line + Environment.NewLine);
                if (stack != null)
                    AppendRolling(LogsFile, stack + Environment.NewLine);

                if (level is LogLevel.ERROR or LogLevel.WARN)
                    AppendRolling(ErrorFile, line + Environment.NewLine);

                // Remote-desktop pipeline, inbox, FRP and test-harness tags
                // are mirrored into remote-desktop.log.
                if (message.Contains("[rd-") || message.Contains("[h264-") || message.Contains("[mjpeg-") ||
                    message.Contains("[pvnc-") || message.Contains("[scrcpy-") || message.Contains("[ib-ws") ||
                    message.Contains("[ib-host") || message.Contains("[frp") || message.Contains("[admin-rd-test") ||
                    message.Contains("[win-h264-") || message.Contains("[win-mjpeg-") || message.Contains("[win-pvnc-") ||
                    message.Contains("[and-h264-") || message.Contains("[and-mjpeg-") || message.Contains("[and-scrcpy-") ||
                    message.Contains("[h264-client") || message.Contains("[mjpeg-client") || message.Contains("[scrcpy-client") ||
                    message.Contains("[snap-") || message.Contains("[sei-probe"))
                    AppendRolling(RdLogFile, line + Environment.NewLine);
            }
            catch
            {
                // file write failed — logging must never throw
            }
        }

        // The task is discarded, so the HTTP post runs in the background and Write returns without
        // waiting for it.
        if (level == LogLevel.ERROR && Config?.IsLoggedIn == true)
            _ = SendToServerAsync(level.ToString().ToLower(), message, stack);
    }

    private static void AppendRolling(string path, string text)
    {
        var bytes = Encoding.UTF8.GetByteCount(text);
        long size;
        // The first append to a path reads its length from disk, and after that the size is
        // tracked only in memory.
        if (!_fileSizes.TryGetValue(path, out size))
        {
            try { size = File.Exists(path) ? new FileInfo(path).Length : 0; }
            catch { size = 0; }
        }

        // With the 32 MB limit of 33,554,432 bytes, a file at 33,554,400 bytes that receives 100
        // more bytes is rotated first, and the text starts a fresh file.
        if (size + bytes > MaxLogBytes)
        {
            Rotate(path);
            size = 0;
        }

        File.AppendAllText(path, text);
        // After a rotation, this stores just the size of the new text.
        _fileSizes[path] = size + bytes;
    }

    private static void Rotate(string path)
    {
        try
        {
            var dir = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(dir)) return;
            var stem = Path.GetFileNameWithoutExtension(path);
            var ext = Path.GetExtension(path);

            // For logs.log, Gen(2) is logs.2.log, and error.log rotates through error.1.log to
            // error.3.log in the same way.
            string Gen(int n) => Path.Combine(dir, $"{stem}.{n}{ext}");

            // logs.3.log (oldest) falls off first.
            try { if (File.Exists(Gen(MaxRollovers))) File.Delete(Gen(MaxRollovers)); } catch { }

            // Shift logs.2.log -> logs.3.log, logs.1.log -> logs.2.log.
            for (int i = MaxRollovers - 1; i >= 1; i--)
            {
                // Moving from the highest number down frees each target before the next move lands
                // on it.
                try { if (File.Exists(Gen(i))) File.Move(Gen(i), Gen(i + 1), true); } catch { }
            }

            // Roll current log into logs.1.log.
            if (File.Exists(path)) File.Move(path, Gen(1), true);
        }
        catch { }
    }

    private static async Task SendToServerAsync(string level, string message, string? stack)
    {
        try
        {
            // Config is a settable static, so it is checked again here.
            if (Config is null) return;

            using var http = CoreControl.Domain.Net.AiHttpClientFactory.Create();
            // Errors go to {ServerUrl}/errors, with any trailing slash on the server URL removed
            // first.
            var url = Config.ServerUrl.TrimEnd('/') + "/errors";

            var body = JsonSerializer.Serialize(new
            {
                level,
                message,
                stack,
                app_version = UpdateService.CurrentVersion,
                os_version = Environment.OSVersion.ToString(),
                deviceId = Config.DeviceId,
                hostname = Environment.MachineName,
                platformName = "Windows"
            });

            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            request.Headers.Add("Authorization", $"Bearer {Config.AccessKey}");
            // The response status is not checked, and any exception, including a failed send, is
            // swallowed.
            await http.SendAsync(request);
        }
        catch { }
    }
}
