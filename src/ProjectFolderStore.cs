/*
 * Keeps a saved list of root folders, stored as a JSON array of full paths, and answers browsing
 * requests only for paths at or under one of those roots. Children and AuthorizedFile both run the
 * requested path through Authorized first, so a path outside every root gives an empty array or
 * null.
 */
using System.Text.Json;
using System.IO;
using System.Linq;
using System.Collections.Generic;
namespace Rastro.Windows;

internal sealed class ProjectFolderStore
{
    private readonly string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Rastro", "folders-v1.json");
    private readonly List<string> roots = new();

    public ProjectFolderStore()
    {
        try
        {
            // A missing, unreadable or malformed file leaves the list empty instead of failing
            // construction, and a JSON null adds nothing.
            if (File.Exists(settingsPath))
                roots.AddRange(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(settingsPath)) ?? []);
        }
        catch { }
        // Missing folders are dropped only in memory; the file keeps them until the next Add
        // rewrites the whole list.
        roots.RemoveAll(path => !Directory.Exists(path));
    }

    public void Add(string path)
    {
        var full = Path.GetFullPath(path);
        // The duplicate check ignores case, so "C:\Work" and "c:\work" count as one root. The file
        // is rewritten even when nothing was added.
        if (!roots.Contains(full, StringComparer.OrdinalIgnoreCase)) roots.Add(full);
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        File.WriteAllText(settingsPath, JsonSerializer.Serialize(roots));
    }

    public object[] RootEntries() => roots
        .OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase)
        .Select(path => Entry(path, true))
        .ToArray();

    public object[] Children(string requestedPath)
    {
        var path = Authorized(requestedPath);
        if (path == null || !Directory.Exists(path)) return [];
        try
        {
            // Folders sort before files, then by name. At most 2000 entries are returned, and any
            // enumeration error yields an empty array.
            return Directory.EnumerateFileSystemEntries(path)
                .Where(candidate => !string.Equals(Path.GetFileName(candidate), ".DS_Store", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(Directory.Exists)
                .ThenBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase)
                .Take(2000)
                .Select(candidate => Entry(candidate, Directory.Exists(candidate)))
                .ToArray();
        }
        catch { return []; }
    }

    public string? AuthorizedFile(string requestedPath)
    {
        var path = Authorized(requestedPath);
        return path != null && File.Exists(path) ? path : null;
    }

    private string? Authorized(string requestedPath)
    {
        try
        {
            var candidate = Path.GetFullPath(requestedPath);
            // Appending the separator after trimming means a root "C:\Data" admits "C:\Data\x" but
            // not the sibling "C:\Data2".
            return roots.Any(root => candidate.Equals(root, StringComparison.OrdinalIgnoreCase)
                || candidate.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                ? candidate
                : null;
        }
        catch { return null; }
    }

    private static object Entry(string path, bool directory)
    {
        var extension = directory ? "" : Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        // A file named "Report.MARKDOWNX" gives "markdown". Directories always get an empty
        // extension.
        if (extension.Length > 8) extension = extension[..8];
        return new
        {
            name = Path.GetFileName(path),
            path,
            isDirectory = directory,
            extension
        };
    }
}
