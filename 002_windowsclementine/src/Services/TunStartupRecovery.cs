/*
 * Three choices: give up, retry same adapter, or retry fallback adapter.
 */
namespace windows_clementine.Services;

public enum TunStartupRecovery
{
    GiveUp,
    RetrySameAdapter,
    RetryFallbackAdapter
}
