/*
 * Runs Hyper-V PowerShell cmdlets in a child powershell process and returns their text output for
 * listing, starting, stopping, checkpointing and inspecting virtual machines. Each public call
 * goes through RunPowershellAsync. That method first checks a memoized module probe and returns an
 * error without running the script when Hyper-V is absent. Otherwise it runs the script through
 * RunRawAsync and passes the output to PowerShellRunner.StripCliXml. Failures come back as strings
 * starting with "Error:" rather than as exceptions.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

namespace CoreControl.Services;

public class HyperVService
{
    /// <summary>
    /// This stays null until the first probe finishes; it is static, so all instances share one
    /// result for the process lifetime.
    /// </summary>
    private static bool? _hyperVPresent;

    // Memoize the Hyper-V module probe — it's a fresh PowerShell process.
    private static async Task<bool> IsHyperVInstalledAsync()
    {
        if (_hyperVPresent.HasValue) return _hyperVPresent.Value;
        var probe = await RunRawAsync("if (Get-Module -ListAvailable -Name Hyper-V) { 'yes' } else { 'no' }", probeMode: true);
        _hyperVPresent = probe.Trim() == "yes";
        return _hyperVPresent.Value;
    }

    private static async Task<string> RunPowershellAsync(string script)
    {
        // Preflight: on machines without Hyper-V, return a clear message
        // instead of a confusing "not recognized" error.
        if (!await IsHyperVInstalledAsync())
            return "Error: Hyper-V is not installed/enabled on this machine. Enable the 'Hyper-V' Windows feature first.";
        return PowerShellRunner.StripCliXml(await RunRawAsync(script));
    }

    // probeMode returns clean, unwrapped output (the Hyper-V check parses the
    // bare string); otherwise empty-output/empty-error surface as errors.
    private static async Task<string> RunRawAsync(string script, bool probeMode = false)
    {
        try
        {
            // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // quotes and $ in the script are not reinterpreted by the command line.
            var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            var psi = new ProcessStartInfo("powershell", $"-NoProfile -EncodedCommand {encoded}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var proc = Process.Start(psi)!;
            var output = await proc.StandardOutput.ReadToEndAsync();
            var error = await proc.StandardError.ReadToEndAsync();
            await proc.WaitForExitAsync();

            if (probeMode) return output ?? "";

            // Non-empty stdout wins even when stderr also has text, and with neither the result is
            // "Done".
            return string.IsNullOrWhiteSpace(output)
                ? string.IsNullOrWhiteSpace(error) ? "Done" : $"Error: {error.Trim()}"
                : output.Trim();
        }
        catch (Exception ex)
        {
            return $"Error: {ex.Message}";
        }
    }

    // Escapes a value for use inside a single-quoted PowerShell string.
    private static string Quote(string? value) => (value ?? "").Replace("'", "''");

    public Task<string> ListVmsAsync() =>
        RunPowershellAsync("Get-VM | Format-Table Name, State, CPUUsage, @{N='MemoryMB';E={[math]::Round($_.MemoryAssigned/1MB)}}, Uptime -AutoSize | Out-String -Width 200");

    /// <summary>
    /// Setting the preference to Stop turns a cmdlet failure into a terminating error, so the
    /// success sentence is skipped and the error text on stderr comes back as "Error:".
    /// </summary>
    public Task<string> StartVmAsync(string name) =>
        RunPowershellAsync($"$ErrorActionPreference = 'Stop'; Start-VM -Name '{Quote(name)}'; 'VM {Quote(name)} started.'");

    /// <summary>
    /// Names go through Quote, so O'Brien becomes O''Brien inside the single-quoted literal.
    /// </summary>
    public Task<string> StopVmAsync(string name) =>
        RunPowershellAsync($"$ErrorActionPreference = 'Stop'; Stop-VM -Name '{Quote(name)}' -Force; 'VM {Quote(name)} stopped.'");

    public Task<string> SnapshotVmAsync(string name) =>
        RunPowershellAsync($"$ErrorActionPreference = 'Stop'; Checkpoint-VM -Name '{Quote(name)}'; 'Snapshot created for VM {Quote(name)}.'");

    public Task<string> GetVmInfoAsync(string name) =>
        RunPowershellAsync($"Get-VM -Name '{Quote(name)}' | Format-List * | Out-String -Width 200");
}
