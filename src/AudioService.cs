/*
 * Reports and changes Windows audio state through NAudio's Core Audio wrappers and returns every
 * outcome as a human-readable string wrapped in a completed Task. Each call opens its own
 * MMDeviceEnumerator, looks up the default playback (Multimedia role) or capture (Communications
 * role) endpoint, and disposes the enumerator on return, so no device state is held between calls.
 * Volumes cross the API as 0.0–1.0 scalars and are shown as whole percents. Switching the default
 * device has no Core Audio path here; it instead runs a PowerShell script that uses the
 * AudioDeviceCmdlets module, installing it for the current user when it is missing.
 */
using System.Text;
using CoreControl.Helpers;
using NAudio.CoreAudioApi;

namespace CoreControl.Services;

/// <summary>
/// Audio control via NAudio (Core Audio APIs).
/// Covers master volume, mute, per-app session control, and device enumeration.
/// </summary>
public class AudioService
{
    /// <summary>Get the current default playback device volume and mute state.</summary>
    public Task<string> GetVolumeAsync()
    {
        using var enumerator = new MMDeviceEnumerator();
        var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        var vol = device.AudioEndpointVolume;
        bool muted = vol.Mute;
        // The cast truncates rather than rounds, so a scalar of 0.499 reads as 49%.
        int percent = (int)(vol.MasterVolumeLevelScalar * 100);
        return Task.FromResult($"Volume: {percent}% | Muted: {muted} | Device: {device.FriendlyName}");
    }

    /// <summary>Set the master volume (0–100) on the default playback device.</summary>
    public Task<string> SetVolumeAsync(int percent)
    {
        // Clamping maps out-of-range input to the nearest bound: 150 becomes 100 (scalar 1.0f) and
        // -5 becomes 0, so the scalar setter only ever receives 0.0–1.0.
        percent = Math.Clamp(percent, 0, 100);
        using var enumerator = new MMDeviceEnumerator();
        // There is no try here or in the other playback methods, so a failed lookup surfaces as an
        // exception to the caller, unlike the microphone methods below.
        var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        device.AudioEndpointVolume.MasterVolumeLevelScalar = percent / 100.0f;
        return Task.FromResult($"Volume set to {percent}%");
    }

    /// <summary>Mute or unmute the default playback device.</summary>
    public Task<string> SetMuteAsync(bool mute)
    {
        using var enumerator = new MMDeviceEnumerator();
        var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        device.AudioEndpointVolume.Mute = mute;
        return Task.FromResult($"Mute: {mute}");
    }

    /// <summary>List all playback and recording devices (speakers, headphones, microphones) with current state.</summary>
    public Task<string> ListAudioDevicesAsync()
    {
        using var enumerator = new MMDeviceEnumerator();
        var sb = new StringBuilder();

        // ── Output devices (Render) ──
        sb.AppendLine("=== Output Devices (Speakers/Headphones) ===");
        // Only Active endpoints are listed; disabled or unplugged devices are skipped.
        var outputs = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
        foreach (var device in outputs)
        {
            int vol = (int)(device.AudioEndpointVolume.MasterVolumeLevelScalar * 100);
            sb.AppendLine($"  {device.FriendlyName} | Volume: {vol}% | Muted: {device.AudioEndpointVolume.Mute}");
        }

        // ── Input devices (Capture) ──
        sb.AppendLine("\n=== Input Devices (Microphones) ===");
        // Capture devices are listed by name only, without volume or mute.
        var inputs = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
        foreach (var device in inputs)
        {
            sb.AppendLine($"  {device.FriendlyName}");
        }

        // TrimEnd drops the newline left by the final AppendLine; with no capture devices the
        // string ends at the input header.
        return Task.FromResult(sb.ToString().TrimEnd());
    }

    /// <summary>List all active audio sessions with PID, app name, volume, and mute state.</summary>
    public Task<string> ListAudioSessionsAsync()
    {
        using var enumerator = new MMDeviceEnumerator();
        var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        var sessions = device.AudioSessionManager.Sessions;

        var sb = new StringBuilder();
        // Column widths 8, 30 and 10 left-align the rows below under these headers; names longer
        // than 30 characters push later columns right.
        sb.AppendLine($"{"PID",-8} {"App",-30} {"Volume",-10} {"Muted"}");
        sb.AppendLine(new string('-', 60));

        for (int i = 0; i < sessions.Count; i++)
        {
            var session = sessions[i];
            int vol = (int)(session.SimpleAudioVolume.Volume * 100);
            // The label prefers "System Sounds", then the session's display name, and falls back
            // to the PID text when the display name is null or empty.
            var name = session.IsSystemSoundsSession ? "System Sounds" : 
                       (string.IsNullOrEmpty(session.DisplayName) ? $"PID {session.GetProcessID}" : session.DisplayName);
            sb.AppendLine($"{session.GetProcessID,-8} {name,-30} {vol + "%",-10} {session.SimpleAudioVolume.Mute}");
        }

        return Task.FromResult(sb.ToString().TrimEnd());
    }

    /// <summary>Set volume (0-100) for the first audio session belonging to a specific PID.</summary>
    public Task<string> SetAppVolumeAsync(int pid, int percent)
    {
        percent = Math.Clamp(percent, 0, 100);
        using var enumerator = new MMDeviceEnumerator();
        var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        var sessions = device.AudioSessionManager.Sessions;

        for (int i = 0; i < sessions.Count; i++)
        {
            // Only the first session whose process ID matches is changed; other sessions of the
            // same process keep their volume.
            if ((int)sessions[i].GetProcessID == pid)
            {
                sessions[i].SimpleAudioVolume.Volume = percent / 100.0f;
                return Task.FromResult($"Set volume for PID {pid} to {percent}%");
            }
        }

        // A missing PID is reported as a returned error string, not thrown.
        return Task.FromResult($"Error: No audio session for PID {pid}");
    }

    /// <summary>Set the default playback device by name using AudioDeviceCmdlets.</summary>
    public async Task<string> SetDefaultAudioDeviceAsync(string deviceName)
    {
        try
        {
            // The name travels as Base64 so its characters never appear literally in the script
            // text and need no quoting there. A null name becomes empty, and PowerShell's -like
            // "**" then matches every playback device, so the first one is chosen.
            string encodedName = Convert.ToBase64String(Encoding.UTF8.GetBytes(deviceName ?? ""));
            // The await sits inside the try so any failure from launching or running the script
            // comes back as an error string; if nothing matches, the script lists the available
            // playback names instead.
            return await RunPowerShellAsync($@"
                $ErrorActionPreference = 'Stop'
                $name = [System.Text.Encoding]::UTF8.GetString([System.Convert]::FromBase64String('{encodedName}'))
                if (-not (Get-Module -ListAvailable AudioDeviceCmdlets)) {{
                    Install-Module AudioDeviceCmdlets -Force -Scope CurrentUser
                }}
                Import-Module AudioDeviceCmdlets
                $device = Get-AudioDevice -List | Where-Object {{ $_.Name -like ""*$name*"" -and $_.Type -eq 'Playback' }}
                if ($device) {{
                    Set-AudioDevice -ID $device[0].ID | Out-Null
                    ""Default audio device set to: $($device[0].Name)""
                }} else {{
                    ""Error: No playback device matching '$name' found. Available devices:""
                    Get-AudioDevice -List | Where-Object {{ $_.Type -eq 'Playback' }} | ForEach-Object {{ ""  $($_.Name)"" }}
                }}
            ", 30000);
        }
        catch (Exception ex) { return "Error setting default audio device: " + ex.Message; }
    }

    /// <summary>Set the default recording device by name using AudioDeviceCmdlets.</summary>
    public async Task<string> SetDefaultRecordingDeviceAsync(string deviceName)
    {
        try
        {
            string encodedName = Convert.ToBase64String(Encoding.UTF8.GetBytes(deviceName ?? ""));
            // Same script as the playback version, with the device type filter set to 'Recording'.
            return await RunPowerShellAsync($@"
                $ErrorActionPreference = 'Stop'
                $name = [System.Text.Encoding]::UTF8.GetString([System.Convert]::FromBase64String('{encodedName}'))
                if (-not (Get-Module -ListAvailable AudioDeviceCmdlets)) {{
                    Install-Module AudioDeviceCmdlets -Force -Scope CurrentUser
                }}
                Import-Module AudioDeviceCmdlets
                $device = Get-AudioDevice -List | Where-Object {{ $_.Name -like ""*$name*"" -and $_.Type -eq 'Recording' }}
                if ($device) {{
                    Set-AudioDevice -ID $device[0].ID | Out-Null
                    ""Default recording device set to: $($device[0].Name)""
                }} else {{
                    ""Error: No recording device matching '$name' found. Available devices:""
                    Get-AudioDevice -List | Where-Object {{ $_.Type -eq 'Recording' }} | ForEach-Object {{ ""  $($_.Name)"" }}
                }}
            ", 30000);
        }
        catch (Exception ex) { return "Error setting default recording device: " + ex.Message; }
    }

    /// <summary>Get the current default microphone (recording) volume.</summary>
    public Task<string> GetMicrophoneVolumeAsync()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // The Communications role is used here, while playback uses Multimedia, so the default
            // microphone read and set can differ from the multimedia default capture device.
            var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            int vol = (int)(device.AudioEndpointVolume.MasterVolumeLevelScalar * 100);
            bool muted = device.AudioEndpointVolume.Mute;
            return Task.FromResult($"Microphone volume: {vol}% | Muted: {muted} | Device: {device.FriendlyName}");
        }
        catch (Exception ex) { return Task.FromResult("Error getting microphone volume: " + ex.Message); }
    }

    /// <summary>Set the default microphone (recording) volume (0–100).</summary>
    public Task<string> SetMicrophoneVolumeAsync(int level)
    {
        try
        {
            // Clamped as with playback volume: 250 becomes 100, giving a scalar of 1.0f.
            level = Math.Clamp(level, 0, 100);
            using var enumerator = new MMDeviceEnumerator();
            var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            device.AudioEndpointVolume.MasterVolumeLevelScalar = level / 100.0f;
            return Task.FromResult($"Microphone volume set to {level}%");
        }
        catch (Exception ex) { return Task.FromResult("Error setting microphone volume: " + ex.Message); }
    }

    // ── PowerShell helper ──

    private static async Task<string> RunPowerShellAsync(string script, int timeoutMs = 30000)
    {
        // The whole script is passed after -Command inside one pair of double quotes, so each
        // embedded double quote is escaped as \" first; -NoProfile skips user profile scripts and
        // -ExecutionPolicy Bypass lets the module import run regardless of the machine's policy.
        return await ProcessRunner.RunAsync("powershell.exe",
            "-NoProfile -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"",
            timeoutMs: timeoutMs);
    }
}
