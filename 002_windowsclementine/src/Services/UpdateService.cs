/*
 * Checks for and downloads installer updates over one shared HttpClient.
 * GetLatestWindowsReleaseAsync fetches the stable manifest for the running process architecture
 * and returns it only when version, download URL and SHA-256 are all present.
 * DownloadInstallerAsync takes that manifest and either reuses a matching file already on disk or
 * hands the download to InstallerDownloader, then deletes other installers. Failures surface as
 * UpdateServiceException, with IsConnectivityFailure marking cases where the service could not be
 * reached.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using windows_clementine.Models;

namespace windows_clementine.Services;

public sealed class UpdateServiceException : Exception
{
    public UpdateServiceException(string message, HttpStatusCode? statusCode = null, bool isConnectivityFailure = false, Exception? innerException = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
        IsConnectivityFailure = isConnectivityFailure;
    }

    /// <summary>
    /// Null when the failure did not come from a non-success HTTP response, such as incomplete
    /// metadata or a wrapped connectivity or file error.
    /// </summary>
    public HttpStatusCode? StatusCode { get; }
    public bool IsConnectivityFailure { get; }
}

public sealed record UpdateDownloadProgress(long DownloadedBytes, long TotalBytes)
{
    /// <summary>
    /// Rounds half away from zero and clamps to 0–100: 512 of 1024 bytes gives 50, 1 of 3 gives 33,
    /// more bytes than the total gives 100, and a zero or negative total gives 0.
    /// </summary>
    public int Percent => TotalBytes > 0
        ? (int)Math.Clamp(Math.Round((double)DownloadedBytes / TotalBytes * 100, MidpointRounding.AwayFromZero), 0, 100)
        : 0;
}

public sealed class UpdateService : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
    private readonly HttpClient _httpClient;
    private bool _disposed;

    public Action<string>? Log { get; set; }

    public UpdateService()
    {
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            UseProxy = false
        };

        // A non-empty environment override replaces the default base address. Relative request
        // paths resolve against it, so it needs a trailing slash to keep its last path segment.
        // The ten-minute timeout also bounds each installer download through this shared client.
        _httpClient = new HttpClient(handler)
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("CLEMENTINE_UPDATES_URL") is { Length: > 0 } updatesUrl ? updatesUrl : "https://api.updates.example/"),
            Timeout = TimeSpan.FromMinutes(10)
        };
        _httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(
            "clementine-windows",
            ApplicationVersionService.UserAgentVersion));
    }

    public async Task<UpdateReleaseManifest?> GetLatestWindowsReleaseAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Every architecture other than Arm64, x86 included, requests the x64 build.
            var arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
            using var response = await _httpClient.GetAsync($"updates/windows/stable.json?arch={arch}", cancellationToken).ConfigureAwait(false);
            // A 404 means no release is published and is reported as null rather than as an error.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return null;

            await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
            var manifest = await response.Content.ReadFromJsonAsync<UpdateReleaseManifest>(JsonOptions, cancellationToken).ConfigureAwait(false);
            if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.DownloadUrl) || string.IsNullOrWhiteSpace(manifest.Sha256))
                throw new UpdateServiceException("Clementine update metadata is incomplete.");

            return manifest;
        }
        catch (UpdateServiceException)
        {
            // Rethrown unchanged so metadata and status errors are not rewrapped as connectivity
            // failures below.
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException && !cancellationToken.IsCancellationRequested)
        {
            throw new UpdateServiceException("Clementine could not reach the update service.", isConnectivityFailure: true, innerException: ex);
        }
    }

    public async Task<string> DownloadInstallerAsync(
        UpdateReleaseManifest manifest,
        IProgress<UpdateDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        AppPaths.EnsureDirectories();
        Directory.CreateDirectory(AppPaths.UpdatesDirectory);
        // Leftover .download files from interrupted attempts are cleared before a new download
        // starts.
        DeleteAbandonedPartialDownloads();
        var targetPath = AppPaths.GetInstallerDownloadPath(manifest.Version);

        // An installer already on disk whose hash matches the manifest is reused without network
        // access, and progress jumps straight to complete.
        if (File.Exists(targetPath)
            && string.Equals(
                await ComputeSha256Async(targetPath, cancellationToken).ConfigureAwait(false),
                manifest.Sha256,
                StringComparison.OrdinalIgnoreCase))
        {
            progress?.Report(new UpdateDownloadProgress(manifest.SizeBytes, manifest.SizeBytes));
            return targetPath;
        }

        if (File.Exists(targetPath))
            File.Delete(targetPath);

        try
        {
            // Only file-system errors are wrapped here; other exceptions from the downloader reach
            // the caller unchanged.
            var downloader = new InstallerDownloader(_httpClient, log: Log);
            await downloader.DownloadAsync(manifest, targetPath, progress, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new UpdateServiceException("Clementine could not download the installer update.", innerException: ex);
        }

        // Runs only after a successful download, removing every other installer it can delete.
        DeleteStaleDownloads(targetPath);
        return targetPath;
    }

    private static void DeleteAbandonedPartialDownloads()
    {
        if (!Directory.Exists(AppPaths.UpdatesDirectory))
            return;

        foreach (var partialPath in Directory.EnumerateFiles(AppPaths.UpdatesDirectory, "*.download"))
        {
            try { File.Delete(partialPath); }
            catch
            {
                // A locked partial download can be removed on a later update check.
            }
        }
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
            return;

        string? rawBody = null;
        try
        {
            rawBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Error responses from proxies may not be entirely JSON or readable.
        }

        // A readable, non-blank response body becomes the message; otherwise a 503 response yields
        // a message naming status 503.
        throw new UpdateServiceException(
            string.IsNullOrWhiteSpace(rawBody)
                ? $"Clementine update request failed with status {(int)response.StatusCode}."
                : rawBody,
            response.StatusCode);
    }

    private static async Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(filePath);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        // Lowercase hex; the caller compares case-insensitively, so manifest hashes in either case
        // match.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static void DeleteStaleDownloads(string currentInstallerPath)
    {
        var directory = Path.GetDirectoryName(currentInstallerPath);
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            return;

        foreach (var installerPath in Directory.EnumerateFiles(directory, "Clementine-Setup-*.exe"))
        {
            // The installer just prepared is skipped so it survives the cleanup.
            if (string.Equals(installerPath, currentInstallerPath, StringComparison.OrdinalIgnoreCase))
                continue;

            try
            {
                File.Delete(installerPath);
            }
            catch
            {
                // A stale download can be removed on a later update check.
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _httpClient.Dispose();
        GC.SuppressFinalize(this);
    }
}
