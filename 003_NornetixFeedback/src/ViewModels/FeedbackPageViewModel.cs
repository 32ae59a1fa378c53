/*
 * Backs a feedback page with three tabs: a board of ideas to search, filter, sort and suggest, a
 * free-text feedback form, and a star rating with a published summary. Switching tabs loads ideas
 * or ratings lazily, at most once after a success. Every loaded idea is kept in _all, and
 * ApplyFilter rebuilds the bound Ideas collection from it whenever the search, filter or sort
 * changes and after a suggestion. Each async command sets a busy flag that disables its command,
 * calls Hub.Service and shows the message of a FeedbackServiceException. Each IdeaViewModel is
 * built with a reference to this page.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Mail;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Nornetix.Feedback.Service;

namespace Nornetix.Feedback.ViewModels;

public sealed partial class FeedbackPageViewModel : ObservableObject
{
    /// <summary>
    /// Every idea from the last load plus ideas suggested since, including those the search or
    /// filter hides; Ideas holds only the shown subset.
    /// </summary>
    private readonly List<IdeaViewModel> _all = [];
    /// <summary>
    /// These two flags are set only after a successful load, so a failed load is tried again the
    /// next time its tab is selected.
    /// </summary>
    private bool _ideasLoaded;
    private bool _ratingsLoaded;

    /// <summary>
    /// The first entry is the default sort, so its position matters.
    /// </summary>
    public static IReadOnlyList<Choice<IdeaSort>> Sorts { get; } =
    [
        new("Most votes", IdeaSort.MostVotes),
        new("Newest", IdeaSort.Newest)
    ];

    /// <summary>
    /// The first entry, all ideas, is the default filter.
    /// </summary>
    public static IReadOnlyList<Choice<IdeaFilter>> Filters { get; } =
    [
        new("All ideas", IdeaFilter.All),
        new("Open", IdeaFilter.Open),
        new("Planned and in progress", IdeaFilter.Planned),
        new("Done", IdeaFilter.Done),
        new("My ideas and votes", IdeaFilter.Mine)
    ];

    /// <summary>
    /// The first entry, a problem report, is the default kind of feedback.
    /// </summary>
    public static IReadOnlyList<Choice<FeedbackKind>> Kinds { get; } =
    [
        new("Something does not work", FeedbackKind.Problem),
        new("An idea or a wish", FeedbackKind.Idea),
        new("Something I like", FeedbackKind.Praise),
        new("Something else", FeedbackKind.Other)
    ];

    /// <summary>
    /// Backing fields are set directly, so no change handlers run and no load starts here;
    /// LoadForTabAsync must be called for the first tab. With a stored rating of 3 stars, passing 5
    /// opens the form with 5 stars and the old text, while passing 0 keeps the form closed so the
    /// stored rating is shown.
    /// </summary>
    internal FeedbackPageViewModel(FeedbackHub hub, FeedbackTab tab, int stars)
    {
        Hub = hub;
        _selectedTab = tab;
        if (hub.State.Rating is { } own)
        {
            _stars = own.Stars;
            _reviewText = own.Text ?? "";
            _publish = own.Publish;
            _displayName = own.DisplayName ?? "";
            // A stars value outside 1 to 5, such as 7, still opens the form but keeps the stored
            // stars.
            _isRatingFormOpen = stars > 0;
        }
        else
        {
            _isRatingFormOpen = true;
        }

        // Without a stored rating, stars keeps this value only when it is 1 to 5; otherwise it
        // stays 0 and Rate is disabled.
        if (stars is >= 1 and <= 5)
        {
            _stars = stars;
        }
    }

    public FeedbackHub Hub { get; }

    public string Title => "Ideas and feedback";

    public string ProductName => Hub.Options.ProductName;

    public string CompanyName => Hub.Options.CompanyName;

    public string Website => Hub.Options.Website;

    public string Lead => $"Vote for what we build next in {ProductName}, suggest an idea, tell us what you think or rate {ProductName}.";

    // ------------------------------------------------------------------ the tabs

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdeasTab), nameof(IsFeedbackTab), nameof(IsRateTab))]
    private FeedbackTab _selectedTab;

    /// <summary>
    /// The setter ignores false, so a radio button that unchecks itself cannot change the tab; true
    /// goes through SelectedTab, which notifies all three flags.
    /// </summary>
    public bool IsIdeasTab
    {
        get => SelectedTab == FeedbackTab.Ideas;
        set { if (value) { SelectedTab = FeedbackTab.Ideas; } }
    }

    public bool IsFeedbackTab
    {
        get => SelectedTab == FeedbackTab.Feedback;
        set { if (value) { SelectedTab = FeedbackTab.Feedback; } }
    }

    public bool IsRateTab
    {
        get => SelectedTab == FeedbackTab.Rate;
        set { if (value) { SelectedTab = FeedbackTab.Rate; } }
    }

    /// <summary>
    /// The load is started without being awaited and its task is discarded.
    /// </summary>
    partial void OnSelectedTabChanged(FeedbackTab value) => _ = LoadForTabAsync();

    /// <summary>
    /// The feedback tab needs no data, and a tab already loaded gets a completed task.
    /// </summary>
    public Task LoadForTabAsync() => SelectedTab switch
    {
        FeedbackTab.Ideas when !_ideasLoaded => LoadIdeasAsync(),
        FeedbackTab.Rate when !_ratingsLoaded => LoadRatingsAsync(),
        _ => Task.CompletedTask
    };

    // ------------------------------------------------------------------ ideas

    public ObservableCollection<IdeaViewModel> Ideas { get; } = [];

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _ideasError;

    [ObservableProperty]
    private string? _ideasNotice;

    [ObservableProperty]
    private string _searchText = "";

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    [ObservableProperty]
    private Choice<IdeaSort> _sort = Sorts[0];

    partial void OnSortChanged(Choice<IdeaSort> value) => ApplyFilter();

    [ObservableProperty]
    private Choice<IdeaFilter> _filter = Filters[0];

    partial void OnFilterChanged(Choice<IdeaFilter> value) => ApplyFilter();

    /// <summary>
    /// Ideas still in Review are left out of the count, so the count stays at 9 when the board
    /// shows 10 ideas and one of them is still being reviewed.
    /// </summary>
    public int IdeaCount => _all.Count(i => i.Status != IdeaStatus.Review);

    /// <summary>
    /// This depends on IsLoading and Ideas, which do not raise it, so LoadIdeasAsync and
    /// ApplyFilter raise it by hand.
    /// </summary>
    public bool ShowEmpty => !IsLoading && IdeasError is null && Ideas.Count == 0;

    /// <summary>
    /// Tells an empty board apart from one whose ideas are all hidden.
    /// </summary>
    public string EmptyText => _all.Count > 0
        ? "No ideas match the search or the filter."
        : "No ideas yet. Be the first to suggest one.";

    /// <summary>
    /// Replaces _all with fresh view models on success; on a service error the previous ideas stay
    /// shown and only the error is set. The generated LoadIdeasCommand allows a retry.
    /// </summary>
    [RelayCommand]
    public async Task LoadIdeasAsync()
    {
        IsLoading = true;
        IdeasError = null;
        try
        {
            var ideas = await Hub.Service.GetIdeasAsync(Hub.Context);
            _all.Clear();
            _all.AddRange(ideas.Select(i => new IdeaViewModel(i, this)));
            _ideasLoaded = true;
            ApplyFilter();
        }
        catch (FeedbackServiceException e)
        {
            IdeasError = e.Message;
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(ShowEmpty));
        }
    }

    internal void ApplyFilter()
    {
        // Every word must occur in the title or the description, ignoring case. Searching "dark
        // mode" matches an idea titled "Dark theme" described as "for night mode". An empty search
        // gives no words, and All over no words is true, so every idea passes.
        var words = SearchText.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        IEnumerable<IdeaViewModel> shown = _all.Where(i => words.All(w =>
            i.Title.Contains(w, StringComparison.CurrentCultureIgnoreCase)
            || i.Description.Contains(w, StringComparison.CurrentCultureIgnoreCase)));
        // The Open filter also takes ideas still in review, which the count leaves out.
        shown = Filter.Value switch
        {
            IdeaFilter.Open => shown.Where(i => i.Status is IdeaStatus.Review or IdeaStatus.Open),
            IdeaFilter.Planned => shown.Where(i => i.Status is IdeaStatus.Planned or IdeaStatus.InProgress),
            IdeaFilter.Done => shown.Where(i => i.Status == IdeaStatus.Done),
            IdeaFilter.Mine => shown.Where(i => i.Idea.Mine || i.VotedByMe),
            _ => shown
        };
        // Ideas in review always come first, then the ones that can still take a vote, then the
        // rest; the chosen sort only orders within each of these groups. Most votes breaks ties by
        // newest, so two ideas with 12 votes show the later one first.
        IOrderedEnumerable<IdeaViewModel> ordered = shown.OrderBy(i => i.Status == IdeaStatus.Review ? 0 : i.CanVote ? 1 : 2);
        ordered = Sort.Value == IdeaSort.Newest
            ? ordered.ThenByDescending(i => i.Idea.CreatedUtc)
            : ordered.ThenByDescending(i => i.Votes).ThenByDescending(i => i.Idea.CreatedUtc);
        // Ideas is a get-only bound collection, so it is emptied and refilled rather than
        // replaced.
        Ideas.Clear();
        foreach (var i in ordered)
        {
            Ideas.Add(i);
        }
        // These values are computed from _all and Ideas, which raise nothing themselves.
        OnPropertyChanged(nameof(IdeaCount));
        OnPropertyChanged(nameof(ShowEmpty));
        OnPropertyChanged(nameof(EmptyText));
    }

    /// <summary>
    /// A vote change clears a stale board error.
    /// </summary>
    internal void VoteChanged() => IdeasError = null;

    internal void ShowIdeasError(string message) => IdeasError = message;

    // ------------------------------------------------------------------ suggesting

    public ObservableCollection<IdeaViewModel> Similar { get; } = [];

    /// <summary>
    /// Similar does not raise this, so FindSimilar raises it after refilling.
    /// </summary>
    public bool HasSimilar => Similar.Count > 0;

    public string SuggestNote => $"All users of this application see an idea after {CompanyName} has reviewed it. Please leave out server names, data and other confidential details.";

    [ObservableProperty]
    private bool _isSuggesting;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TitleCounter), nameof(TitleProblem))]
    [NotifyCanExecuteChangedFor(nameof(SubmitIdeaCommand))]
    private string _newTitle = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DescriptionCounter))]
    [NotifyCanExecuteChangedFor(nameof(SubmitIdeaCommand))]
    private string _newDescription = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitIdeaCommand))]
    private bool _isSubmittingIdea;

    [ObservableProperty]
    private string? _suggestError;

    public string TitleCounter => $"{NewTitle.Length} / {TitleMax}";

    public string DescriptionCounter => $"{NewDescription.Length} / {DescriptionMax}";

    /// <summary>
    /// A blank title gets no message yet still cannot be submitted. "Export" trims to 6 characters
    /// and gets the message; 8 or more clears it.
    /// </summary>
    public string? TitleProblem => NewTitle.Trim().Length is > 0 and < 8 ? "Describe the idea in a few more words." : null;

    public const int TitleMax = 80;

    public const int DescriptionMax = 1000;

    public const int MessageMax = 4000;

    /// <summary>
    /// This also runs when Cancel or Submit resets the title to "", which refreshes Similar.
    /// </summary>
    partial void OnNewTitleChanged(string value) => FindSimilar();

    private void FindSimilar()
    {
        Similar.Clear();
        // The user's own ideas are left out. Each match is mapped back by Id to the view model in
        // _all, so Similar shows the same objects as the board; a match not found there is
        // dropped.
        foreach (var idea in IdeaMatcher.Similar(NewTitle, _all.Where(i => !i.Idea.Mine).Select(i => i.Idea), 3))
        {
            if (_all.FirstOrDefault(i => i.Id == idea.Id) is { } shown)
            {
                Similar.Add(shown);
            }
        }
        OnPropertyChanged(nameof(HasSimilar));
    }

    [RelayCommand]
    private void StartSuggesting()
    {
        IdeasNotice = null;
        SuggestError = null;
        // The search box usually says what is wanted, and saves a retyping.
        if (NewTitle.Length == 0 && SearchText.Trim().Length > 0)
        {
            NewTitle = SearchText.Trim();
        }
        IsSuggesting = true;
    }

    [RelayCommand]
    private void CancelSuggesting()
    {
        IsSuggesting = false;
        NewTitle = "";
        NewDescription = "";
        SuggestError = null;
    }

    /// <summary>
    /// The title limit applies to the trimmed text, while the counter shows the raw length. The
    /// description is checked untrimmed.
    /// </summary>
    private bool CanSubmitIdea() => !IsSubmittingIdea
        && NewTitle.Trim().Length is >= 8 and <= TitleMax
        && NewDescription.Length <= DescriptionMax;

    [RelayCommand(CanExecute = nameof(CanSubmitIdea))]
    private async Task SubmitIdeaAsync()
    {
        IsSubmittingIdea = true;
        SuggestError = null;
        try
        {
            // The returned idea is added locally without reloading the board. On a service error
            // the form stays open with its text, and the error is shown.
            var idea = await Hub.Service.SuggestIdeaAsync(Hub.Context, new NewIdea(NewTitle.Trim(), NewDescription.Trim()));
            _all.Add(new IdeaViewModel(idea, this));
            IsSuggesting = false;
            NewTitle = "";
            NewDescription = "";
            // Clearing the search runs ApplyFilter only if it changed; the explicit call below
            // covers a search that was already empty.
            SearchText = "";
            ApplyFilter();
            IdeasNotice = $"Thank you. Your idea is on the board with your vote. Others see it once {CompanyName} has reviewed it, usually within a few working days.";
        }
        catch (FeedbackServiceException e)
        {
            SuggestError = e.Message;
        }
        finally
        {
            IsSubmittingIdea = false;
        }
    }

    // ------------------------------------------------------------------ feedback

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MessageHint))]
    private Choice<FeedbackKind> _kind = Kinds[0];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MessageCounter))]
    [NotifyCanExecuteChangedFor(nameof(SendFeedbackCommand))]
    private string _message = "";

    public string MessageCounter => $"{Message.Length} / {MessageMax}";

    /// <summary>
    /// Changing Kind raises this through its attribute, so the hint follows the chosen kind.
    /// </summary>
    public string MessageHint => Kind.Value switch
    {
        FeedbackKind.Problem => "What did you do, what happened, and what did you expect? Error messages help as well.",
        FeedbackKind.Idea => "What would you like to do, and why? Ideas for everyone to vote on go on the Ideas tab.",
        FeedbackKind.Praise => "What works well for you?",
        _ => "Your message"
    };

    public string SentAlong => $"Sent along: {ProductName} {Hub.Options.Version}, {Hub.Context.OsVersion} and the installation id. No backups, data or server names.";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EmailProblem), nameof(SentText))]
    [NotifyCanExecuteChangedFor(nameof(SendFeedbackCommand))]
    private string _email = "";

    /// <summary>
    /// A blank address is allowed, since the e-mail is optional; only a non-blank, invalid one
    /// blocks sending.
    /// </summary>
    public string? EmailProblem => Email.Trim() is { Length: > 0 } address && !IsEmail(address)
        ? "This is not an e-mail address."
        : null;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendFeedbackCommand))]
    private bool _isSending;

    [ObservableProperty]
    private string? _sendError;

    [ObservableProperty]
    private bool _feedbackSent;

    /// <summary>
    /// Needs at least 10 characters after trimming, at most MessageMax raw characters, and a valid
    /// or blank e-mail.
    /// </summary>
    private bool CanSendFeedback() => !IsSending
        && Message.Trim().Length >= 10
        && Message.Length <= MessageMax
        && EmailProblem is null;

    [RelayCommand(CanExecute = nameof(CanSendFeedback))]
    private async Task SendFeedbackAsync()
    {
        IsSending = true;
        SendError = null;
        try
        {
            // A blank e-mail is sent as null, so no empty address reaches the service.
            await Hub.Service.SendFeedbackAsync(Hub.Context, new FeedbackMessage(Kind.Value, Message.Trim(), Email.Trim() is { Length: > 0 } address ? address : null));
            // Kind, Message and Email are kept after sending; NewFeedback clears only the message.
            FeedbackSent = true;
        }
        catch (FeedbackServiceException e)
        {
            SendError = e.Message;
        }
        finally
        {
            IsSending = false;
        }
    }

    public string SentText => Email.Trim().Length > 0
        ? $"Thank you. We read every message and answer at {Email.Trim()}, usually within two working days."
        : "Thank you. We read every message. You left no e-mail address, so we cannot answer this one.";

    [RelayCommand]
    private void NewFeedback()
    {
        Message = "";
        FeedbackSent = false;
    }

    private static bool IsEmail(string text)
    {
        try
        {
            return new MailAddress(text).Address == text && text.Contains('.', StringComparison.Ordinal);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    // ------------------------------------------------------------------ rating

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StarsLabel))]
    [NotifyCanExecuteChangedFor(nameof(RateCommand))]
    private int _stars;

    /// <summary>
    /// The rating form and the stored rating are shown alternately; this is true only while the
    /// form is closed and a rating exists.
    /// </summary>
    public bool HasRated => !IsRatingFormOpen && Hub.State.Rating is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReviewCounter))]
    private string _reviewText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NameProblem))]
    [NotifyCanExecuteChangedFor(nameof(RateCommand))]
    private bool _publish;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NameProblem))]
    [NotifyCanExecuteChangedFor(nameof(RateCommand))]
    private string _displayName = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RateCommand))]
    private bool _isRating;

    [ObservableProperty]
    private string? _rateError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRated))]
    private bool _isRatingFormOpen;

    [ObservableProperty]
    private bool _justRated;

    [ObservableProperty]
    private RatingSummary? _summary;

    public string StarsLabel => Stars switch
    {
        1 => "Poor",
        2 => "Fair",
        3 => "Good",
        4 => "Very good",
        5 => "Excellent",
        _ => "Choose 1 to 5 stars"
    };

    public string ReviewCounter => $"{ReviewText.Length} / {DescriptionMax}";

    /// <summary>
    /// A name is required only when the review is published; unpublished ratings send no name.
    /// </summary>
    public string? NameProblem => Publish && DisplayName.Trim().Length == 0
        ? "A published review shows a name: your first name, initials or role is enough."
        : null;

    /// <summary>
    /// Reads Hub.State.Rating, which raises nothing here, so RateAsync raises this after rating.
    /// </summary>
    public string OwnRatingText => Hub.State.Rating is { } r
        ? $"You rated {ProductName} {r.Stars} {(r.Stars == 1 ? "star" : "stars")} on {r.RatedUtc.ToLocalTime().ToString("d MMMM yyyy", CultureInfo.CurrentCulture)} (version {r.Version})."
        : "";

    public string? OwnReviewText => Hub.State.Rating?.Text;

    /// <summary>
    /// A missing summary and a count of 0 both read "No ratings yet". An average of 4.26 from 1234
    /// ratings shows "4.3 out of 5, from 1,234 ratings" in an English culture.
    /// </summary>
    public string SummaryText => Summary is { Count: > 0 } s
        ? $"{s.Average.ToString("0.0", CultureInfo.CurrentCulture)} out of 5, from {s.Count:N0} {(s.Count == 1 ? "rating" : "ratings")}"
        : "No ratings yet";

    public bool CanRateInStore => Hub.StoreReviewUrl is not null;

    public string SummarySource => $"  ·  as shown on {Website}";

    public string PublishText => $"{CompanyName} may show this review on {Website}";

    public string RatingNote => $"Every rating counts in the average on {Website}, the low ones too. Reviews are only shown when you allow it, with the name you enter, the stars and the version. One rating per installation: a new one replaces it.";

    /// <summary>
    /// Needs 1 to 5 stars, a name when publishing, and a review within DescriptionMax raw
    /// characters.
    /// </summary>
    private bool CanRate() => !IsRating && Stars is >= 1 and <= 5 && NameProblem is null && ReviewText.Length <= DescriptionMax;

    [RelayCommand(CanExecute = nameof(CanRate))]
    private async Task RateAsync()
    {
        IsRating = true;
        RateError = null;
        try
        {
            // Blank review text becomes null, and the name is sent only when the review is
            // published.
            var rating = new Rating(Stars, ReviewText.Trim() is { Length: > 0 } text ? text : null, Publish, Publish ? DisplayName.Trim() : null);
            await Hub.Service.RateAsync(Hub.Context, rating);
            // The stored rating is updated only after the service accepts it; closing the form
            // then raises HasRated.
            Hub.Rated(rating);
            JustRated = true;
            IsRatingFormOpen = false;
            OnPropertyChanged(nameof(OwnRatingText));
            OnPropertyChanged(nameof(OwnReviewText));
            // The summary is reloaded so the average includes the new rating. LoadRatingsAsync
            // handles its own service errors, so RateError stays clear even if that reload fails.
            await LoadRatingsAsync();
        }
        catch (FeedbackServiceException e)
        {
            RateError = e.Message;
        }
        finally
        {
            IsRating = false;
        }
    }

    /// <summary>
    /// The form reopens with the values from the last rating.
    /// </summary>
    [RelayCommand]
    private void ChangeRating()
    {
        JustRated = false;
        IsRatingFormOpen = true;
    }

    [RelayCommand]
    private void RateInStore()
    {
        if (Hub.StoreReviewUrl is { } url)
        {
            Hub.Open(url);
        }
    }

    /// <summary>
    /// The parameter comes from the view, so a string "4" becomes 4. A null parameter becomes 0,
    /// which shows the prompt to choose stars and disables Rate.
    /// </summary>
    [RelayCommand]
    private void SetStars(object? value) => Stars = Convert.ToInt32(value, CultureInfo.InvariantCulture);

    /// <summary>
    /// On a service error the summary is cleared and shows "No ratings yet"; _ratingsLoaded stays
    /// false, so the next switch to the tab retries. SummaryText is raised by hand because Summary
    /// does not notify it.
    /// </summary>
    public async Task LoadRatingsAsync()
    {
        try
        {
            Summary = await Hub.Service.GetRatingsAsync(Hub.Options.Product);
            _ratingsLoaded = true;
        }
        catch (FeedbackServiceException)
        {
            Summary = null;
        }
        OnPropertyChanged(nameof(SummaryText));
    }
}
