/*
 * WPF binding converters turn booleans, empty-or-not values and idea statuses into visibility or a
 * colour brush. The code-behind for the feedback page and rating banner only loads the XAML, and
 * the page also asks its view model to load data when the page appears.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Media;
using Nornetix.Feedback.Service;

namespace Nornetix.Feedback.Views;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    /// <summary>
    /// Only a boxed true counts as true, so null or a non-bool value acts as false. Invert flips
    /// the result: true with Invert set gives Collapsed.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        (value is true) != Invert ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class HasValueToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The 0 pattern matches only a boxed int zero, so a double 0.0 or a long 0 still counts as
        // a value and shows the element.
        var isEmpty = value is null or "" or 0;
        return !isEmpty != Invert ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class IdeaStatusToBrushConverter : IValueConverter
{
    // Frozen so brushes are safe to share across every list item
    private static readonly SolidColorBrush Grey = Freeze(107, 107, 107);
    private static readonly SolidColorBrush Blue = Freeze(0, 120, 212);
    private static readonly SolidColorBrush Purple = Freeze(135, 100, 184);
    private static readonly SolidColorBrush Green = Freeze(46, 139, 87);
    private static SolidColorBrush Freeze(byte r, byte g, byte b)
    { var brush = new SolidColorBrush(Color.FromRgb(r, g, b)); brush.Freeze(); return brush; }

    /// <summary>
    /// Any other status, and any value that is not an IdeaStatus (null included), gets grey.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is IdeaStatus status
            ? status switch { IdeaStatus.Planned => Blue, IdeaStatus.InProgress => Purple, IdeaStatus.Done => Green, _ => Grey }
            : Grey;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class IdeaStatusToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only Open hides the badge; every other status, and null, stays visible.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is IdeaStatus status && status == IdeaStatus.Open ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>"Feature ideas" tab; loads its view model's data when shown.</summary>
public partial class FeedbackPage : UserControl
{
    public FeedbackPage()
    {
        InitializeComponent();
        // Loaded is raised again each time the control re-enters the visual tree, so the load runs
        // on every showing. The returned task is not awaited, and nothing happens if DataContext
        // is some other type.
        Loaded += (_, _) => (DataContext as ViewModels.FeedbackPageViewModel)?.LoadForTabAsync();
    }
}

public partial class RatingBanner : UserControl
{
    public RatingBanner() => InitializeComponent();
}
