using System;
using System.IO;
using System.Linq;

namespace QualaLio.Core.Previews;

/// <summary>
/// An on-disk preview cache with a size limit and least-recently accessed trimming. Keyed by asset id.
/// </summary>
public sealed class PreviewCache(string directory, string extension, long maxBytes)
{
    public string Directory { get; } = directory;
    public string Extension { get; } = extension;
    public long MaxBytes { get; } = maxBytes;

    /// <summary>The 500 MB texture cache.</summary>
    public static PreviewCache Textures { get; } = new(
        AppPaths.TextureCacheDirectory, ".png", 500L * 1024 * 1024);

    /// <summary>The 50 MB notecard cache.</summary>
    public static PreviewCache Notecards { get; } = new(
        AppPaths.NotecardCacheDirectory, ".json", 50L * 1024 * 1024);

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each key maps to exactly one file
    /// name.
    /// </summary>
    public string PathFor(Guid key) => Path.Combine(Directory, key.ToString("N") + Extension);

    /// <summary>The cached bytes, recording access for the trim policy; null
    /// when absent or unreadable.</summary>
    public byte[]? TryGet(Guid key)
    {
        var path = PathFor(key);
        try
        {
            if (!File.Exists(path)) return null;
            var data = File.ReadAllBytes(path);
            // Reads bump the access time explicitly because the file system may not update it on
            // read, and Trim orders by it.
            File.SetLastAccessTimeUtc(path, DateTime.UtcNow);
            return data;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Store bytes, then trim to the size limit; preview caching is
    /// best-effort, so IO failures are swallowed.</summary>
    public void Put(Guid key, byte[] data)
    {
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            var path = PathFor(key);
            // Writing to a temporary file and moving it over the target means a reader never sees
            // a partly written entry.
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, data);
            File.Move(temp, path, overwrite: true);
            File.SetLastAccessTimeUtc(path, DateTime.UtcNow);
            // Trim runs after the new file is stamped, so the just-stored entry is the last
            // candidate for removal.
            Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public long SizeBytes() => Files().Sum(f => f.Length);

    public void Clear() { foreach (var f in Files()) TryDelete(f); }

    /// <summary>Remove the least recently accessed files until under the limit.</summary>
    public void Trim()
    {
        // Oldest access first. The ".tmp" files do not match the extension filter, so they are
        // neither counted nor trimmed.
        var files = Files().OrderBy(f => f.LastAccessTimeUtc).ToList();
        var size = files.Sum(f => f.Length);
        foreach (var file in files)
        {
            if (size <= MaxBytes) break;
            var length = file.Length;
            // The size is reduced only when the delete succeeded; a locked file stays counted and
            // the loop moves on to newer files.
            if (TryDelete(file)) size -= length;
        }
    }

    private System.Collections.Generic.IEnumerable<FileInfo> Files()
    {
        // A cache never written to has no directory yet; it reads as empty rather than throwing.
        if (!System.IO.Directory.Exists(Directory)) return [];
        return new DirectoryInfo(Directory).EnumerateFiles("*" + Extension);
    }

    private static bool TryDelete(FileInfo file)
    {
        try { file.Delete(); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
