namespace Nornetix.Feedback;

/// <summary>Which tab of the feedback page is shown.</summary>
public enum FeedbackTab
{
    /// <summary>
    /// Ideas is the zero value, so an unset tab selects the ideas tab.
    /// </summary>
    Ideas,
    Feedback,
    Rate
}
