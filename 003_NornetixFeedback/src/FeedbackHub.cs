using System.Diagnostics;
using System.Runtime.InteropServices;
using Nornetix.Feedback.Service;
using Nornetix.Feedback.ViewModels;

namespace Nornetix.Feedback;

/// <summary>
/// The glue between the library and the app that owns it. One instance per
/// product per application run, created once at start-up.
///
/// This is also the one place that knows about *pages* rather than about a
/// window or a shell: `OpenPage` raises <see cref="PageRequested"/>, and the view
/// of the currently active shell decides how to show the page. The hub itself
/// stays free of any UI framework.
/// </summary>
public sealed class FeedbackHub
{
    private readonly FeedbackStateStore _store;
    private readonly Func<DateTime>      _utcNow;

    public FeedbackHub(FeedbackOptions options, IFeedbackService service, Func<DateTime>? utcNow = null)
    {
        Options = options;
        Service = service;
        // Defaults to the real clock; every time read in the hub goes through this, so a test
        // clock moves all timing rules together.
        _utcNow = utcNow ?? (() => DateTime.UtcNow);

        // The store reads and writes its file under StateFolder; the folder is fixed for the life
        // of the hub.
        _store = new FeedbackStateStore(options.StateFolder);
        // State is loaded once and then held live; every later change is written back through
        // Save.
        State  = _store.Load();

        // Built last because the prompt receives the hub itself, with Options, Service and State
        // already set.
        Prompt = new RatingPromptViewModel(this);
    }

    public FeedbackOptions Options { get; }
    public IFeedbackService Service { get; }

    /// <summary>The persistent state. Held live; written after every bump.</summary>
    public FeedbackState State { get; }

    /// <summary>The little "Rate this application" card in the corner.</summary>
    public RatingPromptViewModel Prompt { get; }

    /// <summary>
    /// Raised when somebody asks for the feedback page. The shell currently on
    /// screen decides how to show it.
    /// </summary>
    public event Action<FeedbackPageViewModel>? PageRequested;

    /// <summary>Current time in UTC — injectable so tests can move it on.</summary>
    internal DateTime UtcNow => _utcNow();

    /// <summary>
    /// Where the program is right now, for tagging a product request. Read
    /// lazily so the licence key — which can arrive after the hub is built — is
    /// picked up as soon as it is known.
    /// </summary>
    public FeedbackContext Context => new(
        Options.Product,
        Options.Version,
        Options.InstallId,
        Options.LicenseKey(),
        RuntimeInformation.OSDescription);

    // ---- events ---------------------------------------------------------

    /// <summary>Call on every successful start of the program.</summary>
    public void RegisterStart()
    {
        // Set once only; later starts keep the first date, so rules measuring time since first use
        // are not reset.
        State.FirstStartUtc ??= UtcNow;
        State.Starts++;
        // Saved before AskIfDue so the count is persisted even if showing the prompt fails.
        Save();
        AskIfDue();
    }

    /// <summary>Call after each successful "job" (one processed item / report).</summary>
    public void RegisterSuccess()
    {
        State.Successes++;
        Save();
        AskIfDue();
    }

    // ---- actions --------------------------------------------------------

    /// <summary>A page for the full feedback dialog, on the asked-for tab.</summary>
    public FeedbackPageViewModel CreatePage(FeedbackTab tab = FeedbackTab.Ideas, int stars = 0)
        => new(this, tab, stars);

    /// <summary>
    /// Open the feedback page on the given tab and raise
    /// <see cref="PageRequested"/> so the active shell can display it.
    /// </summary>
    public void OpenPage(FeedbackTab tab = FeedbackTab.Ideas, int stars = 0)
    {
        var page = CreatePage(tab, stars);
        // With no subscriber the page is built and then dropped without being shown.
        PageRequested?.Invoke(page);
    }

    // ---- internals ------------------------------------------------------

    internal void AskIfDue()
    {
        // An open prompt is never re-asked, and LastAskedUtc is stamped only when the rules pass,
        // so a suppressed check leaves the rules' timing untouched.
        if (Prompt.IsOpen || !Options.PromptRules.ShouldAsk(State, UtcNow)) return;

        // The ask time is saved before the card opens, so a crash or exit while it is showing
        // still counts as asked on the next run.
        State.LastAskedUtc = UtcNow;
        Save();
        Prompt.IsOpen = true;
    }

    internal void PutOff()
    {
        // Putting off also restamps LastAskedUtc, so the wait before the next ask runs from the
        // dismissal rather than from when the card first opened.
        State.NotNowCount++;
        State.LastAskedUtc = UtcNow;
        Save();
    }

    internal void Rated(Rating rating)
    {
        // Stores the app version with the rating, so what was rated can be told apart from later
        // versions.
        State.Rating = new SavedRating(
            rating.Stars,
            rating.Text,
            rating.Publish,
            rating.DisplayName,
            UtcNow,
            Options.Version);
        Save();
        // Closed only after saving, so the rating is on disk before the card goes away.
        Prompt.IsOpen = false;
    }

    internal void Save() => _store.Save(State);

    /// <summary>
    /// The Store's "rate this app" page for this product, or <c>null</c> when the
    /// app has no Store listing.
    /// </summary>
    public string? StoreReviewUrl
        => string.IsNullOrEmpty(Options.StoreProductId)
            ? null
            : $"ms-windows-store://review/?ProductId={Options.StoreProductId}";

    /// <summary>
    /// Open the Store review page. Prefers the app's own launcher when it gave
    /// one, and falls back to handing the URI to the shell.
    /// </summary>
    internal void Open(string url)
    {
        // The app's own launcher wins outright; the shell fallback below is never tried after it,
        // even if the launcher fails.
        if (Options.OpenUrl is not null)
        {
            Options.OpenUrl(url);
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // Nothing to open it with. Not worth an alert — the caller carries on
            // either way.
        }
    }
}

/// <summary>What the owning product hands over once when it starts up.</summary>
public sealed class FeedbackOptions
{
    /// <summary>Stable product slug on the backend, e.g. <c>data-file-to-sql</c>.</summary>
    public required string Product { get; init; }

    /// <summary>Shown to the user.</summary>
    public required string ProductName { get; init; }

    public required string Version { get; init; }

    /// <summary>This media's permanent anonymous identity.</summary>
    public required Guid InstallId { get; init; }

    /// <summary>Folder for the library's own small state file.</summary>
    public required string StateFolder { get; init; }

    public string CompanyName { get; init; } = "RalteVia";
    public string Website { get; init; } = "raltevia.com";

    /// <summary>Windows Store product id. <c>null</c> when the app has no Store listing.</summary>
    public string? StoreProductId { get; init; }

    /// <summary>
    /// Replace to change when the card appears; the hub only asks these rules, given the state and
    /// current UTC time.
    /// </summary>
    public RatingPromptRules PromptRules { get; init; } = RatingPromptRules.Default;

    /// <summary>Opening a link to the website is the app's business.</summary>
    public Action<string>? OpenUrl { get; init; }

    /// <summary>
    /// The licence key the app holds, if any. Returns a value rather than
    /// taking one because the key can arrive after this is built — the hub only
    /// reads it when a product request goes out, so it is picked up whenever the
    /// key finally arrives.
    /// </summary>
    public Func<string?> LicenseKey { get; init; } = () => null;
}

/// <summary>What the library remembers between runs. Plain numbers and strings.</summary>
public sealed class FeedbackState
{
    /// <summary>First successful start, UTC. Null until the app has started once.</summary>
    public DateTime? FirstStartUtc { get; set; }
    public int Starts { get; set; }
    public int Successes { get; set; }
    /// <summary>UTC of the last time the prompt was shown.</summary>
    public DateTime? LastAskedUtc { get; set; }
    /// <summary>How many times the prompt was shown and put off.</summary>
    public int NotNowCount { get; set; }
    /// <summary>The last rating, once there is one.</summary>
    public SavedRating? Rating { get; set; }
}

/// <summary>The last rating, stored so the prompt can stop repeating itself.</summary>
public sealed record SavedRating(
    int Stars,
    string? Text,
    bool Publish,
    string? DisplayName,
    DateTime RatedUtc,
    string Version);
