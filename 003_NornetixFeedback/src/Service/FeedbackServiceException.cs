namespace Nornetix.Feedback.Service;

/// <summary>
/// The feedback service could not be reached or did not answer the way this version
/// asks. The Message is a sentence that can be shown to the person as it stands.
/// </summary>
public sealed class FeedbackServiceException : Exception
{
    /// <summary>
    /// The message must stay fit to show a person, because the view models display it as it stands.
    /// </summary>
    public FeedbackServiceException(string message, Exception? inner = null) : base(message, inner) { }
}
