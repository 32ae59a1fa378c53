/*
 * Drives the update info bar through one UpdateState; every derived flag, the status line and the
 * gated commands are recomputed from it. CheckAsync asks the update service for a newer release,
 * saves the check time to the settings, then moves the state to Available, UpToDate or Error.
 * UpdateNow downloads the found release with progress reporting until it is staged, and Restart
 * hands it back to the service to apply. Later and Skip close the bar, and Skip also persists the
 * release's version so that silent checks pass over it. The release found by the last check is
 * kept in a private field that download, restart and skip share.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SqlDebugger.App.Models;
using SqlDebugger.App.Services;
using Wpf.Ui.Controls;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using MessageBoxResult = Wpf.Ui.Controls.MessageBoxResult;

namespace SqlDebugger.App.ViewModels;

/// <summary>
/// ViewModel driving the in-app update notification (info bar, download
/// panel, restart banner). <see cref="CheckAsync"/> runs the startup check and
/// <see cref="CheckNowCommand"/> the user-initiated one.
/// </summary>
public partial class UpdateBannerViewModel : ObservableObject
{
    private readonly IUpdateService _service;
    private readonly AppSettings _settings;
    /// <summary>
    /// The release from the last check that offered one. It is null before any check, after an
    /// up-to-date result and after a failed user check, and UpdateNow and Restart then do nothing.
    /// </summary>
    private UpdateCheckResult? _update;
    /// <summary>
    /// A new source is created for each download and stays set after the download ends, so Later
    /// can always reach the most recent one.
    /// </summary>
    private CancellationTokenSource? _downloadCts;

    public UpdateBannerViewModel(IUpdateService service, AppSettings settings)
    {
        _service = service;
        _settings = settings;
    }

    /// <summary>True when auto-update is possible.</summary>
    public bool IsSupported => _service.IsSupported;
    public string? UnsupportedReason => _service.UnsupportedReason;
    public string CurrentVersion => _service.CurrentVersion;

    /// <summary>
    /// Each assignment refreshes the derived flags, the status text and the CanExecute of the
    /// update, restart and check commands, so setting State alone is enough to update the buttons.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUpdate), nameof(CanRestart), nameof(IsBusy), nameof(StatusText))]
    [NotifyCanExecuteChangedFor(nameof(UpdateNowCommand), nameof(RestartCommand), nameof(CheckNowCommand))]
    private UpdateState _state = UpdateState.Hidden;

    /// <summary>True when the update was shown proactively and can be installed now.</summary>
    public bool CanUpdate => State == UpdateState.Available;

    /// <summary>True once the package is staged and a restart will finish the update.</summary>
    public bool CanRestart => State == UpdateState.ReadyToRestart;

    /// <summary>True while a check or download is in flight — the buttons are disabled.</summary>
    public bool IsBusy => State is UpdateState.Checking or UpdateState.Downloading;

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private InfoBarSeverity _severity = InfoBarSeverity.Informational;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private int _progress;
    [ObservableProperty] private string? _releaseNotes;
    [ObservableProperty] private string? _availableVersion;
    /// <summary>
    /// Local time for display, while the settings store the same moment in UTC.
    /// </summary>
    [ObservableProperty] private DateTime? _lastChecked;

    /// <summary>
    /// This is not notified automatically; CheckAsync raises its change right after it sets
    /// ReleaseNotes.
    /// </summary>
    public bool HasReleaseNotes => !string.IsNullOrWhiteSpace(ReleaseNotes);

    /// <summary>Status line describing the current update state.</summary>
    public string StatusText => State switch
    {
        UpdateState.Checking => "Checking for updates…",
        UpdateState.Available => $"Version {AvailableVersion} is available.",
        UpdateState.Downloading => $"Downloading version {AvailableVersion}… {Progress}%",
        UpdateState.ReadyToRestart => $"Version {AvailableVersion} is ready. Restart to finish the update.",
        UpdateState.UpToDate => "RalteVia T-SQL Debugger is up to date.",
        UpdateState.Error => Message,
        _ => IsSupported
            ? "No update check has run yet."   // Hidden before / without a check
            : UnsupportedReason ?? ""
    };

    /// <summary>
    /// IsBusy derives from State, so the State notification re-enables the check command once a
    /// check or download ends.
    /// </summary>
    private bool CanCheckNow() => !IsBusy;

    /// <summary>
    /// Runs an update check. <paramref name="userInitiated"/> surfaces every
    /// outcome (up-to-date, errors, skipped versions); the silent startup
    /// check only reacts when an installable update exists.
    /// </summary>
    public async Task CheckAsync(bool userInitiated)
    {
        // Refuses overlapping checks, and also refuses a check while a download is running.
        if (IsBusy)
            return;
        if (!userInitiated && State == UpdateState.ReadyToRestart)
            return;   // already staged — don't disturb it with "skipped" noise

        if (!IsSupported)
        {
            if (userInitiated)
            {
                Show(UpdateState.Error, InfoBarSeverity.Warning, "Updates not available",
                    UnsupportedReason ?? "Updates are not available for this build.");
                // Show sets Error only to open the bar with a warning. Resetting to Hidden makes
                // the status line fall back to UnsupportedReason and keeps the update button
                // disabled.
                State = UpdateState.Hidden;
                OnPropertyChanged(nameof(StatusText));
            }
            return;
        }

        // Snapshot restored if a silent check fails, so a background failure leaves any banner
        // that was already showing untouched.
        var stateBefore = State;
        var updateBefore = _update;
        State = UpdateState.Checking;
        try
        {
            // A user check passes null, so a previously skipped version is offered again; a silent
            // check passes the skipped version to the service.
            var result = await _service.CheckAsync(
                userInitiated ? null : _settings.SkippedVersion, CancellationToken.None);
            // Only reached when the service call succeeds, so failed checks never update the
            // stored timestamp.
            _settings.LastUpdateCheck = DateTime.UtcNow;
            LastChecked = DateTime.Now;
            SettingsStore.Save(_settings);

            // Silent checks also drop a result whose version matches the skipped one
            // case-insensitively, such as skipped "2.1.0" against found "2.1.0". They end in
            // UpToDate without opening the bar.
            if (result is null || (!userInitiated &&
                string.Equals(result.Version, _settings.SkippedVersion, StringComparison.OrdinalIgnoreCase)))
            {
                _update = null;
                State = UpdateState.UpToDate;
                if (userInitiated)
                    Show(UpdateState.UpToDate, InfoBarSeverity.Success,
                        "You're up to date", $"RalteVia T-SQL Debugger {CurrentVersion} is the latest version.");
                return;
            }

            _update = result;
            AvailableVersion = result.Version;
            ReleaseNotes = result.ReleaseNotes;
            OnPropertyChanged(nameof(HasReleaseNotes));
            // For example, 5,500,000 bytes is about 5.245 MB and prints as " (5.2 MB)". A size of
            // zero or less omits the suffix.
            var size = result.SizeBytes > 0 ? $" ({result.SizeBytes / 1024.0 / 1024.0:0.#} MB)" : "";
            Show(UpdateState.Available, InfoBarSeverity.Informational,
                $"RalteVia T-SQL Debugger {result.Version} is available{size}",
                "Update now to get the latest features and fixes. The application restarts automatically when the update is installed.");
        }
        catch (Exception ex)
        {
            if (userInitiated)
            {
                _update = null;
                Show(UpdateState.Error, InfoBarSeverity.Error, "Update check failed", ex.Message);
            }
            else
            {
                _update = updateBefore;
                State = stateBefore;
            }
        }
    }

    /// <summary>
    /// Sets every bar field and opens it. Some callers overwrite State afterwards to keep the
    /// message while changing the command gating.
    /// </summary>
    private void Show(UpdateState state, InfoBarSeverity severity, string title, string message)
    {
        State = state;
        Severity = severity;
        Title = title;
        Message = message;
        IsOpen = true;
    }

    [RelayCommand(CanExecute = nameof(CanUpdate))]
    private async Task UpdateNowAsync()
    {
        if (_update is null)
            return;
        _downloadCts = new CancellationTokenSource();
        try
        {
            Progress = 0;
            Show(UpdateState.Downloading, InfoBarSeverity.Informational,
                $"Downloading RalteVia T-SQL Debugger {_update.Version}…",
                "You can keep working while the update downloads.");
            // Progress<int> runs its callback on the synchronization context captured when it is
            // constructed.
            var progress = new Progress<int>(p =>
            {
                Progress = p;
                Message = $"Downloading… {p}%";
                // Progress is not among the properties that notify StatusText, so the change is
                // raised by hand.
                OnPropertyChanged(nameof(StatusText));
            });
            await _service.DownloadAsync(_update, progress, _downloadCts.Token);
            Show(UpdateState.ReadyToRestart, InfoBarSeverity.Success,
                $"RalteVia T-SQL Debugger {_update.Version} is ready to install",
                "Restart now to finish the update. A debug session that is running is stopped when the application restarts.");
        }
        catch (OperationCanceledException)
        {
            // Returns to Available so that Update can be started again.
            Show(UpdateState.Available, InfoBarSeverity.Informational,
                $"RalteVia T-SQL Debugger {_update.Version} is available", "The download was cancelled.");
            // Later cancels the download and closes the banner, which stays closed.
            IsOpen = !_downloadCts.IsCancellationRequested;
        }
        catch (Exception ex)
        {
            Show(UpdateState.Error, InfoBarSeverity.Error, "Update failed", ex.Message);
            State = UpdateState.Available;   // let the user retry
        }
    }

    [RelayCommand(CanExecute = nameof(CanRestart))]
    private void Restart()
    {
        // Does nothing unless a release was found. Applying and restarting are left to the
        // service.
        if (_update is not null)
            _service.ApplyAndRestart(_update);
    }

    [RelayCommand]
    private void Later()
    {
        // Also stops a download in progress. UpToDate and Error collapse to Hidden, while
        // Available and ReadyToRestart stay so the release can still be installed or restarted.
        _downloadCts?.Cancel();
        IsOpen = false;
        if (State is UpdateState.UpToDate or UpdateState.Error)
            State = UpdateState.Hidden;
    }

    [RelayCommand]
    private void Skip()
    {
        if (_update is not null)
        {
            // Persisted so that later silent checks filter this version, both in the service call
            // and in the result check.
            _settings.SkippedVersion = _update.Version;
            SettingsStore.Save(_settings);
        }
        IsOpen = false;
        State = UpdateState.Hidden;
    }

    /// <summary>Page listing all release notes.</summary>
    public const string ReleaseNotesUrl = "https://updates.example/releases/sqldebugger";

    [RelayCommand]
    private async Task ShowNotesAsync()
    {
        var dialog = new MessageBox
        {
            Title = $"What's new in {AvailableVersion}",
        };
        dialog.Content = new ScrollViewer
        {
            MinWidth = 560,
            MaxWidth = 680,
            MaxHeight = 460,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = ReleaseNotesRenderer.Render(ReleaseNotes ?? "No release notes for this version.")
        };
        // No primary text is set unless an update can be installed right now.
        dialog.PrimaryButtonText = CanUpdate ? $"Update to {AvailableVersion}" : "";
        dialog.SecondaryButtonText = "All release notes";
        dialog.CloseButtonText = "Close";
        var result = await Dialogs.Named(dialog).ShowDialogAsync();
        // CanUpdate is checked again after the dialog closes, because the state may have changed
        // while it was open.
        if (result == MessageBoxResult.Primary && CanUpdate)
            await UpdateNowCommand.ExecuteAsync(null);
        else if (result == MessageBoxResult.Secondary)
            Dialogs.OpenUrl(ReleaseNotesUrl);
    }

    /// <summary>
    /// The same check as the startup one, but every outcome is shown; it is disabled while busy.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCheckNow))]
    private Task CheckNowAsync() => CheckAsync(userInitiated: true);
}
