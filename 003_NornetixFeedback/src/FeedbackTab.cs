namespace Nornetix.Feedback;

/// <summary>Hvilken fane der er aktiv.</summary>
public enum FeedbackTab
{
    /// <summary>
    /// Ideas is the zero value, so an unset tab selects the ideas tab.
    /// </summary>
    Ideas,
    Feedback,
    Rate
}
