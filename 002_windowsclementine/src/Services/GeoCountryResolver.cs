using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace windows_clementine.Services;

/// <summary>
/// Resolves the public country code with a 30-minute cache. Lookup failures return the last known
/// code, which may be stale or null.
/// </summary>
public sealed class GeoCountryResolver : IDisposable
{
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(30);
    private static readonly Uri GeoLookupUri = new("https://ipwho.is/");

    private readonly HttpClient _httpClient;
    private readonly SemaphoreSlim _lookupLock = new(1, 1);
    private bool _disposed;
    private string? _cachedCountryCode;
    private DateTimeOffset _cachedAtUtc = DateTimeOffset.MinValue;

    public GeoCountryResolver()
    {
        // Bypasses any configured proxy, so the lookup uses the direct route.
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(2),
        };

        // A hit on this timeout raises OperationCanceledException without caller cancellation,
        // which is handled below.
        _httpClient = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(3),
        };
    }

    public async Task<string?> GetCountryCodeAsync(CancellationToken cancellationToken = default)
    {
        if (TryGetFreshCachedCountryCode(out var cachedCountryCode))
        {
            return cachedCountryCode;
        }

        // If the wait is cancelled, it throws before the try, so Release is never called for a
        // lock that was never taken.
        await _lookupLock.WaitAsync(cancellationToken);
        try
        {
            // Re-checked under the lock so concurrent callers reuse one lookup.
            if (TryGetFreshCachedCountryCode(out cachedCountryCode))
            {
                return cachedCountryCode;
            }

            using var response = await _httpClient.GetAsync(GeoLookupUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var payload = await JsonSerializer.DeserializeAsync<IpWhoIsResponse>(contentStream, cancellationToken: cancellationToken);
            var countryCode = NormalizeCountryCode(payload?.CountryCode);
            // Success defaults to true when absent; only an explicit false rejects the code.
            if (payload?.Success != false && countryCode is not null)
            {
                _cachedCountryCode = countryCode;
                _cachedAtUtc = DateTimeOffset.UtcNow;
                return countryCode;
            }

            // The timestamp is left unchanged, so the next call retries the lookup.
            return _cachedCountryCode;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only caller cancellation propagates; other cancellations are timeouts.
            throw;
        }
        catch (OperationCanceledException)
        {
            return _cachedCountryCode;
        }
        catch (IOException)
        {
            return _cachedCountryCode;
        }
        catch (HttpRequestException)
        {
            return _cachedCountryCode;
        }
        catch (JsonException)
        {
            return _cachedCountryCode;
        }
        finally
        {
            _lookupLock.Release();
        }
    }

    /// <summary>
    /// With allowStale, any code ever cached is returned; otherwise only one under 30 minutes old.
    /// </summary>
    public bool TryGetCachedCountryCode(out string? countryCode, bool allowStale = false)
    {
        countryCode = _cachedCountryCode;
        if (string.IsNullOrWhiteSpace(countryCode))
        {
            return false;
        }

        return allowStale || (DateTimeOffset.UtcNow - _cachedAtUtc) < CacheDuration;
    }

    private bool TryGetFreshCachedCountryCode(out string? countryCode)
    {
        return TryGetCachedCountryCode(out countryCode);
    }

    private static string? NormalizeCountryCode(string? value)
    {
        var normalized = value?.Trim().ToUpperInvariant();
        // Only two-letter codes pass: " us " becomes "US", while "USA" becomes null.
        return normalized?.Length == 2 ? normalized : null;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _httpClient.Dispose();
        _lookupLock.Dispose();
        GC.SuppressFinalize(this);
    }

    private sealed class IpWhoIsResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; init; } = true;

        [JsonPropertyName("country_code")]
        public string? CountryCode { get; init; }
    }
}
