/*
 * Wraps one suggestion for the ideas tab: labels and flags come from the Idea record, while Votes
 * and VotedByMe are separate observable copies that the vote button can change before the service
 * answers. ToggleVoteAsync flips them at once, sends the vote through the page's hub, and then
 * takes the service's counts, or restores the old values and hands the error message to the page.
 * IsVoting disables the command while a call runs.
 */
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Nornetix.Feedback.Service;

namespace Nornetix.Feedback.ViewModels;

/// <summary>One suggestion, plus the things the tab shows about it.</summary>
public sealed partial class IdeaViewModel : ObservableObject
{
    private readonly FeedbackPageViewModel _page;

    public IdeaViewModel(Idea idea, FeedbackPageViewModel page)
    {
        _page = page;
        Idea = idea;
        // The counts are copied rather than read through Idea, so a guessed change shows at once
        // and Idea changes only when the service confirms it.
        _votes = idea.Votes;
        _votedByMe = idea.VotedByMe;
    }

    public Idea Idea { get; private set; }

    public string Id => Idea.Id;
    public string Title => Idea.Title;
    public string Description => Idea.Description;
    public IdeaStatus Status => Idea.Status;
    public bool HasDescription => Idea.Description.Length > 0;
    public string? Response => Idea.Response;
    public bool HasResponse => Idea.Response is { Length: > 0 };

    /// <summary>"Company: " - set before the company's own answer so two answers do not read alike.</summary>
    public string ResponseBy => _page.CompanyName + ": ";
    /// <summary>
    /// "N0" groups digits by the current culture, e.g. 1234 shows as "1,234" under en-US.
    /// </summary>
    public string VotesText => Votes.ToString("N0", CultureInfo.CurrentCulture);
    /// <summary>
    /// Ideas in Review, Done or Declined cannot take a vote.
    /// </summary>
    public bool CanVote => Status is IdeaStatus.Open or IdeaStatus.Planned or IdeaStatus.InProgress;

    public string VoteToolTip => CanVote
        ? (VotedByMe ? "You voted for this idea. Click to take your vote back." : "Vote for this idea")
        : StatusLabel;

    public string StatusLabel => Status switch
    {
        IdeaStatus.Review => "Waiting for review",
        IdeaStatus.Open => "Open",
        IdeaStatus.Planned => "Planned",
        IdeaStatus.InProgress => "In progress",
        IdeaStatus.Done => Idea.DoneInVersion is { Length: > 0 } version ? "Done in " + version : "Done",
        IdeaStatus.Declined => "Not planned",
        _ => Status.ToString(),
    };

    public string MetaText =>
        (Idea.Mine ? "Suggested by you" : "Suggested") + " on " +
        Idea.CreatedUtc.ToLocalTime().ToString("d MMMM yyyy", CultureInfo.CurrentCulture) +
        (Status == IdeaStatus.Review ? "  ·  only you see it until it is reviewed" : "");

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VotesText))]
    private int _votes;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VoteToolTip))]
    private bool _votedByMe;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ToggleVoteCommand))]
    private bool _isVoting;

    /// <summary>Shows the vote at once and takes it back if the service refuses it.</summary>
    [RelayCommand(CanExecute = nameof(CanToggle))]
    private async Task ToggleVoteAsync()
    {
        // Example: 7 votes, not voted by me, becomes voted with 8 shown before the call returns.
        bool vote = !VotedByMe;
        int before = Votes;

        VotedByMe = vote;
        Votes = before + (vote ? 1 : -1);

        IsVoting = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property changes below
            // are raised where the bindings were made.
            VoteResult result = await _page.Hub.Service
                .VoteAsync(_page.Hub.Context, Id, vote)
                .ConfigureAwait(true);

            // The service's numbers replace the guess, because other votes may have landed
            // meanwhile, e.g. 8 shown becomes 10.
            Votes = result.Votes;
            VotedByMe = result.VotedByMe;
            Idea = Idea with { Votes = result.Votes, VotedByMe = result.VotedByMe };
            _page.VoteChanged();
        }
        catch (FeedbackServiceException e)
        {
            // Puts back exactly what was shown before the click.
            VotedByMe = !vote;
            Votes = before;
            _page.ShowIdeasError(e.Message);
        }
        finally
        {
            IsVoting = false;
        }
    }

    private bool CanToggle() => CanVote && !IsVoting;
}
