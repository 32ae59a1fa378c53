namespace SqlDebugger.App.Licensing;

/// <summary>
/// Asks the license service about a key. An unreachable service (or an answer that is not the
/// service's) throws HttpRequestException; a refused key is an answer, not an exception.
/// </summary>
public interface ILicenseClient : IDisposable
{
    Task<LicenseValidationResponse> ValidateAsync(string licenseKey, string machineName, string licensedTo, string version, CancellationToken ct = default);
}
