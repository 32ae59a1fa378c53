// Replacement of the central feedback web service that 003's HttpFeedbackService calls:
//   GET /Ideas?product=&installid=, POST /Ideas, POST /IdeaVote, POST /Feedback, POST /Rating,
//   GET /Ratings?product=. Everything is kept in memory per product; JSON names are lower case, as
//   HttpFeedbackService writes and reads them; a refused request answers {"message": "..."} for a person.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FeedbackServiceStandIn;

public sealed class FeedbackServer : IAsyncDisposable
{
    /// <summary>Idea states as the client's IdeaStatus names them, lower case.</summary>
    private static readonly string[] Statuses = ["review", "open", "planned", "inprogress", "done", "declined"];
    private static readonly string[] Votable = ["open", "planned", "inprogress"];
    private static readonly string[] Kinds = ["problem", "idea", "praise", "other"];

    private sealed class IdeaRow
    {
        public required string Id, Title, Description, Status;
        public required Guid Author;
        public DateTime CreatedUtc;
        public string? Response, DoneInVersion;
        public HashSet<Guid> Voters { get; } = [];
    }

    private sealed record RatingRow(int Stars, string? Text, bool Display, string? Name, string Version, DateTime CreatedUtc);

    /// <summary>One product's ideas and ratings (one rating per installation).</summary>
    private sealed class Board
    {
        public List<IdeaRow> Ideas { get; } = [];
        public Dictionary<Guid, RatingRow> Ratings { get; } = [];
    }

    private readonly WebApplication _app;
    private readonly Action<string>? _log;
    private readonly ConcurrentDictionary<string, Board> _boards = new(StringComparer.OrdinalIgnoreCase);
    private int _nextId;

    private FeedbackServer(WebApplication app, Action<string>? log)
    {
        _app = app;
        _log = log;
    }

    /// <summary>The port it listens on, on 127.0.0.1.</summary>
    public int Port { get; private set; }

    /// <summary>The service URL to give HttpFeedbackService.</summary>
    public string Url => $"http://127.0.0.1:{Port}";

    /// <summary>The messages sent to POST /Feedback, as received.</summary>
    public ConcurrentQueue<JsonElement> Messages { get; } = new();

    /// <summary>Listens on 127.0.0.1:port (0 = a free port); log gets a line per accepted request.</summary>
    public static async Task<FeedbackServer> StartAsync(int port = 0, Action<string>? log = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        var server = new FeedbackServer(builder.Build(), log);
        var app = server._app;
        app.MapGet("/Ideas", server.GetIdeas);
        app.MapPost("/Ideas", server.SuggestAsync);
        app.MapPost("/IdeaVote", server.VoteAsync);
        app.MapPost("/Feedback", server.FeedbackAsync);
        app.MapPost("/Rating", server.RateAsync);
        app.MapGet("/Ratings", server.GetRatings);
        await app.StartAsync();
        server.Port = new Uri(app.Urls.First()).Port;
        return server;
    }

    /// <summary>
    /// Adds ideas from a JSON seed, {"ideas":[{"product","title","description","status","votes",
    /// "response","doneinversion","createdutc"}]}, since nothing in the client moves an idea out of
    /// review. Seeded votes come from that many other installations. Returns how many were added.
    /// </summary>
    public int Seed(string json)
    {
        using var doc = JsonDocument.Parse(json);
        int added = 0;
        foreach (var item in doc.RootElement.GetProperty("ideas").EnumerateArray())
        {
            var status = Str(item, "status") ?? "open";
            if (!Statuses.Contains(status)) throw new FormatException($"Unknown idea status '{status}' in the seed.");
            var row = new IdeaRow
            {
                Id = NewId(), Title = Str(item, "title") ?? "", Description = Str(item, "description") ?? "",
                Status = status, Author = Guid.NewGuid(), Response = Str(item, "response"), DoneInVersion = Str(item, "doneinversion"),
                CreatedUtc = item.TryGetProperty("createdutc", out var c) ? c.GetDateTime().ToUniversalTime() : DateTime.UtcNow,
            };
            for (int v = item.TryGetProperty("votes", out var n) ? n.GetInt32() : 0; v > 0; v--) row.Voters.Add(Guid.NewGuid());
            var board = BoardOf(Str(item, "product") ?? throw new FormatException("A seeded idea needs a product."));
            lock (board) board.Ideas.Add(row);
            added++;
        }
        return added;
    }

    private IResult GetIdeas(string? product, string? installid)
    {
        if (string.IsNullOrWhiteSpace(product) || !Guid.TryParse(installid, out var me))
            return Refuse("The request needs a product and an installation id.");
        var board = BoardOf(product);
        lock (board)
        {
            // An idea in review is shown to its author only.
            var ideas = board.Ideas.Where(i => i.Status != "review" || i.Author == me).Select(i => Show(i, me)).ToList();
            _log?.Invoke($"GET /Ideas {product}: {ideas.Count} ideas");
            return Results.Json(new { ideas });
        }
    }

    private async Task<IResult> SuggestAsync(HttpRequest request)
    {
        if (await CallerAsync(request) is not ({ } body, { } board, var me)) return Refuse("The request needs a product and an installation id.");
        var title = Str(body, "title")?.Trim() ?? "";
        var description = Str(body, "description")?.Trim() ?? "";
        if (title.Length is < 8 or > 80) return Refuse("The title of an idea needs 8 to 80 characters.");
        if (description.Length > 1000) return Refuse("The description of an idea can have at most 1000 characters.");
        var row = new IdeaRow { Id = NewId(), Title = title, Description = description, Status = "review", Author = me, CreatedUtc = DateTime.UtcNow };
        row.Voters.Add(me);
        lock (board) board.Ideas.Add(row);
        _log?.Invoke($"POST /Ideas {row.Id} \"{title}\" (in review)");
        return Results.Json(Show(row, me));
    }

    private async Task<IResult> VoteAsync(HttpRequest request)
    {
        if (await CallerAsync(request) is not ({ } body, { } board, var me)) return Refuse("The request needs a product and an installation id.");
        if (Str(body, "ideaId") is not { } id || !body.TryGetProperty("vote", out var v) || v.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return Refuse("A vote needs an idea id and a vote of true or false.");
        lock (board)
        {
            var row = board.Ideas.FirstOrDefault(i => i.Id == id && (i.Status != "review" || i.Author == me));
            if (row is null) return Refuse("This idea is no longer on the board.", 404);
            if (!Votable.Contains(row.Status)) return Refuse("This idea takes no more votes.", 409);
            // Idempotent: voting twice counts once, and taking back a vote not given changes nothing.
            if (v.GetBoolean()) row.Voters.Add(me); else row.Voters.Remove(me);
            _log?.Invoke($"POST /IdeaVote {id} {(v.GetBoolean() ? "+" : "-")}: {row.Voters.Count} votes");
            return Results.Json(new { ideaid = row.Id, votes = row.Voters.Count, votedbyme = row.Voters.Contains(me) });
        }
    }

    private async Task<IResult> FeedbackAsync(HttpRequest request)
    {
        if (await CallerAsync(request) is not ({ } body, _, _)) return Refuse("The request needs a product and an installation id.");
        var text = Str(body, "text")?.Trim() ?? "";
        var email = Str(body, "email");
        if (!Kinds.Contains(Str(body, "kind") ?? "")) return Refuse("The kind of message must be problem, idea, praise or other.");
        if (text.Length is < 10 or > 4000) return Refuse("A message needs 10 to 4000 characters.");
        if (email is not null && (email.IndexOf('@') is < 1 || email.Contains(' ') || !email[(email.IndexOf('@') + 1)..].Contains('.')))
            return Refuse("The e-mail address is not valid.");
        Messages.Enqueue(body);
        _log?.Invoke($"POST /Feedback {Str(body, "kind")} from {email ?? "(no address)"}: {text}");
        return Results.NoContent();
    }

    private async Task<IResult> RateAsync(HttpRequest request)
    {
        if (await CallerAsync(request) is not ({ } body, { } board, var me)) return Refuse("The request needs a product and an installation id.");
        int stars = body.TryGetProperty("stars", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt32() : 0;
        bool display = body.TryGetProperty("display", out var d) && d.ValueKind == JsonValueKind.True;
        var text = Str(body, "text")?.Trim();
        var name = Str(body, "name")?.Trim();
        if (stars is < 1 or > 5) return Refuse("A rating needs 1 to 5 stars.");
        if (text?.Length > 1000) return Refuse("A review can have at most 1000 characters.");
        if (display && string.IsNullOrEmpty(name)) return Refuse("A review that is shown needs a name.");
        // One rating per installation: a new one replaces the old.
        lock (board) board.Ratings[me] = new RatingRow(stars, text, display, name, Str(body, "version") ?? "", DateTime.UtcNow);
        _log?.Invoke($"POST /Rating {stars} stars{(display ? " shown as " + name : "")}");
        return Results.NoContent();
    }

    private IResult GetRatings(string? product)
    {
        if (string.IsNullOrWhiteSpace(product)) return Refuse("The request needs a product.");
        var board = BoardOf(product);
        lock (board)
        {
            var all = board.Ratings.Values.ToList();
            var reviews = all.Where(r => r.Display).OrderByDescending(r => r.CreatedUtc)
                .Select(r => new { stars = r.Stars, text = r.Text ?? "", displayname = r.Name, version = r.Version, createdutc = r.CreatedUtc });
            _log?.Invoke($"GET /Ratings {product}: {all.Count} ratings");
            return Results.Json(new { average = all.Count == 0 ? 0 : all.Average(r => r.Stars), count = all.Count, reviews });
        }
    }

    // ---- helpers

    private static object Show(IdeaRow i, Guid me) => new
    {
        id = i.Id, title = i.Title, description = i.Description, status = i.Status, votes = i.Voters.Count,
        votedbyme = i.Voters.Contains(me), mine = i.Author == me, createdutc = i.CreatedUtc,
        response = i.Response, doneinversion = i.DoneInVersion,
    };

    /// <summary>The body, the caller's product board and installation id; nulls when they are missing.</summary>
    private async Task<(JsonElement? Body, Board? Board, Guid Me)> CallerAsync(HttpRequest request)
    {
        JsonElement body;
        try
        {
            using var doc = await JsonDocument.ParseAsync(request.Body);
            body = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return default;
        }
        if (body.ValueKind != JsonValueKind.Object || Str(body, "product") is not { Length: > 0 } product
            || !Guid.TryParse(Str(body, "installid"), out var me))
            return default;
        return (body, BoardOf(product), me);
    }

    private Board BoardOf(string product) => _boards.GetOrAdd(product, _ => new Board());

    private string NewId() => Interlocked.Increment(ref _nextId).ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static string? Str(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static IResult Refuse(string message, int status = 400) => Results.Json(new { message }, statusCode: status);

    /// <summary>Completes when Ctrl+C or SIGTERM stops the server.</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
