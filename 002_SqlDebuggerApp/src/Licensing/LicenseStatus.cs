namespace SqlDebugger.App.Licensing;

/// <summary>
/// Where the licence of this install stands. Only Licensed, and Trial while the trial runs, let
/// debugging and saving through (see LicenseManager.IsAllowed).
/// </summary>
public enum LicenseStatus
{
    /// <summary>No key; the trial is running.</summary>
    Trial,
    /// <summary>No key; the trial is over.</summary>
    TrialExpired,
    /// <summary>The license service accepted the key, and it has not run out.</summary>
    Licensed,
    /// <summary>The key's licence has run out.</summary>
    Expired,
    /// <summary>The license service says the key was deactivated.</summary>
    Deactivated,
    /// <summary>The license service refused the key.</summary>
    Invalid,
    /// <summary>A key was entered, but the license service has not answered for it yet.</summary>
    Unverified,
    /// <summary>license.json could not be read, or was changed outside the program.</summary>
    Tampered,
}
