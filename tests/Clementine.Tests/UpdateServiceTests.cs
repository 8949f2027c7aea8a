/*
 * Drives UpdateService against a local update server that serves files from a temporary release
 * directory. StartAsync binds the server to a free port and points CLEMENTINE_UPDATES_URL at it
 * before creating the service; Publish then writes an installer and the stable manifest for this
 * architecture, so each test starts first and publishes after. The tests cover release checks,
 * cancellation, mirror fallback with progress, hash refusal and stalled downloads, and
 * DisposeAsync stops the server and deletes the directory.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Clementine.Stubs;
using Microsoft.AspNetCore.Builder;
using windows_clementine.Services;

namespace windows_clementine.Tests;

public sealed class UpdateServiceTests : IAsyncDisposable
{
    private readonly string _releaseDirectory = Directory.CreateTempSubdirectory("clementine-release-").FullName;
    private WebApplication? _server;
    private string _url = string.Empty;

    public UpdateServiceTests() => TestPaths.Use();

    [Fact]
    public async Task CheckFindsNothingThenANewerRelease()
    {
        using var service = await StartAsync();
        // Nothing is published yet, so the check returns null rather than throwing.
        Assert.Null(await service.GetLatestWindowsReleaseAsync());

        // Version 99.1.0 is high enough that IsUpdateAvailable treats it as newer than the running
        // build.
        Publish("99.1.0", RandomNumberGenerator.GetBytes(1000));
        var release = await service.GetLatestWindowsReleaseAsync();

        Assert.Equal("99.1.0", release!.Version);
        Assert.True(ApplicationVersionService.IsUpdateAvailable(release.Version));
    }

    [Fact]
    public async Task ACancelledCheckIsACancellationNotAConnectivityFailure()
    {
        using var service = await StartAsync();

        // A token that is already cancelled must end in OperationCanceledException or a subtype of
        // it.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.GetLatestWindowsReleaseAsync(new CancellationToken(true)));
    }

    [Fact]
    public async Task DownloadFallsBackToAMirrorReportsProgressAndVerifies()
    {
        using var service = await StartAsync();
        var installer = RandomNumberGenerator.GetBytes(300_000);
        // The manifest's main URL names a missing file and Publish lists the real installer as the
        // only mirror, so the download has to fall back to it.
        Publish("99.2.0", installer, downloadUrl: $"{_url}/installers/missing.exe");
        var reports = new List<UpdateDownloadProgress>();

        var path = await service.DownloadInstallerAsync((await service.GetLatestWindowsReleaseAsync())!, new SyncProgress<UpdateDownloadProgress>(reports.Add));

        Assert.Equal(AppPaths.GetInstallerDownloadPath("99.2.0"), path);
        Assert.Equal(installer, await File.ReadAllBytesAsync(path));
        Assert.Equal(100, reports[^1].Percent);
        // On success the temporary .download file is gone and the bytes exist only at the
        // versioned installer path.
        Assert.False(File.Exists(path + ".download"));
    }

    [Fact]
    public async Task HashMismatchIsRefusedAndLeavesNoInstaller()
    {
        using var service = await StartAsync();
        // Sixty-four zeros form a well-shaped SHA-256 hex string that does not match the random
        // installer, so the file is refused after download and removed.
        Publish("99.3.0", RandomNumberGenerator.GetBytes(1000), sha256: new string('0', 64));

        await Assert.ThrowsAsync<UpdateServiceException>(async () =>
            await service.DownloadInstallerAsync((await service.GetLatestWindowsReleaseAsync())!));

        var path = AppPaths.GetInstallerDownloadPath("99.3.0");
        Assert.False(File.Exists(path));
        Assert.False(File.Exists(path + ".download"));
    }

    [Fact]
    public async Task StalledDownloadGivesUp()
    {
        // At 1024 bytes a second, 200,000 bytes would need about 195 seconds; the service must
        // give up with a connectivity failure mentioning a stall and remove the partial file.
        using var service = await StartAsync(bytesPerSecond: 1024);
        Publish("99.4.0", RandomNumberGenerator.GetBytes(200_000));

        var error = await Assert.ThrowsAsync<UpdateServiceException>(async () =>
            await service.DownloadInstallerAsync((await service.GetLatestWindowsReleaseAsync())!));

        Assert.True(error.IsConnectivityFailure);
        Assert.Contains("stalled", error.Message);
        Assert.False(File.Exists(AppPaths.GetInstallerDownloadPath("99.4.0") + ".download"));
    }

    private async Task<UpdateService> StartAsync(int bytesPerSecond = 0)
    {
        // Port 0 lets the OS choose a free port, and the one bound URL is read back so the
        // manifest and environment variable carry the real port.
        _server = await UpdateServer.StartAsync("http://127.0.0.1:0", _releaseDirectory, bytesPerSecond);
        _url = _server.Urls.Single();
        // Set before the service is created, so it talks to this local server.
        Environment.SetEnvironmentVariable("CLEMENTINE_UPDATES_URL", _url + "/");
        return new UpdateService();
    }

    private void Publish(string version, byte[] installer, string? downloadUrl = null, string? sha256 = null)
    {
        var fileName = $"Clementine-Setup-{version}.exe";
        File.WriteAllBytes(Path.Combine(_releaseDirectory, fileName), installer);
        var installerUrl = $"{_url}/installers/{fileName}";
        // The manifest is stable-arm64.json on Arm64 and stable-x64.json on anything else.
        var arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
        File.WriteAllText(Path.Combine(_releaseDirectory, $"stable-{arch}.json"), JsonSerializer.Serialize(new
        {
            platform = "windows",
            channel = "stable",
            version,
            fileName,
            sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant(),
            sizeBytes = installer.LongLength,
            downloadUrl = downloadUrl ?? installerUrl,
            downloadMirrors = downloadUrl is null ? [] : new[] { installerUrl }
        }));
    }

    public async ValueTask DisposeAsync()
    {
        if (_server is not null)
            await _server.DisposeAsync();
        Directory.Delete(_releaseDirectory, recursive: true);
    }
}

/// <summary>Reports on the caller's thread, so a test reads every report when the call returns.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
