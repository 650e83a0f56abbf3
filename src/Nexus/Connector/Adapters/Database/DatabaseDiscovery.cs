/*
 * Walks each existing root down to a depth limit, keeping Access files by extension and
 * SQLite-named files whose first 16 bytes hold the SQLite header; results are keyed by full path,
 * sorted newest first and cut to the limit.
 */
using System.Text;

namespace Nexus.Connector.Adapters.Database;

public sealed record DatabaseCandidate(string Path, PosDatabaseKind Kind, long SizeBytes, DateTime ModifiedAt);

/// <summary>Finds the Access and SQLite files where tills keep their data.</summary>
public static class DatabaseDiscovery
{
    /// <summary>The files under the roots, <paramref name="maxDepth"/> folders deep, newest first, at most <paramref name="maxResults"/>.</summary>
    public static IReadOnlyList<DatabaseCandidate> Find(IEnumerable<string> roots, int maxDepth, int maxResults)
    {
        // Keys ignore case so a file reached through overlapping roots is listed once.
        var found = new Dictionary<string, DatabaseCandidate>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots.Where(r => !string.IsNullOrEmpty(r) && Directory.Exists(r))) Walk(root, maxDepth, found);
        return found.Values.OrderByDescending(c => c.ModifiedAt).Take(maxResults).ToList();
    }

    /// <summary>
    /// Folders the platform lacks resolve to empty paths and are dropped.
    /// </summary>
    public static IReadOnlyList<string> DefaultWindowsRoots() => new[]
        {
            Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonDocuments,
            Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.DesktopDirectory
        }.Select(Environment.GetFolderPath).Where(p => p.Length > 0).Distinct().ToList();

    private static void Walk(string folder, int depth, Dictionary<string, DatabaseCandidate> found)
    {
        // An access or I/O error, including one while opening a file to read its header, ends the
        // walk of this folder but keeps what was already found.
        try
        {
            foreach (var file in Directory.EnumerateFiles(folder))
                if (KindOf(file) is { } kind)
                {
                    var info = new FileInfo(file);
                    found[info.FullName] = new DatabaseCandidate(info.FullName, kind, info.Length, info.LastWriteTime);
                }
            // Depth 0 scans only this folder's files: maxDepth 2 covers a root, its subfolders and
            // theirs.
            if (depth <= 0) return;
            // Hidden Unix folders hold no till data; under Mono they hold this program's own base.
            foreach (var sub in Directory.EnumerateDirectories(folder).Where(d => !Path.GetFileName(d).StartsWith(".")))
                Walk(sub, depth - 1, found);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { }
    }

    private static PosDatabaseKind? KindOf(string file)
    {
        switch (Path.GetExtension(file).ToLowerInvariant())
        {
            case ".mdb" or ".accdb": return PosDatabaseKind.Access;
            case ".db" or ".sqlite" or ".sqlite3" or ".s3db":
                var header = new byte[16];
                // ReadWrite sharing lets a file that another process holds open for writing still
                // be read; files under 16 bytes are not SQLite.
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) if (stream.Read(header, 0, 16) < 16) return null;
                return Encoding.ASCII.GetString(header) == "SQLite format 3\0" ? PosDatabaseKind.SqliteFile : null;
            default: return null;
        }
    }
}
