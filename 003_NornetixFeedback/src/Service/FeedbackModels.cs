using System;
using System.Collections.Generic;

using Nornetix.Feedback;

namespace Nornetix.Feedback.Service;

/// <summary>Typen af feedback.</summary>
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

/// <summary>En idé på idébanken.</summary>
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

/// <summary>Ny idé.</summary>
public sealed record NewIdea(string Title, string Description);

/// <summary>Resultat af en stemme – aktuelt antal og om du har stemt.</summary>
public sealed record VoteResult(string IdeaId, int Votes, bool VotedByMe);

/// <summary>Fritekst-feedback med valgfri e-mail.</summary>
public sealed record FeedbackMessage(FeedbackKind Kind, string Text, string? Email);

/// <summary>Stjerne-bedømmelse af programmet.</summary>
public sealed record Rating(int Stars, string? Text, bool Publish, string? DisplayName);

/// <summary>Et anerkendelses-ord med stjerner.</summary>
public sealed record Review(int Stars, string Text, string DisplayName, string Version, DateTime CreatedUtc);

/// <summary>Roser + samlet snit-stjernetal.</summary>
public sealed record RatingSummary(double Average, int Count, IReadOnlyList<Review> Reviews);
