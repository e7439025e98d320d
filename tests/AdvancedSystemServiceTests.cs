using System.Diagnostics;

namespace CoreControl.Tests;

/// <summary>Runs through stubs/powershell.exe, as the library starts it.</summary>
public class AdvancedSystemServiceTests
{
    private readonly AdvancedSystemService _system = new();

    [Fact]
    public async Task ProcessDetailShowsAProcessOrSaysItIsNotFound()
    {
        var detail = await _system.GetProcessDetailAsync(Environment.ProcessId);
        Assert.Contains($"Name: {Process.GetCurrentProcess().ProcessName}\n", detail.ReplaceLineEndings("\n"));
        Assert.Contains($"PID: {Environment.ProcessId}\n", detail.ReplaceLineEndings("\n"));
        Assert.Equal("Process not found", await _system.GetProcessDetailAsync(int.MaxValue));
    }

    [Fact]
    public async Task QuotesAndBackslashesReachPowerShellUnchanged()
    {
        const string value = "it's \"quoted\" C:\\dir\\ and \\\" end";
        Assert.Equal($"Set User env: CC_TEST={value}", await _system.SetEnvironmentVariableAsync("CC_TEST", value, "user"));
    }

    [Fact]
    public async Task AFailedActionIsAnErrorNotItsSuccessLine()
    {
        // Set-NetFirewallProfile is Windows-only, so PowerShell 7 here fails the action.
        Assert.StartsWith("Error: Set-NetFirewallProfile: The term 'Set-NetFirewallProfile' is not recognized",
            await _system.SetFirewallProfileAsync("Public", true));
    }

    [Fact]
    public async Task StartupProgramsListTheStartupFolder()
    {
        var appData = TestSetup.NewDir();
        var startup = Directory.CreateDirectory(Path.Combine(appData, "Microsoft", "Windows", "Start Menu", "Programs", "Startup"));
        File.WriteAllText(Path.Combine(startup.FullName, "launcher.lnk"), "");
        Environment.SetEnvironmentVariable("APPDATA", appData);
        try
        {
            var list = (await _system.ListStartupProgramsAsync()).ReplaceLineEndings("\n");
            var folder = list[list.IndexOf("Startup Folder:")..list.IndexOf("Task Scheduler")];
            Assert.Contains("launcher.lnk", folder);
        }
        finally { Environment.SetEnvironmentVariable("APPDATA", null); }
    }

    [Fact]
    public async Task AccessibilityReadsOffWhereNoKeyExists()
    {
        Assert.Equal("Narrator: OFF\nMagnifier: OFF\nHigh Contrast: Light theme\nVoice Access: Off",
            (await _system.GetAccessibilitySettingsAsync()).ReplaceLineEndings("\n"));
    }

    [Fact]
    public async Task UnknownDefenderActionIsRefusedWithoutPowerShell()
    {
        var result = _system.WindowsDefenderExclusionAsync("scan", "/tmp");
        Assert.True(result.IsCompleted);
        Assert.Equal("Error: Unknown action 'scan'. Use 'add' or 'remove'.", await result);
    }
}
