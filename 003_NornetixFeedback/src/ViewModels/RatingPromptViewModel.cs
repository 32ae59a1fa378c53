using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Nornetix.Feedback.ViewModels;

/// <summary>
/// The small panel the host may put up over a window of its own - "how do you like
/// FileOut?", five stars and "Not now". It only opens the feedback page or puts the
/// question off.
/// </summary>
public sealed partial class RatingPromptViewModel : ObservableObject
{
    private FeedbackHub _hub;
    public RatingPromptViewModel(FeedbackHub hub) => _hub = hub;

    /// <summary>"How do you like FileOut?"</summary>
    public string Title => "How do you like " + _hub.Options.ProductName + " so far?";

    public string Message => "Choose the stars that fit. It takes a few seconds and helps us decide what to improve.";

    /// <summary>Opens Feedback on the Rate tab, with that many stars chosen.</summary>
    [RelayCommand]
    private void Rate(object? stars)
    {
        // The panel closes first so it is gone before the page opens.
        IsOpen = false;
        // The command parameter may arrive as a string or a number; null becomes 0 stars.
        _hub.OpenPage(FeedbackTab.Rate, Convert.ToInt32(stars ?? 0, CultureInfo.InvariantCulture));
    }

    [RelayCommand]
    private void NotNow()
    {
        IsOpen = false;
        _hub.PutOff();
    }

    [ObservableProperty] private bool _isOpen;
}
