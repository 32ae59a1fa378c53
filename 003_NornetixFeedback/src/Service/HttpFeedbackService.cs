using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nornetix.Feedback.Service;

/// <summary>
/// Talks to the central feedback service - one small JSON endpoint per call, all on the
/// same address, every call carrying the caller's identity so the service can count one
/// caller once.
///
/// It sends plain JSON and reads plain JSON back.
/// </summary>
public sealed class HttpFeedbackService : IFeedbackService, IDisposable
{
    private readonly HttpClient _http;

    public HttpFeedbackService(string serviceUrl, HttpMessageHandler? handler = null,
        TimeSpan? timeout = null)
    {
        // Trailing slashes are removed because every endpoint is appended as "/Name".
        ServiceUrl = serviceUrl.Trim().TrimEnd('/');
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // Without a given timeout a call gives up after 15 seconds, which SendAsync reports as an
        // unreachable service.
        _http.Timeout = timeout ?? TimeSpan.FromSeconds(15);
    }

    public string ServiceUrl { get; }

    public async Task<IReadOnlyList<Idea>> GetIdeasAsync(FeedbackContext context,
        CancellationToken ct = default)
    {
        string url = $"{ServiceUrl}/Ideas" +
                     $"?product={Uri.EscapeDataString(context.Product)}" +
                     $"&installid={context.InstallId}";

        var answer = await SendAsync<IdeaList>(() => _http.GetAsync(url, ct), ct).ConfigureAwait(false);

        // A missing "ideas" field reads as an empty list rather than an error.
        return answer.Ideas ?? [];
    }

    public Task<Idea> SuggestIdeaAsync(FeedbackContext context, NewIdea idea,
        CancellationToken ct = default)
        => PostAsync<Idea>("Ideas",
            Body(context, new { title = idea.Title, description = idea.Description }), ct);

    public Task<VoteResult> VoteAsync(FeedbackContext context, string ideaId, bool vote,
        CancellationToken ct = default)
        => PostAsync<VoteResult>("IdeaVote",
            Body(context, new { ideaId, vote }), ct);

    public Task SendFeedbackAsync(FeedbackContext context, FeedbackMessage message,
        CancellationToken ct = default)
        => PostAsync<object?>("Feedback",
            Body(context, new { kind = message.Kind, text = message.Text, email = message.Email, os = context.OsVersion }), ct);

    public Task RateAsync(FeedbackContext context, Rating rating, CancellationToken ct = default)
        => PostAsync<object?>("Rating",
            Body(context, new { stars = rating.Stars, text = rating.Text, display = rating.Publish, name = rating.DisplayName }), ct);

    public Task<RatingSummary> GetRatingsAsync(string product, CancellationToken ct = default)
        => SendAsync<RatingSummary>(
            () => _http.GetAsync(ServiceUrl + "/Ratings?product=" + Uri.EscapeDataString(product), ct), ct);

    public void Dispose() => _http.Dispose();

    // --- helpers ---

    /// <summary>
    /// The fields every call carries; the ones that are not set are not sent, so the
    /// service can tell "none given" from an empty answer.
    /// </summary>
    internal static Dictionary<string, object?> Body(FeedbackContext context, object fields)
    {
        var body = new Dictionary<string, object?>
        {
            ["product"] = context.Product,
            ["version"] = context.Version,
            ["installid"] = context.InstallId,
        };

        // A blank key is left out entirely rather than sent as an empty string.
        if (!string.IsNullOrWhiteSpace(context.LicenseKey))
            body["licensekey"] = context.LicenseKey;

        // Fields are read by reflection from the anonymous object, so their C# names become the
        // JSON keys as written; null fields are skipped.
        foreach (var field in fields.GetType().GetProperties())
        {
            object? value = field.GetValue(fields);
            if (value is not null)
                body[field.Name] = value;
        }

        return body;
    }

    private Task<T> PostAsync<T>(string endpoint, Dictionary<string, object?> body, CancellationToken ct)
        => SendAsync<T>(() => _http.PostAsJsonAsync(ServiceUrl + "/" + endpoint, body, Json, ct), ct);

    /// <summary>
    /// One call, with the mistakes turned into <see cref="FeedbackServiceException"/>: a
    /// lost connection, or an answer the service could not accept - in the latter case the
    /// words the server sends with the error answer, which it writes for a person.
    /// </summary>
    private static async Task<T> SendAsync<T>(Func<Task<HttpResponseMessage>> send, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            response = await send().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new FeedbackServiceException("The feedback service could not be reached. " +
                "Check the internet connection and try again.", e);
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                string? message = null;
                // The error body is optional and may not be JSON; any failure reading it, except
                // the caller's cancel, falls back to the status-code message.
                try
                {
                    var body = await response.Content.ReadFromJsonAsync<ErrorBody>(Json, ct).ConfigureAwait(false);
                    message = body?.Message;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception)
                {
                    // no readable error - the status code below explains it
                }

                throw new FeedbackServiceException(
                    message is { Length: > 0 } ? message :
                    response.StatusCode == HttpStatusCode.TooManyRequests
                        ? "Too many requests in a short time. Try again in a minute."
                        : $"The feedback service did not accept this ({(int)response.StatusCode}). Try again later.");
            }

            // Calls typed object expect no answer, so the body is not read even when the service
            // sends one.
            if (response.StatusCode == HttpStatusCode.NoContent || typeof(T) == typeof(object))
                return default!;

            try
            {
                // A literal JSON null is treated as an empty answer, so callers never get null for
                // a typed result.
                return await response.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false)
                    ?? throw new FeedbackServiceException("The feedback service sent an empty answer.");
            }
            catch (JsonException e)
            {
                throw new FeedbackServiceException("The feedback service sent an answer this version cannot read.", e);
            }
        }
    }

    /// <summary>
    /// JSON for the service: names in lower case, enum values as words, fields that have
    /// no value not written at all.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = new LowerCase(),
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(new LowerCase(), allowIntegerValues: true) },
    };
    /// <summary>idea lists are sent {"ideas":[...]} - one word for the whole answer.</summary>
    private sealed record IdeaList(IReadOnlyList<Idea>? Ideas);

    /// <summary>error answers are a field with the words - the service writes them for a person.</summary>
    private sealed record ErrorBody(string? Message);
    private sealed class LowerCase : JsonNamingPolicy
    {
        /// <summary>
        /// Invariant lower case keeps names like "InstallId" as "installid" on every machine
        /// culture.
        /// </summary>
        public override string ConvertName(string name) => name.ToLowerInvariant();
    }
}
