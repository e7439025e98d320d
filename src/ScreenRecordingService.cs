using System.Diagnostics;
using System.IO;

namespace CoreControl.Services;

/// <summary>
/// Holds at most one long-running recording per instance; the process and path fields are shared
/// state, so start and stop on the same instance must not race.
/// </summary>
public class ScreenRecordingService
{
    private Process? _recordingProcess;
    private string? _currentOutputPath;

    public Task<string> StartScreenRecordingAsync(string? outputPath)
    {
        try
        {
            // A process that has already exited is treated as no recording, so a crashed ffmpeg
            // does not block a new start.
            if (_recordingProcess != null && !_recordingProcess.HasExited)
                return Task.FromResult("Error: A recording is already in progress. Stop it first.");

            // Default name has one-second resolution; two recordings started in the same second
            // overwrite each other because of -y.
            _currentOutputPath = outputPath ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                $"recording_{DateTime.Now:yyyyMMdd_HHmmss}.mp4");

            var dir = Path.GetDirectoryName(_currentOutputPath);
            // GetDirectoryName returns null for a root path and "" for a bare file name; neither
            // needs creating.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Stdin is redirected so StopScreenRecordingAsync can send ffmpeg its quit key;
            // without it the only way to stop is a kill, which leaves an unplayable mp4.
            var psi = new ProcessStartInfo("ffmpeg")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList quotes each entry, so an output path with spaces needs no manual
            // escaping.
            foreach (var arg in new[] { "-f", "gdigrab", "-framerate", "30", "-i", "desktop",
                         "-c:v", "libx264", "-preset", "ultrafast", "-y", _currentOutputPath })
                psi.ArgumentList.Add(arg);

            // An ffmpeg that exited without a stop is released before its place is taken.
            _recordingProcess?.Dispose();
            _recordingProcess = Process.Start(psi);
            if (_recordingProcess == null)
                return Task.FromResult("Error: Failed to start ffmpeg. Is ffmpeg installed and in PATH?");
            // Both output streams are drained in the background, so ffmpeg's progress lines cannot
            // fill a pipe and stall a long recording.
            _recordingProcess.BeginOutputReadLine();
            _recordingProcess.BeginErrorReadLine();

            return Task.FromResult($"Screen recording started. Output: {_currentOutputPath}\nUse StopScreenRecording to finish.");
        }
        catch (Exception ex)
        {
            return Task.FromResult($"Error: {ex.Message}. Make sure ffmpeg is installed and in PATH.");
        }
    }

    public async Task<string> StopScreenRecordingAsync()
    {
        try
        {
            if (_recordingProcess == null || _recordingProcess.HasExited)
                return "Error: No active recording to stop.";

            // Send "q" to ffmpeg to stop recording gracefully
            await _recordingProcess.StandardInput.WriteAsync("q");
            // Closing stdin after the "q" also signals end of input in case ffmpeg is not reading
            // keys.
            _recordingProcess.StandardInput.Close();

            // Wait up to 10s for ffmpeg to finalize the file
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try
            {
                await _recordingProcess.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Killing after the 10 s timeout may leave the mp4 without its index; the file is
                // still reported below if it exists.
                _recordingProcess.Kill(entireProcessTree: true);
            }

            var outputPath = _currentOutputPath;
            // Fields are cleared before the size check so a failure reading the file still leaves
            // the service ready for a new recording.
            _recordingProcess.Dispose();
            _recordingProcess = null;
            _currentOutputPath = null;

            if (outputPath != null && File.Exists(outputPath))
            {
                var fi = new FileInfo(outputPath);
                return $"Recording saved: {outputPath} ({fi.Length / 1024.0 / 1024.0:F1} MB)";
            }
            return "Recording stopped. File: " + (outputPath ?? "unknown");
        }
        catch (Exception ex)
        {
            return $"Error stopping recording: {ex.Message}";
        }
    }

    public async Task<string> CaptureGifAsync(int durationSeconds, string? outputPath)
    {
        try
        {
            outputPath ??= Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                $"capture_{DateTime.Now:yyyyMMdd_HHmmss}.gif");

            var dir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var psi = new ProcessStartInfo("ffmpeg")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // -t bounds the capture to durationSeconds; -t sits before -i, so it limits input
            // reading rather than output length.
            foreach (var arg in new[] { "-f", "gdigrab", "-framerate", "10", "-t", durationSeconds.ToString(), "-i", "desktop",
                         "-vf", "fps=10,scale=800:-1:flags=lanczos", "-y", outputPath })
                psi.ArgumentList.Add(arg);

            using var proc = Process.Start(psi);
            // Stderr is drained before waiting on exit; ffmpeg writes progress there and a full
            // pipe would block it forever. Stdout is redirected but never read, which ffmpeg does
            // not fill in this mode.
            var error = await proc!.StandardError.ReadToEndAsync();
            await proc.WaitForExitAsync();

            if (File.Exists(outputPath))
            {
                var fi = new FileInfo(outputPath);
                return $"GIF captured: {outputPath} ({fi.Length / 1024.0:F1} KB, {durationSeconds}s)";
            }
            return "Error capturing GIF: " + error;
        }
        catch (Exception ex)
        {
            return $"Error: {ex.Message}. Make sure ffmpeg is installed and in PATH.";
        }
    }

    public Task<string> TextToSpeechAsync(string text)
    {
        // Base64 carries the text into the script so quotes, dollars and newlines in it cannot
        // break out of the single-quoted literal or the -Command argument.
        var encodedText = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));
        return RunPowershellAsync(
            $"$ErrorActionPreference = 'Stop'; Add-Type -AssemblyName System.Speech; " +
            $"$synth = New-Object System.Speech.Synthesis.SpeechSynthesizer; " +
            $"$synth.Speak([System.Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('{encodedText}'))); " +
            $"'Speech completed.'");
    }

    private static async Task<string> RunPowershellAsync(string script)
    {
        try
        {
            var psi = new ProcessStartInfo("powershell", $"-NoProfile -Command \"{script}\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            var output = await proc!.StandardOutput.ReadToEndAsync();
            var error = await proc.StandardError.ReadToEndAsync();
            await proc.WaitForExitAsync();
            // Output wins over stderr: non-empty stdout is returned even when warnings were also
            // written; "Done" only when both are blank.
            return string.IsNullOrWhiteSpace(output) ? (string.IsNullOrWhiteSpace(error) ? "Done" : "Error: " + error) : output.Trim();
        }
        catch (Exception ex)
        {
            return "Error: " + ex.Message;
        }
    }
}
