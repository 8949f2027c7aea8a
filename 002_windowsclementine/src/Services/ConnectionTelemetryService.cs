/*
 * Buffers connection-attempt reports for one account in a JSON file and later delivers them to the
 * server in batches. Each public call takes the instance's gate, reads the file, changes the list
 * and writes it back, so a record and a flush on the same instance never interleave. Loading drops
 * entries older than seven days and keeps only the newest 300, and saving trims to 300 again. The
 * file holds one account at a time: a buffer stored for another account reads as empty, and the
 * next save replaces it. The static factories build the reports that callers pass to RecordAsync.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace windows_clementine.Services;

/// <summary>Per-account connection-health buffer.</summary>
public sealed class ConnectionTelemetryService
{
    private static readonly TimeSpan MaxAttemptAge = TimeSpan.FromDays(7);
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Single-slot gate that serializes the load-modify-save sequence of RecordAsync and FlushAsync
    /// on this instance.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private const int MaxBufferedAttempts = 300;
    private const int MaxAttemptsPerBatch = 100;

    public Action<string>? Log { get; set; }

    public async Task RecordAsync(string accountId, ConnectionAttemptReport attempt, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(accountId))
        {
            return;
        }

        // WaitAsync sits before the try, so a cancelled wait throws to the caller without the
        // finally releasing a slot it never took.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Load already trims to 300, so adding one gives 301 and SavePendingAsync then drops
            // the oldest entry.
            var pending = await LoadPendingAsync(accountId, cancellationToken);
            pending.Add(attempt);
            await SavePendingAsync(accountId, pending, cancellationToken);
        }
        catch (Exception exception)
        {
            // Any failure, including cancellation after the gate was taken, is logged and
            // swallowed, so recording never throws for a lost attempt.
            Log?.Invoke("Connection telemetry could not be buffered: " + exception.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> FlushAsync(AuthApiService authApiService, string accountId, string accessToken, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accessToken))
        {
            return false;
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var pending = await LoadPendingAsync(accountId, cancellationToken);
            // An empty buffer counts as delivered.
            if (pending.Count == 0)
            {
                return true;
            }

            var delivered = 0;
            while (pending.Count > 0)
            {
                // Sends at most 100 at a time; 250 pending go out as 100, 100 and 50.
                var batch = pending.Take(MaxAttemptsPerBatch).ToArray();
                // Remove only after the batch was sent successfully.
                await authApiService.SendConnectionTelemetryAsync(accessToken, batch, cancellationToken);
                // If the send throws, this line and the save are skipped, so the unsent batch and
                // everything after it stay on disk for the next flush.
                pending.RemoveRange(0, batch.Length);
                await SavePendingAsync(accountId, pending, cancellationToken);
                delivered += batch.Length;
            }

            Log?.Invoke($"Connection telemetry: {delivered} buffered attempt(s) delivered.");
            return true;
        }
        catch (Exception exception)
        {
            // Returning false tells the caller the buffer is still there; batches already sent
            // were removed and saved before the failure.
            Log?.Invoke("Connection telemetry flush postponed: " + exception.Message);
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    public static ConnectionAttemptReport CreateSuccess(string profile, string? serverTag, long timeToConnectMs)
        => new()
        {
            ClientEventId = Guid.NewGuid().ToString(),
            Profile = profile,
            Outcome = "success",
            OccurredAt = FormatOccurredAt(DateTimeOffset.Now),
            TimeToConnectMs = timeToConnectMs is >= 0 and <= int.MaxValue ? (int?)timeToConnectMs : null,
            ServerTag = NormalizeServerTag(serverTag)
        };

    public static ConnectionAttemptReport CreateFailure(string profile, string errorClass, string? serverTag)
        => new()
        {
            ClientEventId = Guid.NewGuid().ToString(),
            Profile = profile,
            Outcome = "failure",
            OccurredAt = FormatOccurredAt(DateTimeOffset.Now),
            ErrorClass = string.IsNullOrWhiteSpace(errorClass) ? "unknown" : errorClass.Trim(),
            ServerTag = NormalizeServerTag(serverTag)
        };

    private static string FormatOccurredAt(DateTimeOffset moment)
        => moment.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture);

    private static string? NormalizeServerTag(string? serverTag)
    {
        var value = serverTag?.Trim();
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        // Cuts a trimmed tag to its first 64 characters, so a 70-character tag keeps characters 0
        // to 63.
        return value.Length <= 64 ? value : value[..64];
    }

    private async Task<List<ConnectionAttemptReport>> LoadPendingAsync(string accountId, CancellationToken cancellationToken)
    {
        AppPaths.EnsureDirectories();
        var stored = await ResilientJsonFileStore.LoadAsync<StoredConnectionTelemetry>(
            AppPaths.ConnectionTelemetryPath,
            JsonOptions,
            cancellationToken);
        // No file, an unreadable file or a different account id (compared ordinally) all yield an
        // empty list.
        if (stored is null || !string.Equals(stored.AccountId, accountId, StringComparison.Ordinal))
        {
            return [];
        }

        // Attempts older than seven days are dropped, then the newest 300 of the rest are kept.
        var oldestAccepted = DateTimeOffset.Now - MaxAttemptAge;
        return stored.Attempts
            .Where(attempt => IsWithinServerAcceptedAge(attempt, oldestAccepted))
            .TakeLast(MaxBufferedAttempts)
            .ToList();
    }

    private async Task SavePendingAsync(string accountId, List<ConnectionAttemptReport> pending, CancellationToken cancellationToken)
    {
        AppPaths.EnsureDirectories();
        await ResilientJsonFileStore.SaveAsync(
            AppPaths.ConnectionTelemetryPath,
            new StoredConnectionTelemetry
            {
                AccountId = accountId,
                Attempts = pending.TakeLast(MaxBufferedAttempts).ToList()
            },
            JsonOptions,
            cancellationToken);
    }

    /// <summary>
    /// An OccurredAt that fails to parse counts as within age, so such an entry is kept rather than
    /// dropped.
    /// </summary>
    private static bool IsWithinServerAcceptedAge(ConnectionAttemptReport attempt, DateTimeOffset oldestAccepted)
        => !DateTimeOffset.TryParse(
               attempt.OccurredAt,
               CultureInfo.InvariantCulture,
               DateTimeStyles.RoundtripKind,
               out var moment) || moment >= oldestAccepted;

    /// <summary>
    /// Shape of the buffer file: the owning account id plus its pending attempts.
    /// </summary>
    private sealed class StoredConnectionTelemetry
    {
        public string AccountId { get; init; } = string.Empty;
        public List<ConnectionAttemptReport> Attempts { get; init; } = [];
    }
}

public sealed class ConnectionAttemptReport
{
    /// <summary>
    /// These JSON names are the ones written to the buffer file through JsonOptions.
    /// </summary>
    [JsonPropertyName("clientEventId")]
    public string ClientEventId { get; init; } = string.Empty;

    [JsonPropertyName("profile")]
    public string Profile { get; init; } = "ru";

    [JsonPropertyName("outcome")]
    public string Outcome { get; init; } = "failure";

    [JsonPropertyName("occurredAt")]
    public string OccurredAt { get; init; } = string.Empty;

    [JsonPropertyName("errorClass")]
    public string? ErrorClass { get; init; }

    [JsonPropertyName("serverTag")]
    public string? ServerTag { get; init; }

    [JsonPropertyName("timeToConnectMs")]
    public int? TimeToConnectMs { get; init; }
}
