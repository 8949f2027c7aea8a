using System;
using System.Net;

namespace windows_clementine.Services;

public sealed class AuthApiException : Exception
{
    public AuthApiException(
        string message,
        HttpStatusCode? statusCode = null,
        bool isConnectivityFailure = false,
        Exception? innerException = null,
        int? retryAfterSeconds = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
        IsConnectivityFailure = isConnectivityFailure;
        RetryAfterSeconds = retryAfterSeconds;
    }

    public HttpStatusCode? StatusCode { get; }
    public bool IsConnectivityFailure { get; }
    /// <summary>Server-suggested wait in seconds, when present.</summary>
    public int? RetryAfterSeconds { get; }
}
