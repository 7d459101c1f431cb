/*
 * Unpacks a binary clipboard file payload into a fresh temp directory and saves pasted packet
 * entries under a base path. Both writers resolve each relative path to a full path, skip any path
 * that IsUnderDirectory rejects, and create parent directories before writing a file. The other
 * helpers gather non-empty files and compare path sets case-insensitively.
 */
using System.IO;
using ZalmeTro.Network.Protocol;

namespace ZalmeTro.Shared.Clipboard;

public sealed record ClipboardFileExtractionResult(
    IReadOnlyList<string> RootItems,
    int TotalItems,
    string TempDirectory
);

public sealed record ClipboardPasteSaveResult(
    int SavedCount,
    long TotalBytes
);

public static class ClipboardFilePayload
{
    /// <summary>
    /// Extracts the clipboard file payload into the given temp directory.
    /// </summary>
    public static ClipboardFileExtractionResult ExtractToTempDirectory(
        byte[] data,
        string tempDirectoryName,
        Action<string>? log = null)
    {
        // Layout: an Int32 entry count, then for each entry a length-prefixed string path, an
        // Int32 size and that many bytes; size -1 marks a directory. Truncated input makes
        // ReadInt32 or ReadString throw EndOfStreamException.
        using var ms = new MemoryStream(data);
        using var reader = new BinaryReader(ms);

        var count = reader.ReadInt32();
        var rootItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var tempDir = Path.Combine(Path.GetTempPath(), tempDirectoryName);

        // Clearing the old extraction keeps files from an earlier payload out of the result; if
        // deletion fails, leftovers remain and same-named files are overwritten.
        if (Directory.Exists(tempDir))
        {
            try
            {
                Directory.Delete(tempDir, true);
            }
            catch
            {
                // Best effort: the file list refresh should continue even if a stale temp entry cannot be removed.
            }
        }

        Directory.CreateDirectory(tempDir);

        for (var i = 0; i < count; i++)
        {
            var relativePath = reader.ReadString();
            var fileSize = reader.ReadInt32();
            // Combine returns a rooted relativePath unchanged and GetFullPath collapses ..
            // segments, so the check sees the real destination.
            var fullPath = Path.GetFullPath(Path.Combine(tempDir, relativePath));
            if (!IsUnderDirectory(tempDir, fullPath))
            {
                // Skipped file content is still consumed so the reader stays aligned on the next
                // entry header.
                if (fileSize > 0)
                {
                    reader.ReadBytes(fileSize);
                }

                log?.Invoke("Skipped entry outside target directory: " + relativePath);
                continue;
            }

            if (fileSize == -1)
            {
                Directory.CreateDirectory(fullPath);
                TrackRootItem(relativePath, fullPath, rootItems);
                log?.Invoke("Created directory: " + relativePath);
                continue;
            }

            var parentDir = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(parentDir))
            {
                Directory.CreateDirectory(parentDir);
            }

            // Size 0 writes an empty file; ReadBytes returns fewer bytes at the end of the data,
            // so a truncated last file is written short.
            var content = reader.ReadBytes(fileSize);
            File.WriteAllBytes(fullPath, content);
            TrackRootItem(relativePath, fullPath, rootItems);
            log?.Invoke($"Created file: {relativePath} ({fileSize} bytes)");
        }

        // TotalItems is the header count, skipped entries included; e.g. docs (size -1) plus
        // docs/a.txt give TotalItems 2 and one root item, the full path of docs.
        return new ClipboardFileExtractionResult(
            rootItems.ToArray(),
            count,
            tempDir);
    }

    /// <summary>
    /// Appends path if it is a non-empty file, or each non-empty file at any depth beneath it if it
    /// is a directory. Any exception is swallowed, and whatever was appended before it stays in
    /// output.
    /// </summary>
    public static void CollectExistingNonEmptyFiles(string path, List<string> output)
    {
        try
        {
            if (File.GetAttributes(path).HasFlag(FileAttributes.Directory))
            {
                var files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    var info = new FileInfo(file);
                    if (info.Length > 0)
                    {
                        output.Add(file);
                    }
                }
            }
            else
            {
                var info = new FileInfo(path);
                if (info.Length > 0)
                {
                    output.Add(path);
                }
            }
        }
        catch
        {
            // Best effort: another process may be writing this path.
        }
    }

    /// <summary>
    /// Multiset comparison that ignores order and letter case: [A.txt, b] equals [B, a.TXT], but
    /// [a, a] differs from [a, b].
    /// </summary>
    public static bool ArePathListsEqual(IReadOnlyList<string> first, IReadOnlyList<string> second)
    {
        if (first.Count != second.Count)
        {
            return false;
        }

        var firstSorted = first.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        var secondSorted = second.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();

        for (var i = 0; i < firstSorted.Length; i++)
        {
            if (!string.Equals(firstSorted[i], secondSorted[i], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Overwrites existing files; directories are created but counted in neither SavedCount nor
    /// TotalBytes. A write failure throws out of the loop, and entries written before it stay on
    /// disk.
    /// </summary>
    public static async Task<ClipboardPasteSaveResult> SavePasteFilesAsync(
        ClipboardPastePacket packet,
        string basePath,
        Action<string>? log = null)
    {
        var savedCount = 0;
        long totalBytes = 0;

        foreach (var file in packet.Files)
        {
            var fullPath = Path.GetFullPath(Path.Combine(basePath, file.RelativePath));
            if (!IsUnderDirectory(basePath, fullPath))
            {
                log?.Invoke("Skipped entry outside target directory: " + file.RelativePath);
                continue;
            }

            if (file.IsDirectory)
            {
                Directory.CreateDirectory(fullPath);
                log?.Invoke("Created directory: " + fullPath);
                continue;
            }

            var parentDir = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(parentDir))
            {
                Directory.CreateDirectory(parentDir);
            }

            await File.WriteAllBytesAsync(fullPath, file.Content).ConfigureAwait(false);
            totalBytes += file.Content.Length;
            savedCount++;
            log?.Invoke($"Saved file: {fullPath} ({file.Content.Length} bytes)");
        }

        return new ClipboardPasteSaveResult(
            savedCount,
            totalBytes);
    }

    /// <summary>
    /// fullPath must already be resolved. Matching is ordinal, so case differences fail, and the
    /// appended separator blocks sibling prefixes: with base /tmp/clip, both /tmp/clip and
    /// /tmp/clip/a pass, while /tmp/clipX/a fails.
    /// </summary>
    public static bool IsUnderDirectory(string baseDir, string fullPath)
    {
        var root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(fullPath, root, StringComparison.Ordinal)
            || fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    private static void TrackRootItem(string relativePath, string fullPath, HashSet<string> rootItems)
    {
        // Only one-segment paths count as root items: docs/a.txt splits into two parts, and so
        // does docs/ because of its empty trailing part.
        var parts = relativePath.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
        if (parts.Length == 1)
        {
            rootItems.Add(fullPath);
        }
    }
}
