using System.Windows;
using System.Windows.Automation;

namespace SqlDebugger.App.Services;

/// <summary>
/// Makes the windows findable by UI automation (tests, screen readers): the window and every
/// element named in XAML get their name as AutomationId, unless they already have one.
/// </summary>
public static class Automation
{
    public static void PrepareMain(Window window) => Prepare(window, "MainWindow");

    public static void PrepareDialog(Window window) => Prepare(window, window.GetType().Name);

    static void Prepare(Window window, string id)
    {
        SetId(window, id);
        Name(window);
    }

    static void Name(DependencyObject parent)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
        {
            if (child is FrameworkElement { Name.Length: > 0 } element) SetId(element, element.Name);
            Name(child);
        }
    }

    static void SetId(DependencyObject element, string id)
    {
        if (string.IsNullOrEmpty(AutomationProperties.GetAutomationId(element)))
            AutomationProperties.SetAutomationId(element, id);
    }
}
