using System.Net.Http;
using System.Net.Http.Json;

namespace SqlDebugger.App.Licensing;

/// <summary>
/// Reports to the license service that this computer has started RalteVia. Fire and
/// forget: nobody waits for it, and a failure of any kind must never keep the debugger
/// from starting.
/// </summary>
public sealed class AppStartReporter : IDisposable
{
    private readonly HttpClient _http;

    /// <summary>
    /// A blank URL falls back to the default service; a trailing slash is removed so "/AppStart"
    /// can be appended directly.
    /// </summary>
    public AppStartReporter(string? serviceUrl = null, TimeSpan? timeout = null, HttpMessageHandler? handler = null)
    {
        ServiceUrl = string.IsNullOrWhiteSpace(serviceUrl)
            ? "https://license.example/api"
            : serviceUrl.Trim().TrimEnd('/');

        // Short, because there is no screen behind this waiting for an answer
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // This HttpClient.Timeout also counts as a failure: the resulting exception is caught
        // below and returned as false.
        _http.Timeout = timeout ?? TimeSpan.FromSeconds(10);
    }

    public string ServiceUrl { get; }

    public async Task<bool> ReportAsync(AppStartReport report, CancellationToken ct = default)
    {
        try
        {
            var body = new
            {
                report.Product,
                report.Version,
                InstallId = report.InstallId.ToString(),
                report.LicenseKey,
                report.ComputerName,
                report.TimeZone,
                report.UtcOffsetMinutes,
                report.Culture,
                report.OsVersion,
                report.RuntimeVersion
            };
            using HttpResponseMessage response = await _http
                .PostAsJsonAsync(ServiceUrl + "/AppStart", body, ct).ConfigureAwait(false);
            // Any non-success status is reported as false, and no exception reaches the caller.
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Dispose() => _http.Dispose();
}
