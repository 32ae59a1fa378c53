/*
 * Exercises FeedbackPageViewModel and IdeaViewModel against the shared service, covering listing,
 * sorting, filtering and searching ideas, similar-idea offers, submitting, voting with rollback,
 * messages, ratings, the input limits and an unreachable service. Seeded products give each test
 * its own idea board. The install id passed to the fixture decides which votes, ratings and
 * unreviewed ideas count as this installation's. Validation tests build a page without loading
 * ideas, because the command checks depend only on the typed fields.
 */
using Nornetix.Feedback;
using Nornetix.Feedback.Service;
using Nornetix.Feedback.ViewModels;
using Xunit;

namespace Feedback.Tests;

/// <summary>The feedback page's jobs, through its view models against the service.</summary>
[Collection("service")]
public sealed class PageTests(Service service)
{
    /// <summary>
    /// Each seeded title starts with a different word, so the first word is enough to identify an
    /// idea in order assertions.
    /// </summary>
    private static string[] Titles(IEnumerable<IdeaViewModel> ideas) => ideas.Select(i => i.Title.Split(' ')[0]).ToArray();

    [Fact]
    public async Task IdeasAreListedSortedAndSearched()
    {
        var page = await service.IdeasPage(service.SeededProduct());
        // The count includes the declined idea, so IdeaCount covers every seeded idea, not just
        // those that take votes.
        Assert.Equal(5, page.IdeaCount);
        // Ideas that take votes come first, by votes; then the rest.
        Assert.Equal(["Debug", "Show", "Dark", "Export", "Run"], Titles(page.Ideas));
        // The second sort lists the seeded ideas from newest creation time to oldest, ignoring
        // votes and status.
        page.Sort = FeedbackPageViewModel.Sorts[1];
        Assert.Equal(["Dark", "Show", "Debug", "Export", "Run"], Titles(page.Ideas));
        // Search ignores case. Among the seeded titles, only the dark-theme idea contains "the
        // editor".
        page.SearchText = "THE editor";
        Assert.Equal(["Dark"], Titles(page.Ideas));
        page.SearchText = "backups";
        // When nothing matches, the page reports an empty state with a sentence instead of just
        // showing an empty list.
        Assert.True(page.ShowEmpty);
        Assert.Equal("No ideas match the search or the filter.", page.EmptyText);
    }

    [Theory]
    [InlineData(IdeaFilter.Open, new[] { "Show" })]
    [InlineData(IdeaFilter.Planned, new[] { "Debug", "Dark" })]
    [InlineData(IdeaFilter.Done, new[] { "Export" })]
    [InlineData(IdeaFilter.Mine, new[] { "Show" })]
    public async Task FiltersShowTheirIdeas(IdeaFilter filter, string[] shown)
    {
        var page = await service.IdeasPage(service.SeededProduct());
        // The page belongs to a new installation, so without this vote Mine would have nothing to
        // show.
        await page.Ideas.Single(i => i.Title.StartsWith("Show")).ToggleVoteCommand.ExecuteAsync(null);
        page.Filter = FeedbackPageViewModel.Filters.Single(f => f.Value == filter);
        Assert.Equal(shown, Titles(page.Ideas));
    }

    [Fact]
    public async Task SimilarIdeasAreOfferedWhileTheTitleIsTyped()
    {
        var page = await service.IdeasPage(service.SeededProduct());
        page.SearchText = "query plans";
        // Starting a suggestion copies the search text into the new title. Of the two words,
        // "query" appears in the query-plan title, and that is enough to offer that idea as
        // similar.
        page.StartSuggestingCommand.Execute(null);
        Assert.Equal("query plans", page.NewTitle);
        Assert.Equal(["Show"], Titles(page.Similar));
        // This title shares words only with the declined idea, and declined ideas are never
        // offered, so no similar idea is shown.
        page.NewTitle = "Support SQL Server 2000 please";
        Assert.False(page.HasSimilar);
    }

    [Theory]
    [InlineData("export grid", true)]                       // half the words
    [InlineData("export grid formulas", true)]              // exactly a third of three words
    [InlineData("export grid formulas quickly", false)]     // a quarter
    [InlineData("declined export", false)]                  // a declined idea never matches
    public void IdeaMatcherNeedsHalfOrAThirdOfTheWords(string text, bool match)
    {
        var status = text.StartsWith("declined") ? IdeaStatus.Declined : IdeaStatus.Open;
        var idea = new Idea("1", "Export results to Excel", "", status, 0, false, false, DateTime.UtcNow);
        Assert.Equal(match, IdeaMatcher.Similar(text, [idea]).Count == 1);
    }

    [Fact]
    public async Task ASuggestedIdeaIsShownToItsAuthorOnlyUntilReviewed()
    {
        var product = service.SeededProduct();
        var me = Guid.NewGuid();
        var page = await service.IdeasPage(product, me);
        page.StartSuggestingCommand.Execute(null);
        // The surrounding spaces are trimmed before the title is sent and shown.
        page.NewTitle = "  Show the rows each statement touched  ";
        page.NewDescription = "As a count beside the line.";
        await page.SubmitIdeaCommand.ExecuteAsync(null);
        Assert.Null(page.SuggestError);
        Assert.False(page.IsSuggesting);
        Assert.StartsWith("Thank you. Your idea is on the board", page.IdeasNotice);
        var mine = page.Ideas[0];
        // The new idea is first in the list, awaits review, and already carries its author's own
        // vote.
        Assert.Equal(("Show the rows each statement touched", IdeaStatus.Review, 1, true), (mine.Title, mine.Status, mine.Votes, mine.VotedByMe));

        // A fresh page for the same install id still lists the unreviewed idea, but a page for
        // another installation does not.
        Assert.Contains("Show the rows each statement touched", (await service.IdeasPage(product, me)).Ideas.Select(i => i.Title));
        Assert.DoesNotContain("Show the rows each statement touched", (await service.IdeasPage(product)).Ideas.Select(i => i.Title));
    }

    [Theory]
    [InlineData("Plan", 0, false, true)]
    [InlineData("  Plan it  ", 0, false, true)]
    [InlineData("Plan it!", 0, true, false)]
    [InlineData("Plan it!", 1001, false, false)]
    [InlineData(null, 0, false, false)]
    public void ASuggestionNeedsATitleOf8To80AndADescriptionUpTo1000(string? title, int description, bool canSubmit, bool problem)
    {
        var page = service.Hub("p").CreatePage();
        page.NewTitle = title ?? new string('x', 81);
        page.NewDescription = new string('d', description);
        Assert.Equal((canSubmit, problem), (page.SubmitIdeaCommand.CanExecute(null), page.TitleProblem is not null));
    }

    [Fact]
    public async Task VoteAndUnvoteAreCountedAtTheService()
    {
        var product = service.SeededProduct();
        var me = Guid.NewGuid();
        var idea = (await service.IdeasPage(product, me)).Ideas.Single(i => i.Title.StartsWith("Show"));
        await idea.ToggleVoteCommand.ExecuteAsync(null);
        // Votes and VotedByMe change on the view model right away. A fresh page for the same
        // install id then reads both back from the service.
        Assert.Equal((8, true), (idea.Votes, idea.VotedByMe));
        var seen = (await service.IdeasPage(product, me)).Ideas.Single(i => i.Id == idea.Id);
        Assert.Equal((8, true), (seen.Votes, seen.VotedByMe));
        // A second toggle unvotes, and the service count returns to 7.
        await seen.ToggleVoteCommand.ExecuteAsync(null);
        Assert.Equal((7, false), (seen.Votes, seen.VotedByMe));
        Assert.Equal(7, (await service.IdeasPage(product, me)).Ideas.Single(i => i.Id == idea.Id).Votes);
    }

    [Fact]
    public async Task AVoteTheServiceRefusesIsRolledBack()
    {
        var page = await service.IdeasPage(service.SeededProduct());
        // The list was loaded while the idea was still open; the service has it done by now.
        var done = page.Ideas.Single(i => i.Status == IdeaStatus.Done);
        // A copy of the done idea marked open lets the page offer a vote that the service will
        // refuse.
        var stale = new IdeaViewModel(done.Idea with { Status = IdeaStatus.Open }, page);
        var changes = new List<(int, bool)>();
        stale.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(IdeaViewModel.Votes)) changes.Add((stale.Votes, stale.VotedByMe)); };
        await stale.ToggleVoteCommand.ExecuteAsync(null);
        // The recorded changes show an optimistic raise from 3 to 4 first, then the restore to 3
        // and not voted once the service says no.
        Assert.Equal([(4, true), (3, false)], changes);
        Assert.Equal("This idea takes no more votes.", page.IdeasError);
    }

    [Fact]
    public async Task AMessageIsSentWithItsKindAndAddress()
    {
        var page = service.Hub("p").CreatePage(FeedbackTab.Feedback);
        // The first entry of Kinds is sent as the kind "problem".
        page.Kind = FeedbackPageViewModel.Kinds[0];
        // A unique suffix lets the test find its own message among everything the shared server
        // has received.
        var text = "The watch list is empty after a restart " + Guid.NewGuid();
        page.Message = "  " + text + " ";
        page.Email = " ana@example.com ";
        await page.SendFeedbackCommand.ExecuteAsync(null);
        Assert.Null(page.SendError);
        Assert.True(page.FeedbackSent);
        Assert.Contains("answer at ana@example.com", page.SentText);
        // The server stores the trimmed text and address, not what was typed.
        var sent = service.Server.Messages.Single(m => m.GetProperty("text").GetString() == text);
        Assert.Equal(("problem", "ana@example.com"), (sent.GetProperty("kind").GetString(), sent.GetProperty("email").GetString()));
    }

    [Theory]
    [InlineData("123456789", "", false, false)]
    [InlineData("1234567890", "", true, false)]
    [InlineData(null, "", false, false)]
    [InlineData("1234567890", "ana@example", false, true)]
    [InlineData("1234567890", "ana at example.com", false, true)]
    [InlineData("1234567890", " ana@example.com", true, false)]
    public void AMessageNeeds10To4000CharactersAndAnOptionalValidAddress(string? message, string email, bool canSend, bool problem)
    {
        var page = service.Hub("p").CreatePage(FeedbackTab.Feedback);
        page.Message = message ?? new string('m', 4001);
        page.Email = email;
        Assert.Equal((canSend, problem), (page.SendFeedbackCommand.CanExecute(null), page.EmailProblem is not null));
    }

    [Fact]
    public async Task RatingsAreSentReplacedAndSummarised()
    {
        var product = service.SeededProduct();
        var me = Guid.NewGuid();
        // The rating from this install id comes first. A different installation then adds a rating
        // of 2.
        await service.Hub(product, installId: me).CreatePage(FeedbackTab.Rate, 5).RateCommand.ExecuteAsync(null);
        await service.Hub(product).CreatePage(FeedbackTab.Rate, 2).RateCommand.ExecuteAsync(null);
        // The same installation rates again: the new rating replaces its first one.
        var page = service.Hub(product, installId: me).CreatePage(FeedbackTab.Rate, 3);
        page.ReviewText = " Saves me hours. ";
        page.Publish = true;
        page.DisplayName = "Ana";
        // The later rating replaces this installation's earlier 5, so the summary averages 3 and 2
        // into 2.5 over two ratings.
        await page.RateCommand.ExecuteAsync(null);
        Assert.Null(page.RateError);
        Assert.True(page.HasRated);
        Assert.Equal((2.5, 2), (page.Summary!.Average, page.Summary.Count));
        var review = page.Summary.Reviews.Single();
        // Only the published rating appears as a review. Its text is trimmed, and it carries the
        // version from the options.
        Assert.Equal(("Ana", "Saves me hours.", 3, "2.0"), (review.DisplayName, review.Text, review.Stars, review.Version));
    }

    [Theory]
    [InlineData(0, false, "", 0, false)]
    [InlineData(4, true, " ", 0, false)]
    [InlineData(4, true, "Ana", 1001, false)]
    [InlineData(4, true, "Ana", 1000, true)]
    [InlineData(1, false, "", 0, true)]
    public void ARatingNeedsStarsAndANameWhenItIsShown(int stars, bool publish, string name, int review, bool canRate)
    {
        var page = service.Hub("p").CreatePage(FeedbackTab.Rate);
        page.SetStarsCommand.Execute(stars);
        (page.Publish, page.DisplayName, page.ReviewText) = (publish, name, new string('r', review));
        Assert.Equal(canRate, page.RateCommand.CanExecute(null));
    }

    [Fact]
    public async Task AServiceThatCannotBeReachedGivesASentenceForAPerson()
    {
        // The server is started and then disposed, so its URL points at a port that no longer
        // answers.
        var gone = await FeedbackServiceStandIn.FeedbackServer.StartAsync();
        var url = gone.Url;
        await gone.DisposeAsync();
        var page = service.Hub("p", url: url).CreatePage();
        await page.LoadIdeasAsync();
        page.Message = "This goes nowhere at all.";
        await page.SendFeedbackCommand.ExecuteAsync(null);
        const string expected = "The feedback service could not be reached. Check the internet connection and try again.";
        // Loading ideas and sending a message both end with the same sentence for a person,
        // instead of an exception.
        Assert.Equal((expected, expected), (page.IdeasError, page.SendError));
        Assert.False(page.FeedbackSent);
    }
}
