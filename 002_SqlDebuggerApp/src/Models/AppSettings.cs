namespace SqlDebugger.App.Models;

public sealed class AppSettings
{
    public List<string> RecentServers { get; set; } = new();
    public List<SavedConnection> SavedConnections { get; set; } = new();
    public SavedConnection? LastConnection { get; set; }
    /// <summary>
    /// Sent with every start report and license check to identify this install.
    /// </summary>
    public Guid InstallId { get; set; }
    public string? LicenseServiceUrl { get; set; }
    public bool UseBetaChannel { get; set; }
    public string? UpdateFeedUrl { get; set; }

    /// <summary>
    /// Whether RalteVia checks for updates on its own in the background.
    /// </summary>
    public bool CheckForUpdates { get; set; } = true;

    /// <summary>How often the background check runs, in hours.</summary>
    public int UpdateIntervalHours { get; set; } = 4;

    public DateTime? LastUpdateCheck { get; set; }
    public string? SkippedVersion { get; set; }
    /// <summary>
    /// The speed box's pause after each statement of a run, in milliseconds; 0 runs at full speed.
    /// </summary>
    public int RunDelayMs { get; set; }
}
