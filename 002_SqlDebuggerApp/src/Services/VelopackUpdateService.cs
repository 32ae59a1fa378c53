/*
 * Implements IUpdateService over a Velopack UpdateManager. The constructor keeps the manager only
 * when the app is a Velopack install; otherwise it stores a reason, and IsSupported reads false.
 * CheckAsync stores the UpdateInfo in the result's Package. DownloadAsync and ApplyAndRestart cast
 * it back, so they need a result made by this service's CheckAsync.
 */
using Velopack;

namespace SqlDebugger.App.Services;

/// <summary>
/// Updates through Velopack from the https feed in the settings (or the default feed), on the
/// beta channel when chosen. Only an app that Velopack installed can update itself.
/// </summary>
public sealed class VelopackUpdateService : IUpdateService
{
    public const string DefaultFeedUrl = "https://updates.example/sqldebugger";
    readonly UpdateManager? _manager;

    public VelopackUpdateService(string? feedUrl, bool useBetaChannel)
    {
        // A null or non-https feed setting falls back to the default feed; a valid one is used
        // trimmed.
        var url = feedUrl is not null && IsFeedUrl(feedUrl) ? feedUrl.Trim() : DefaultFeedUrl;
        try
        {
            // A null channel leaves Velopack's default channel in use.
            var manager = new UpdateManager(url, new UpdateOptions { ExplicitChannel = useBetaChannel ? "beta" : null });
            if (manager.IsInstalled) _manager = manager;
            else UnsupportedReason = "Updates are only available when RalteVia T-SQL Debugger was installed with its setup program.";
        }
        catch (Exception ex)
        {
            // Any failure while creating the manager becomes the reason instead of escaping the
            // constructor.
            UnsupportedReason = "Updates are not available: " + ex.Message;
        }
    }

    /// <summary>A feed is an absolute https address.</summary>
    public static bool IsFeedUrl(string url) =>
        Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;

    public bool IsSupported => _manager is not null;
    public string? UnsupportedReason { get; }
    public string CurrentVersion => _manager?.CurrentVersion?.ToString() ?? AppVersion.Current;

    public async Task<UpdateCheckResult?> CheckAsync(string? skippedVersion, CancellationToken cancellationToken)
    {
        if (_manager is null) return null;
        // WaitAsync stops the wait on cancellation, but the check itself keeps running, because
        // CheckForUpdatesAsync is given no token.
        var info = await _manager.CheckForUpdatesAsync().WaitAsync(cancellationToken);
        // Null info, or info without a full release, means nothing newer.
        if (info?.TargetFullRelease is not { } target) return null;
        var version = target.Version.ToString();
        return string.Equals(version, skippedVersion, StringComparison.OrdinalIgnoreCase)
            ? null
            : new UpdateCheckResult(version, target.NotesMarkdown, target.Size) { Package = info };
    }

    public Task DownloadAsync(UpdateCheckResult update, IProgress<int> progress, CancellationToken cancellationToken) =>
        Manager.DownloadUpdatesAsync((UpdateInfo)update.Package!, progress.Report, cancellationToken);

    public void ApplyAndRestart(UpdateCheckResult update) =>
        Manager.ApplyUpdatesAndRestart(((UpdateInfo)update.Package!).TargetFullRelease);

    /// <summary>
    /// Throws with the stored reason when download or apply is called on an unsupported install.
    /// </summary>
    UpdateManager Manager => _manager ?? throw new InvalidOperationException(UnsupportedReason);
}
