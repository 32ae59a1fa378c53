/*
 * View model for a settings page that copies update settings from a shared AppSettings into
 * observable properties, writes each edit back to that object and saves it immediately through
 * SettingsStore.Save. It also exposes the license and update view models, read-only app details,
 * and commands to check for updates, open a web page and open the settings folder. LastCheckText
 * is re-raised when the update view model reports a LastChecked change.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SqlDebugger.App.Models;
using SqlDebugger.App.Services;

namespace SqlDebugger.App.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly AppSettings _settings;
    private readonly bool _betaChannelAtStart;

    public SettingsViewModel(AppSettings settings, LicenseViewModel license, UpdateBannerViewModel update,
        bool betaChannelAtStart)
    {
        _settings = settings;
        License = license;
        Update = update;
        _betaChannelAtStart = betaChannelAtStart;

        // Backing fields are set directly, not through the generated properties, so the
        // On...Changed hooks do not run and nothing is saved during construction.
        _checkForUpdates = settings.CheckForUpdates;
        _updateIntervalHours = settings.UpdateIntervalHours;
        _useBetaChannel = settings.UseBetaChannel;
        _updateFeedUrl = settings.UpdateFeedUrl ?? "";
        // PropertyChangedEventManager subscribes weakly, so the update view model does not keep
        // this view model alive, and only LastChecked changes are forwarded.
        System.ComponentModel.PropertyChangedEventManager.AddHandler(update, OnUpdateChanged, "LastChecked");
    }

    public LicenseViewModel License { get; }

    public UpdateBannerViewModel Update { get; }

    public string Version => AppVersion.Current;

    public string ProductName => "RalteVia T-SQL Debugger";

    public bool UpdatesSupported => Update.IsSupported;

    public string UpdatesUnsupportedReason => Update.UnsupportedReason ?? "";
    public string LastCheckText => _settings.LastUpdateCheck is { } at
        ? $"Last checked {at.ToLocalTime():g}"
        : "Not checked yet";

    public string SettingsFolder => SettingsStore.SettingsFolder;

    public string Copyright =>
        typeof(SettingsViewModel).Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

    /// <summary>
    /// Compares with the value at startup, so toggling beta on and then off again clears the
    /// pending flag.
    /// </summary>
    public bool BetaChangePending => UseBetaChannel != _betaChannelAtStart;

    public string RestartHint =>
        "Changes to the update channel or feed take effect after restarting RalteVia T-SQL Debugger.";

    public string BetaRestartText => "Takes effect after restarting RalteVia T-SQL Debugger.";

    private void OnUpdateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) =>
        OnPropertyChanged(nameof(LastCheckText));

    [RelayCommand]
    private async Task CheckNowAsync()
    {
        // LastCheckText is raised once the check completes, as well as through the LastChecked
        // handler.
        await Update.CheckAsync(userInitiated: true);
        OnPropertyChanged(nameof(LastCheckText));
    }

    [RelayCommand]
    private void OpenWebsite() => Dialogs.OpenUrl("https://www.raltevia.example/sqldebugger");

    [RelayCommand]
    private void OpenSettingsFolder()
    {
        try
        {
            Directory.CreateDirectory(SettingsStore.SettingsFolder);
            // The folder path is quoted so a path containing spaces reaches explorer as a single
            // argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{SettingsStore.SettingsFolder}\"")
            {
                UseShellExecute = true
            });
        }
        catch
        {
            // best effort
        }
    }

    partial void OnCheckForUpdatesChanged(bool value)
    {
        _settings.CheckForUpdates = value;
        SettingsStore.Save(_settings);
    }

    partial void OnUpdateIntervalHoursChanged(int value)
    {
        // Only the stored value is clamped, to 1–168 hours: 0 is saved as 1 and 500 as 168, while
        // the bound property keeps what was typed.
        _settings.UpdateIntervalHours = Math.Clamp(value, 1, 168);
        SettingsStore.Save(_settings);
    }

    partial void OnUseBetaChannelChanged(bool value)
    {
        _settings.UseBetaChannel = value;
        SettingsStore.Save(_settings);
        OnPropertyChanged(nameof(BetaChangePending));
    }

    [ObservableProperty]
    private bool _checkForUpdates;

    [ObservableProperty]
    private int _updateIntervalHours;

    [ObservableProperty]
    private bool _useBetaChannel;

    [ObservableProperty]
    private string _updateFeedUrl = null!;

    [ObservableProperty]
    private string? _feedUrlProblem;

    partial void OnUpdateFeedUrlChanged(string value)
    {
        var empty = string.IsNullOrWhiteSpace(value);
        // Blank input is accepted and clears the override; any other text that fails IsFeedUrl
        // sets the message and returns before saving, leaving the stored address unchanged.
        FeedUrlProblem = empty || VelopackUpdateService.IsFeedUrl(value)
            ? null
            : "Not saved: a feed address starts with https://";

        if (FeedUrlProblem is not null)
        {
            return;
        }

        // The address is trimmed only in storage, and blank becomes null rather than an empty
        // string.
        _settings.UpdateFeedUrl = empty ? null : value.Trim();
        SettingsStore.Save(_settings);
    }
}
