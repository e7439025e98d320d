using System.Diagnostics;
using System.Threading.Tasks;

namespace CoreControl.Helpers;

/// <summary>
/// Runs a program with no shell and no window and answers with its result as text: trimmed stdout
/// when it has text, else "Error: " and stderr, else "Done".
/// </summary>
public static class ProcessRunner
{
    /// <summary>
    /// Runs fileName with arguments; past timeoutMs the process tree is killed and an error text
    /// comes back. A program that cannot start gives "Error: " and the reason.
    /// </summary>
    public static async Task<string> RunAsync(string fileName, string arguments, int timeoutMs)
    {
        try
        {
            var psi = new ProcessStartInfo(fileName, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var proc = Process.Start(psi)!;
            // Both streams are read at once, so a full stderr pipe cannot stall the process.
            var output = proc.StandardOutput.ReadToEndAsync();
            var error = proc.StandardError.ReadToEndAsync();
            using var cts = new CancellationTokenSource(timeoutMs);
            try
            {
                await proc.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                return $"Error: {fileName} timed out after {timeoutMs} ms";
            }

            var stdout = await output;
            var stderr = await error;
            return string.IsNullOrWhiteSpace(stdout)
                ? string.IsNullOrWhiteSpace(stderr) ? "Done" : $"Error: {stderr.Trim()}"
                : stdout.Trim();
        }
        catch (Exception ex)
        {
            return $"Error: {ex.Message}";
        }
    }
}
