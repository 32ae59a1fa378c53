// Drives a FeedbackHub as a person at the feedback page would, and prints what each step shows:
//   dotnet run --project 003_NornetixFeedback/example -- <service-url> [state-folder]
using Nornetix.Feedback;
using Nornetix.Feedback.Service;
using Nornetix.Feedback.ViewModels;

// Walks one FeedbackHub through what a visitor to the feedback page does, printing what the page
// shows after each step. It counts a start, loads and searches the ideas board, suggests an idea,
// votes and takes the vote back, sends a message, and then rates and prints the rating summary.
// Each printout reads the page's properties and command states right after the action, so a
// refused input shows its problem text and a failed call shows its error text.
var url = args.Length > 0 ? args[0] : "http://127.0.0.1:5090";
var folder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "nornetix-feedback-example");
Directory.CreateDirectory(folder);
// One installation per state folder, so "mine" and "votedbyme" carry over between runs.
var idFile = Path.Combine(folder, "installid");
// The installation id is written only when the file is missing and is read back on every run, so
// repeated runs with the same folder reach the service as one installation.
if (!File.Exists(idFile)) File.WriteAllText(idFile, Guid.NewGuid().ToString());

using var service = new HttpFeedbackService(url);
var hub = new FeedbackHub(new FeedbackOptions
{
    Product = "sql-debugger", ProductName = "RalteVia T-SQL Debugger", Version = "1.0.0",
    InstallId = Guid.Parse(File.ReadAllText(idFile)), StateFolder = folder,
}, service);
hub.RegisterStart();
Console.WriteLine($"Start {hub.State.Starts} (state in {folder}); rating card open: {hub.Prompt.IsOpen}");

var page = hub.CreatePage();
Console.WriteLine($"\n{page.Title}: {page.Lead}");
await page.LoadIdeasAsync();
// When loading fails, the run ends here with exit code 1 instead of driving a page that has no
// ideas.
if (page.IdeasError is { } error) { Console.WriteLine("Ideas: " + error); return 1; }
Console.WriteLine($"{page.IdeaCount} ideas on the board:");
ShowIdeas();

page.SearchText = "query plan";
Console.WriteLine($"\nSearch \"{page.SearchText}\":");
ShowIdeas();

page.StartSuggestingCommand.Execute(null);
page.NewTitle = "Plan";
Console.WriteLine($"\nSuggest \"{page.NewTitle}\": {page.TitleProblem} (can submit: {page.SubmitIdeaCommand.CanExecute(null)})");
page.NewTitle = "Show the query plan with actual row counts";
Console.WriteLine($"Suggest \"{page.NewTitle}\" ({page.TitleCounter}); similar: {string.Join("; ", page.Similar.Select(i => i.Title))}");
page.NewDescription = "After a statement ran, show its plan with the rows each operator returned.";
await page.SubmitIdeaCommand.ExecuteAsync(null);
Console.WriteLine(page.SuggestError ?? page.IdeasNotice);
ShowIdeas();

// First throws InvalidOperationException when no listed idea is both votable and still without
// this installation's vote.
var idea = page.Ideas.First(i => i.CanVote && !i.VotedByMe);
await idea.ToggleVoteCommand.ExecuteAsync(null);
Console.WriteLine($"\nVoted for \"{idea.Title}\": {idea.VotesText} votes, mine: {idea.VotedByMe} {page.IdeasError}");
// Runs the same command a second time; the printed count and VotedByMe show whether the vote was
// taken back.
await idea.ToggleVoteCommand.ExecuteAsync(null);
Console.WriteLine($"Took the vote back: {idea.VotesText} votes, mine: {idea.VotedByMe} {page.IdeasError}");

page.SelectedTab = FeedbackTab.Feedback;
page.Kind = FeedbackPageViewModel.Kinds[1];
page.Message = "Nice";
page.Email = "ana@";
Console.WriteLine($"\nMessage \"{page.Message}\" from \"{page.Email}\": {page.EmailProblem} (can send: {page.SendFeedbackCommand.CanExecute(null)})");
page.Message = "Please keep the watch list when I restart the debugger.";
page.Email = "ana@example.com";
await page.SendFeedbackCommand.ExecuteAsync(null);
Console.WriteLine(page.SendError ?? page.SentText);

page.SelectedTab = FeedbackTab.Rate;
page.Stars = 4;
page.ReviewText = "Stepping through procedures saves me hours.";
page.Publish = true;
Console.WriteLine($"\nRate {page.Stars} ({page.StarsLabel}), shown: {page.NameProblem} (can rate: {page.RateCommand.CanExecute(null)})");
page.DisplayName = "Ana, DBA";
await page.RateCommand.ExecuteAsync(null);
Console.WriteLine(page.RateError ?? page.OwnRatingText);
Console.WriteLine(page.SummaryText + page.SummarySource);
// Summary can be null; the loop then runs over an empty collection.
foreach (var review in page.Summary?.Reviews ?? [])
    Console.WriteLine($"  {new string('*', review.Stars)} {review.DisplayName} ({review.Version}): {review.Text}");
return 0;

// Reads page.Ideas at each call, so every listing shows the page as it is at that point, after the
// latest search or submit.
void ShowIdeas()
{
    foreach (var i in page.Ideas)
        Console.WriteLine($"  [{i.VotesText,3}{(i.VotedByMe ? "*" : " ")}] {i.Title} ({i.StatusLabel}){(i.HasResponse ? "  " + i.ResponseBy + i.Response : "")}");
    if (page.ShowEmpty) Console.WriteLine("  " + page.EmptyText);
}
