namespace SqlDebugger.App.Services;

/// <summary>
/// A newer version found by a check: its version, release notes (Markdown) and download size.
/// Package is what the service that found it needs to download and install it.
/// </summary>
public sealed record UpdateCheckResult(string Version, string? ReleaseNotes, long SizeBytes)
{
    public object? Package { get; init; }
}
