namespace SqlDebugger.App.Licensing;

/// <summary>
/// The license service's answer to /ValidateLicense, named as its JSON is. license_status: 1 the key
/// is valid, 2 its licence has expired, 3 it was deactivated, anything else (0) it was refused.
/// </summary>
public sealed class LicenseValidationResponse
{
    public int license_status { get; set; }
    public string? license_message { get; set; }
    /// <summary>Whom a valid key is licensed to, when the service says.</summary>
    public string? licensed_to { get; set; }
    /// <summary>When a valid key's licence runs out, when the service says.</summary>
    public DateTime? license_expires { get; set; }
}
