/*
 * Declares the async operations behind the feedback features: listing, suggesting and voting on
 * ideas, sending messages, and submitting or reading ratings, plus the idea lifecycle states.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Nornetix.Feedback.Service;

/// <summary>Contract through which the module reaches the feedback backend; the consuming app injects its implementation.</summary>
public interface IFeedbackService
{
    /// <summary>
    /// Each call takes an optional CancellationToken that defaults to none.
    /// </summary>
    Task<IReadOnlyList<Idea>> GetIdeasAsync(FeedbackContext context, CancellationToken ct = default);
    Task<Idea> SuggestIdeaAsync(FeedbackContext context, NewIdea idea, CancellationToken ct = default);
    Task<VoteResult> VoteAsync(FeedbackContext context, string ideaId, bool vote, CancellationToken ct = default);
    Task SendFeedbackAsync(FeedbackContext context, FeedbackMessage message, CancellationToken ct = default);
    Task RateAsync(FeedbackContext context, Rating rating, CancellationToken ct = default);
    /// <summary>
    /// Unlike the other members, this takes only a product name and no FeedbackContext.
    /// </summary>
    Task<RatingSummary> GetRatingsAsync(string product, CancellationToken ct = default);
}

/// <summary>Idea lifecycle.</summary>
public enum IdeaStatus { Review, Open, Planned, InProgress, Done, Declined }
