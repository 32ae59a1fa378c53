using FeedbackServiceStandIn;
using Nornetix.Feedback;
using Nornetix.Feedback.Service;
using Nornetix.Feedback.ViewModels;
using Xunit;

namespace Feedback.Tests;

/// <summary>One in-process feedback service on a free 127.0.0.1 port for every test; each test uses a product of its own.</summary>
public sealed class Service : IAsyncLifetime
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "feedback-tests-" + Guid.NewGuid().ToString("N"));

    public FeedbackServer Server { get; private set; } = null!;

    public async Task InitializeAsync() => Server = await FeedbackServer.StartAsync();

    public async Task DisposeAsync()
    {
        await Server.DisposeAsync();
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    public string NewFolder() => Path.Combine(_root, Guid.NewGuid().ToString("N"));

    /// <summary>A new product with one idea in each state the service can hold besides review.</summary>
    public string SeededProduct()
    {
        var product = "p" + Guid.NewGuid().ToString("N");
        Server.Seed($$"""
            { "ideas": [
              { "product": "{{product}}", "title": "Show the query plan of the current statement", "status": "open", "votes": 7, "createdutc": "2026-09-02T10:00:00Z" },
              { "product": "{{product}}", "title": "Debug triggers when a statement fires them", "status": "planned", "votes": 12, "createdutc": "2026-08-14T10:00:00Z" },
              { "product": "{{product}}", "title": "Dark theme for the editor", "status": "inprogress", "votes": 4, "createdutc": "2026-10-21T10:00:00Z" },
              { "product": "{{product}}", "title": "Export the variables window to CSV", "status": "done", "votes": 3, "createdutc": "2026-06-01T10:00:00Z" },
              { "product": "{{product}}", "title": "Run on SQL Server 2000", "status": "declined", "votes": 1, "createdutc": "2026-05-11T10:00:00Z" } ] }
            """);
        return product;
    }

    /// <summary>A hub as an installation of the product builds it (a new installation unless one is given).</summary>
    public FeedbackHub Hub(string product, Func<DateTime>? clock = null, string? folder = null, Guid? installId = null, string? url = null) =>
        new(new FeedbackOptions
        {
            Product = product, ProductName = "Debugger", Version = "2.0",
            InstallId = installId ?? Guid.NewGuid(), StateFolder = folder ?? NewFolder(),
        }, new HttpFeedbackService(url ?? Server.Url), clock);

    /// <summary>A page of a new installation with the ideas loaded.</summary>
    public async Task<FeedbackPageViewModel> IdeasPage(string product, Guid? installId = null)
    {
        var page = Hub(product, installId: installId).CreatePage();
        await page.LoadIdeasAsync();
        Assert.Null(page.IdeasError);
        return page;
    }
}

[CollectionDefinition("service")]
public sealed class ServiceCollection : ICollectionFixture<Service>;
