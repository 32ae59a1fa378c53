namespace SqlDebugger.App.Services;

/// <summary>Finds, downloads and installs a newer version of the app; the update banner drives it.</summary>
public interface IUpdateService
{
    bool IsSupported { get; }

    /// <summary>Why updates are not available, when IsSupported is false.</summary>
    string? UnsupportedReason { get; }

    string CurrentVersion { get; }

    /// <summary>The newest version when it is newer than this one and not <paramref name="skippedVersion"/>; else null.</summary>
    Task<UpdateCheckResult?> CheckAsync(string? skippedVersion, CancellationToken cancellationToken);

    /// <summary>Downloads the update, reporting 0 to 100 percent; afterwards ApplyAndRestart installs it.</summary>
    Task DownloadAsync(UpdateCheckResult update, IProgress<int> progress, CancellationToken cancellationToken);

    void ApplyAndRestart(UpdateCheckResult update);
}
