namespace CoreControl.Tests;

public class GitBashLocatorTests
{
    [Fact]
    public void OverrideIsTakenOnlyUnderAGitFolderAndResetProbesAgain()
    {
        var dir = TestSetup.NewDir();
        var gitBash = Path.Combine(dir, "Git", "bin", "bash.exe");
        var otherBash = Path.Combine(dir, "Other", "bash.exe");
        foreach (var p in new[] { gitBash, otherBash })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.WriteAllText(p, "");
        }
        try
        {
            Environment.SetEnvironmentVariable(GitBashLocator.EnvVar, gitBash);
            GitBashLocator.Reset();
            Assert.Equal(gitBash, GitBashLocator.Resolve());

            Environment.SetEnvironmentVariable(GitBashLocator.EnvVar, otherBash);
            Assert.Equal(gitBash, GitBashLocator.Resolve());
            GitBashLocator.Reset();
            Assert.Null(GitBashLocator.Resolve());
            Assert.False(GitBashLocator.IsAvailable());
        }
        finally
        {
            Environment.SetEnvironmentVariable(GitBashLocator.EnvVar, null);
            GitBashLocator.Reset();
        }
    }
}
