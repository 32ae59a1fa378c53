/*
 * Captures a snapshot of one start of the app and its host (version, install id, optional license
 * key, machine name, local time zone and current offset, culture, OS and runtime) as an immutable
 * record.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace SqlDebugger.App.Licensing;

/// <summary>
/// What one start of RalteVia says about itself.
/// </summary>
public sealed record AppStartReport(
    string Product, string Version, Guid InstallId, string? LicenseKey,
    string ComputerName, string TimeZone, int UtcOffsetMinutes, string Culture,
    string OsVersion, string RuntimeVersion)
{
    /// <summary>
    /// A blank key becomes null and any other key is trimmed. The offset is taken at utcNow, so
    /// daylight saving at that instant counts: a zone one hour ahead of UTC gives 60.
    /// </summary>
    public static AppStartReport ForThisComputer(string version, Guid installId, string? licenseKey, DateTime utcNow) => new(
        Product: "SqlDebugger",
        Version: version,
        InstallId: installId,
        LicenseKey: string.IsNullOrWhiteSpace(licenseKey) ? null : licenseKey.Trim(),
        ComputerName: Environment.MachineName,
        TimeZone: TimeZoneInfo.Local.Id,
        UtcOffsetMinutes: (int)TimeZoneInfo.Local.GetUtcOffset(utcNow).TotalMinutes,
        Culture: CultureInfo.CurrentCulture.Name,
        OsVersion: RuntimeInformation.OSDescription,
        RuntimeVersion: Environment.Version.ToString());
}
