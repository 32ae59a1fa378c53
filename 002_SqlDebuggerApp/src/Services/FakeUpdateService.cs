namespace SqlDebugger.App.Services;

/// <summary>
/// With SQLDEBUGGER_FAKE_UPDATE=1: offers a made-up newer version (the next minor one) so the
/// update banner can be tried without a feed. The "download" only reports progress over about
/// three seconds, and the restart installs nothing: the app keeps running as it is.
/// </summary>
public sealed class FakeUpdateService : IUpdateService
{
    public bool IsSupported => true;
    public string? UnsupportedReason => null;
    public string CurrentVersion => AppVersion.Current;

    public async Task<UpdateCheckResult?> CheckAsync(string? skippedVersion, CancellationToken cancellationToken)
    {
        await Task.Delay(800, cancellationToken);
        var version = Version.TryParse(CurrentVersion.Split('-')[0], out var v) ? $"{v.Major}.{v.Minor + 1}.0" : "1.0.0";
        if (string.Equals(version, skippedVersion, StringComparison.OrdinalIgnoreCase)) return null;
        return new UpdateCheckResult(version,
            $"# {version} (test update)\n\nThis version is made up by SQLDEBUGGER_FAKE_UPDATE=1.\n\n" +
            "- Nothing is downloaded or installed\n- **Restart** leaves the app as it is", 42L * 1024 * 1024);
    }

    public async Task DownloadAsync(UpdateCheckResult update, IProgress<int> progress, CancellationToken cancellationToken)
    {
        for (int percent = 0; percent <= 100; percent += 5)
        {
            progress.Report(percent);
            if (percent < 100) await Task.Delay(150, cancellationToken);
        }
    }

    public void ApplyAndRestart(UpdateCheckResult update) { }
}
