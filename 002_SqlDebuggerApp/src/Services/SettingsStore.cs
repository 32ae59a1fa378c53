using System.IO;
using System.Text.Json;
using SqlDebugger.App.Models;

namespace SqlDebugger.App.Services;

/// <summary>
/// settings.json in a per-user folder. The environment variable SQLDEBUGGER_SETTINGS_DIR moves it
/// (and credential.key, the key of its passwords) elsewhere for a portable or test run; IsOverridden
/// then says so, and such a run sends no start report and no feedback. The licence file and the
/// feedback state stay in the per-user Folder, so no setting gives a new trial.
/// </summary>
public static class SettingsStore
{
    public const string OverrideVariable = "SQLDEBUGGER_SETTINGS_DIR";

    /// <summary>The servers typed last, newest first, at most this many.</summary>
    public const int MaxRecentServers = 10;

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    static string? Override => Environment.GetEnvironmentVariable(OverrideVariable) is { } dir && !string.IsNullOrWhiteSpace(dir) ? dir : null;

    public static bool IsOverridden => Override is not null;

    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalteVia", "SqlDebugger");

    /// <summary>The folder of settings.json and credential.key: the override, else Folder.</summary>
    public static string SettingsFolder => Override is { } dir ? Path.GetFullPath(dir) : Folder;

    static string FilePath => Path.Combine(SettingsFolder, "settings.json");

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new AppSettings();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
        return new AppSettings();
    }

    /// <summary>Written to a temporary file first, so a failed write never leaves half a file.</summary>
    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(SettingsFolder);
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, Json));
        File.Move(temp, FilePath, overwrite: true);
    }

    /// <summary>
    /// A connection that opened: it becomes the last connection, the saved entry for its server,
    /// database and sign-in (newest first, replacing the old one), and its server the newest
    /// recent server.
    /// </summary>
    public static void Remember(AppSettings settings, ConnectionInfo info)
    {
        var saved = SavedConnection.From(info);
        settings.LastConnection = saved;
        settings.SavedConnections.RemoveAll(c => c.Matches(info));
        settings.SavedConnections.Insert(0, saved);
        settings.RecentServers.RemoveAll(s => string.Equals(s.Trim(), saved.Server, StringComparison.OrdinalIgnoreCase));
        settings.RecentServers.Insert(0, saved.Server);
        if (settings.RecentServers.Count > MaxRecentServers)
            settings.RecentServers.RemoveRange(MaxRecentServers, settings.RecentServers.Count - MaxRecentServers);
        Save(settings);
    }

    /// <summary>
    /// Removes a saved connection; when it is also the last connection, that goes too, so its
    /// password is not kept there.
    /// </summary>
    public static void Forget(AppSettings settings, SavedConnection saved)
    {
        var key = new ConnectionInfo { Server = saved.Server, Database = saved.Database, Authentication = saved.Authentication, UserName = saved.UserName };
        settings.SavedConnections.RemoveAll(c => ReferenceEquals(c, saved) || c.Matches(key));
        if (settings.LastConnection?.Matches(key) == true)
            settings.LastConnection = null;
        Save(settings);
    }
}
