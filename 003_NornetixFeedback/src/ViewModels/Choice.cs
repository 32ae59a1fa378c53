namespace Nornetix.Feedback.ViewModels;

/// <summary>One radio choice among several.</summary>
public sealed record Choice<T>(string Label, T Value);
