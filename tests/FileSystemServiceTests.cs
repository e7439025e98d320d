namespace CoreControl.Tests;

public class FileSystemServiceTests
{
    private readonly FileSystemService _fs = new();
    private readonly string _dir = TestSetup.NewDir();

    [Fact]
    public async Task WritesReadsListsCopiesMovesSearchesAndDeletes()
    {
        var file = Path.Combine(_dir, "a", "notes.txt");
        Assert.Equal($"File written: {file} (5 chars)", await _fs.WriteFileAsync(file, "hello"));
        Assert.Equal("hello", await _fs.ReadFileAsync(file));
        Assert.Equal("[DIR]  a/", await _fs.ListDirectoryAsync(_dir));
        // Written as UTF-8 with its 3-byte mark.
        Assert.Equal("[FILE] notes.txt (8 B)", await _fs.ListDirectoryAsync(Path.Combine(_dir, "a")));

        var copy = Path.Combine(_dir, "b", "copy.txt");
        Assert.Equal($"Copied file: {file} -> {copy}", await _fs.CopyAsync(file, copy));
        var copiedDir = Path.Combine(_dir, "c");
        Assert.StartsWith("Copied directory:", await _fs.CopyAsync(Path.Combine(_dir, "a"), copiedDir));
        Assert.True(File.Exists(Path.Combine(copiedDir, "notes.txt")));

        var moved = Path.Combine(_dir, "d", "moved.txt");
        Assert.Equal($"Moved: {copy} -> {moved}", await _fs.MoveAsync(copy, moved));
        Assert.False(File.Exists(copy));
        Assert.Equal(moved, await _fs.SearchAsync(Path.Combine(_dir, "d"), "*.txt"));

        Assert.Equal($"Deleted file: {moved}", await _fs.DeleteAsync(moved));
        Assert.Equal($"Deleted directory: {copiedDir}", await _fs.DeleteAsync(copiedDir));
        Assert.False(Directory.Exists(copiedDir));
    }

    [Fact]
    public async Task MissingPathsAnswerWithAnError()
    {
        var missing = Path.Combine(_dir, "missing");
        Assert.Equal($"Error: File not found: {missing}", await _fs.ReadFileAsync(missing));
        Assert.Equal($"Error: Directory not found: {missing}", await _fs.ListDirectoryAsync(missing));
        Assert.Equal($"Error: Path not found: {missing}", await _fs.DeleteAsync(missing));
        Assert.Equal($"Error: Source not found: {missing}", await _fs.CopyAsync(missing, _dir));
        Assert.Equal($"Error: Source not found: {missing}", await _fs.MoveAsync(missing, _dir));
        Assert.Equal($"Error: Directory not found: {missing}", await _fs.SearchAsync(missing, "*"));
        Assert.Equal("No files found.", await _fs.SearchAsync(_dir, "*.none"));
    }

    [Fact]
    public async Task ReadCutsAtOneHundredThousandCharacters()
    {
        var file = Path.Combine(_dir, "big.txt");
        File.WriteAllText(file, new string('x', 100_001));
        var content = await _fs.ReadFileAsync(file);
        Assert.Equal(new string('x', 100_000) + "\n...[truncated at 100KB]", content);
    }

    [Fact]
    public async Task ListingGoesIntoSubfoldersOnlyWhenRecursive()
    {
        Assert.Equal("(empty directory)", await _fs.ListDirectoryAsync(_dir));
        Directory.CreateDirectory(Path.Combine(_dir, "sub"));
        File.WriteAllText(Path.Combine(_dir, "sub", "inner.txt"), "1234");
        Assert.DoesNotContain("inner.txt", await _fs.ListDirectoryAsync(_dir));
        Assert.Equal("[DIR]  sub/\n[FILE] inner.txt (4 B)", (await _fs.ListDirectoryAsync(_dir, recursive: true)).ReplaceLineEndings("\n"));
    }

    [Fact]
    public async Task BareFileNamesWorkInTheCurrentFolder()
    {
        var previous = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(_dir);
        try
        {
            Assert.Equal("File written: notes.txt (2 chars)", await _fs.WriteFileAsync("notes.txt", "hi"));
            Assert.Equal("Copied file: notes.txt -> copy.txt", await _fs.CopyAsync("notes.txt", "copy.txt"));
            Assert.Equal("Moved: copy.txt -> moved.txt", await _fs.MoveAsync("copy.txt", "moved.txt"));
            Assert.Equal("hi", File.ReadAllText(Path.Combine(_dir, "moved.txt")));
        }
        finally { Directory.SetCurrentDirectory(previous); }
    }

    [Fact]
    public async Task SearchStopsAtOneHundredWithANote()
    {
        for (int i = 0; i < 100; i++) File.WriteAllText(Path.Combine(_dir, $"f{i}.log"), "");
        var lines = (await _fs.SearchAsync(_dir, "*.log")).Split('\n');
        Assert.Equal(101, lines.Length);
        Assert.Equal("... (capped at 100 — narrow the pattern for more)", lines[^1]);
    }
}
