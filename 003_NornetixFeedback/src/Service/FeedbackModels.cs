using System;
using System.Collections.Generic;

using Nornetix.Feedback;

namespace Nornetix.Feedback.Service;

/// <summary>The kind of feedback.</summary>
public enum FeedbackKind
{
    /// <summary>
    /// Values follow declaration order, starting from zero, so an unset FeedbackKind reads as
    /// Problem. By default System.Text.Json writes an enum as its number rather than its name, so
    /// inserting or reordering members here changes what existing serialized feedback means.
    /// </summary>
    Problem,
    Idea,
    Praise,
    Other
}

/// <summary>An idea on the ideas board.</summary>
public sealed record Idea(
    string Id,
    string Title,
    string Description,
    IdeaStatus Status,
    int Votes,
    bool VotedByMe,
    bool Mine,
    DateTime CreatedUtc,
    string? Response = null,
    string? DoneInVersion = null);

/// <summary>A new idea.</summary>
public sealed record NewIdea(string Title, string Description);

/// <summary>The result of a vote: the current count and whether you have voted.</summary>
public sealed record VoteResult(string IdeaId, int Votes, bool VotedByMe);

/// <summary>Free-text feedback with an optional e-mail address.</summary>
public sealed record FeedbackMessage(FeedbackKind Kind, string Text, string? Email);

/// <summary>A star rating of the program.</summary>
public sealed record Rating(int Stars, string? Text, bool Publish, string? DisplayName);

/// <summary>A review with its stars.</summary>
public sealed record Review(int Stars, string Text, string DisplayName, string Version, DateTime CreatedUtc);

/// <summary>The reviews and the average of all the stars.</summary>
public sealed record RatingSummary(double Average, int Count, IReadOnlyList<Review> Reviews);
