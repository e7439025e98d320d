/*
 * Wraps synchronous System.IO calls for reading, writing, listing, deleting, copying, moving and
 * searching files behind Task-returning methods, each finished with Task.FromResult, so all work
 * runs on the caller's thread. Each method reports its outcome as a readable string, and a missing
 * source path comes back as text starting with "Error:" rather than as an exception. Other I/O
 * failures from the framework calls still propagate to the caller. Directory copies use the
 * recursive CopyDirectory helper, and listings format sizes through FormatSize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace CoreControl.Services;

public class FileSystemService
{
    public Task<string> ReadFileAsync(string path)
    {
        if (!File.Exists(path))
            return Task.FromResult($"Error: File not found: {path}");

        // The cap counts UTF-16 characters, not bytes: a 150,000-character file returns its first
        // 100,000 characters plus the truncation marker.
        var content = File.ReadAllText(path, Encoding.UTF8);
        // Limit to 100KB
        if (content.Length > 100000)
            content = content[..100000] + "\n...[truncated at 100KB]";
        return Task.FromResult(content);
    }

    public Task<string> WriteFileAsync(string path, string content)
    {
        // A bare file name gives an empty directory, which needs no creating.
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // Any existing file is overwritten, and the reported length is in characters, not encoded
        // bytes.
        File.WriteAllText(path, content, Encoding.UTF8);
        return Task.FromResult($"File written: {path} ({content.Length} chars)");
    }

    public Task<string> ListDirectoryAsync(string path, bool recursive = false)
    {
        if (!Directory.Exists(path))
            return Task.FromResult($"Error: Directory not found: {path}");

        var sb = new StringBuilder();
        // With AllDirectories, every nested entry is listed by bare name only, so entries with the
        // same name in different subfolders look identical and their depth is not shown.
        var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

        foreach (var dir in Directory.GetDirectories(path, "*", searchOption))
            sb.AppendLine($"[DIR]  {Path.GetFileName(dir)}/");

        foreach (var file in Directory.GetFiles(path, "*", searchOption))
        {
            var info = new FileInfo(file);
            sb.AppendLine($"[FILE] {info.Name} ({FormatSize(info.Length)})");
        }

        // This is checked only after both loops, so the placeholder appears only when there are
        // neither subdirectories nor files.
        if (sb.Length == 0)
            sb.AppendLine("(empty directory)");

        return Task.FromResult(sb.ToString().TrimEnd());
    }

    public Task<string> DeleteAsync(string path)
    {
        // A file at the path is handled first, and a directory is removed with everything under it
        // because Delete is called with recursive set to true.
        if (File.Exists(path))
        {
            File.Delete(path);
            return Task.FromResult($"Deleted file: {path}");
        }
        if (Directory.Exists(path))
        {
            Directory.Delete(path, true);
            return Task.FromResult($"Deleted directory: {path}");
        }
        return Task.FromResult($"Error: Path not found: {path}");
    }

    public Task<string> CopyAsync(string source, string destination)
    {
        // The destination's parent folders are created first, and an existing destination file is
        // overwritten.
        if (File.Exists(source))
        {
            var destDir = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(destDir))
                Directory.CreateDirectory(destDir);

            File.Copy(source, destination, true);
            return Task.FromResult($"Copied file: {source} -> {destination}");
        }
        if (Directory.Exists(source))
        {
            // Copies into the destination, merging with any existing folder and overwriting files
            // with the same name.
            CopyDirectory(source, destination);
            return Task.FromResult($"Copied directory: {source} -> {destination}");
        }
        return Task.FromResult($"Error: Source not found: {source}");
    }

    /// <summary>Move/rename a file or directory.</summary>
    public Task<string> MoveAsync(string source, string destination)
    {
        if (File.Exists(source))
        {
            var destDir = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(destDir)) Directory.CreateDirectory(destDir);
            // The true flag replaces an existing destination file.
            File.Move(source, destination, true);
            return Task.FromResult($"Moved: {source} -> {destination}");
        }
        if (Directory.Exists(source))
        {
            Directory.Move(source, destination);
            return Task.FromResult($"Moved: {source} -> {destination}");
        }
        return Task.FromResult($"Error: Source not found: {source}");
    }

    /// <summary>File search in a directory tree. Iterative DFS skips
    /// unauthorized/unreadable directories instead of throwing the whole
    /// search away; capped at 100 results.</summary>
    public Task<string> SearchAsync(string directory, string pattern)
    {
        if (!Directory.Exists(directory))
            return Task.FromResult($"Error: Directory not found: {directory}");

        const int maxResults = 100;
        var results = new List<string>();
        int skippedDirs = 0;
        // The explicit stack gives depth-first order, so the subdirectory enumerated last is
        // searched next.
        var stack = new Stack<string>();
        stack.Push(directory);

        while (stack.Count > 0 && results.Count < maxResults)
        {
            var current = stack.Pop();
            try
            {
                // The pattern filters file names only, so every readable subdirectory is still
                // descended into whatever the pattern is.
                foreach (var file in Directory.EnumerateFiles(current, pattern))
                {
                    results.Add(file);
                    if (results.Count >= maxResults) break;
                }
            }
            catch (UnauthorizedAccessException) { skippedDirs++; continue; }
            catch (DirectoryNotFoundException) { continue; }
            catch (PathTooLongException) { skippedDirs++; continue; }

            // Stopping here once the cap is reached also avoids enumerating subdirectories that
            // would never be visited.
            if (results.Count >= maxResults) break;

            try
            {
                foreach (var sub in Directory.EnumerateDirectories(current))
                    stack.Push(sub);
            }
            catch (UnauthorizedAccessException) { skippedDirs++; }
            catch (DirectoryNotFoundException) { }
        }

        if (results.Count == 0)
            return Task.FromResult(skippedDirs > 0
                ? $"No files found. (Skipped {skippedDirs} inaccessible directories.)"
                : "No files found.");

        var sb = new StringBuilder();
        foreach (var r in results) sb.AppendLine(r);
        if (results.Count >= maxResults)
            sb.AppendLine("... (capped at 100 — narrow the pattern for more)");
        if (skippedDirs > 0)
            sb.AppendLine($"({skippedDirs} inaccessible directories skipped)");
        return Task.FromResult(sb.ToString().TrimEnd());
    }

    /// <summary>
    /// Recreates the tree depth-first: the files at each level are copied, then each subfolder
    /// recurses with the matching destination path.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
        foreach (var dir in Directory.GetDirectories(source))
            CopyDirectory(dir, Path.Combine(destination, Path.GetFileName(dir)));
    }

    /// <summary>
    /// Uses binary units: 1,536 bytes gives "1.5 KB" and 5,000,000 bytes gives "4.8 MB", while
    /// gigabytes get two decimals.
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
        < 1024 * 1024 * 1024 => $"{bytes / (1024.0 * 1024):F1} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):F2} GB"
    };
}
