using System.Diagnostics;

namespace CoreControl.Tests;

/// <summary>Runs Debian's ffmpeg through stubs/ffmpeg, which stands in for the desktop grab.</summary>
public class ScreenRecordingServiceTests
{
    private readonly ScreenRecordingService _screen = new();
    private readonly string _dir = TestSetup.NewDir();

    [Fact]
    public async Task RecordsUntilStoppedAndRefusesASecondStart()
    {
        var output = Path.Combine(_dir, "videos", "clip.mp4");
        Assert.StartsWith($"Screen recording started. Output: {output}", await _screen.StartScreenRecordingAsync(output));
        Assert.Equal("Error: A recording is already in progress. Stop it first.", await _screen.StartScreenRecordingAsync(output));
        await Task.Delay(2000);

        Assert.StartsWith($"Recording saved: {output} (", await _screen.StopScreenRecordingAsync());
        Assert.True(new FileInfo(output).Length > 0);
        Assert.Equal("Error: No active recording to stop.", await _screen.StopScreenRecordingAsync());
    }

    [Fact]
    public async Task ALongRecordingStillStopsOnItsQuitKey()
    {
        // ffmpeg's progress lines fill an unread 64 KB pipe in about five and a half minutes; a
        // stalled ffmpeg misses the "q", is killed after 10 s and leaves an unplayable file.
        var output = Path.Combine(_dir, "long.mp4");
        await _screen.StartScreenRecordingAsync(output);
        await Task.Delay(TimeSpan.FromMinutes(6.5));

        var stopping = Stopwatch.StartNew();
        Assert.StartsWith($"Recording saved: {output} (", await _screen.StopScreenRecordingAsync());
        Assert.True(stopping.Elapsed < TimeSpan.FromSeconds(9), $"stop took {stopping.Elapsed}");
    }

    [Fact]
    public async Task CapturesAGifUnderABareFileName()
    {
        var previous = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(_dir);
        try
        {
            Assert.StartsWith("GIF captured: capture.gif (", await _screen.CaptureGifAsync(1, "capture.gif"));
            Assert.True(File.Exists(Path.Combine(_dir, "capture.gif")));
        }
        finally { Directory.SetCurrentDirectory(previous); }
    }

    [Fact]
    public async Task TextToSpeechReachesTheSpeechEngine()
    {
        // The script parses whatever the text holds; the Windows speech engine is absent here, so
        // its failure comes back in place of the closing line.
        Assert.StartsWith("Error: New-Object: Exception calling \".ctor\" with \"0\" argument(s): \"Speech is not supported on this platform.\"",
            await _screen.TextToSpeechAsync("it's \"quoted\" $text"));
    }
}
