using System.Text.Json.Serialization;

namespace SqlDebugger.App.Licensing;

/// <summary>
/// What license.json keeps: the trial, the key and the license service's last answer about it.
/// Only the licensing classes change it.
/// </summary>
public sealed class LicenseState
{
    [JsonInclude] public DateTime? TrialStartedUtc { get; internal set; }
    [JsonInclude] public DateTime? TrialExpiresUtc { get; internal set; }
    /// <summary>The latest start; the trial is never measured from an earlier time than this.</summary>
    [JsonInclude] public DateTime? LastStartUtc { get; internal set; }
    [JsonInclude] public string? LicenseKey { get; internal set; }
    /// <summary>The service's license_status for LicenseKey; null while it has not answered.</summary>
    [JsonInclude] public int? ServiceStatus { get; internal set; }
    [JsonInclude] public string? LicensedTo { get; internal set; }
    [JsonInclude] public DateTime? ExpiresUtc { get; internal set; }
    [JsonInclude] public DateTime? LastValidatedUtc { get; internal set; }
    /// <summary>The service's message with its last answer.</summary>
    [JsonInclude] public string? Message { get; internal set; }

    [JsonIgnore] public bool HasKey => !string.IsNullOrWhiteSpace(LicenseKey);
    [JsonIgnore] public string MachineName => Environment.MachineName;
    /// <summary>license.json exists but could not be read.</summary>
    [JsonIgnore] public bool Unreadable { get; internal set; }
    /// <summary>license.json was changed outside the program: its check does not match.</summary>
    [JsonIgnore] public bool Tampered { get; internal set; }
}
