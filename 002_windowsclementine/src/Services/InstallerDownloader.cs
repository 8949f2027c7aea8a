/*
 * Downloads an update installer, trying the manifest's main address and then each mirror, skipping
 * blank entries. Each attempt streams into a ".download" file while hashing it, watched by a timer
 * that detects stalls. The file is moved to the target only after the size and SHA-256 checks
 * pass, and the partial file is deleted after every attempt. Only an `UpdateServiceException`
 * moves the download on to the next address. Cancellation by the caller and other exceptions
 * propagate at once.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using windows_clementine.Models;

namespace windows_clementine.Services;

public sealed class InstallerDownloader
{
    private readonly HttpClient _httpClient;
    private readonly Action<string>? _log;

    public InstallerDownloader(HttpClient httpClient, Action<string>? log = null)
    {
        _httpClient = httpClient;
        _log = log;
    }

    public async Task DownloadAsync(
        UpdateReleaseManifest manifest,
        string targetPath,
        IProgress<UpdateDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        var partialPath = targetPath + ".download";
        // Example: with DownloadMirrors null and a main URL set, only that one address is tried.
        var addresses = new[] { manifest.DownloadUrl }.Concat(manifest.DownloadMirrors ?? []).Where(url => !string.IsNullOrWhiteSpace(url));
        UpdateServiceException? lastError = null;

        foreach (var address in addresses)
        {
            try
            {
                await DownloadFromAsync(address, manifest, partialPath, progress, cancellationToken).ConfigureAwait(false);
                // overwrite: true replaces any installer already at the target. The finally
                // block's Delete then finds no partial file.
                File.Move(partialPath, targetPath, overwrite: true);
                return;
            }
            catch (UpdateServiceException ex)
            {
                lastError = ex;
                _log?.Invoke($"Installer download from {address} failed: {ex.Message}");
            }
            finally
            {
                File.Delete(partialPath);
            }
        }

        // lastError is null only when no address was tried at all.
        throw lastError ?? new UpdateServiceException("Clementine update metadata has no download address.");
    }

    private async Task DownloadFromAsync(
        string address,
        UpdateReleaseManifest manifest,
        string partialPath,
        IProgress<UpdateDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        // A new detector and stopwatch for each address, so a stall on one mirror does not carry
        // over to the next.
        var policy = DownloadStallPolicy.Default;
        var detector = new DownloadStallDetector(policy);
        var stopwatch = Stopwatch.StartNew();
        // A linked source lets the watchdog cancel this attempt without touching the caller's
        // token. The catch filter below relies on that difference.
        using var transfer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        long downloaded = 0;
        var stalled = false;
        // The timer callback runs on another thread. It reads the byte count through `Interlocked`
        // and, on a stall, sets the flag before cancelling. `await using` stops the timer when the
        // method exits.
        await using var watchdog = new Timer(_ =>
        {
            if (detector.IsStalled(stopwatch.Elapsed, Interlocked.Read(ref downloaded)))
            {
                stalled = true;
                transfer.Cancel();
            }
        }, null, policy.CheckInterval, policy.CheckInterval);

        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // rather than buffered.
            using var response = await _httpClient.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, transfer.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new UpdateServiceException($"Clementine installer download failed with status {(int)response.StatusCode}.", response.StatusCode);

            // Content-Length is used first. Otherwise the manifest size is used, which may be 0.
            var total = response.Content.Headers.ContentLength ?? manifest.SizeBytes;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync(transfer.Token).ConfigureAwait(false))
            await using (var target = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                int read;
                // The same bytes are written, hashed and counted. The running total goes through
                // `Interlocked.Add` because the watchdog reads it.
                while ((read = await source.ReadAsync(buffer, transfer.Token).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), transfer.Token).ConfigureAwait(false);
                    hash.AppendData(buffer, 0, read);
                    progress?.Report(new UpdateDownloadProgress(Interlocked.Add(ref downloaded, read), total));
                }
            }

            // The size is checked only when the manifest gives a positive size.
            if (manifest.SizeBytes > 0 && downloaded != manifest.SizeBytes)
                throw new UpdateServiceException($"The installer has {downloaded} bytes instead of {manifest.SizeBytes}.");

            var sha256 = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            // The case-insensitive compare accepts the published hash in either case.
            if (!string.Equals(sha256, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new UpdateServiceException("The downloaded installer does not match the published SHA-256 hash.");
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // This is reached only when the caller did not cancel. The stall flag picks the
            // message. Any other cancellation, such as an HttpClient timeout, is reported as a
            // timeout.
            throw new UpdateServiceException(
                stalled ? "The installer download stalled." : "The installer download timed out.",
                isConnectivityFailure: true,
                innerException: ex);
        }
        catch (HttpRequestException ex)
        {
            // A network error becomes a connectivity failure that keeps any HTTP status code.
            throw new UpdateServiceException("Clementine could not reach the installer download.", ex.StatusCode, isConnectivityFailure: true, innerException: ex);
        }
    }
}
