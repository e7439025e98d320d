namespace CoreControl.Tests;

public class AudioServiceTests
{
    [Fact]
    public async Task DefaultDeviceScriptRunsUntilTheMissingModule()
    {
        // Here the AudioDeviceCmdlets module can't be installed: PowerShell's own error comes back.
        var result = await new AudioService().SetDefaultAudioDeviceAsync("Speakers \"1\"");
        Assert.StartsWith("Error: ", result);
        Assert.Contains("AudioDeviceCmdlets", result);
    }
}
