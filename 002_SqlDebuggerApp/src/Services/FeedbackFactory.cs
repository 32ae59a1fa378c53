using Nornetix.Feedback;
using Nornetix.Feedback.Service;
using SqlDebugger.App.Models;

namespace SqlDebugger.App.Services;

/// <summary>
/// Builds the feedback hub (ideas, messages, rating prompt) for this install. The service address
/// is SQLDEBUGGER_FEEDBACK_URL when set, else the product's own service.
/// </summary>
public static class FeedbackFactory
{
    public const string ServiceUrlVariable = "SQLDEBUGGER_FEEDBACK_URL";
    public const string DefaultServiceUrl = "https://feedback.example/api";

    public static FeedbackHub Create(AppSettings settings, Func<string?> licenseKey)
    {
        if (settings.InstallId == Guid.Empty)
        {
            settings.InstallId = Guid.NewGuid();
            SettingsStore.Save(settings);
        }
        var url = Environment.GetEnvironmentVariable(ServiceUrlVariable);
        var options = new FeedbackOptions
        {
            Product = "sql-debugger",
            ProductName = "RalteVia T-SQL Debugger",
            Version = AppVersion.Current,
            InstallId = settings.InstallId,
            StateFolder = SettingsStore.Folder,
            OpenUrl = Dialogs.OpenUrl,
            LicenseKey = licenseKey,
        };
        return new FeedbackHub(options, new HttpFeedbackService(string.IsNullOrWhiteSpace(url) ? DefaultServiceUrl : url.Trim()));
    }
}
