using System.Diagnostics;
using CoreControl.Helpers;

namespace CoreControl.Tests;

public class ProcessRunnerTests
{
    [Fact]
    public async Task AnswersStdoutElseStderrElseDone()
    {
        Assert.Equal("out", await ProcessRunner.RunAsync("sh", "-c \"echo ' out '; echo err >&2\"", timeoutMs: 5000));
        Assert.Equal("Error: err", await ProcessRunner.RunAsync("sh", "-c \"echo err >&2\"", timeoutMs: 5000));
        Assert.Equal("Done", await ProcessRunner.RunAsync("true", "", timeoutMs: 5000));
    }

    [Fact]
    public async Task MissingProgramIsAnError()
    {
        Assert.StartsWith("Error: ", await ProcessRunner.RunAsync("no-such-program-here", "", timeoutMs: 5000));
    }

    [Fact]
    public async Task TimeoutKillsTheProcessTree()
    {
        var watch = Stopwatch.StartNew();
        var result = await ProcessRunner.RunAsync("sh", "-c \"sleep 20; echo late\"", timeoutMs: 500);
        Assert.Equal("Error: sh timed out after 500 ms", result);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void StripCliXmlGivesThePlainErrorLines()
    {
        // As PowerShell 7 wrote it for: Write-Error 'first problem'; Write-Error "second`nline <b> & done"
        const string stderr = "#< CLIXML\n<Objs Version=\"1.1.0.1\" xmlns=\"http://schemas.microsoft.com/powershell/2004/04\">"
            + "<S S=\"Error\">Write-Error: first problem_x000A_</S><S S=\"Error\">Write-Error: second_x000A_</S>"
            + "<S S=\"Error\">line &lt;b&gt; &amp; done_x000A_</S></Objs>";
        Assert.Equal("Error: Write-Error: first problem\nWrite-Error: second\nline <b> & done",
            PowerShellRunner.StripCliXml("Error: " + stderr));
        Assert.Equal("plain text", PowerShellRunner.StripCliXml("plain text"));
    }
}
