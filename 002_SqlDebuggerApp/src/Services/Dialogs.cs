using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using MessageBoxResult = Wpf.Ui.Controls.MessageBoxResult;

namespace SqlDebugger.App.Services;

/// <summary>What the licence prompt was answered with.</summary>
public enum LicensePromptChoice { Close, EnterKey, Buy }

/// <summary>The app's message boxes and the links it opens in the browser.</summary>
public static class Dialogs
{
    /// <summary>Owned by the main window while it is shown, and named for UI automation by its title.</summary>
    public static MessageBox Named(MessageBox box)
    {
        AutomationProperties.SetAutomationId(box, "MessageBox");
        AutomationProperties.SetName(box, box.Title);
        if (Application.Current?.MainWindow is { IsVisible: true } owner && !ReferenceEquals(owner, box))
            box.Owner = owner;
        return box;
    }

    /// <summary>Enter a key, buy one, or close.</summary>
    public static async Task<LicensePromptChoice> LicensePromptAsync(string title, string message, string closeText)
    {
        var box = Named(new MessageBox
        {
            Title = title, Content = Text(message),
            PrimaryButtonText = "Enter license key", SecondaryButtonText = "Buy a license", CloseButtonText = closeText,
        });
        return await box.ShowDialogAsync() switch
        {
            MessageBoxResult.Primary => LicensePromptChoice.EnterKey,
            MessageBoxResult.Secondary => LicensePromptChoice.Buy,
            _ => LicensePromptChoice.Close,
        };
    }

    /// <summary>True when the primary button was chosen.</summary>
    public static async Task<bool> ConfirmAsync(string title, string message, string primaryText, string closeText) =>
        await Named(new MessageBox { Title = title, Content = Text(message), PrimaryButtonText = primaryText, CloseButtonText = closeText })
            .ShowDialogAsync() == MessageBoxResult.Primary;

    /// <summary>Opens the address in the default browser; without one, nothing happens.</summary>
    public static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
    }

    static TextBlock Text(string message) => new() { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 460 };
}
