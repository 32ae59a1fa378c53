namespace Nornetix.Feedback.Service;

/// <summary>An installation saying what it is, in every call.</summary>
/// <param name="InstallId">Identifies this installation, so the service can count it once.</param>
public sealed record FeedbackContext(
    string Product,
    string Version,
    Guid InstallId,
    string? LicenseKey,
    string? OsVersion);
