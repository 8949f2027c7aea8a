/*
 * Stores typed JSON payloads on disk, keeping a ".bak" copy of the previous version next to each
 * file. Save and load serialize on a per-path semaphore, so operations on one file never overlap
 * within the process. Loading tries the primary file first and then the backup, copying a good
 * backup back over the primary. Saving writes a ".tmp" file and then swaps it in, so the primary
 * file is never left half-written.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace windows_clementine.Services;

internal static class ResilientJsonFileStore
{
    /// <summary>
    /// Returns default when neither file yields a non-null payload, so a missing file and a corrupt
    /// one look the same to the caller.
    /// </summary>
    public static async Task<T?> LoadAsync<T>(
        string path,
        JsonSerializerOptions options,
        CancellationToken cancellationToken = default)
    {
        SemaphoreSlim pathLock = GetPathLock(path);
        await pathLock.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            (bool loaded, T? payload) = await TryLoadAsync<T>(path, options, cancellationToken).ConfigureAwait(false);
            if (loaded)
            {
                return payload;
            }

            string? backupPath = FindLatestBackupPath(path);
            if (string.IsNullOrWhiteSpace(backupPath))
            {
                return default;
            }

            (loaded, payload) = await TryLoadAsync<T>(backupPath, options, cancellationToken).ConfigureAwait(false);
            if (!loaded)
            {
                return default;
            }

            // Restoring the primary lets the next load read it directly; a failed copy is ignored
            // and the backup payload is still returned.
            TryRestorePrimaryFromBackup(path, backupPath);
            return payload;
        }
        finally
        {
            pathLock.Release();
        }
    }

    /// <summary>
    /// The semaphore is not reentrant, so calling SaveAsync or LoadAsync for the same path from
    /// inside either would deadlock.
    /// </summary>
    public static async Task SaveAsync<T>(
        string path,
        T value,
        JsonSerializerOptions options,
        CancellationToken cancellationToken = default)
    {
        SemaphoreSlim pathLock = GetPathLock(path);
        await pathLock.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            string? directoryPath = Path.GetDirectoryName(path);
            // A bare file name such as "settings.json" has an empty directory part and is rejected
            // here.
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                throw new InvalidOperationException($"Could not resolve the parent directory for {path}.");
            }

            Directory.CreateDirectory(directoryPath);

            string tempPath = GetTempPath(path);
            string backupPath = GetPrimaryBackupPath(path);

            try
            {
                // FileMode.Create truncates any leftover temp file, and WriteThrough asks the OS
                // to push the data to disk before the swap.
                await using var stream = new FileStream(
                    tempPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 81920,
                    FileOptions.Asynchronous | FileOptions.WriteThrough);

                await JsonSerializer.SerializeAsync(stream, value, options, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                TryDelete(tempPath);
                throw;
            }

            if (File.Exists(path))
            {
                // File.Replace moves the old primary into the backup, so after saving v2 over v1
                // the ".bak" holds v1.
                File.Replace(tempPath, path, backupPath, ignoreMetadataErrors: true);
                return;
            }

            // On a first save there is no earlier version, so the backup becomes a copy of the new
            // file.
            File.Move(tempPath, path, overwrite: true);
            File.Copy(path, backupPath, overwrite: true);
        }
        finally
        {
            pathLock.Release();
        }
    }

    public static void Clear(string path)
    {
        SemaphoreSlim pathLock = GetPathLock(path);
        // Unlike the async members, this blocks the calling thread until the path lock is free.
        pathLock.Wait();

        try
        {
            TryDelete(path);
            TryDelete(GetPrimaryBackupPath(path));
            TryDelete(GetTempPath(path));

            // The "name.bak*" pattern also matches the primary backup again, and TryDelete
            // tolerates the repeat.
            foreach (string backupPath in EnumerateLegacyBackupPaths(path))
            {
                TryDelete(backupPath);
            }
        }
        finally
        {
            pathLock.Release();
        }
    }

    static async Task<(bool Loaded, T? Payload)> TryLoadAsync<T>(
        string path,
        JsonSerializerOptions options,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return (false, default);
        }

        // Only JSON, IO and access errors are caught here; a cancellation exception propagates to
        // the caller.
        try
        {
            await using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 81920,
                FileOptions.Asynchronous | FileOptions.SequentialScan);

            // A zero-length primary, for example one truncated by a crash, counts as not loaded
            // and triggers the backup fallback.
            if (stream.Length == 0)
            {
                return (false, default);
            }

            T? payload = await JsonSerializer
                .DeserializeAsync<T>(stream, options, cancellationToken)
                .ConfigureAwait(false);

            // A literal JSON null deserializes to null and is also treated as a failed load.
            return payload is null ? (false, default) : (true, payload);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return (false, default);
        }
    }

    static string? FindLatestBackupPath(string path)
    {
        string primaryBackupPath = GetPrimaryBackupPath(path);
        return File.Exists(primaryBackupPath) ? primaryBackupPath : null;
    }

    static IEnumerable<string> EnumerateLegacyBackupPaths(string path)
    {
        string? directoryPath = Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
        {
            return Array.Empty<string>();
        }

        try
        {
            return Directory
                .EnumerateFiles(
                    directoryPath,
                    $"{Path.GetFileName(path)}.bak*",
                    SearchOption.TopDirectoryOnly)
                .ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    static void TryRestorePrimaryFromBackup(string path, string backupPath)
    {
        try
        {
            string? directoryPath = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            File.Copy(backupPath, path, overwrite: true);
        }
        catch
        {
        }
    }

    internal static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    static string GetPrimaryBackupPath(string path)
    {
        return $"{path}.bak";
    }

    static string GetTempPath(string path)
    {
        return $"{path}.tmp";
    }

    /// <summary>
    /// Full paths are the key, so a relative path and its absolute form share one lock; entries are
    /// never removed and live for the process.
    /// </summary>
    static SemaphoreSlim GetPathLock(string path)
    {
        string fullPath = Path.GetFullPath(path);
        return PathLocks.GetOrAdd(fullPath, static _ => new SemaphoreSlim(1, 1));
    }

    /// <summary>
    /// Case-insensitive keys make "C:\A\s.json" and "c:\a\S.JSON" share one semaphore, matching
    /// Windows file name rules.
    /// </summary>
    static readonly ConcurrentDictionary<string, SemaphoreSlim> PathLocks =
        new(StringComparer.OrdinalIgnoreCase);
}
