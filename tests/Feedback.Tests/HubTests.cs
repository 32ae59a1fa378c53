/*
 * Drives FeedbackHub through its start and success counters on a clock the test controls. It
 * checks when the rating card opens, how "not now" snoozes it, how star clicks hand a page to the
 * host, and how the state file carries counts and a rating into a later hub. Each hub reads the
 * shared _now through a lambda, so moving _now moves time for hubs already built.
 */
using Nornetix.Feedback;
using Xunit;

namespace Feedback.Tests;

/// <summary>The hub's counting, the rating card and the state file.</summary>
[Collection("service")]
public sealed class HubTests(Service service)
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from this moment and only
    /// moves forward.
    /// </summary>
    private DateTime _now = new(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc);

    /// <summary>A hub whose card has just opened: three starts, a success, two days on.</summary>
    private FeedbackHub AskedHub(string? folder = null)
    {
        // A product name unique to this call keeps counts and ratings apart from other tests on
        // the shared service.
        var hub = service.Hub("p" + Guid.NewGuid().ToString("N"), () => _now, folder);
        hub.RegisterStart();
        hub.RegisterStart();
        hub.RegisterSuccess();
        hub.RegisterStart();
        // Three starts and a success are not enough while no time has passed since the first
        // start. Two days on, the next success opens the card.
        Assert.False(hub.Prompt.IsOpen);
        _now = _now.AddDays(2);
        hub.RegisterSuccess();
        return hub;
    }

    [Fact]
    public void StartsAndSuccessesOpenTheRatingCardWhenTheRulesAreMet()
    {
        var hub = AskedHub();
        Assert.True(hub.Prompt.IsOpen);
        Assert.Equal((3, 2, _now), (hub.State.Starts, hub.State.Successes, hub.State.LastAskedUtc));
    }

    [Fact]
    public void NotNowSnoozesTheCardAndTheSecondStopsItForGood()
    {
        var hub = AskedHub();
        hub.Prompt.NotNowCommand.Execute(null);
        Assert.Equal((false, 1), (hub.Prompt.IsOpen, hub.State.NotNowCount));
        // The hub checks the rules on register calls, not when the clock moves. After the snooze,
        // 59 more days is too soon and the 60th day reopens the card, which matches the 60-day
        // boundary in Rules.
        _now = _now.AddDays(59);
        hub.RegisterSuccess();
        Assert.False(hub.Prompt.IsOpen);
        _now = _now.AddDays(1);
        hub.RegisterSuccess();
        Assert.True(hub.Prompt.IsOpen);
        // A second put-off brings NotNowCount to 2, which Rules treats as a lasting no, so even
        // 1000 days later a start leaves the card closed.
        hub.Prompt.NotNowCommand.Execute(null);
        _now = _now.AddDays(1000);
        hub.RegisterStart();
        Assert.Equal((false, 2), (hub.Prompt.IsOpen, hub.State.NotNowCount));
    }

    [Fact]
    public void StarsOnTheCardOpenThePageOnTheRateTab()
    {
        var hub = AskedHub();
        var pages = new List<Nornetix.Feedback.ViewModels.FeedbackPageViewModel>();
        hub.PageRequested += pages.Add;
        // The star count arrives as a string parameter. The card closes and PageRequested delivers
        // a rate-tab page that already holds 4 stars.
        hub.Prompt.RateCommand.Execute("4");
        hub.OpenPage(FeedbackTab.Feedback);
        Assert.False(hub.Prompt.IsOpen);
        Assert.Equal((true, 4), (pages[0].IsRateTab, pages[0].Stars));
        Assert.True(pages[1].IsFeedbackTab);
    }

    public static TheoryData<string, bool> Rules => new()
    {
        { "due", true },
        { "two starts", false },
        { "no success", false },
        { "one day since the first start", false },
        { "asked 59 days ago", false },
        { "asked 60 days ago", true },
        { "put off twice", false },
        { "rated", false },
    };

    [Theory]
    [MemberData(nameof(Rules))]
    public void RatingPromptRulesAskOnlyWhenEveryConditionHolds(string state, bool ask)
    {
        var now = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        // This base state is the "due" case. Every other case changes one field of it, so a false
        // result pins that single condition. One earlier put-off does not block asking.
        var s = new FeedbackState { FirstStartUtc = now.AddDays(-100), Starts = 3, Successes = 1, NotNowCount = 1 };
        switch (state)
        {
            case "two starts": s.Starts = 2; break;
            case "no success": s.Successes = 0; break;
            case "one day since the first start": s.FirstStartUtc = now.AddDays(-1); break;
            // These two cases pin the boundary: asking again is allowed from exactly 60 days after
            // the last ask.
            case "asked 59 days ago": s.LastAskedUtc = now.AddDays(-59); break;
            case "asked 60 days ago": s.LastAskedUtc = now.AddDays(-60); break;
            case "put off twice": s.NotNowCount = 2; break;
            case "rated": s.Rating = new SavedRating(5, null, false, null, now.AddDays(-90), "1.0"); break;
        }
        Assert.Equal(ask, RatingPromptRules.Default.ShouldAsk(s, now));
    }

    [Fact]
    public async Task StateAndRatingSurviveARestartAndTheCardNeverAsksAgain()
    {
        var folder = service.NewFolder();
        var hub = AskedHub(folder);
        var page = hub.CreatePage(FeedbackTab.Rate, 5);
        await page.RateCommand.ExecuteAsync(null);
        Assert.Null(page.RateError);

        // The same product and folder with a clock 400 days later: the new hub loads the saved
        // file, so its start adds to the stored counts and the stored rating keeps the card shut.
        var again = service.Hub(hub.Options.Product, () => _now.AddDays(400), folder);
        again.RegisterStart();
        Assert.Equal((4, 2, 5), (again.State.Starts, again.State.Successes, again.State.Rating?.Stars));
        Assert.False(again.Prompt.IsOpen);
        Assert.Contains("You rated Debugger 5 stars", again.CreatePage(FeedbackTab.Rate).OwnRatingText);
    }

    [Fact]
    public void ACorruptStateFileStartsFreshAndIsWrittenAnew()
    {
        var folder = service.NewFolder();
        Directory.CreateDirectory(folder);
        // The state file holds truncated JSON. The hub starts from a fresh state instead of
        // failing, and its next RegisterStart rewrites the file, so a third hub reads one start.
        File.WriteAllText(Path.Combine(folder, "feedback.json"), "{ \"starts\": 7, ");
        var hub = service.Hub("p", folder: folder);
        Assert.Equal(0, hub.State.Starts);
        hub.RegisterStart();
        Assert.Equal(1, service.Hub("p", folder: folder).State.Starts);
    }
}
