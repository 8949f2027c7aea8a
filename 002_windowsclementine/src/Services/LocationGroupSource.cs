namespace windows_clementine.Services;

/// <summary>What the server list knows of one location group when it titles it.</summary>
public sealed record LocationGroupSource(string? FlagEmoji, string? RouteHint, string[] DisplayNames);
