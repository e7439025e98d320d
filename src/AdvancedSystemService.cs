using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CoreControl.Services;

/// <summary>
/// Advanced system management via PowerShell and WMI
/// </summary>
public class AdvancedSystemService
{
    #region Accessibility
    /// <summary>
    /// Each probe uses SilentlyContinue, so a missing key gives a null object and the line reports
    /// OFF, Light or Off instead of failing.
    /// </summary>
    public Task<string> GetAccessibilitySettingsAsync() => PS(@"
            $n = (Get-ItemProperty 'HKCU:\Software\Microsoft\Narrator' -ErrorAction SilentlyContinue)
            $mag = (Get-ItemProperty 'HKCU:\Software\Microsoft\ScreenMagnifier' -ErrorAction SilentlyContinue)
            $hc = (Get-ItemProperty 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize' -ErrorAction SilentlyContinue)
            ""Narrator: $(if($n.NarratorEnabled){'ON'}else{'OFF'})""
            ""Magnifier: $(if($mag.Magnification -gt 100){'ON ('+$mag.Magnification+'%)'}else{'OFF'})""
            ""High Contrast: $(if($hc.SystemUsesLightTheme -eq 0){'Dark'}else{'Light'}) theme""
            ""Voice Access: $(if(Get-Process 'VoiceAccess*' -ErrorAction SilentlyContinue){'Running'}else{'Off'})""
        ");

    /// <summary>
    /// Stopping by process name ends every Narrator instance, and ignores the case where none is
    /// running.
    /// </summary>
    public Task<string> ToggleNarratorAsync(bool enable) =>
        enable ? PS("$ErrorActionPreference = 'Stop'; Start-Process narrator.exe; 'Narrator started'") :
                 PS("Stop-Process -Name Narrator -Force -ErrorAction SilentlyContinue; 'Narrator stopped'");

    public Task<string> ToggleMagnifierAsync(bool enable) =>
        enable ? PS("$ErrorActionPreference = 'Stop'; Start-Process magnify.exe; 'Magnifier started'") :
                 PS("Stop-Process -Name Magnify -Force -ErrorAction SilentlyContinue; 'Magnifier stopped'");

    /// <summary>
    /// Enabling only opens the settings page. Disabling writes SystemUsesLightTheme=1, the value
    /// GetAccessibilitySettingsAsync reports as Light.
    /// </summary>
    public Task<string> SetHighContrastAsync(bool enable) =>
        enable ? PS("$ErrorActionPreference = 'Stop'; Start-Process 'ms-settings:easeofaccess-highcontrast'; 'Opening high contrast settings'") :
                 PS("$ErrorActionPreference = 'Stop'; Set-ItemProperty 'HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize' -Name SystemUsesLightTheme -Value 1; 'High contrast disabled'");
    #endregion

    #region Group Policy & Security
    public Task<string> GetGroupPoliciesAsync() => PS("gpresult /R 2>$null | Out-String");

    /// <summary>
    /// The export goes to a fixed file in TEMP, which is read and then deleted. Two overlapping
    /// calls would share that one file.
    /// </summary>
    public Task<string> GetSecurityPoliciesAsync() => PS(@"
            secedit /export /cfg $env:TEMP\secpol.cfg /quiet
            Get-Content $env:TEMP\secpol.cfg | Select-String 'Password|Lockout|Audit'
            Remove-Item $env:TEMP\secpol.cfg -Force
        ");

    public Task<string> GetFirewallStatusAsync() => PS("Get-NetFirewallProfile | Select-Object Name, Enabled, DefaultInboundAction, DefaultOutboundAction | Format-Table -AutoSize | Out-String");

    /// <summary>
    /// The profile name is escaped into single quotes, so quote characters in it cannot end the
    /// literal.
    /// </summary>
    public Task<string> SetFirewallProfileAsync(string profile, bool enable) =>
        PS($"$ErrorActionPreference = 'Stop'; Set-NetFirewallProfile -Profile '{Esc(profile)}' -Enabled {(enable ? "$true" : "$false")}; '{Esc(profile)} firewall {(enable ? "enabled" : "disabled")}'");
    #endregion

    #region User Accounts
    public Task<string> ListUserAccountsAsync() => PS("Get-LocalUser | Select-Object Name, Enabled, LastLogon, Description | Format-Table -AutoSize | Out-String");

    public Task<string> GetCurrentUserAsync() => PS("[System.Security.Principal.WindowsIdentity]::GetCurrent().Name + ' | Admin: ' + ([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole]'Administrator')");

    public Task<string> ListUserGroupsAsync() => PS("Get-LocalGroup | Select-Object Name, Description | Format-Table -AutoSize | Out-String");
    #endregion

    #region Startup & Environment
    /// <summary>
    /// Sections are printed as labelled blocks. 2&gt;$null hides errors for a missing Run key or
    /// folder, so that section is simply empty.
    /// </summary>
    public Task<string> ListStartupProgramsAsync() => PS(@"
            'Registry (HKCU Run):'
            Get-ItemProperty 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Run' 2>$null | Select-Object * -ExcludeProperty PS* | Format-List | Out-String
            'Registry (HKLM Run):'
            Get-ItemProperty 'HKLM:\Software\Microsoft\Windows\CurrentVersion\Run' 2>$null | Select-Object * -ExcludeProperty PS* | Format-List | Out-String
            'Startup Folder:'
            Get-ChildItem ""$env:APPDATA\Microsoft\Windows\Start Menu\Programs\Startup"" 2>$null | Select-Object Name | Out-String
            'Task Scheduler (logon triggers):'
            Get-ScheduledTask | Where-Object { $_.Triggers -match 'Logon' -and $_.State -ne 'Disabled' } | Select-Object TaskName, State | Format-Table -AutoSize | Out-String
        ");

    /// <summary>
    /// The path is wrapped in double quotes inside the value, so paths with spaces still run as one
    /// executable. An existing entry with the same name is overwritten.
    /// </summary>
    public Task<string> AddStartupProgramAsync(string name, string path) =>
        PS($"$ErrorActionPreference = 'Stop'; Set-ItemProperty -Path 'HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Run' -Name '{Esc(name)}' -Value '\"{Esc(path)}\"'; 'Added startup: {Esc(name)}'");

    /// <summary>
    /// Removing a name that is not there is silent, and the success message is printed anyway.
    /// </summary>
    public Task<string> RemoveStartupProgramAsync(string name) =>
        PS($"Remove-ItemProperty -Path 'HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Run' -Name '{Esc(name)}' -ErrorAction SilentlyContinue; 'Removed startup: {Esc(name)}'");

    /// <summary>
    /// Any scope other than "machine" (ignoring case) becomes "User". A null scope throws before
    /// PowerShell runs.
    /// </summary>
    public Task<string> SetEnvironmentVariableAsync(string name, string value, string scope) =>
        PS($"$ErrorActionPreference = 'Stop'; [Environment]::SetEnvironmentVariable('{Esc(name)}', '{Esc(value)}', '{(scope.ToLower() == "machine" ? "Machine" : "User")}'); 'Set {(scope.ToLower() == "machine" ? "Machine" : "User")} env: {Esc(name)}={Esc(value)}'");

    /// <summary>
    /// Passing $null to SetEnvironmentVariable deletes the variable in that scope.
    /// </summary>
    public Task<string> RemoveEnvironmentVariableAsync(string name, string scope) =>
        PS($"$ErrorActionPreference = 'Stop'; [Environment]::SetEnvironmentVariable('{Esc(name)}', $null, '{(scope.ToLower() == "machine" ? "Machine" : "User")}'); 'Removed {(scope.ToLower() == "machine" ? "Machine" : "User")} env: {Esc(name)}'");
    #endregion

    #region Windows Updates & Hardware
    public Task<string> ListInstalledUpdatesAsync() => PS("Get-HotFix | Sort-Object InstalledOn -Descending | Select-Object -First 20 HotFixID, Description, InstalledOn | Format-Table -AutoSize | Out-String");

    /// <summary>
    /// Queries the Windows Update agent through COM. The search can take a long time, and the 30 s
    /// run timeout still applies.
    /// </summary>
    public Task<string> CheckWindowsUpdateAsync() => PS(@"
            $session = New-Object -ComObject Microsoft.Update.Session
            $searcher = $session.CreateUpdateSearcher()
            $result = $searcher.Search('IsInstalled=0')
            if ($result.Updates.Count -eq 0) { 'No pending updates' } else {
                $result.Updates | ForEach-Object { ""$($_.Title) [$($_.MsrcSeverity)]"" }
            }
        ");

    public Task<string> GetBiosInfoAsync() => PS("Get-CimInstance Win32_BIOS | Format-List Manufacturer, SMBIOSBIOSVersion, ReleaseDate, SerialNumber | Out-String");

    public Task<string> GetMotherboardInfoAsync() => PS("Get-CimInstance Win32_BaseBoard | Format-List Manufacturer, Product, SerialNumber, Version | Out-String");

    /// <summary>
    /// Reads both the 64-bit and the Wow6432Node uninstall keys. Entries without a DisplayName are
    /// dropped. Width 200 stops long names from being cut off.
    /// </summary>
    public Task<string> GetInstalledSoftwareAsync() => PS(@"
            Get-ItemProperty 'HKLM:\Software\Microsoft\Windows\CurrentVersion\Uninstall\*',
                             'HKLM:\Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\*' 2>$null |
            Where-Object { $_.DisplayName } |
            Select-Object DisplayName, DisplayVersion, Publisher, InstallDate |
            Sort-Object DisplayName | Format-Table -AutoSize | Out-String -Width 200
        ");

    /// <summary>
    /// Sizes are divided by 1GB (2^30) and rounded, so a 500 000 000 000-byte disk shows as 466.
    /// </summary>
    public Task<string> GetDiskHealthAsync() => PS(@"
            Get-PhysicalDisk | Select-Object FriendlyName, MediaType, HealthStatus, OperationalStatus, @{N='Size(GB)';E={[math]::Round($_.Size/1GB)}} | Format-Table -AutoSize | Out-String
            Get-Volume | Where-Object { $_.DriveLetter } | Select-Object DriveLetter, FileSystemLabel, HealthStatus, @{N='Size(GB)';E={[math]::Round($_.Size/1GB)}}, @{N='Free(GB)';E={[math]::Round($_.SizeRemaining/1GB)}} | Format-Table -AutoSize | Out-String
        ");
    #endregion

    #region Network & Recovery
    /// <summary>
    /// Only the first 30 connections are shown, in the order the cmdlet returns them.
    /// </summary>
    public Task<string> GetNetworkConnectionsAsync() => PS("Get-NetTCPConnection -State Established,Listen 2>$null | Select-Object -First 30 LocalAddress, LocalPort, RemoteAddress, RemotePort, State, OwningProcess | Format-Table -AutoSize | Out-String -Width 200");

    public Task<string> ListRestorePointsAsync() => PS("Get-ComputerRestorePoint 2>$null | Select-Object SequenceNumber, Description, CreationTime | Format-Table -AutoSize | Out-String");

    /// <summary>
    /// Same command as CreateSystemRestorePointAsync.
    /// </summary>
    public Task<string> CreateRestorePointAsync(string description) =>
        PS($"$ErrorActionPreference = 'Stop'; Checkpoint-Computer -Description '{Esc(description)}' -RestorePointType MODIFY_SETTINGS; 'Restore point created: {Esc(description)}'");
    #endregion

    #region Devices & Security
    public Task<string> ListCamerasAsync() => PS("Get-PnpDevice -Class Camera,Image 2>$null | Select-Object Status, FriendlyName, InstanceId | Format-Table -AutoSize | Out-String");

    public Task<string> GetLocationInfoAsync() => PS(@"
            $loc = Get-ItemProperty 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location' -ErrorAction SilentlyContinue
            ""Location service: $(if($loc.Value -eq 'Allow'){'Enabled'}else{'Disabled'})""
        ");

    /// <summary>
    /// Uses System.Drawing from within PowerShell. If that type cannot be loaded, the output is an
    /// error text.
    /// </summary>
    public Task<string> ListFontsAsync() => PS("[System.Drawing.FontFamily]::Families | ForEach-Object { $_.Name } | Sort-Object");

    public Task<string> ListPrintersAsync() => PS("Get-Printer | Select-Object Name, DriverName, PortName, Shared, PrinterStatus | Format-Table -AutoSize | Out-String");

    /// <summary>
    /// The store is a path under Cert:, such as "LocalMachine\My". -Recurse walks every store
    /// beneath it, and the first 30 with a subject are kept.
    /// </summary>
    public Task<string> ListCertificatesAsync(string store) =>
        PS($"Get-ChildItem 'Cert:\\{Esc(store)}' -Recurse 2>$null | Where-Object {{ $_.Subject }} | Select-Object -First 30 Subject, NotAfter, Issuer | Format-Table -AutoSize | Out-String -Width 200");

    /// <summary>
    /// Each counter is sampled once. The network value is the sum over all interfaces, divided by
    /// 1KB (1024), so 2048 B/s shows as 2.
    /// </summary>
    public Task<string> GetPerformanceCountersAsync() => PS(@"
            $cpu = (Get-Counter '\Processor(_Total)\% Processor Time' -ErrorAction SilentlyContinue).CounterSamples[0].CookedValue
            $disk = (Get-Counter '\PhysicalDisk(_Total)\% Disk Time' -ErrorAction SilentlyContinue).CounterSamples[0].CookedValue
            $net = (Get-Counter '\Network Interface(*)\Bytes Total/sec' -ErrorAction SilentlyContinue).CounterSamples | Measure-Object CookedValue -Sum
            ""CPU: $([math]::Round($cpu,1))%`nDisk: $([math]::Round($disk,1))%`nNetwork: $([math]::Round($net.Sum/1KB,1)) KB/s""
        ");

    public Task<string> ListWindowsFeaturesAsync() => PS("Get-WindowsOptionalFeature -Online | Where-Object { $_.State -eq 'Enabled' } | Select-Object FeatureName | Sort-Object FeatureName | Out-String");

    /// <summary>
    /// -NoRestart means a change that needs a reboot stays pending until one happens.
    /// </summary>
    public Task<string> ToggleWindowsFeatureAsync(string featureName, bool enable) =>
        PS($"$ErrorActionPreference = 'Stop'; {(enable ? "Enable-WindowsOptionalFeature" : "Disable-WindowsOptionalFeature")} -Online -FeatureName '{Esc(featureName)}' -NoRestart; '{(enable ? "Enabled" : "Disabled")}: {Esc(featureName)}'");

    /// <summary>
    /// The pid is an int, so it can go into the script unescaped. An unknown pid prints "Process
    /// not found" instead of an error.
    /// </summary>
    public Task<string> GetProcessDetailAsync(int pid) => PS($@"
            $p = Get-Process -Id {pid} -ErrorAction SilentlyContinue
            if (-not $p) {{ 'Process not found' }} else {{
                ""Name: $($p.ProcessName)""
                ""PID: $($p.Id)""
                ""Path: $($p.Path)""
                ""CPU: $([math]::Round($p.CPU,2))s""
                ""Memory: $([math]::Round($p.WorkingSet64/1MB,1))MB""
                ""Threads: $($p.Threads.Count)""
                ""Handles: $($p.HandleCount)""
                ""Start: $($p.StartTime)""
                ""Window: $($p.MainWindowTitle)""
            }}
        ");
    #endregion

    #region Defender & Restore
    public Task<string> WindowsDefenderStatusAsync() => PS("Get-MpComputerStatus | Select-Object RealTimeProtectionEnabled, AntivirusEnabled, AntispywareEnabled, LastQuickScanSource, QuickScanStartTime, FullScanStartTime | Format-List | Out-String");

    public Task<string> WindowsDefenderScanAsync(string scanType = "QuickScan") => PS($"$ErrorActionPreference = 'Stop'; Start-MpScan -ScanType '{Esc(scanType)}'; '{Esc(scanType)} initiated'");

    /// <summary>
    /// The action is matched without regard to case. Anything other than add or remove returns an
    /// error string without running PowerShell.
    /// </summary>
    public Task<string> WindowsDefenderExclusionAsync(string action, string path)
    {
        // A null action throws here.
        return action.ToLower() switch
        {
            "add" => PS($"$ErrorActionPreference = 'Stop'; Add-MpPreference -ExclusionPath '{Esc(path)}'; 'Added exclusion: {Esc(path)}'"),
            "remove" => PS($"$ErrorActionPreference = 'Stop'; Remove-MpPreference -ExclusionPath '{Esc(path)}'; 'Removed exclusion: {Esc(path)}'"),
            _ => Task.FromResult<string>($"Error: Unknown action '{action}'. Use 'add' or 'remove'.")
        };
    }

    public Task<string> GetSystemRestorePointsAsync() => PS("Get-ComputerRestorePoint 2>$null | Select-Object SequenceNumber, Description, CreationTime, RestorePointType | Format-Table -AutoSize | Out-String");

    public Task<string> CreateSystemRestorePointAsync(string description) =>
        PS($"$ErrorActionPreference = 'Stop'; Checkpoint-Computer -Description '{Esc(description)}' -RestorePointType MODIFY_SETTINGS; 'Restore point created: {Esc(description)}'");

    /// <summary>
    /// Same command as ToggleWindowsFeatureAsync.
    /// </summary>
    public Task<string> ManageOptionalFeatureAsync(string feature, bool enable) =>
        PS($"$ErrorActionPreference = 'Stop'; {(enable ? "Enable-WindowsOptionalFeature" : "Disable-WindowsOptionalFeature")} -Online -FeatureName '{Esc(feature)}' -NoRestart; '{(enable ? "Enabled" : "Disabled")}: {Esc(feature)}'");

    public Task<string> GetReliabilityHistoryAsync() => PS("Get-CimInstance Win32_ReliabilityStabilityMetrics | Select-Object -First 10 TimeGenerated, SystemStabilityIndex | Format-Table -AutoSize | Out-String");
    #endregion

    #region Remote & System
    /// <summary>
    /// fDenyTSConnections is inverted: 0 allows connections and 1 denies them. The firewall group
    /// is changed to match so the port state follows the setting.
    /// </summary>
    public Task<string> ManageRdpAsync(bool enable) =>
        PS($@"
            $ErrorActionPreference = 'Stop'; Set-ItemProperty 'HKLM:\System\CurrentControlSet\Control\Terminal Server' -Name fDenyTSConnections -Value {(enable ? 0 : 1)}
            if ({(enable ? "$true" : "$false")}) {{
                Enable-NetFirewallRule -DisplayGroup 'Remote Desktop' -ErrorAction SilentlyContinue
            }} else {{
                Disable-NetFirewallRule -DisplayGroup 'Remote Desktop' -ErrorAction SilentlyContinue
            }}
            'RDP {(enable ? "enabled" : "disabled")}'
        ");

    /// <summary>
    /// Errors are silenced, so the success message prints even if sshd is not installed.
    /// </summary>
    public Task<string> ManageSshServerAsync(bool enable) =>
        enable ? PS("Start-Service sshd -ErrorAction SilentlyContinue; Set-Service sshd -StartupType Automatic -ErrorAction SilentlyContinue; 'SSH server started and set to automatic'") :
                 PS("Stop-Service sshd -ErrorAction SilentlyContinue; Set-Service sshd -StartupType Disabled -ErrorAction SilentlyContinue; 'SSH server stopped and disabled'");

    /// <summary>
    /// 2&gt;&amp;1 puts slmgr's errors into the returned text.
    /// </summary>
    public Task<string> GetLicenseStatusAsync() => PS("cscript //nologo C:\\Windows\\System32\\slmgr.vbs /dli 2>&1 | Out-String");

    /// <summary>
    /// Removal errors are captured and discarded. The remaining counts show what could not be
    /// deleted, such as files that are in use.
    /// </summary>
    public Task<string> ClearTempFilesAsync() => PS(@"
            $userTemp = Remove-Item ""$env:TEMP\*"" -Recurse -Force -ErrorAction SilentlyContinue 2>&1
            $winTemp = Remove-Item 'C:\Windows\Temp\*' -Recurse -Force -ErrorAction SilentlyContinue 2>&1
            $userCount = (Get-ChildItem $env:TEMP -ErrorAction SilentlyContinue).Count
            $winCount = (Get-ChildItem 'C:\Windows\Temp' -ErrorAction SilentlyContinue).Count
            ""Temp files cleaned. Remaining: User temp=$userCount, Windows temp=$winCount""
        ");

    public Task<string> GetBootConfigAsync() => PS("bcdedit /enum 2>&1 | Out-String");
    #endregion

    /// <summary>
    /// Escapes a value for use inside a single-quoted PowerShell string.
    /// </summary>
    private static string Esc(string value) =>
        value == null ? null : Regex.Replace(value, "['\u2018\u2019\u201A\u201B]", "$0$0");

    /// <summary>
    /// Safely run PowerShell command with proper escaping.
    /// </summary>
    private static async Task<string> PS(string script, int timeoutMs = 30000) =>
        await ProcessRunner.RunAsync("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"" + Regex.Replace(script, "(\\\\*)\"", m => m.Groups[1].Value + m.Groups[1].Value + "\\\"") + "\"", timeoutMs: timeoutMs);
}
