// Stand-in for the license service behind LicenseServiceUrl (POST /ValidateLicense and POST
// /AppStart, as 002's LicenseClient and AppStartReporter call them). It accepts no key: every
// validation is answered with license_status 0 and a message. Start reports are kept in memory.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LicenseServiceStandIn;

public sealed class LicenseServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly Action<string>? _log;

    private LicenseServer(WebApplication app, Action<string>? log)
    {
        _app = app;
        _log = log;
    }

    /// <summary>The port it listens on, on 127.0.0.1.</summary>
    public int Port { get; private set; }

    /// <summary>What LicenseServiceUrl is set to for this server.</summary>
    public string Url => $"http://127.0.0.1:{Port}";

    /// <summary>The start reports received, as sent.</summary>
    public ConcurrentQueue<JsonElement> Starts { get; } = new();

    /// <summary>Listens on 127.0.0.1:port (0 = a free port); log gets a line per request.</summary>
    public static async Task<LicenseServer> StartAsync(int port = 0, Action<string>? log = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        var server = new LicenseServer(builder.Build(), log);
        server._app.MapPost("/ValidateLicense", server.ValidateAsync);
        server._app.MapPost("/AppStart", server.AppStartAsync);
        await server._app.StartAsync();
        server.Port = new Uri(server._app.Urls.First()).Port;
        return server;
    }

    /// <summary>Completes when Ctrl+C or SIGTERM stops the server.</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    private async Task<IResult> ValidateAsync(HttpRequest request)
    {
        if (Get(await ReadAsync(request), "license_key") is not { ValueKind: JsonValueKind.String } key)
            return Results.Json(new { message = "The request needs a license_key." }, statusCode: 400);
        _log?.Invoke($"ValidateLicense {key.GetString()}: refused");
        return Results.Json(new
        {
            license_status = 0,
            license_message = $"AZF01-The license key {key.GetString()} is not valid (this stand-in license service accepts no key).",
        });
    }

    private async Task<IResult> AppStartAsync(HttpRequest request)
    {
        var report = await ReadAsync(request);
        if (Get(report, "product") is not { ValueKind: JsonValueKind.String } product || Get(report, "installId") is null)
            return Results.Json(new { message = "A start report needs a product and an installId." }, statusCode: 400);
        Starts.Enqueue(report!.Value);
        _log?.Invoke($"AppStart {product.GetString()} {Get(report, "version")} {Get(report, "installId")}");
        return Results.NoContent();
    }

    /// <summary>The request's JSON object, or null when the body is not one.</summary>
    private static async Task<JsonElement?> ReadAsync(HttpRequest request)
    {
        try
        {
            using var doc = await JsonDocument.ParseAsync(request.Body);
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>A property by name, ignoring case (clients write camelCase or snake_case).</summary>
    private static JsonElement? Get(JsonElement? obj, string name) =>
        obj?.EnumerateObject().Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            .Select(p => (JsonElement?)p.Value).FirstOrDefault();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
