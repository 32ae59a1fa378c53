/*
 * Asks the license service over HTTP whether a key is valid for this machine and turns the reply
 * into a LicenseValidationResponse. ValidateAsync posts the request and passes the body to Read.
 * Both methods throw HttpRequestException for non-service answers and service failures, so callers
 * can treat those like being offline, while a status of 0 without a failure code stays a
 * rejection.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace SqlDebugger.App.Licensing;

public sealed class LicenseClient : ILicenseClient
{
    /// <summary>
    /// Case-insensitive, so the reply's field names match regardless of their casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly HttpClient _http;

    public LicenseClient(string? serviceUrl = null, TimeSpan? timeout = null)
        : this(serviceUrl, timeout, null)
    {
    }

    internal LicenseClient(string? serviceUrl, TimeSpan? timeout, HttpMessageHandler? handler)
    {
        // A blank URL falls back to the default, and a trailing slash is trimmed so that appending
        // "/ValidateLicense" never produces a double slash.
        ServiceUrl = string.IsNullOrWhiteSpace(serviceUrl)
            ? "https://license.example/api"
            : serviceUrl.Trim().TrimEnd('/');

        _http = handler == null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = timeout ?? TimeSpan.FromSeconds(10);
    }

    public string ServiceUrl { get; }

    public async Task<LicenseValidationResponse> ValidateAsync(string licenseKey, string machineName, string licensedTo, string version, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, ServiceUrl + "/ValidateLicense");
        request.Content = JsonContent.Create(new
        {
            project = "SqlDebugger",
            license_key = licenseKey,
            machine_name = machineName,
            country = "SqlDebugger " + version
        });

        using HttpResponseMessage response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // A 401 becomes a status-0 result rather than an exception, so the caller sees a rejected
        // key. Any other non-success status throws on the next line.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            return new LicenseValidationResponse { license_status = 0, license_message = "AZF01-License key rejected by the license service" };
        response.EnsureSuccessStatusCode();

        return Read(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }

    public static LicenseValidationResponse Read(string json)
    {
        LicenseValidationResponse? parsed = null;
        try
        {
            // Not the license service at all (a hotel portal, a captive portal, ...) is an
            // offline condition, not a key that was rejected.
            using var doc = JsonDocument.Parse(json);
            // Only a JSON object with a license_status property, matched ignoring case, is
            // deserialized. A non-object root, a missing property or unparseable text leaves
            // parsed null.
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.EnumerateObject().Any(p => p.Name.Equals("license_status", StringComparison.OrdinalIgnoreCase)))
                parsed = JsonSerializer.Deserialize<LicenseValidationResponse>(json, Json);
        }
        catch (JsonException)
        {
        }
        if (parsed is null)
            throw new HttpRequestException("the answer was not one of the license service");
        // A status of 0 stamped with one of the service failure codes is the service
        // failing, not a rejected key.
        if (parsed.license_status == 0 && IsServiceFailure(parsed.license_message))
            throw new HttpRequestException("the license service could not look the key up (" + parsed.license_message + ")");
        return parsed;
    }

    /// <summary>
    /// Prefixes are compared ignoring case, so "azf04 ..." counts, and a null message never does.
    /// </summary>
    private static bool IsServiceFailure(string? message) =>
        message is not null && new[] { "AZF03", "AZF04", "AZF06" }
            .Any(code => message.StartsWith(code, StringComparison.OrdinalIgnoreCase));

    public void Dispose() => _http.Dispose();
}
